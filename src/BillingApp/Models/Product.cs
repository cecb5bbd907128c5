namespace BillingApp.Models
{
    /// <summary>
    /// Product master row. CategoryName is nullable and kept beside CategoryId, which is the
    /// category key.
    /// </summary>
    public class Product
    {
        public int ProductId { get; set; }
        public string BarcodeId { get; set; } = string.Empty;
        public string ItemCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string ProductNameEnglish { get; set; } = string.Empty;
        public bool ProductNameTanglishUsed { get; set; }
        public int CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public bool IsBranded { get; set; }
        public bool IsBarcodeGenerated { get; set; }
        public bool IsQuickAdd { get; set; }
        public string? Unit { get; set; }
        /// <summary>
        /// Both dates are nullable, so products without packing or expiry dates stay unset instead
        /// of getting a default date.
        /// </summary>
        public DateTime? PackedDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal MRP { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal BasicCost { get; set; }
        public decimal NetCost { get; set; }
        public decimal StockQuantity { get; set; }
        /// <summary>
        /// Only CGST and SGST percents are held on the product. IGST exists on HsnCode and
        /// InvoiceItem but not here.
        /// </summary>
        public decimal CgstPercent { get; set; }
        public decimal SgstPercent { get; set; }
        public string HsnCode { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
