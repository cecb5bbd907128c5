using BillingApp.Database;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;
using BillingApp.Services.MultiSystem;
using static BillingApp.Tests.Repositories.RepoTestData;

namespace BillingApp.Tests.Repositories;

/// <summary>Settings (shared, per PC, device-local) and the users' sign-in data.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class SettingsRepositoryTests
{
    private static readonly IAppSettingsRepository Settings = AppServices.AppSettingsRepository;

    /// <summary>Runs as one named PC of a multi-system shop, then back to a single PC.</summary>
    private static async Task<T> AsPcAsync<T>(string pcName, Func<Task<T>> action)
    {
        SystemIdentity.SetMultiSystem("client", pcName);
        try { return await action(); }
        finally { SystemIdentity.SetMultiSystem("", ""); }
    }

    private static Task AsPcAsync(string pcName, Func<Task> action) => AsPcAsync(pcName, async () => { await action(); return 0; });

    [Fact]
    public async Task A_shared_setting_reads_0_until_saved_and_then_reads_its_latest_value()
    {
        var key = "RepoTestShared_" + Tag();

        Assert.Equal("0", await Settings.GetValueAsync(key));
        await Settings.SetValueAsync(key, "first");
        await Settings.SetValueAsync(key, "second");

        Assert.Equal("second", await Settings.GetValueAsync(key));
        Assert.Equal("second", await AsPcAsync("PC-" + Tag(), () => Settings.GetValueAsync(key))); // shared by every PC
    }

    [Fact]
    public async Task A_per_pc_setting_is_kept_per_pc_and_falls_back_to_the_shared_value()
    {
        var key = "StickerLabelWidth_" + Tag();
        var pcA = "PC-A-" + Tag();
        var pcB = "PC-B-" + Tag();

        await Settings.SetValueAsync(key, "50");                       // no PC name yet: the shared row
        await AsPcAsync(pcA, () => Settings.SetValueAsync(key, "38"));

        Assert.Equal("38", await AsPcAsync(pcA, () => Settings.GetValueAsync(key)));
        Assert.Equal("50", await AsPcAsync(pcB, () => Settings.GetValueAsync(key)));
        Assert.Equal("50", await Settings.GetValueAsync(key));
        Assert.Equal("38", await AppSettingsRepository.GetPcValueAsync(pcA, key));
    }

    [Fact]
    public async Task A_printer_setting_is_saved_for_this_pc_only()
    {
        var pcA = "PC-A-" + Tag();
        var printer = "Epson TM-T82 " + Tag();

        await AsPcAsync(pcA, () => Settings.SetValueAsync("BillingPrinterName", " " + printer + " "));

        Assert.Equal(printer, await AsPcAsync(pcA, () => Settings.GetValueAsync("BillingPrinterName")));
        Assert.Equal(printer, await SystemPrinterRepository.GetAsync(pcA, SystemPrinterRepository.RoleBill));
        Assert.NotEqual(printer, await AsPcAsync("PC-B-" + Tag(), () => Settings.GetValueAsync("BillingPrinterName")));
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
                Assert.Equal("", await Settings.GetValueAsync(key));
                await Settings.SetValueAsync(key, "abc123");

                Assert.Equal("abc123", await Settings.GetValueAsync(key));
                Assert.Equal("abc123", LocalSettingsStore.Get(key));
                Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM AppSettings WHERE SettingKey='{key}'"));
                Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM PcSettings WHERE SettingKey='{key}'"));
            }
            finally
            {
                LocalSettingsStore.Set(key, null);
            }
        }
    }

    [Fact]
    public async Task A_user_saves_with_sign_in_data_is_found_by_trimmed_name_and_updates()
    {
        var users = AppServices.UserRepository;
        var name = "cashier_" + Tag();
        var id = await users.InsertAsync(new User { Username = " " + name + " ", PasswordHash = "PORTAL:abc", Role = "Cashier", IsActive = true, CreatedDate = new DateTime(2024, 3, 5, 8, 0, 0) });

        var saved = await users.GetByUsernameAsync(name + " ");
        Assert.Equal((id, name, "PORTAL:abc", "Cashier", true, false, new DateTime(2024, 3, 5, 8, 0, 0)),
            (saved!.UserId, saved.Username, saved.PasswordHash, saved.Role, saved.IsActive, saved.IsApproved, saved.CreatedDate));
        Assert.Null(await users.GetByUsernameAsync(name + "x"));

        saved.Role = "Admin";
        saved.IsApproved = true;
        Assert.Equal(1, await users.UpdateAsync(saved));
        Assert.Equal(1, await users.UpdatePasswordHashAsync(id, "PORTAL:def"));
        Assert.Equal(1, await users.UpdateLastLoginAsync(id));
        var updated = await users.GetByIdAsync(id);
        Assert.Equal(("Admin", true, "PORTAL:def"), (updated!.Role, updated.IsApproved, updated.PasswordHash));
        Assert.Contains(await users.GetAllUsersAsync(), u => u.UserId == id);
        Assert.IsType<string>(Scalar($"SELECT LastLoginDate FROM Users WHERE UserId={id}"));
    }

    [Fact]
    public async Task A_second_user_with_the_same_name_is_refused()
    {
        var users = AppServices.UserRepository;
        var name = "owner_" + Tag();
        await users.InsertAsync(new User { Username = name, PasswordHash = "x", Role = "Admin", IsActive = true, CreatedDate = DateTime.Now });

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => users.InsertAsync(new User { Username = name, PasswordHash = "y", Role = "Cashier", CreatedDate = DateTime.Now }));

        Assert.True(DbErrors.IsConstraintViolation(ex));
        Assert.Equal("Admin", (await users.GetByUsernameAsync(name))!.Role);
    }
}
