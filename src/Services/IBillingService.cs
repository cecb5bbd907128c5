/*
 * Billing contract: the next invoice number as a string, setting the next numbers for invoices,
 * sales returns and cancelled bills, saving new or edited invoices with their items, and
 * cancelling or returning invoices.
 */
namespace BillingApp.Services;

using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

public interface IBillingService
{
    Task<string> GetNextInvoiceNumberAsync();
    Task SetNextInvoiceNumberAsync(int nextNumber);
    Task SetNextSalesReturnNumberAsync(int nextNumber, string prefix);
    Task SetNextCancelledBillNumberAsync(int nextNumber, string prefix);
    /// <summary>
    /// Reward points redeemed is nullable and defaults to null, as it does in the edited save.
    /// </summary>
    Task<int> SaveInvoiceAsync(Invoice invoice, List<InvoiceItem> items, int? customerId, decimal? rewardPointsRedeemed = null);
    Task<int> SaveInvoiceEditedAsync(Invoice invoice, List<InvoiceItem> items, int editingInvoiceId, string editReason, decimal? rewardPointsRedeemed = null);
    Task CancelInvoiceAsync(int invoiceId, string reason);
    Task<string> ReturnInvoiceAsync(int invoiceId, string reason);
    Task<string> SavePartialSalesReturnAsync(int invoiceId, List<InvoiceItem> returnLines, string reason);
}
