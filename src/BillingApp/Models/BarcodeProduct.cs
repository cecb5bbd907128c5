/*
 * Holds one barcode record: MRP and selling price, packed and expiry dates, shop name and address,
 * and a unit value with its unit code.
 */
namespace BillingApp.Models
{
    public class BarcodeProduct
    {
        public int BarcodeProductId { get; set; }
        public string BarcodeId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a barcode row may point to no product.
        /// </summary>
        public int? ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? ShopName { get; set; }
        public string? ShopAddress { get; set; }
        public string? UnitValue { get; set; }
        public string? MeasureUnitCode { get; set; }
        public decimal MRP { get; set; }
        public decimal SellingPrice { get; set; }
        public DateTime PackedDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
