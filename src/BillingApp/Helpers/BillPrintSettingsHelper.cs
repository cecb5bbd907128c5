using BillingApp.Repositories;

namespace BillingApp.Helpers;

/// <summary>AppSettings flags that control what prints under the bill table.</summary>
public static class BillPrintSettingsHelper
{
    public const string PrintPaidBalanceOnBillKey = "PrintPaidBalanceOnBill";
    public const string LegacyPrintDueAmountKey = "PrintDueAmountInBill";

    /// <summary>
    /// Paid amount + unpaid balance. Default on; migrates from PrintDueAmountInBill when set.
    /// </summary>
    public static async Task<bool> GetPrintPaidBalanceOnBillAsync(IAppSettingsRepository repo)
    {
        var raw = await repo.GetValueAsync(PrintPaidBalanceOnBillKey);
        // Any non-blank value other than "0" means on. The legacy key is read only when the new
        // key is blank, and a blank legacy key also means on.
        if (!string.IsNullOrWhiteSpace(raw))
            return raw != "0";

        var legacy = await repo.GetValueAsync(LegacyPrintDueAmountKey);
        return string.IsNullOrWhiteSpace(legacy) || legacy != "0";
    }
}
