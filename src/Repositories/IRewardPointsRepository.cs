/*
 * Async read and upsert of a customer's reward points by customer id.
 */
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IRewardPointsRepository
{
    Task<CustomerRewardPoints?> GetByCustomerIdAsync(int customerId);
    Task<int> UpsertAsync(CustomerRewardPoints reward);
}
