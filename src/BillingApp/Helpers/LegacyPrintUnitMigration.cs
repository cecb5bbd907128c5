using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>
/// Billing once had one "print unit" flag (PrintUnitOnBillingGrid) for the grid, the preview and the printed bill.
/// The preview and the printed bill now have flags of their own; once, they take the value of the old flag so a
/// shop keeps what it had. A missing setting reads as "0", so a marker records that the copy was made.
/// </summary>
public static class LegacyPrintUnitMigration
{
    private const string DoneKey = "PrintUnitSingleFlagMigrated";

    public static async Task TryMigrateFromSingleFlagAsync()
    {
        var settings = AppServices.AppSettingsRepository;
        if (await settings.GetValueAsync(DoneKey) == "1")
            return;

        if (await settings.GetValueAsync("PrintUnitOnBillingGrid") == "1")
        {
            await settings.SetValueAsync("PrintUnitOnReceiptPreview", "1");
            await settings.SetValueAsync("PrintUnitOnBillPrint", "1");
        }
        await settings.SetValueAsync(DoneKey, "1");
    }
}
