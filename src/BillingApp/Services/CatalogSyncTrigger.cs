/*
 * Debounces catalog changes into one background upload, but only while the
 * "catalog_sync_autoupload_enabled" setting equals "1". Each mutation restarts a 450 ms timer by
 * replacing the shared cancellation source, and a flush cancels any pending timer and uploads at
 * once. A one-slot semaphore lets only one upload run at a time.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BillingApp.Services;

public static class CatalogSyncTrigger
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly object DebounceLock = new();
    /// <summary>
    /// Shared by both entry points and only swapped under DebounceLock.
    /// </summary>
    private static CancellationTokenSource? _debounceCts;

    public static Task AfterCatalogMutationAsync()
    {
        return ScheduleDebouncedUploadAsync();
    }

    public static Task FlushPendingUploadAsync()
    {
        lock (DebounceLock)
        {
            // The cancelled delay's waiter returns without uploading, so this flush stands in for
            // it.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }

        return RunUploadIfEnabledAsync();
    }

    private static async Task ScheduleDebouncedUploadAsync()
    {
        var autoEnabled = await BillingApp.Services.AppSettingsService.GetSettingAsync("catalog_sync_autoupload_enabled");
        if (autoEnabled != "1")
            return;

        CancellationToken ct;
        lock (DebounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            // Example: three mutations 100 ms apart give a single upload about 450 ms after the
            // last one.
            _debounceCts = new CancellationTokenSource();
            ct = _debounceCts.Token;
        }

        try
        {
            await Task.Delay(450, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            // A newer mutation or a flush replaced this timer.
            return;
        }

        await RunUploadIfEnabledAsync().ConfigureAwait(false);
    }

    private static async Task RunUploadIfEnabledAsync()
    {
        // Checked again because the setting may change during the delay.
        var autoEnabled = await BillingApp.Services.AppSettingsService.GetSettingAsync("catalog_sync_autoupload_enabled");
        if (autoEnabled != "1")
            return;

        // If another upload is still running, do not queue-block the mutation path.
        var acquired = await Gate.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // After 30 seconds of waiting, this upload is dropped, not queued.
        if (!acquired)
            return;

        try
        {
            await AppServices.CatalogSyncService.RunImmediateUploadAsync(default).ConfigureAwait(false);
        }
        catch
        {
            // Keep POS mutation path resilient.
        }
        finally
        {
            Gate.Release();
        }
    }
}
