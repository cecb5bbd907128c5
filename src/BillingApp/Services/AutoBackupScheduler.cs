/*
 * A threading timer drives OnTickAsync, which lets only one tick run at a time and hands off to
 * TryRunScheduledBackupAsync. That method builds a slot key for the current minute in the
 * schedule's time zone. It runs a backup only when the key differs from the last one recorded, and
 * it records the key only after a successful backup. No tick happens until Start is called; Stop
 * pauses the timer without disposing it.
 */
using BillingApp.Database;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Services;

/// <summary>
/// Runs on the database server PC only — triggers scheduled backups from the synced schedule.
/// </summary>
public sealed class AutoBackupScheduler : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private bool _disposed;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AutoBackupScheduler()
    {
        // Created with both times infinite, so nothing fires until Start.
        _timer = new System.Threading.Timer(
            static state => _ = ((AutoBackupScheduler)state!).OnTickAsync(),
            this,
            Timeout.Infinite,
            Timeout.Infinite);
    }

    public void Start()
    {
        // The 30-second period gives at least one tick in every clock minute, and the minute-exact
        // slot match depends on that.
        _timer.Change(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
    }

    public void Stop()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private async Task OnTickAsync()
    {
        // A zero timeout skips this tick if the previous one is still running, instead of queuing
        // behind it.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return;

        try
        {
            await TryRunScheduledBackupAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Error("Auto backup scheduler tick failed", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static async Task TryRunScheduledBackupAsync(CancellationToken ct = default)
    {
        if (!DbProvider.IsMariaDb || !SharedDatabaseConnector.IsServerSession)
            return;

        var schedule = await AppServices.BackupScheduleRepository.GetAsync().ConfigureAwait(false);
        if (schedule == null || !schedule.IsEnabled)
            return;

        if (!TryBuildCurrentSlotKey(schedule, out var slotKey))
            return;

        // Two ticks usually fall in the same minute, and the stored key turns the second one into
        // a no-op. The key is saved only on success, so a failed backup is retried on the next
        // tick while the minute still matches.
        if (string.Equals(schedule.LastRunSlotKey, slotKey, StringComparison.Ordinal))
            return;

        var destination = schedule.Destination.Trim().ToLowerInvariant();
        var backup = await BackupService.RunScheduledBackupAsync(destination, false, ct).ConfigureAwait(false);
        if (backup.Item1)
            await AppServices.BackupScheduleRepository.SetLastRunSlotKeyAsync(slotKey).ConfigureAwait(false);
    }

    internal static bool TryBuildCurrentSlotKey(PosBackupSchedule schedule, out string slotKey)
    {
        slotKey = "";
        TimeZoneInfo tz;
        try
        {
            // An unknown or null zone name falls back to India Standard Time, and failing that to
            // the machine's local zone.
            tz = TimeZoneInfo.FindSystemTimeZoneById(schedule.TimezoneName);
        }
        catch
        {
            try { tz = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"); }
            catch { tz = TimeZoneInfo.Local; }
        }

        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        var frequency = schedule.Frequency.Trim().ToLowerInvariant();

        // Any frequency other than weekly is treated as daily. RunWeekday uses DayOfWeek
        // numbering, with Sunday as 0.
        if (frequency == "weekly")
        {
            if (!schedule.RunWeekday.HasValue || (int)now.DayOfWeek != schedule.RunWeekday.Value)
                return false;
        }

        if (!TryParseRunTime(schedule.RunAtTime, out var hour, out var minute))
            return false;

        if (now.Hour != hour || now.Minute != minute)
            return false;

        // For a weekly Monday 02:30 run, the key is the local date followed by "|w1|02:30"; a
        // daily run leaves out the weekday part.
        slotKey = frequency == "weekly"
            ? $"{now:yyyy-MM-dd}|w{(int)now.DayOfWeek}|{hour:D2}:{minute:D2}"
            : $"{now:yyyy-MM-dd}|{hour:D2}:{minute:D2}";
        return true;
    }

    private static bool TryParseRunTime(string raw, out int hour, out int minute)
    {
        hour = 0;
        minute = 0;
        var trimmed = raw.Trim();
        if (TimeSpan.TryParse(trimmed, out var parsed))
        {
            hour = parsed.Hours;
            minute = parsed.Minutes;
            return true;
        }

        var parts = trimmed.Split(':');
        if (parts.Length < 2)
            return false;

        return int.TryParse(parts[0], out hour) && int.TryParse(parts[1], out minute);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Dispose();
        _gate.Dispose();
    }
}
