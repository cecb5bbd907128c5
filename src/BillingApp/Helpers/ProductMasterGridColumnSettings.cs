/*
 * Stores which columns the Products and Stock availability grids show and what their headers say,
 * as two entries per column in the app settings store. LoadAsync reads both keys for each spec in
 * Columns into a ColumnLayout and falls back to the spec defaults for blank values. SaveAsync
 * writes both keys for every spec and then raises LayoutChanged. GetCaption and IsVisible answer
 * for a single key against a loaded layout, including keys missing from it.
 */
using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>
/// Column visibility and header captions for Products and Stock availability grids.
/// </summary>
public static class ProductMasterGridColumnSettings
{
    public sealed class ColumnSpec
    {
        public required string Key { get; init; }
        public required string DefaultCaption { get; init; }
        /// <summary>
        /// Unit is the only spec with DefaultVisible false, so it starts hidden until a saved value
        /// says otherwise.
        /// </summary>
        public bool DefaultVisible { get; init; } = true;

        /// <summary>When false, column may be absent from a grid.</summary>
        public bool AlwaysPresent { get; init; } = true;
    }

    public sealed class ColumnLayout
    {
        /// <summary>Key → visible.</summary>
        public Dictionary<string, bool> Visible { get; } = new(StringComparer.Ordinal);

        /// <summary>Key → header text (defaults from <see cref="ColumnSpec.DefaultCaption"/>).</summary>
        public Dictionary<string, string> Captions { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Array order is the order in which specs are loaded and saved. Keys are matched
    /// case-sensitively because both layout dictionaries use ordinal comparison.
    /// </summary>
    public static readonly ColumnSpec[] Columns =
    {
        new() { Key = "ProductName", DefaultCaption = "Product Name" },
        new() { Key = "ProductNameEnglish", DefaultCaption = "English" },
        new() { Key = "BarcodeNumber", DefaultCaption = "Barcode" },
        new() { Key = "ColBarcodePreview", DefaultCaption = "Barcode preview" },
        new() { Key = "ItemCode", DefaultCaption = "Item Code" },
        new() { Key = "QuickAddFlag", DefaultCaption = "Q" },
        new() { Key = "Unit", DefaultCaption = "Unit", DefaultVisible = false },
        new() { Key = "PackedDate", DefaultCaption = "Packed" },
        new() { Key = "ExpiryDate", DefaultCaption = "Expiry" },
        new() { Key = "MRP", DefaultCaption = "MRP" },
        new() { Key = "SpecialPrice", DefaultCaption = "SP" },
        new() { Key = "BasicCost", DefaultCaption = "Basic Cost" },
        new() { Key = "NetCost", DefaultCaption = "Net Cost" },
        new() { Key = "HsnCode", DefaultCaption = "HSN", AlwaysPresent = false },
        new() { Key = "CgstPct", DefaultCaption = "CGST%", AlwaysPresent = false },
        new() { Key = "SgstPct", DefaultCaption = "SGST%", AlwaysPresent = false },
        new() { Key = "IgstPct", DefaultCaption = "IGST%", AlwaysPresent = false },
        new() { Key = "PurchasePrice", DefaultCaption = "Purchase" },
        new() { Key = "StockQty", DefaultCaption = "Stock" }
    };

    /// <summary>
    /// For example, key StockQty is stored as ProductMasterColVisible_StockQty and
    /// ProductMasterColCaption_StockQty.
    /// </summary>
    public static string VisibleSettingKey(string columnKey) => "ProductMasterColVisible_" + columnKey;
    public static string CaptionSettingKey(string columnKey) => "ProductMasterColCaption_" + columnKey;

    /// <summary>Raised after <see cref="SaveAsync"/> (e.g. rename headers without reopening).</summary>
    public static event EventHandler? LayoutChanged;

    public static async Task<ColumnLayout> LoadAsync()
    {
        var layout = new ColumnLayout();
        foreach (var spec in Columns)
        {
            // The reads are awaited one after another, two per column, so loading the 19 specs
            // makes 38 settings reads.
            var v = await AppServices.AppSettingsRepository.GetValueAsync(VisibleSettingKey(spec.Key));
            // Only exactly "1" after trimming means visible. "0", "true" or any other text hides
            // the column, and a blank value uses the default.
            layout.Visible[spec.Key] = string.IsNullOrWhiteSpace(v)
                ? spec.DefaultVisible
                : v.Trim() == "1";

            var c = await AppServices.AppSettingsRepository.GetValueAsync(CaptionSettingKey(spec.Key));
            layout.Captions[spec.Key] = string.IsNullOrWhiteSpace(c)
                ? spec.DefaultCaption
                : c.Trim();
        }
        return layout;
    }

    public static async Task SaveAsync(ColumnLayout layout)
    {
        foreach (var spec in Columns)
        {
            // Keys missing from the layout are saved with their defaults, so both settings end up
            // written for every spec. Layout entries for keys outside Columns are ignored.
            var visible = layout.Visible.TryGetValue(spec.Key, out var v) ? v : spec.DefaultVisible;
            await AppServices.AppSettingsRepository.SetValueAsync(
                VisibleSettingKey(spec.Key), visible ? "1" : "0");

            var caption = layout.Captions.TryGetValue(spec.Key, out var c) && !string.IsNullOrWhiteSpace(c)
                ? c.Trim()
                : spec.DefaultCaption;
            await AppServices.AppSettingsRepository.SetValueAsync(
                CaptionSettingKey(spec.Key), caption);
        }
        // Sender is null because the class is static. The event fires only after all writes
        // finish, and not at all if a write throws.
        LayoutChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Header text for a column; falls back to <paramref name="runtimeDefault"/>, then the default caption, when nothing is stored.</summary>
    public static string GetCaption(ColumnLayout layout, string key, string? runtimeDefault = null)
    {
        if (layout.Captions.TryGetValue(key, out var c) && !string.IsNullOrWhiteSpace(c))
            return c;

        // This is reached when no non-blank caption is stored. For example, GetCaption(layout,
        // "Extra") returns "Extra" for an unknown key. A layout from LoadAsync holds a non-blank
        // caption for every spec, so for those keys the stored caption always wins over
        // runtimeDefault.
        var spec = Columns.FirstOrDefault(x => x.Key == key);
        return runtimeDefault ?? spec?.DefaultCaption ?? key;
    }

    public static bool IsVisible(ColumnLayout layout, string key)
    {
        if (layout.Visible.TryGetValue(key, out var v))
            return v;
        // Unknown keys count as visible, so a column absent from Columns stays shown.
        var spec = Columns.FirstOrDefault(x => x.Key == key);
        return spec?.DefaultVisible ?? true;
    }
}
