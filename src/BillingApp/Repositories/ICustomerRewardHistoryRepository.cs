using BillingApp.Models;

namespace BillingApp.Repositories;

/// <summary>
/// This interface only inserts and reads reward rows; it offers no update or delete.
/// </summary>
public interface ICustomerRewardHistoryRepository
{
    Task InsertAsync(CustomerRewardHistory row);
    /// <summary>
    /// Reward movements filtered by date range, customer and entry type
    /// (entryType "Earned"/"Redeemed" = movement direction, "Adjustment" =
    /// adjust rows; null = all). null customerId = all customers.
    /// </summary>
    Task<List<CustomerRewardHistory>> GetFilteredAsync(
        DateTime? fromDate, DateTime? toDate, int? customerId, string? entryType);
}
