/*
 * Checks where each setting key is stored: a shared row that every PC reads, a per-PC row that
 * falls back to the shared value, the bill printer kept per PC in the printer store, and device
 * keys kept only in the local settings file. AsPcAsync switches SystemIdentity to a named client
 * PC for one call and then clears it, so the rest of each test runs with no PC name.
 */
using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services;
using BillingApp.Services.MultiSystem;
using static BillingApp.Tests.Shop;

namespace BillingApp.Tests.Repositories;

/// <summary>Settings: shared, per PC and device-local.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class SettingsRepositoryTests
{
    private static readonly IAppSettingsRepository Settings = AppServices.AppSettingsRepository;

    /// <summary>Runs as one named PC of a multi-system shop, then back to a single PC.</summary>
    private static async Task<T> AsPcAsync<T>(string pcName, Func<Task<T>> action)
    {
        // The finally block clears the PC name even when the action throws, so no later code keeps
        // running as this PC.
        SystemIdentity.SetMultiSystem("client", pcName);
        try { return await action(); }
        finally { SystemIdentity.SetMultiSystem("", ""); }
    }

    /// <summary>
    /// An overload for actions with no result, which returns a dummy 0 through the generic version.
    /// </summary>
    private static Task AsPcAsync(string pcName, Func<Task> action) => AsPcAsync(pcName, async () => { await action(); return 0; });

    [Fact]
    public async Task A_shared_setting_reads_0_until_saved_and_then_reads_its_latest_value()
    {
        var key = "RepoTestShared_" + Tag();

        // A key that was never saved reads "0", not an empty string.
        Assert.Equal("0", await Settings.GetValueAsync(key));
        await Settings.SetValueAsync(key, "first");
        await Settings.SetValueAsync(key, "second");

        Assert.Equal("second", await Settings.GetValueAsync(key));
        // A shared value is read the same under any PC name.
        Assert.Equal("second", await AsPcAsync("PC-" + Tag(), () => Settings.GetValueAsync(key))); // shared by every PC
    }

    [Fact]
    public async Task A_per_pc_setting_is_kept_per_pc_and_falls_back_to_the_shared_value()
    {
        // The per-PC storage and fallback asserted below are expected for keys with this name.
        var key = "StickerLabelWidth_" + Tag();
        var pcA = "PC-A-" + Tag();
        var pcB = "PC-B-" + Tag();

        await Settings.SetValueAsync(key, "50");                       // no PC name yet: the shared row
        await AsPcAsync(pcA, () => Settings.SetValueAsync(key, "38"));

        Assert.Equal("38", await AsPcAsync(pcA, () => Settings.GetValueAsync(key)));
        // A PC with no value of its own falls back to the shared 50.
        Assert.Equal("50", await AsPcAsync(pcB, () => Settings.GetValueAsync(key)));
        Assert.Equal("50", await Settings.GetValueAsync(key));
        // GetPcValueAsync reads the stored row for the named PC directly.
        Assert.Equal("38", await AppSettingsRepository.GetPcValueAsync(pcA, key));
    }

    [Fact]
    public async Task A_printer_setting_is_saved_for_this_pc_only()
    {
        var pcA = "PC-A-" + Tag();
        var printer = "Epson TM-T82 " + Tag();

        // The printer name is saved padded with spaces, and each read-back expects it trimmed.
        await AsPcAsync(pcA, () => Settings.SetValueAsync("BillingPrinterName", " " + printer + " "));

        Assert.Equal(printer, await AsPcAsync(pcA, () => Settings.GetValueAsync("BillingPrinterName")));
        // The value lands in SystemPrinterRepository under the bill role for that PC.
        Assert.Equal(printer, await SystemPrinterRepository.GetAsync(pcA, SystemPrinterRepository.RoleBill));
        Assert.NotEqual(printer, await AsPcAsync("PC-B-" + Tag(), () => Settings.GetValueAsync("BillingPrinterName")));
        // Neither another PC nor a run without a PC name sees this printer.
        Assert.NotEqual(printer, await Settings.GetValueAsync("BillingPrinterName"));
    }

    [Fact]
    public async Task A_device_setting_stays_in_the_local_settings_file_and_never_reaches_the_shop_database()
    {
        // An image copy, and this PC's role, name and server address (read before the shop database is connected).
        foreach (var key in new[] { "MultiSystemImageHash_" + Tag(), MultiSystemConfig.LocalRoleSettingKey,
                     MultiSystemConfig.ServerHostOverrideSettingKey, SystemIdentity.NameSettingKey })
        {
            try
            {
                // Unlike a shared key, which reads "0", a device key that was never saved reads an
                // empty string.
                Assert.Equal("", await Settings.GetValueAsync(key));
                await Settings.SetValueAsync(key, "abc123");

                Assert.Equal("abc123", await Settings.GetValueAsync(key));
                Assert.Equal("abc123", LocalSettingsStore.Get(key));
                // Neither the shared settings table nor the per-PC settings table holds a row for
                // the key.
                Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM AppSettings WHERE SettingKey='{key}'"));
                Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM PcSettings WHERE SettingKey='{key}'"));
            }
            finally
            {
                // Clearing the key in finally removes it from the local file even when an
                // assertion fails.
                LocalSettingsStore.Set(key, null);
            }
        }
    }
}
