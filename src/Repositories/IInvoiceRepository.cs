/*
 * Async data contract for invoices and their line items: sequence lookup, inserts, lookups by id
 * or number, filtered and paged queries, and updates that mark an invoice edited, cancelled or
 * returned, rename it, record returned quantities and reduce its balance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IInvoiceRepository
{
    Task<int> GetMaxInvoiceSequenceAsync();
    Task<int> InsertInvoiceAsync(Invoice invoice);
    Task<int> InsertInvoiceItemAsync(InvoiceItem item);
    Task<Invoice?> GetByIdAsync(int invoiceId);
    Task<Invoice?> GetByInvoiceNumberAsync(string invoiceNumber);
    /// <summary>
    /// Each filter argument is nullable, and hideEditedOriginalBills defaults to false.
    /// </summary>
    Task<List<Invoice>> GetFilteredAsync(DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber, bool hideEditedOriginalBills = false);
    Task<List<InvoiceItem>> GetItemsByInvoiceIdAsync(int invoiceId);
    /// <summary>
    /// Returns the page together with a total count and a total amount as a named tuple;
    /// paymentModeId defaults to null.
    /// </summary>
    Task<(List<Invoice> Items, int TotalCount, decimal TotalAmount)> GetFilteredPagedAsync(DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber, int pageIndex, int pageSize, bool hideEditedOriginalBills = false, int? paymentModeId = null);
    /// <summary>
    /// Takes a read-only list of customer ids and a date range that is required rather than
    /// nullable.
    /// </summary>
    Task<List<Invoice>> GetFilteredForCustomerIdsAsync(IReadOnlyList<int> customerIds, DateTime fromDate, DateTime toDate, bool hideEditedOriginalBills = false);
    Task<int> MarkInvoiceAsEditedAsync(int invoiceId, string supersededByInvoiceNumber, string editRemarks);
    Task<int> MarkInvoiceAsCancelledAsync(int invoiceId, string cancelNoteNumber, string cancelRemarks);
    Task<int> MarkInvoiceAsReturnedAsync(int invoiceId, string salesReturnNumber, string remarks);
    Task<int> RenameInvoiceNumberAsync(int invoiceId, string newInvoiceNumber);
    Task<int> AddReturnedQuantityAsync(int invoiceItemId, decimal qtyReturned);
    Task<int> ReduceBalanceAmountAsync(int invoiceId, decimal amount);
    Task<bool> InvoiceNumberExistsAsync(string invoiceNumber);
    Task<int> SetDeliveryVanSelectedAsync(int invoiceId, bool selected);
}
