/*
 * Async contract for milk coupon deliveries: an existence check per coupon and date, due
 * deliveries for a date, insert, update, delete, and several filtered queries.
 */
namespace BillingApp.Repositories;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

public interface IMilkCouponDeliveryRepository
{
    Task<bool> DeliveryExistsAsync(int couponId, DateTime deliveryDate);
    Task<List<MilkCouponDueDelivery>> GetDueDeliveriesAsync(DateTime date);
    Task<int> InsertDeliveryAsync(MilkCouponDelivery delivery);
    /// <summary>
    /// The coupon type filter is nullable here and in the by-date query below.
    /// </summary>
    Task<List<MilkCouponDelivery>> GetDeliveriesByCustomerAndDateRangeAsync(int customerId, DateTime fromDate, DateTime toDate, int? couponTypeId);
    Task<List<MilkCouponDelivery>> GetDeliveriesByDateAsync(DateTime date, int? couponTypeId);
    Task UpdateDeliveryAsync(MilkCouponDelivery delivery);
    Task DeleteDeliveryAsync(int deliveryId);
    /// <summary>
    /// Every filter here is nullable.
    /// </summary>
    Task<List<MilkCouponDeliveryListRow>> SearchDeliveriesAsync(DateTime? fromDate, DateTime? toDate, int? customerId, int? couponTypeId, string? searchText);
}
