/*
 * Async contract for measure units: ordered active or full listings, lookup by id, insert, update,
 * and setting the active flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IMeasureUnitRepository
{
    Task<List<MeasureUnit>> GetActiveOrderedAsync();
    Task<List<MeasureUnit>> GetAllOrderedAsync();
    Task<MeasureUnit?> GetByIdAsync(int id);
    Task<int> InsertAsync(MeasureUnit unit);
    Task UpdateAsync(MeasureUnit unit);
    Task SetActiveAsync(int id, bool active);
}
