/*
 * Async contract for held bills: upsert, list the held ones, fetch or delete by id, and mark one
 * converted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IHoldBillRepository
{
    Task<int> UpsertHeldAsync(HoldBill holdBill);
    Task<List<HoldBill>> GetHeldAsync();
    Task<HoldBill?> GetByIdAsync(int holdBillId);
    Task<int> DeleteAsync(int holdBillId);
    Task<int> MarkConvertedAsync(int holdBillId);
}
