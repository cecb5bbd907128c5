/*
 * Keeps running document-number counters and their prefixes as text in app settings. LoadAsync
 * reads a counter and its prefix. It replaces a missing, unparsable or below-1 counter with the
 * fallback, which is never less than 1, and an empty prefix with the default. SaveAsync writes
 * both back. ReserveFormattedAsync hands out the current number and stores the one after it, and
 * Format joins the trimmed prefix to the number.
 */
using System.Globalization;
using BillingApp.Repositories;

namespace BillingApp.Helpers;

/// <summary>Invoice, sales-return (credit note), and cancelled-bill number sequences stored in AppSettings.</summary>
public static class BillDocumentNumbers
{
    public const string InvoiceNextKey = "InvoiceNumberNext";
    public const string SalesReturnNextKey = "SalesReturnNumberNext";
    public const string SalesReturnPrefixKey = "SalesReturnNumberPrefix";
    public const string SalesReturnDefaultPrefix = "SR";

    public const string CancelledNextKey = "CancelledBillNumberNext";
    public const string CancelledPrefixKey = "CancelledBillNumberPrefix";
    public const string CancelledDefaultPrefix = "CA";

    public const string ReuseCancelledReturnedBillNumbersKey = "ReuseCancelledReturnedBillNumbers";
    public const string ReusableInvoiceNumberPoolKey = "ReusableInvoiceNumberPool";

    public static async Task<(int Next, string Prefix)> LoadAsync(
        IAppSettingsRepository settings,
        string nextKey,
        string prefixKey,
        string defaultPrefix,
        int fallbackNext = 1)
    {
        var nextRaw = (await settings.GetValueAsync(nextKey)).Trim();
        // Stored "abc", "0" or "-3" all fall back, and a fallbackNext of 0 or below still gives 1
        // through Math.Max.
        var next = int.TryParse(nextRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 1
            ? n
            : Math.Max(1, fallbackNext);

        var prefix = (await settings.GetValueAsync(prefixKey)).Trim();
        if (prefix.Length == 0)
            prefix = defaultPrefix;

        return (next, prefix);
    }

    public static async Task SaveAsync(
        IAppSettingsRepository settings,
        string nextKey,
        string prefixKey,
        int next,
        string prefix)
    {
        // The same floor LoadAsync applies, so a saved counter always reads back unchanged.
        if (next < 1)
            throw new ArgumentOutOfRangeException(nameof(next), "Next number must be at least 1.");

        await settings.SetValueAsync(nextKey, next.ToString(CultureInfo.InvariantCulture));
        // A null prefix is stored as empty, which LoadAsync later replaces with the caller's
        // default prefix.
        await settings.SetValueAsync(prefixKey, (prefix ?? "").Trim());
    }

    public static async Task<string> ReserveFormattedAsync(
        IAppSettingsRepository settings,
        string nextKey,
        string prefixKey,
        string defaultPrefix)
    {
        var (next, prefix) = await LoadAsync(settings, nextKey, prefixKey, defaultPrefix);
        // The incremented counter is stored before formatting, so a stored 15 returns "CA15" (with
        // the default cancelled prefix) and leaves 16 for the next caller.
        await settings.SetValueAsync(nextKey, (next + 1).ToString(CultureInfo.InvariantCulture));
        return Format(prefix, next);
    }

    public static string Format(string? prefix, int number)
    {
        var p = (prefix ?? "").Trim();
        var num = number.ToString(CultureInfo.InvariantCulture);
        // With an empty prefix the result is the bare number, e.g. "42"; otherwise the two are
        // joined with no separator.
        return p.Length == 0 ? num : p + num;
    }
}
