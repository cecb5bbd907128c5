/*
 * Async store for the backup schedule: read it, upsert it, and stamp the last-run slot key.
 */
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IBackupScheduleRepository
{
    Task<PosBackupSchedule> GetAsync();
    Task UpsertAsync(PosBackupSchedule schedule);
    Task SetLastRunSlotKeyAsync(string slotKey);
}
