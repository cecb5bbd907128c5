/*
 * Flattened row for listing milk coupon deliveries. It adds the customer id, the coupon type, and
 * display names for the customer, coupon type and product. ProductName may be null even though
 * MilkProductId is always set.
 */
using System;

namespace BillingApp.Models
{
    public class MilkCouponDeliveryListRow
    {
        public int DeliveryId { get; set; }
        public int CouponId { get; set; }
        public int CustomerId { get; set; }
        public int CouponTypeId { get; set; }
        public DateTime DeliveryDate { get; set; }
        public int MilkProductId { get; set; }
        public string? ProductName { get; set; }

        public decimal PriceCharged { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string CouponTypeName { get; set; } = string.Empty;
    }
}
