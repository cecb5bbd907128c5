/*
 * Holds one day's closing record: sales totals per payment mode and the bill count, nine integer
 * counts from Count500 down to Count1, and the cash counted against the cash expected, with who
 * closed the day and when.
 */
namespace BillingApp.Models
{
    public class DayClosing
    {
        public int ClosingId { get; set; }
        public DateTime BusinessDate { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal TotalSales { get; set; }
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal UpiSales { get; set; }
        public decimal CreditSales { get; set; }
        public int TotalBills { get; set; }
        public int Count500 { get; set; }
        public int Count200 { get; set; }
        public int Count100 { get; set; }
        public int Count50 { get; set; }
        public int Count20 { get; set; }
        public int Count10 { get; set; }
        public int Count5 { get; set; }
        public int Count2 { get; set; }
        public int Count1 { get; set; }
        /// <summary>
        /// Nothing here computes CashInHand, ExpectedCash or CashDifference from the counts or the
        /// sales; each holds only what was set.
        /// </summary>
        public decimal CashInHand { get; set; }
        public decimal ExpectedCash { get; set; }
        public decimal CashDifference { get; set; }
        public string ClosingNotes { get; set; } = string.Empty;
        public int ClosedByUserId { get; set; }
        public DateTime ClosedAt { get; set; }
        public DateTime LastUpdated { get; set; }
        public string? ClosedByUsername { get; set; }
    }
}
