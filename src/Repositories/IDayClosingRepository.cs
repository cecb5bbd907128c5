/*
 * Async contract for day-closing records keyed by business date, with edit auditing and a per-date
 * sales summary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IDayClosingRepository
{
    Task<DayClosing?> GetByBusinessDateAsync(DateTime businessDate);
    Task<DayClosing?> GetLatestBeforeDateAsync(DateTime businessDate);
    /// <summary>
    /// The limit defaults to 365 when the caller omits it.
    /// </summary>
    Task<List<DayClosing>> GetAllAsync(int limit = 365);
    Task<int> InsertAsync(DayClosing closing);
    Task UpdateAsync(DayClosing closing);
    Task InsertEditAuditAsync(DayClosingEditAudit audit);
    Task<DayClosingSalesSummary> GetSalesSummaryForDateAsync(DateTime businessDate);
}
