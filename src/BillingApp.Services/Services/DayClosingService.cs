/*
 * Loads and saves the cash count that closes a business day. Loading a date returns that day's
 * sales summary, an opening balance and any closing already saved for it. Saving recomputes the
 * cash figures from the note and coin counts, then either updates the existing row and records an
 * audit entry, or inserts a new row.
 */
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services;

public interface IDayClosingService
{
    Task<(DayClosingSalesSummary Summary, decimal PreviousCashInHand, DayClosing? Existing)> LoadForDateAsync(DateTime businessDate);

    Task<DayClosing> SaveAsync(DayClosing closing, int userId, string? editReason = null);

    Task<List<DayClosing>> GetReportRowsAsync(int limit = 365);
}

public sealed class DayClosingService : IDayClosingService
{
    private readonly IDayClosingRepository _repo;

    public DayClosingService(IDayClosingRepository repo) => _repo = repo;

    /// <summary>
    /// Sums each denomination count times its face value; for example 2 of 500, 3 of 100 and 4 of 1
    /// give 1304.
    /// </summary>
    public static decimal CalculateCashInHand(DayClosing c) =>
        c.Count500 * 500m + c.Count200 * 200m + c.Count100 * 100m + c.Count50 * 50m
        + c.Count20 * 20m + c.Count10 * 10m + c.Count5 * 5m + c.Count2 * 2m + c.Count1 * 1m;

    public async Task<(DayClosingSalesSummary Summary, decimal PreviousCashInHand, DayClosing? Existing)> LoadForDateAsync(
        DateTime businessDate)
    {
        // Drops the time of day so every lookup for that day uses the same date key.
        var date = businessDate.Date;
        var existing = await _repo.GetByBusinessDateAsync(date);
        var summary = await _repo.GetSalesSummaryForDateAsync(date);

        decimal opening;
        // A day that is already closed keeps its stored opening balance instead of taking a new
        // one from earlier days.
        if (existing != null)
            opening = existing.OpeningBalance;
        else
        {
            var prev = await _repo.GetLatestBeforeDateAsync(date);
            // With no earlier closing, the opening balance starts at 0.
            opening = prev?.CashInHand ?? 0;
        }

        return (summary, opening, existing);
    }

    public async Task<DayClosing> SaveAsync(DayClosing closing, int userId, string? editReason = null)
    {
        var now = DateTime.Now;
        closing.CashInHand = CalculateCashInHand(closing);
        // A negative difference is a shortfall: opening 1000 plus cash sales 500 expects 1500, so
        // a count of 1450 gives -50.
        closing.ExpectedCash = closing.OpeningBalance + closing.CashSales;
        closing.CashDifference = closing.CashInHand - closing.ExpectedCash;
        closing.LastUpdated = now;

        // A positive id marks a saved record, so this is an edit; a blank reason throws before
        // anything is written.
        if (closing.ClosingId > 0)
        {
            if (string.IsNullOrWhiteSpace(editReason))
                throw new InvalidOperationException("Please enter a reason for editing today's day closing.");

            closing.ClosedByUserId = userId;
            closing.ClosedAt = now;
            await _repo.UpdateAsync(closing);
            await _repo.InsertEditAuditAsync(new DayClosingEditAudit
            {
                ClosingId = closing.ClosingId,
                EditedByUserId = userId,
                EditReason = editReason.Trim(),
                EditedAt = now,
            });
            return closing;
        }

        closing.ClosedByUserId = userId;
        closing.ClosedAt = now;
        var id = await _repo.InsertAsync(closing);
        // Copies the id returned by the insert back onto the object so the caller gets a saved
        // record.
        closing.ClosingId = id;
        return closing;
    }

    public Task<List<DayClosing>> GetReportRowsAsync(int limit = 365) => _repo.GetAllAsync(limit);
}
