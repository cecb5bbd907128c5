/*
 * One change to a customer's amount due: the change, the balance that results, an optional invoice
 * and a note. The customer name and invoice number are carried along for display.
 */
namespace BillingApp.Models
{
    public class CustomerAmountDueHistory
    {
        public int HistoryId { get; set; }
        public int CustomerId { get; set; }
        public int? InvoiceId { get; set; }
        public decimal ChangeAmount { get; set; }
        public decimal BalanceAfter { get; set; }
        public string Note { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public string? CustomerName { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
    }
}
