/*
 * Carries a day's sales totals per payment mode and the bill count, the same six fields DayClosing
 * stores.
 */
namespace BillingApp.Models
{
    public class DayClosingSalesSummary
    {
        public decimal TotalSales { get; set; }
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal UpiSales { get; set; }
        public decimal CreditSales { get; set; }
        public int TotalBills { get; set; }
    }
}
