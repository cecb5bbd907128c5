/*
 * Manages user-defined label columns for the billing grid. The list of definitions and the set
 * currently shown live in static fields and are mirrored into two JSON settings entries.
 * EnsureLoadedAsync must run first to fill both. Each change edits memory, saves, then raises
 * Changed so listeners can rebuild the grid. ReadRow and WriteRow move cell values between a grid
 * row and a bill's JSON keyed by column id, and Parse and Serialize convert that JSON to and from
 * a dictionary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BillingApp.Services;

namespace BillingApp.Helpers;

/// <summary>A label-only spare column on the billing grid. Values ride along in Bill.CustomJson.</summary>
public sealed class BillingCustomColumn
{
    /// <summary>Grid column key; also the CustomJson key embedded in the bill. Never changes.</summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// Shown text; AddAsync and RenameAsync keep it trimmed, 1–40 characters, and unique ignoring
    /// case.
    /// </summary>
    public string Label { get; init; } = "";

    public override string ToString() => Label;
}

public static class BillingCustomColumns
{
    public const string SettingKey = "BillingCustomColumns";
    /// <summary>Which custom columns are currently showing on the grid, as a small JSON array of ids.</summary>
    public const string ShownSettingKey = "BillingGridShownCustomColumns";
    /// <summary>
    /// Every custom id starts with this; loading drops entries without it, and IsCustom uses it to
    /// tell custom grid columns from built-in ones.
    /// </summary>
    public const string Prefix = "cx_";

    /// <summary>
    /// Raised with a null sender after a successful add, rename or show, a hide that removed an id,
    /// and every remove.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Replaced wholesale by EnsureLoadedAsync and edited in place by the other methods.
    /// </summary>
    private static List<BillingCustomColumn> _items = [];
    /// <summary>Ids currently on the grid.</summary>
    private static readonly HashSet<string> _shown = new(StringComparer.Ordinal);

    public static IReadOnlyList<BillingCustomColumn> All => _items;
    public static bool IsShown(string id) => _shown.Contains(id);

    /// <summary>
    /// A null name counts as not custom.
    /// </summary>
    public static bool IsCustom(string columnName) =>
        columnName != null && columnName.StartsWith(Prefix, StringComparison.Ordinal);

    public static async Task EnsureLoadedAsync()
    {
        var raw = await AppServices.AppSettingsRepository.GetValueAsync(SettingKey);
        var list = new List<BillingCustomColumn>();
        try
        {
            // Blank or non-array settings leave the list empty; malformed JSON lands in the catch.
            if (!string.IsNullOrWhiteSpace(raw) &&
                JsonNode.Parse(raw) is JsonArray arr)
            {
                foreach (var node in arr)
                {
                    if (node is not JsonObject obj) continue;
                    var id = obj["id"]?.ToString() ?? "";
                    var label = obj["label"]?.ToString() ?? "";
                    // Entries without the prefix or with an empty label are skipped silently.
                    if (IsCustom(id) && label.Length > 0)
                        list.Add(new BillingCustomColumn { Id = id, Label = label });
                }
            }
        }
        catch
        {
            // Any parse failure discards partial results, so a corrupt setting yields no columns
            // rather than an error.
            list.Clear();
        }
        // Assigned before the shown ids are read, because that filter checks against the new list.
        _items = list;

        var shownRaw = await AppServices.AppSettingsRepository.GetValueAsync(ShownSettingKey);
        _shown.Clear();
        try
        {
            if (!string.IsNullOrWhiteSpace(shownRaw) && JsonNode.Parse(shownRaw) is JsonArray shownArr)
            {
                foreach (var node in shownArr)
                {
                    var id = node?.ToString() ?? "";
                    if (_items.Any(c => c.Id == id)) _shown.Add(id);   // drop ids for deleted columns
                }
            }
        }
        catch
        {
            // As above, a bad shown list means no columns are shown, not a partly filled set.
            _shown.Clear();
        }
    }

    /// <summary>Put columns on the billing grid. Unknown ids are ignored, and already-shown ones are
    /// left as they are.</summary>
    public static async Task ShowOnGridAsync(IEnumerable<string> ids)
    {
        var changed = false;
        foreach (var id in ids)
            if (_items.Any(c => c.Id == id) && _shown.Add(id)) changed = true;
        if (!changed) return;
        await SaveShownAsync();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Hide one from the grid only — its definition in the list stays untouched.</summary>
    public static async Task HideFromGridAsync(string id)
    {
        // Unknown or already hidden ids cause no save and no event.
        if (!_shown.Remove(id)) return;
        await SaveShownAsync();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static async Task<string?> AddAsync(string label)
    {
        label = label.Trim();
        if (label.Length == 0) return "Enter a column name.";
        if (label.Length > 40) return "Use 40 characters or fewer.";
        // "vehicle no" is rejected when "Vehicle No" exists, since the comparison ignores case.
        if (_items.Any(c => string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase)))
            return "That column is already in the list.";
        // The id is built before the add, so NextId sees only existing ids.
        var id = NextId(label);
        _items.Add(new BillingCustomColumn { Id = id, Label = label });
        await SaveAsync();
        Changed?.Invoke(null, EventArgs.Empty);
        return null;
    }

    public static async Task<string?> RenameAsync(string id, string label)
    {
        label = label.Trim();
        if (label.Length == 0) return "Enter a column name.";
        if (label.Length > 40) return "Use 40 characters or fewer.";
        var col = _items.FirstOrDefault(c => c.Id == id);
        if (col == null) return "That column is no longer in the list.";
        if (_items.Any(c => c.Id != id && string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase)))
            return "That column is already in the list.";
        var i = _items.IndexOf(col);
        // A new instance replaces the old because Label is init-only; id and list position stay,
        // so values saved on bills still match.
        _items[i] = new BillingCustomColumn { Id = id, Label = label };
        await SaveAsync();
        Changed?.Invoke(null, EventArgs.Empty);
        return null;
    }

    public static async Task RemoveAsync(string id)
    {
        // An unknown id removes nothing, yet both settings are still rewritten and Changed still
        // fires.
        _items.RemoveAll(c => c.Id == id);
        _shown.Remove(id);
        await SaveAsync();
        await SaveShownAsync();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Values keyed by column id, ready to embed in Bill.CustomJson.</summary>
    public static Dictionary<string, string> ReadRow(System.Windows.Forms.DataGridViewRow row)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in _items)
            if (row.DataGridView?.Columns.Contains(c.Id) == true)
                result[c.Id] = row.Cells[c.Id].Value?.ToString()?.Trim() ?? "";
        return result;
    }

    /// <summary>Restore values saved on a bill back onto the grid's custom columns. Ids that don't
    /// match a current column are skipped.</summary>
    public static void WriteRow(System.Windows.Forms.DataGridViewRow row, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            // A JSON value that isn't an object is ignored, and malformed JSON is swallowed by the
            // empty catch.
            if (JsonNode.Parse(json) is not JsonObject obj) return;
            foreach (var kv in obj)
                if (row.DataGridView?.Columns.Contains(kv.Key) == true)
                    row.Cells[kv.Key].Value = kv.Value?.ToString() ?? "";
        }
        catch { }
    }

    /// <summary>Parse CustomJson into a dictionary.</summary>
    public static IReadOnlyDictionary<string, string>? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj) return null;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in obj)
                d[kv.Key] = kv.Value?.ToString() ?? "";
            // An empty object returns null, the same as blank input.
            return d.Count == 0 ? null : d;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An empty map gives "" instead of "{}", which Parse reads back as null.
    /// </summary>
    public static string Serialize(IReadOnlyDictionary<string, string> extra) =>
        extra.Count == 0 ? "" : JsonSerializer.Serialize(extra);

    private static async Task SaveAsync()
    {
        var arr = new JsonArray();
        foreach (var c in _items)
            arr.Add(new JsonObject { ["id"] = c.Id, ["label"] = c.Label });
        await AppServices.AppSettingsRepository.SetValueAsync(SettingKey, arr.ToJsonString());
    }

    private static async Task SaveShownAsync()
    {
        var arr = new JsonArray();
        // Ids are written in list order, not the order they were shown.
        foreach (var id in _items.Select(c => c.Id).Where(_shown.Contains))
            arr.Add(id);
        await AppServices.AppSettingsRepository.SetValueAsync(ShownSettingKey, arr.ToJsonString());
    }

    private static string NextId(string label)
    {
        // "Vehicle No." becomes "vehicle_no"; a label with no a–z or 0–9 characters leaves an
        // empty slug.
        var slug = Regex.Replace(label.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        if (slug.Length == 0) slug = "field";
        // Long slugs are cut to 24 characters and any trailing underscore left by the cut is
        // removed.
        if (slug.Length > 24) slug = slug[..24].Trim('_');
        var id = Prefix + slug;
        var n = 2;
        // "Vehicle No" after "Vehicle No." has the same slug, so it gets "cx_vehicle_no_2", then
        // _3, and so on.
        while (_items.Any(c => c.Id == id))
            id = $"{Prefix}{slug}_{n++}";
        return id;
    }
}
