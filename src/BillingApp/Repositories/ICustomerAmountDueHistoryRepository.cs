/*
 * Async store that appends amount-due history rows and reads one customer's rows, with a limit
 * defaulting to 50.
 */
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface ICustomerAmountDueHistoryRepository
{
    Task InsertAsync(CustomerAmountDueHistory record);
    Task<List<CustomerAmountDueHistory>> GetByCustomerIdAsync(int customerId, int limit = 50);
}
