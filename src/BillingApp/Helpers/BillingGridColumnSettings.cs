/*
 * Persists the billing grid's column widths, one settings entry per row of the Columns table.
 * LoadWidthsAsync turns stored text into a map from column key to width, and SaveWidthsAsync
 * writes every column back from such a map. Both hold each width between that column's
 * DefaultMinWidth and 600. GetWidth reads one width for layout. The events let the Billing screen
 * and Settings hear about each other's width changes through the matching Notify method.
 */
using System.Globalization;
using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>
/// Column widths of the billing grid, stored in app settings.
/// </summary>
public static class BillingGridColumnSettings
{
    /// <summary>Global app setting: whether the Stock column shows on the billing grid.</summary>
    public const string ShowStockSettingKey = "ShowStockInBillingGrid";
    /// <summary>Global app setting: whether the ItemCode column shows on the billing grid.</summary>
    public const string ShowItemCodeSettingKey = "ShowItemCodeInBillingGrid";
    /// <summary>Global app setting: whether the ProductNameEnglish column shows on the billing grid.</summary>
    public const string ShowEnglishNameSettingKey = "ShowEnglishNameInBillingGrid";
    /// <summary>Global app setting: whether the ProductName (Tamil/primary) column shows on the billing grid.</summary>
    public const string ShowTamilNameSettingKey = "ShowTamilNameInBillingGrid";

    /// <summary>
    /// One billing column: Key is the grid column key and width-map key, SettingKey its stored
    /// entry, and DefaultMinWidth the lower clamp bound.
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
    /// Load and save walk this array in order, and GetWidth takes the first match, so Key values
    /// need to be unique.
    /// </summary>
    public static readonly ColumnSpec[] Columns =
    [
        new() { Key = "ProductNameEnglish", DisplayName = "English name", SettingKey = "BillingColWidth_ProductNameEnglish", DefaultWidth = 200, DefaultMinWidth = 120 },
        new() { Key = "ProductName", DisplayName = "Tamil name / Product name", SettingKey = "BillingColWidth_ProductName", DefaultWidth = 280, DefaultMinWidth = 140 },
        new() { Key = "ItemCode", DisplayName = "Item Code", SettingKey = "BillingColWidth_ItemCode", DefaultWidth = 90, DefaultMinWidth = 60 },
        new() { Key = "Stock", DisplayName = "Stock", SettingKey = "BillingColWidth_Stock", DefaultWidth = 60, DefaultMinWidth = 48 },
        new() { Key = "Unit", DisplayName = "Unit", SettingKey = "BillingColWidth_Unit", DefaultWidth = 56, DefaultMinWidth = 44 },
        new() { Key = "PurchasePrice", DisplayName = "Purchase Price (PP)", SettingKey = "BillingColWidth_PurchasePrice", DefaultWidth = 72, DefaultMinWidth = 56 },
        new() { Key = "MRP", DisplayName = "MRP", SettingKey = "BillingColWidth_MRP", DefaultWidth = 72, DefaultMinWidth = 56 },
        new() { Key = "GstCgstPct", DisplayName = "CGST %", SettingKey = "BillingColWidth_GstCgstPct", DefaultWidth = 52, DefaultMinWidth = 44 },
        new() { Key = "GstSgstPct", DisplayName = "SGST %", SettingKey = "BillingColWidth_GstSgstPct", DefaultWidth = 52, DefaultMinWidth = 44 },
        new() { Key = "HsnCode", DisplayName = "HSN", SettingKey = "BillingColWidth_HsnCode", DefaultWidth = 72, DefaultMinWidth = 56 },
        new() { Key = "Sp", DisplayName = "SP (special price)", SettingKey = "BillingColWidth_Sp", DefaultWidth = 180, DefaultMinWidth = 140 },
        new() { Key = "Qty", DisplayName = "Qty", SettingKey = "BillingColWidth_Qty", DefaultWidth = 64, DefaultMinWidth = 48 },
        new() { Key = "Total", DisplayName = "Total", SettingKey = "BillingColWidth_Total", DefaultWidth = 100, DefaultMinWidth = 72 },
        new() { Key = "Act", DisplayName = "Actions", SettingKey = "BillingColWidth_Act", DefaultWidth = 76, DefaultMinWidth = 68 },
    ];

    public static async Task<Dictionary<string, int>> LoadWidthsAsync()
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var spec in Columns)
        {
            var raw = await AppServices.AppSettingsRepository.GetValueAsync(spec.SettingKey);
            // The floor is per column: for Sp, "100" loads as 140 and "900" as 600, while for Qty
            // "30" loads as 48; non-numeric or empty text gives DefaultWidth.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var w))
                result[spec.Key] = Math.Clamp(w, spec.DefaultMinWidth, 600);
            else
                result[spec.Key] = spec.DefaultWidth;
        }
        return result;
    }

    public static async Task SaveWidthsAsync(IReadOnlyDictionary<string, int> widths)
    {
        foreach (var spec in Columns)
        {
            // A missing key saves the default, so every column's entry is rewritten on each save.
            var w = widths.TryGetValue(spec.Key, out var value) ? value : spec.DefaultWidth;
            // Uses the same bounds as loading, so a saved width loads back unchanged.
            w = Math.Clamp(w, spec.DefaultMinWidth, 600);
            await AppServices.AppSettingsRepository.SetValueAsync(spec.SettingKey, w.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static int GetWidth(IReadOnlyDictionary<string, int> widths, string columnKey)
    {
        var spec = Columns.FirstOrDefault(c => c.Key == columnKey);
        // A key not in Columns, such as a custom column id, gets 60 instead of an exception.
        if (spec == null)
            return 60;
        return widths.TryGetValue(columnKey, out var w) ? w : spec.DefaultWidth;
    }

    /// <summary>Raised when widths move on the Billing screen.</summary>
    public static event EventHandler? WidthsChangedFromBilling;

    /// <summary>Raised when widths move in Settings.</summary>
    public static event EventHandler? WidthsChangedFromSettings;

    /// <summary>
    /// Raised with a null sender because the class is static; with no subscribers nothing happens.
    /// </summary>
    internal static void NotifyWidthsChangedFromBilling() =>
        WidthsChangedFromBilling?.Invoke(null, EventArgs.Empty);

    internal static void NotifyWidthsChangedFromSettings() =>
        WidthsChangedFromSettings?.Invoke(null, EventArgs.Empty);
}
