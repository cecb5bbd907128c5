/*
 * Async contract for milk coupons: issuing, lookup by id, active coupons by overlapping date range
 * or by customer, every coupon for a customer, update and delete.
 */
namespace BillingApp.Repositories;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

public interface IMilkCouponRepository
{
    Task<int> IssueAsync(MilkCoupon coupon);
    Task<List<MilkCoupon>> GetActiveOverlappingAsync(DateTime fromDate, DateTime toDate, int? couponTypeId);
    Task<List<MilkCoupon>> GetActiveByCustomerIdAsync(int customerId);
    Task<MilkCoupon?> GetByIdAsync(int couponId);
    /// <summary>
    /// Returns one page of list rows together with the total count.
    /// </summary>
    Task<(System.Collections.Generic.List<MilkCouponListRow> Items, int TotalCount)> GetListPagedAsync(int pageIndex, int pageSize, string? searchText);
    Task UpdateAsync(MilkCoupon coupon);
    Task DeleteAsync(int couponId);
    Task<List<MilkCoupon>> GetAllByCustomerIdAsync(int customerId);
}
