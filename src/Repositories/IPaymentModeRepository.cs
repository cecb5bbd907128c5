/*
 * Async contract for payment modes: ordered active or full listings, lookup by id, insert, update,
 * and setting the active flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IPaymentModeRepository
{
    Task<List<PaymentMode>> GetActiveOrderedAsync();
    Task<List<PaymentMode>> GetAllOrderedAsync();
    Task<PaymentMode?> GetByIdAsync(int id);
    Task<int> InsertAsync(PaymentMode mode);
    Task UpdateAsync(PaymentMode mode);
    Task SetActiveAsync(int id, bool active);
}
