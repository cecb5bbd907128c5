/*
 * Wraps one server endpoint for invoice and sticker design templates. Every request goes through
 * PostAsync, which adds the session token, and replies are read leniently by the small JSON
 * readers at the end, which accept numbers or numeric strings and drop rows without a positive id.
 * MineAsync keeps this installation's designs in two shared static fields for two minutes, and
 * each successful save, delete or assignment change clears that cache. For a super admin,
 * LoadMineAsync also finds this business among the installations by licence or shop name and picks
 * designs from its assignment, with fallbacks when a kind ends up empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BillingApp.Models;

namespace BillingApp.Services;

/// <summary>
/// Invoice and sticker design templates kept on the DorreVia server: listing, saving and deleting them,
/// assigning them to installations, and reading the designs that are assigned to this installation.
/// </summary>
public static class DesignTemplateApi
{
    /// <summary>Saved with this name, a bill is made to the template built into the program.</summary>
    public const string BuiltInInvoiceId = "builtin";

    /// <summary>
    /// Cached result of LoadMineAsync; null means the next MineAsync call reads from the server.
    /// </summary>
    private static AssignedDesigns? _mine;
    /// <summary>
    /// When _mine was last loaded, in UTC. ClearCache leaves this alone, since a null _mine already
    /// forces a reload.
    /// </summary>
    private static DateTime _mineAt = DateTime.MinValue;

    /// <summary>Drops the cached designs, so the next call to <see cref="MineAsync"/> reads them again.</summary>
    public static void ClearCache() => _mine = null;

    public static async Task<AssignedDesigns> MineAsync(bool refresh = false, CancellationToken ct = default)
    {
        // A cached value is reused only while it is younger than two minutes: read 90 seconds ago
        // it is returned, read exactly two minutes ago it is loaded again. refresh skips the cache
        // entirely.
        if (!refresh && _mine != null && DateTime.UtcNow - _mineAt < TimeSpan.FromMinutes(2)) return _mine;
        var designs = await LoadMineAsync(ct).ConfigureAwait(false);
        // The result is cached even when LoadMineAsync returned empty designs after a failed
        // request, so an empty result can be served for up to two minutes.
        _mine = designs;
        _mineAt = DateTime.UtcNow;
        return designs;
    }

    /// <summary>The templates of one kind that are on the server.</summary>
    public static async Task<(bool Ok, string? Message, List<DesignTemplateDto> Items)> ListAsync(string kind, CancellationToken ct = default)
    {
        // A null kind is sent as an empty string, and on failure the caller gets an empty list
        // rather than null.
        var (ok, msg, root) = await PostAsync(new Dictionary<string, object?> { ["action"] = "list", ["kind"] = kind ?? "" }, ct).ConfigureAwait(false);
        if (!ok) return (false, msg, new List<DesignTemplateDto>());
        return (true, null, ReadTemplates(root, "templates"));
    }

    public static async Task<(bool Ok, string? Message, long Id)> SaveAsync(string kind, string? id, string name, string description, bool active, string bodyJson, CancellationToken ct = default)
    {
        // An id that is null or not numeric, such as BuiltInInvoiceId, leaves numericId at 0, and
        // 0 is what the server receives.
        long.TryParse(id, out var numericId);
        var (ok, msg, root) = await PostAsync(new Dictionary<string, object?>
        {
            ["action"]      = "save",
            ["id"]          = numericId,
            ["kind"]        = kind,
            ["name"]        = name,
            ["description"] = description,
            ["is_active"]   = active,
            ["body_json"]   = bodyJson,
        }, ct).ConfigureAwait(false);
        if (!ok) return (false, msg, 0);
        ClearCache();
        // Uses the id from the reply when it is a JSON integer; otherwise it falls back to the id
        // that was sent, which is 0 for a template without a numeric id.
        var savedId = root.TryGetProperty("id", out var p) && p.TryGetInt64(out var value) ? value : numericId;
        return (true, null, savedId);
    }

    public static async Task<(bool Ok, string? Message)> DeleteAsync(string id, CancellationToken ct = default)
    {
        // Ids that are not positive numbers are rejected here, without any request.
        if (!long.TryParse(id, out var numericId) || numericId <= 0) return (false, "That template is not on the server.");
        var (ok, msg, _) = await PostAsync(new Dictionary<string, object?> { ["action"] = "delete", ["id"] = numericId }, ct).ConfigureAwait(false);
        if (ok) ClearCache();
        return (ok, msg);
    }

    public static async Task<(bool Ok, string? Message, DesignAssignment Assignment)> AssignmentAsync(int installationId, CancellationToken ct = default)
    {
        var (ok, msg, root) = await PostAsync(new Dictionary<string, object?> { ["action"] = "assign_get", ["installation_id"] = installationId }, ct).ConfigureAwait(false);
        if (!ok) return (false, msg, new DesignAssignment());
        var stickerIds = new List<long>();
        // Each entry may be a JSON number or a numeric string; anything else, or a value of 0 or
        // below, is skipped, so [3, "7", 0, "x"] gives 3 and 7.
        if (root.TryGetProperty("sticker_template_ids", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
            {
                long v = 0;
                if (item.ValueKind == JsonValueKind.Number) item.TryGetInt64(out v);
                else if (item.ValueKind == JsonValueKind.String) long.TryParse(item.GetString(), out v);
                if (v > 0) stickerIds.Add(v);
            }
        return (true, null, new DesignAssignment
        {
            InvoiceTemplateId = ReadOptionalLong(root, "invoice_template_id"),
            StickerTemplateIds = stickerIds,
            DefaultStickerTemplateId = ReadOptionalLong(root, "default_sticker_template_id"),
        });
    }

    /// <summary>Saves which designs an installation is to use.</summary>
    public static async Task<(bool Ok, string? Message)> SaveAssignmentAsync(int installationId, long? invoiceTemplateId, IReadOnlyList<long> stickerIds, long? defaultStickerId, CancellationToken ct = default)
    {
        var (ok, msg, _) = await PostAsync(new Dictionary<string, object?>
        {
            ["action"]                   = "assign_save",
            ["installation_id"]          = installationId,
            ["invoice_template_id"]      = invoiceTemplateId ?? 0,
            ["sticker_template_ids"]     = stickerIds,
            ["default_sticker_template_id"] = defaultStickerId ?? 0,
        }, ct).ConfigureAwait(false);
        if (ok) ClearCache();
        return (ok, msg);
    }

    /// <summary>
    /// A template from the server as a bill design. A body that is not a JSON object, or does not parse,
    /// is replaced by the default bill design.
    /// </summary>
    public static BillDesignRecord ToBill(DesignTemplateDto template)
    {
        JsonObject body;
        try
        {
            // Parse can return a non-object such as an array, or null for the text null; both fall
            // back to the default design, and malformed text is caught below.
            body = (JsonNode.Parse(template.BodyJson) as JsonObject) ?? BillDesignDefaults.Create();
        }
        catch (JsonException)
        {
            body = BillDesignDefaults.Create();
        }
        return new BillDesignRecord
        {
            Id = template.Id.ToString(),
            Name = template.Name,
            Description = template.Description,
            Active = template.Active,
            Body = body,
        };
    }

    private static async Task<AssignedDesigns> LoadMineAsync(CancellationToken ct)
    {
        // Signed out: nothing can be read from the server.
        if (string.IsNullOrWhiteSpace(PortalSessionStore.GetSessionToken())) return new AssignedDesigns();

        // The licence key is sent only when one is stored; a failed settings read gives an empty
        // key.
        var license = await CurrentLicenseKeyAsync().ConfigureAwait(false);
        var body = new Dictionary<string, object?> { ["action"] = "mine" };
        if (!string.IsNullOrWhiteSpace(license)) body["license_key"] = license;

        var (ok, _, root) = await PostAsync(body, ct).ConfigureAwait(false);
        // A failed request yields empty designs rather than an error.
        var mine = ok ? ReadAssigned(root) : new AssignedDesigns();

        // A super admin also gets the assignment of the installation this licence or shop belongs to and,
        // for a kind that still has no designs, every template of that kind.
        if (!SessionUser.IsSuperAdmin) return mine;

        // When the business cannot be found or its assignment cannot be read, the designs from the
        // mine request are kept.
        var assigned = await LoadAssignedForThisBusinessAsync(license, mine, ct).ConfigureAwait(false) ?? mine;

        // Each kind that is still empty is filled with every template of that kind on the server,
        // keeping the existing defaults through CopyAssigned; a failed or empty list leaves it
        // empty.
        if (assigned.Invoice.Count == 0)
        {
            var (okI, _, own) = await ListAsync("invoice", ct).ConfigureAwait(false);
            if (okI && own.Count > 0) assigned = CopyAssigned(assigned, own, assigned.Sticker);
        }
        if (assigned.Sticker.Count == 0)
        {
            var (okS, _, own2) = await ListAsync("sticker", ct).ConfigureAwait(false);
            if (okS && own2.Count > 0) assigned = CopyAssigned(assigned, assigned.Invoice, own2);
        }
        return assigned;
    }

    /// <summary>The same defaults with other lists of designs.</summary>
    private static AssignedDesigns CopyAssigned(AssignedDesigns source, List<DesignTemplateDto> invoices, List<DesignTemplateDto> stickers) =>
        new()
        {
            Invoice = invoices,
            Sticker = stickers,
            DefaultInvoiceId = source.DefaultInvoiceId,
            DefaultStickerId = source.DefaultStickerId,
        };

    /// <summary>
    /// Maps the mine reply; default ids that are 0 or missing become null.
    /// </summary>
    private static AssignedDesigns ReadAssigned(JsonElement root) =>
        new()
        {
            Invoice = ReadTemplates(root, "invoice"),
            Sticker = ReadTemplates(root, "sticker"),
            DefaultInvoiceId = ReadOptionalLong(root, "default_invoice_id"),
            DefaultStickerId = ReadOptionalLong(root, "default_sticker_id"),
        };

    /// <summary>The assignment of the installation that matches this licence or, failing that, this shop name.</summary>
    private static async Task<AssignedDesigns?> LoadAssignedForThisBusinessAsync(string license, AssignedDesigns mine, CancellationToken ct)
    {
        var token = PortalSessionStore.GetSessionToken();
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Every failure in this method returns null, which the caller treats as keeping what was
        // already read.
        var (okL, _, installations) = await DorreviaPosApiClient.AdminListInstallationsAsync("https://portal.example", token, ct).ConfigureAwait(false);
        if (!okL || installations.Count == 0) return null;

        // This business, by its own licence; failing that, by the name it shows. The business name is not
        // unique, which is why the licence is used whenever there is one.
        var byLicense = installations.FirstOrDefault(b => b.Id > 0 && !string.IsNullOrWhiteSpace(license)
            && string.Equals(b.LicenseKey.Trim(), license, StringComparison.OrdinalIgnoreCase));
        // The licence match wins. The shop-name match is tried only when there is none, and the
        // first installation with that name is taken.
        var mine0 = byLicense;
        if (mine0 == null)
        {
            var shop = await CurrentShopNameAsync().ConfigureAwait(false);
            if (shop.Length > 0)
                mine0 = installations.FirstOrDefault(b => b.Id > 0 && string.Equals(b.ShopLabel.Trim(), shop, StringComparison.OrdinalIgnoreCase));
        }
        if (mine0 == null || mine0.Id <= 0) return null;

        var (okA, _, a) = await AssignmentAsync(mine0.Id, ct).ConfigureAwait(false);
        if (!okA) return null;
        var (okT, _, invoices) = await ListAsync("invoice", ct).ConfigureAwait(false);
        var (okS, _, stickers) = await ListAsync("sticker", ct).ConfigureAwait(false);
        // Continues if at least one list loaded; a failed list comes back empty here, so that kind
        // falls back to the earlier designs.
        if (!okT && !okS) return null;

        // Designs the assignment names come first; when it names none that exist, the designs read before
        // are used, and failing those every template of that kind.
        var invoice = okT && a.InvoiceTemplateId is { } id
            ? invoices.Where(t => t.Id == id).ToList()
            : mine.Invoice;
        // Example: the assignment names invoice 12 and the server lists 5 and 12, giving [12]. If
        // 12 is no longer listed the filter is empty, so the earlier invoices are used, or [5, 12]
        // when there were none.
        if (invoice.Count == 0)
            invoice = mine.Invoice.Count > 0 ? mine.Invoice : (okT ? invoices : new List<DesignTemplateDto>());
        // Sticker ids the assignment names but the server no longer lists are dropped by the
        // filter.
        var stickerPicked = okS && a.StickerTemplateIds.Count > 0
            ? stickers.Where(t => a.StickerTemplateIds.Contains(t.Id)).ToList()
            : mine.Sticker;
        if (stickerPicked.Count == 0)
            stickerPicked = mine.Sticker.Count > 0 ? mine.Sticker : (okS ? stickers : new List<DesignTemplateDto>());

        // The assigned invoice template also becomes the default invoice; null assignment values
        // keep the defaults from the mine reply.
        var designs = new AssignedDesigns
        {
            Invoice = invoice,
            Sticker = stickerPicked,
            DefaultInvoiceId = a.InvoiceTemplateId ?? mine.DefaultInvoiceId,
            DefaultStickerId = a.DefaultStickerTemplateId ?? mine.DefaultStickerId,
        };
        return designs;
    }

    private static async Task<string> CurrentLicenseKeyAsync()
    {
        // Any exception while reading or trimming the setting gives an empty key, which
        // LoadMineAsync treats as no licence.
        try { return (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey").ConfigureAwait(false)).Trim(); }
        catch { return ""; }
    }

    private static async Task<string> CurrentShopNameAsync()
    {
        // Works like the licence read; an empty name turns off the shop-name match.
        try { return (await AppServices.AppSettingsRepository.GetValueAsync("ShopName").ConfigureAwait(false)).Trim(); }
        catch { return ""; }
    }

    private static async Task<(bool Ok, string? Message, JsonElement Root)> PostAsync(Dictionary<string, object?> body, CancellationToken ct)
    {
        var token = PortalSessionStore.GetSessionToken();
        if (string.IsNullOrWhiteSpace(token)) return (false, "Sign in again so the app can reach the DorreVia server.", default);
        // The token is written into the caller's dictionary. When signed out, Root is default and
        // must not be read, which callers avoid by checking Ok first.
        body["session_token"] = token;
        return await DorreviaPosApiClient.PostPortalAsync("https://portal.example", "/auth/design_templates.php", body, ct).ConfigureAwait(false);
    }

    private static List<DesignTemplateDto> ReadTemplates(JsonElement root, string property)
    {
        var list = new List<DesignTemplateDto>();
        // A missing property or a non-array value gives an empty list.
        if (!root.TryGetProperty(property, out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var row in arr.EnumerateArray())
        {
            var id = ReadLong(row, "id");
            // Rows without a positive id are dropped.
            if (id <= 0) continue;
            // A missing is_active counts as active, and an empty or missing body becomes "{}", so
            // templates read here never carry empty body text.
            list.Add(new DesignTemplateDto
            {
                Id = id,
                Kind = Text(row, "kind"),
                Name = Text(row, "name"),
                Description = Text(row, "description"),
                Active = Flag(row, "is_active", true),
                BodyJson = Text(row, "body_json") is { Length: > 0 } body ? body : "{}",
            });
        }
        return list;
    }

    private static string Text(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static long ReadLong(JsonElement el, string name)
    {
        // Accepts a JSON integer or a numeric string: 42 and "42" both give 42, while 4.5, true or
        // "abc" give 0.
        if (!el.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s) ? s : 0;
    }

    private static long? ReadOptionalLong(JsonElement el, string name)
    {
        var n = ReadLong(el, name);
        // Zero and negative values count as absent.
        return n > 0 ? n : (long?)null;
    }

    private static bool Flag(JsonElement el, string name, bool whenMissing)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return whenMissing;
        // Strings match only exactly: "1", "true", "True" and "yes" are true, while "TRUE" is
        // false. Numbers are true when they fit an int and are non-zero; objects and arrays fall
        // back to whenMissing.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => v.GetString() is "1" or "true" or "True" or "yes",
            _ => whenMissing,
        };
    }
}
