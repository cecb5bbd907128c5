/*
 * Defines a saved bill design record, builds the default design body as a JSON tree, and keeps all
 * designs together in one bill-designs.json file. BillDesignStore reads the whole file on every
 * call and writes it back whole, so Upsert and Delete are load-modify-save cycles keyed by Id.
 * Bodies stay JsonObject trees and are written as they are, without schema checks, so keys a
 * caller adds survive a save and reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BillingApp.Helpers;

namespace BillingApp.Services;

/// <summary>Saved bill-design template.</summary>
public sealed class BillDesignRecord
{
    /// <summary>
    /// Each new instance gets a 32-character hex id without hyphens (format N); LoadAll replaces it
    /// with the stored id when the file has one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New bill design";
    public string Description { get; set; } = "";
    public bool Active { get; set; } = true;
    /// <summary>Design body: print settings, colours, typography and sections.</summary>
    public JsonObject Body { get; set; } = BillDesignDefaults.Create();
}

public static class BillDesignDefaults
{
    /// <summary>
    /// Each call returns a fresh tree; a JsonNode can have only one parent, so sharing one default
    /// between records would throw when it is attached a second time.
    /// </summary>
    public static JsonObject Create()
    {
        var columns = new JsonArray();
        // order is passed by ref so each Col call stamps the next printOrder: sno gets 1, product
        // 2 and so on up to amount 8.
        var order = 1;
        static void Col(string id, string label, bool visible, int width, JsonArray cols, ref int order)
        {
            cols.Add(new JsonObject { ["id"] = id, ["label"] = label, ["visible"] = visible, ["width"] = width, ["printOrder"] = order++ });
        }
        Col("sno", "S.No", true, 36, columns, ref order);
        Col("product", "Product", true, 200, columns, ref order);
        Col("hsn", "HSN", true, 52, columns, ref order);
        Col("qty", "Qty", true, 40, columns, ref order);
        Col("unit", "Unit", true, 36, columns, ref order);
        Col("mrp", "MRP", true, 52, columns, ref order);
        Col("rate", "Price", true, 48, columns, ref order);
        Col("amount", "Amount", true, 60, columns, ref order);

        // Units follow the key suffixes, millimetres for Mm and pixels for Px, and colours are hex
        // RGB strings.
        return new JsonObject
        {
            ["version"] = 1,
            ["print"] = new JsonObject
            {
                ["paperSize"] = "A5", ["orientation"] = "Portrait", ["layoutStyle"] = "classic",
                ["marginTopMm"] = 8, ["marginBottomMm"] = 8, ["marginLeftMm"] = 8, ["marginRightMm"] = 8,
                ["borderRadiusPx"] = 0, ["showCompanyLogo"] = true, ["logoPosition"] = "left",
                ["logoWidthPx"] = 72, ["watermarkText"] = ""
            },
            ["colors"] = new JsonObject
            {
                ["header"] = "#0D1E4D", ["invoiceTitle"] = "#0D1E4D", ["tableHeaderBg"] = "#0D1E4D",
                ["tableHeaderFg"] = "#FFFFFF", ["border"] = "#333333", ["footer"] = "#444444",
                ["grandTotalBg"] = "#F5F7FA", ["grandTotalFg"] = "#111111", ["label"] = "#555555",
                ["altRow"] = "#F7F9FC", ["sectionLine"] = "#1F6B4A"
            },
            ["typography"] = new JsonObject { ["fontFamily"] = "Segoe UI", ["baseFontSizePx"] = 11, ["titleFontSizePx"] = 16 },
            ["sections"] = new JsonObject
            {
                ["companyHeader"] = new JsonObject
                {
                    ["visible"] = true, ["showLogo"] = true, ["showTagline"] = false, ["taglineText"] = "",
                    ["showGst"] = true, ["showAddress"] = true, ["showPhone"] = true
                },
                ["invoiceTitle"] = new JsonObject { ["visible"] = true, ["text"] = "TAX INVOICE" },
                ["invoiceTypeLabel"] = new JsonObject { ["visible"] = true, ["text"] = "ORIGINAL FOR RECIPIENT" },
                ["invoiceInfo"] = new JsonObject
                {
                    ["visible"] = true, ["showInvoiceNo"] = true, ["showDate"] = true, ["showTime"] = true,
                    ["showCashier"] = true, ["showCustomerName"] = true, ["showCustomerAddress"] = true,
                    ["showMobile"] = true, ["showGst"] = true
                },
                ["productTable"] = new JsonObject { ["visible"] = true, ["columns"] = columns },
                ["amountInWords"] = new JsonObject { ["visible"] = true },
                ["taxSummary"] = new JsonObject
                {
                    ["visible"] = true, ["showSubTotal"] = true, ["showDiscount"] = true, ["showTaxable"] = true,
                    ["showCgst"] = true, ["showSgst"] = true, ["showIgst"] = true, ["showTotalGst"] = true,
                    ["showRoundOff"] = true, ["showGrandTotal"] = true, ["showPreviousBalance"] = true,
                    ["showTotalToPay"] = true
                },
                ["footer"] = new JsonObject
                {
                    ["visible"] = true, ["showBankDetails"] = true, ["showUpiQr"] = true,
                    ["showSignatureSection"] = true, ["showTerms"] = false, ["termsText"] = ""
                },
                ["textBlocks"] = new JsonArray()
            }
        };
    }
}

public static class BillDesignStore
{
    /// <summary>
    /// Indented output keeps the file readable and editable by hand.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    static string FilePath => Path.Combine(LocalDataPaths.AppDataDir, "bill-designs.json");

    /// <summary>
    /// Returns an empty list when the file is missing, has no designs array, or cannot be read or
    /// parsed. Non-object entries are skipped and missing fields take defaults, so a record without
    /// an id gets a new random id on every load.
    /// </summary>
    public static List<BillDesignRecord> LoadAll()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<BillDesignRecord>();
            var root = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
            var arr = root?["designs"] as JsonArray;
            if (arr is null) return new List<BillDesignRecord>();
            var list = new List<BillDesignRecord>();
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                list.Add(new BillDesignRecord
                {
                    Id = o["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N"),
                    Name = o["name"]?.GetValue<string>() ?? "Bill design",
                    Description = o["description"]?.GetValue<string>() ?? "",
                    Active = o["active"]?.GetValue<bool>() ?? true,
                    Body = o["body"] as JsonObject ?? BillDesignDefaults.Create()
                });
            }
            return list;
        }
        catch { return new List<BillDesignRecord>(); }
    }

    public static BillDesignRecord? Find(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // The id match ignores case, and inactive designs are not returned, so a disabled design's
        // id yields null.
        return LoadAll().FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase) && d.Active);
    }

    public static void SaveAll(IReadOnlyList<BillDesignRecord> designs)
    {
        var arr = new JsonArray();
        foreach (var d in designs)
            arr.Add(new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["description"] = d.Description, ["active"] = d.Active, ["body"] = d.Body.DeepClone() });
        var root = new JsonObject { ["designs"] = arr };
        // WriteAllText replaces the whole file, so designs absent from the list are gone after
        // this call.
        File.WriteAllText(FilePath, root.ToJsonString(JsonOpts));
    }

    public static void Upsert(BillDesignRecord design)
    {
        var all = LoadAll();
        // The id comparison here is exact and case-sensitive; a match is replaced at its position,
        // otherwise the design is appended.
        var idx = all.FindIndex(d => d.Id == design.Id);
        if (idx >= 0) all[idx] = design; else all.Add(design);
        SaveAll(all);
    }

    public static void Delete(string id)
    {
        var all = LoadAll();
        // Removes every record with that id, duplicates included; an unknown id still rewrites the
        // file with the same designs.
        all.RemoveAll(d => d.Id == id);
        SaveAll(all);
    }
}
