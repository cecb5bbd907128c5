/*
 * Downloads the backup schedule from the portal using the stored license key and API secret, and
 * saves it locally for AutoBackupScheduler. Missing credentials trigger one settings recovery
 * before the method gives up. Every failure, including a thrown exception or cancellation, ends as
 * false and never as an exception, so callers can start it without awaiting.
 */
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Services;

public static class BackupScheduleSyncService
{
    public static async Task<bool> SyncFromServerAsync(CancellationToken ct = default)
    {
        try
        {
            var license = (await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey).ConfigureAwait(false)).Trim();
            var api = (await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaApiSecret).ConfigureAwait(false)).Trim();
            if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(api))
            {
                await PortalSettingsRecoveryService.TryRecoverAsync(AppServices.AppSettingsRepository, false).ConfigureAwait(false);
                license = (await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey).ConfigureAwait(false)).Trim();
                api = (await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaApiSecret).ConfigureAwait(false)).Trim();
            }

            if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(api))
                return false;

            var (ok, error, schedule, installationId, shopLabel) =
                await DorreviaPosApiClient.GetBackupScheduleAsync(AppConstants.DorreviaApiBaseUrl, license, api, ct).ConfigureAwait(false);

            // A null schedule counts as failure even when ok is true; the error is logged only
            // when the portal returned one.
            if (!ok || schedule == null)
            {
                if (!string.IsNullOrWhiteSpace(error))
                    Logger.Error($"Backup schedule sync failed: {error}", null);
                return false;
            }

            // The current row is read only to carry its LastRunSlotKey over, so re-syncing does
            // not let an already-run slot run again.
            var existing = await AppServices.BackupScheduleRepository.GetAsync().ConfigureAwait(false);
            var model = new PosBackupSchedule
            {
                InstallationId = installationId,
                ShopLabel = shopLabel ?? "",
                IsEnabled = schedule.IsEnabled,
                Destination = schedule.Destination,
                Frequency = schedule.Frequency,
                RunAtTime = NormalizeRunTime(schedule.RunAtTime),
                RunWeekday = schedule.RunWeekday,
                TimezoneName = schedule.TimezoneName,
                RetentionDays = schedule.RetentionDays,
                LastRunSlotKey = existing?.LastRunSlotKey,
                LastSyncedUtc = DateTime.UtcNow
            };

            await AppServices.BackupScheduleRepository.UpsertAsync(model).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Backup schedule sync error", ex);
            return false;
        }
    }

    /// <summary>
    /// Text that parses is rewritten as HH:mm:ss, so "2:30" becomes "02:30:00". Text that does not
    /// parse is stored trimmed and left for the scheduler's own fallback parse.
    /// </summary>
    private static string NormalizeRunTime(string raw)
    {
        var trimmed = raw.Trim();
        if (TimeSpan.TryParse(trimmed, out var t))
            return $"{t.Hours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
        return trimmed;
    }
}
