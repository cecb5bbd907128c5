using BillingApp.Models;

namespace BillingApp.Repositories;

public interface ICustomerRepository
{
    Task<List<Customer>> GetAllAsync();
    /// <summary>
    /// Null when the id is unknown.
    /// </summary>
    Task<Customer?> GetByIdAsync(int id);
    /// <summary>
    /// Null when no customer has this phone.
    /// </summary>
    Task<Customer?> GetByPhoneAsync(string phone);
    /// <summary>
    /// Free-text search. SearchForBillingAsync is the variant restricted to chosen columns for the
    /// POS.
    /// </summary>
    Task<List<Customer>> SearchAsync(string searchText);
    /// <summary>
    /// Typed POS customer lookup over the checked columns (name, block,
    /// mobile), for the POS customer autocomplete.
    /// </summary>
    Task<List<Customer>> SearchForBillingAsync(
        string searchText, bool matchName, bool matchBlock, bool matchMobile);
    Task<int> InsertAsync(Customer customer);
    Task<int> UpdateAsync(Customer customer);
    Task<int> DeleteAsync(int id);
    Task UpdateAmountDueAsync(int customerId, decimal amountDue);
    /// <summary>
    /// Customers with any reward activity, optionally restricted to one
    /// coupon type. Powers the coupon statement's customer picker.
    /// </summary>
    Task<List<Customer>> GetCustomersWithCouponActivityAsync(int? couponTypeId);
}
