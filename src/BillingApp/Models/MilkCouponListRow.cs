namespace BillingApp.Models
{
    /// <summary>
    /// Flattened coupon row for lists: the MilkCoupon fields plus the type name and customer name,
    /// so a grid can bind without extra lookups.
    /// </summary>
    public class MilkCouponListRow
    {
        public int CouponId { get; set; }
        public int CouponTypeId { get; set; }
        public string CouponTypeName { get; set; } = string.Empty;
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal CouponPaidAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public int MilkDeliveredCount { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
