namespace BillingApp.Models
{
    /// <summary>
    /// One coupon for one customer and one coupon type, running from StartDate to EndDate, with a
    /// delivered-count counter.
    /// </summary>
    public class MilkCoupon
    {
        public int CouponId { get; set; }
        public int CustomerId { get; set; }
        public int CouponTypeId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal CouponPaidAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public int MilkDeliveredCount { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
