/*
 * One delivery against a milk coupon: the date, the milk product and the price charged, plus the
 * time the record was created.
 */
using System;

namespace BillingApp.Models
{
    public class MilkCouponDelivery
    {
        public int DeliveryId { get; set; }
        public int CouponId { get; set; }
        public DateTime DeliveryDate { get; set; }
        public int MilkProductId { get; set; }
        public decimal PriceCharged { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
