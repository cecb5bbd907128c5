namespace BillingApp.Reports
{
    /// <summary>What one barcode sticker prints: the product, its prices and dates, and how the code is drawn.</summary>
    public class BarcodeStickerPayload
    {
        public string? ShopName { get; set; }
        public string? ProductName { get; set; }
        public string? UnitValue { get; set; }
        public string? MeasureUnitCode { get; set; }
        public string? BarcodeId { get; set; }
        public decimal MRP { get; set; }
        public decimal SellingPrice { get; set; }
        public DateTime PackedDate { get; set; }
        public DateTime ExpiryDate { get; set; }

        /// <summary>Adds the unit code after the barcode number.</summary>
        public bool ShowUnitInBarcode { get; set; }

        /// <summary>Prints a QR code instead of a linear barcode.</summary>
        public bool UseQrCode { get; set; }
    }
}
