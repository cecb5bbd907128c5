/*
 * Persists the bill report grid's column widths, one settings entry per row of the Columns table.
 * LoadWidthsAsync turns stored text into a map from column key to width, and SaveWidthsAsync
 * writes every column back from such a map. GetWidth reads one width for layout. The two events
 * let the report grid and the Settings screen hear about each other's width changes; the side that
 * changed widths calls its matching Notify method.
 */
using System.Globalization;
using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>
/// Column widths of the bill report grid, stored in app settings.
/// </summary>
public static class BillReportGridColumnSettings
{
    /// <summary>
    /// Describes one report column: Key is both the grid column key and the key in width maps, and
    /// SettingKey names its stored entry.
    /// </summary>
    public sealed class ColumnSpec
    {
        public required string Key { get; init; }
        public required string DisplayName { get; init; }
        public required string SettingKey { get; init; }
        public int DefaultWidth { get; init; }
        public int DefaultMinWidth { get; init; }
    }

    /// <summary>
    /// Load and save walk this array in order; GetWidth takes the first match, so Key values need
    /// to be unique.
    /// </summary>
    public static readonly ColumnSpec[] Columns =
    [
        new() { Key = "InvoiceNo", DisplayName = "Invoice No.", SettingKey = "BillReportColWidth_InvoiceNo", DefaultWidth = 124, DefaultMinWidth = 70 },
        new() { Key = "BlockNo", DisplayName = "Block No.", SettingKey = "BillReportColWidth_BlockNo", DefaultWidth = 76, DefaultMinWidth = 48 },
        new() { Key = "Mobile", DisplayName = "Mobile", SettingKey = "BillReportColWidth_Mobile", DefaultWidth = 132, DefaultMinWidth = 80 },
        new() { Key = "Amount", DisplayName = "Amount (₹)", SettingKey = "BillReportColWidth_Amount", DefaultWidth = 108, DefaultMinWidth = 70 },
        new() { Key = "BillDate", DisplayName = "Bill date", SettingKey = "BillReportColWidth_BillDate", DefaultWidth = 148, DefaultMinWidth = 90 },
        new() { Key = "Status", DisplayName = "Status", SettingKey = "BillReportColWidth_Status", DefaultWidth = 104, DefaultMinWidth = 64 },
        new() { Key = "Credit", DisplayName = "Credit", SettingKey = "BillReportColWidth_Credit", DefaultWidth = 72, DefaultMinWidth = 44 },
        new() { Key = "SpecialPrice", DisplayName = "Special price", SettingKey = "BillReportColWidth_SpecialPrice", DefaultWidth = 108, DefaultMinWidth = 70 },
        new() { Key = "ParentBill", DisplayName = "Parent bill", SettingKey = "BillReportColWidth_ParentBill", DefaultWidth = 124, DefaultMinWidth = 70 },
        new() { Key = "BillType", DisplayName = "Bill type", SettingKey = "BillReportColWidth_BillType", DefaultWidth = 92, DefaultMinWidth = 56 },
        new() { Key = "EditRemarks", DisplayName = "Edit remarks", SettingKey = "BillReportColWidth_EditRemarks", DefaultWidth = 168, DefaultMinWidth = 80 },
        new() { Key = "ReplacedBy", DisplayName = "Replaced by", SettingKey = "BillReportColWidth_ReplacedBy", DefaultWidth = 124, DefaultMinWidth = 70 },
        new() { Key = "LastUpdated", DisplayName = "Last updated", SettingKey = "BillReportColWidth_LastUpdated", DefaultWidth = 148, DefaultMinWidth = 90 },
        new() { Key = "PaymentMode", DisplayName = "Payment mode", SettingKey = "BillReportColWidth_PaymentMode", DefaultWidth = 108, DefaultMinWidth = 70 },
    ];

    public static async Task<Dictionary<string, int>> LoadWidthsAsync()
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var spec in Columns)
        {
            var raw = await AppServices.AppSettingsRepository.GetValueAsync(spec.SettingKey);
            // Stored values are held to 30–500 regardless of each column's DefaultMinWidth: "800"
            // loads as 500 and "10" as 30, while an empty or non-numeric entry gives DefaultWidth.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var w))
                result[spec.Key] = Math.Clamp(w, 30, 500);
            else
                result[spec.Key] = spec.DefaultWidth;
        }

        return result;
    }

    public static async Task SaveWidthsAsync(IReadOnlyDictionary<string, int> widths)
    {
        foreach (var spec in Columns)
        {
            // A key missing from the map saves the column's default, so every column's entry is
            // rewritten on each save.
            var w = widths.TryGetValue(spec.Key, out var value) ? value : spec.DefaultWidth;
            // The same 30–500 bounds as loading, so saved values load back unchanged.
            w = Math.Clamp(w, 30, 500);
            await AppServices.AppSettingsRepository.SetValueAsync(spec.SettingKey, w.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static int GetWidth(IReadOnlyDictionary<string, int> widths, string columnKey)
    {
        var spec = Columns.FirstOrDefault(c => c.Key == columnKey);
        if (spec == null)
            return 90;
        return widths.TryGetValue(columnKey, out var w) ? w : spec.DefaultWidth;
    }

    /// <summary>Raised when widths move on the main report grid.</summary>
    public static event EventHandler? WidthsChangedFromReport;

    /// <summary>Raised when widths move in Settings.</summary>
    public static event EventHandler? WidthsChangedFromSettings;

    /// <summary>
    /// Raised with a null sender because the class is static; with no subscribers nothing happens.
    /// </summary>
    internal static void NotifyWidthsChangedFromReport() =>
        WidthsChangedFromReport?.Invoke(null, EventArgs.Empty);

    internal static void NotifyWidthsChangedFromSettings() =>
        WidthsChangedFromSettings?.Invoke(null, EventArgs.Empty);
}
