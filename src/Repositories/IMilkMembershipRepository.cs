/*
 * Async contract for milk memberships: lookup by customer id, full listing, insert and update,
 * with each write returning an int.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IMilkMembershipRepository
{
    Task<MilkMembership?> GetByCustomerIdAsync(int customerId);
    Task<List<MilkMembership>> GetAllAsync();
    Task<int> InsertAsync(MilkMembership membership);
    Task<int> UpdateAsync(MilkMembership membership);
}
