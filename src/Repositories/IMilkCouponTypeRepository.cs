/*
 * Async CRUD contract for milk coupon types; insert, update and delete each return an int.
 */
namespace BillingApp.Repositories;

using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

public interface IMilkCouponTypeRepository
{
    Task<List<MilkCouponType>> GetAllAsync();
    Task<MilkCouponType?> GetByIdAsync(int id);
    Task<int> InsertAsync(MilkCouponType type);
    Task<int> UpdateAsync(MilkCouponType type);
    Task<int> DeleteAsync(int id);
}
