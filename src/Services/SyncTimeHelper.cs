using System.Globalization;

namespace BillingApp.Services;

/// <summary>
/// UTC times of the catalog sync, in the form the sync server sends and expects:
/// <c>yyyy-MM-dd HH:mm:ss</c>.
/// </summary>
public static class SyncTimeHelper
{
    private const string Format = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Download everything: the <c>since_utc</c> for a sync that has never run.</summary>
    private const string Epoch = "1970-01-01 00:00:00";

    /// <summary>The current UTC time.</summary>
    public static string UtcNowString() => DateTime.UtcNow.ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>
    /// The latest of the server times given (blank or unreadable ones are skipped), to store as the
    /// sync watermark. The current UTC time when none can be read.
    /// </summary>
    public static string PickLatestServerTime(params string?[] serverTimes)
    {
        DateTime? latest = null;
        foreach (var raw in serverTimes)
            if (TryParseUtc(raw, out var t) && (latest is null || t > latest))
                latest = t;
        return latest?.ToString(Format, CultureInfo.InvariantCulture) ?? UtcNowString();
    }

    /// <summary>
    /// The <c>since_utc</c> to ask the server for changes from, out of the stored watermark:
    /// the watermark itself, or the epoch (a full download) when none is stored or it cannot be read.
    /// </summary>
    public static string GetDownloadSinceUtc(string? watermark) =>
        TryParseUtc(watermark, out var t) ? t.ToString(Format, CultureInfo.InvariantCulture) : Epoch;

    /// <summary>Reads a server time; one without a zone is UTC.</summary>
    private static bool TryParseUtc(string? raw, out DateTime utc) =>
        DateTime.TryParse(raw?.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
}
