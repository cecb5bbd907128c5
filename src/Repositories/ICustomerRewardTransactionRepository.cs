/*
 * Async contract for reward transactions keyed by invoice id: look up the active one, insert one,
 * or mark them inactive.
 */
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface ICustomerRewardTransactionRepository
{
    Task<CustomerRewardTransaction?> GetActiveByInvoiceIdAsync(int invoiceId);
    Task<int> InsertAsync(CustomerRewardTransaction txn);
    Task<int> MarkInactiveByInvoiceIdAsync(int invoiceId);
}
