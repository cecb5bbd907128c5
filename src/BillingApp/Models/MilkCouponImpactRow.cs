/*
 * Per-customer report row setting milk coupon activity beside other invoicing: active coupons,
 * packets delivered and milk revenue, invoice counts with final and paid totals, and sales of
 * other products. TotalEarned is stored as a plain value; nothing here sums it.
 */
namespace BillingApp.Models
{
    public class MilkCouponImpactRow
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;

        public int ActiveCouponCount { get; set; }

        public int MilkPacketsDelivered { get; set; }
        public decimal MilkRevenue { get; set; }

        public int TotalInvoicesCount { get; set; }
        public decimal TotalInvoicesFinalAmount { get; set; }
        public decimal TotalInvoicesActualPaid { get; set; }

        public int OtherProductsInvoicesCount { get; set; }
        public decimal OtherProductsSales { get; set; }

        /// <summary>
        /// Combined revenue for milk + other products.
        /// </summary>
        public decimal TotalEarned { get; set; }
    }
}
