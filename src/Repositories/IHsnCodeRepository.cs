/*
 * Async contract for HSN code records, with ordered listings and lookup by id or by code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IHsnCodeRepository
{
    Task<List<HsnCode>> GetAllOrderedAsync();
    Task<List<HsnCode>> GetActiveOrderedAsync();
    Task<HsnCode?> GetByIdAsync(int id);
    /// <summary>
    /// The excludeId parameter defaults to 0 when it is omitted.
    /// </summary>
    Task<HsnCode?> FindByCodeAsync(string code, int excludeId = 0);
    Task<int> InsertAsync(HsnCode hsn);
    Task UpdateAsync(HsnCode hsn);
    Task DeleteAsync(int id);
}
