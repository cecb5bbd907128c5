namespace BillingApp.Models
{
    /// <summary>Per-customer reward movements (redeem at bill save, earn after scan, manual adjust).</summary>
    public class CustomerRewardHistory
    {
        public int HistoryId { get; set; }
        public int CustomerId { get; set; }
        /// <summary>
        /// Null for movements not tied to an invoice.
        /// </summary>
        public int? InvoiceId { get; set; }

        /// <summary>RedeemAtSave | EarnAfterScan | ManualAdjust</summary>
        public string EntryType { get; set; } = string.Empty;

        /// <summary>Positive adds to balance; negative decreases balance.</summary>
        public decimal PointsDelta { get; set; }

        /// <summary>
        /// Balance after this movement. A balance of 50 with a PointsDelta of -20 leaves 30.
        /// </summary>
        public decimal BalanceAfter { get; set; }
        public string Note { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public string? CustomerName { get; set; }
        /// <summary>
        /// Starts empty rather than null when there is no invoice.
        /// </summary>
        public string InvoiceNumber { get; set; } = string.Empty;
    }
}
