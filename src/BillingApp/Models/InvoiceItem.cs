/*
 * Holds one saved bill line: a product snapshot, quantity and returned quantity, prices, and the
 * GST rates and amounts.
 */
namespace BillingApp.Models
{
    public class InvoiceItem
    {
        public int InvoiceItemId { get; set; }
        public int InvoiceId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string? ProductUnit { get; set; }
        public string? BarcodeId { get; set; }
        public string? HsnCode { get; set; }
        public decimal Quantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal MRP { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal PurchasePrice { get; set; }
        /// <summary>
        /// These amounts have the shape of GstCalculationHelper.LineResult: Inclusive 118 at 9% +
        /// 9% gives taxable 100, CGST 9, SGST 9 and total 118.
        /// </summary>
        public decimal TaxableAmount { get; set; }
        public decimal CgstPercent { get; set; }
        public decimal SgstPercent { get; set; }
        public decimal IgstPercent { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string? ExtraFields { get; set; }
    }
}
