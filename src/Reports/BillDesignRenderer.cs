/*
 * Turns a designer's JSON layout and one bill into a complete HTML invoice page for a browser to
 * draw and print. Render reads the print, colors, typography and sections objects through the Obj,
 * Str, Num and On helpers, which accept null, so a missing key falls back to a default and most
 * sections show unless switched off. It writes the CSS first, then each section in a fixed order,
 * calling RunBlocks between sections to insert text blocks whose placement matches. Images come
 * from paths in BillDesignContext and are embedded as base64 data URIs, and amounts go through
 * Money and RupeesInWords.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace BillingApp.Reports;

using static ThermalPrinterHelper;

/// <summary>Paths and text taken from app settings for one preview.</summary>
public sealed class BillDesignContext
{
    /// <summary>
    /// Every value here may be null or blank; each section that uses one checks for blanks and
    /// skips that line or row, so an empty setting never shows as an empty label.
    /// </summary>
    public string? CustomerName { get; init; }
    public string? Gstin { get; init; }
    public string? Cashier { get; init; }
    public string? BankName { get; init; }
    public string? BankIfsc { get; init; }
    public string? BankAccount { get; init; }
    public string? BankHolder { get; init; }
    /// <summary>
    /// The three image paths are read from disk at render time by DataUri; a blank path or a
    /// missing file silently drops that image.
    /// </summary>
    public string? LogoPath { get; init; }
    public string? QrPath { get; init; }
    public string? SignaturePath { get; init; }
}

/// <summary>
/// The layout designer, but real. Every box the designer offers has
/// somewhere to go here: the header, the logo, the invoice info, the
/// line items you chose, the taxes, the footer, and the textblock of
/// your choosing.
/// </summary>
public static class BillDesignHtml
{
    /// <summary>
    /// Renders the same HTML a printed invoice would get. The browser
    /// then draws it.
    /// </summary>
    public static string Render(JsonObject body, ThermalReceiptRequest bill, BillDesignContext ctx)
    {
        // Each sub-object may be absent, and Obj then returns null; every helper below accepts
        // null and returns its fallback, so an empty body still renders a full default invoice.
        var print = Obj(body, "print");
        var colors = Obj(body, "colors");
        var type = Obj(body, "typography");
        var sections = Obj(body, "sections");

        // The thermal paper narrow enough to need its own plainer CSS.
        // A designer can insist on it for any size.
        string paper = Str(print, "paperSize", "A5");
        string orientation = Str(print, "orientation", "Portrait");
        // Either a receipt layout style (any letter case) or a thermal paper size switches on the
        // thermal defaults. For example, paper "58mm" with layoutStyle "classic" is still thermal.
        bool thermal = Str(print, "layoutStyle", "classic").ToLowerInvariant() == "receipt" || paper == "80mm" || paper == "58mm";

        string font = Str(type, "fontFamily", "Segoe UI");
        // Thermal layouts get a smaller base size (9 instead of 11) and a smaller title (13
        // instead of 16) unless the designer set the size explicitly.
        int size = Num(type, "baseFontSizePx", thermal ? 9 : 11);
        int titleSize = Num(type, "titleFontSizePx", thermal ? 13 : 16);

        string border = Str(colors, "border", "#333333");
        string head = Str(colors, "tableHeaderBg", "#0D1E4D");
        string headFg = Str(colors, "tableHeaderFg", "#FFFFFF");
        string accent = Str(colors, "invoiceTitle", "#0D1E4D");
        // The header colour defaults to the invoice title colour, so setting only invoiceTitle
        // tints both the title and the ribbon text.
        string headerBg = Str(colors, "header", accent);
        string alt = Str(colors, "altRow", "#F7F9FC");
        string grandBg = Str(colors, "grandTotalBg", "#F5F7FA");
        string grandFg = Str(colors, "grandTotalFg", "#111111");
        string label = Str(colors, "label", "#555555");
        int radius = Num(print, "borderRadiusPx", 0);

        // PageCss needs the raw paper string rather than the thermal flag, because only A4 and A5
        // may turn landscape.
        string pageCss = PageCss(paper, orientation, print);

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><style>");
        sb.Append(pageCss);
        sb.Append("html,body{-webkit-print-color-adjust:exact;print-color-adjust:exact;}");
        sb.Append($"body{{font-family:{WebUtility.HtmlEncode(font)},'Nirmala UI',sans-serif;font-size:{size}px;color:#111;margin:0;}}");
        sb.Append($".wrap{{border:1px solid {border};padding:{(thermal ? "4px" : "10px")};border-radius:{radius}px;}}");
        sb.Append("table{width:100%;border-collapse:collapse;}");
        sb.Append($"th,td{{border:1px solid {border};padding:3px 4px;vertical-align:top;}}");
        sb.Append($"th{{background:{head};color:{headFg};}}");
        sb.Append($"tr.alt td{{background:{alt};}}");
        sb.Append(".right{text-align:right;} .center{text-align:center;} .muted{color:" + label + ";}");
        sb.Append($".title{{font-size:{titleSize}px;color:{accent};font-weight:700;text-align:center;margin:6px 0;}}");
        // The ribbon runs two pixels under the base size but never below 8px. A thermal base of 9
        // gives 8, and the classic base of 11 gives 9.
        sb.Append($".ribbon{{text-align:center;letter-spacing:.08em;font-size:{Math.Max(8, size - 2)}px;color:{headerBg};font-weight:700;}}");
        sb.Append($".grand td{{background:{grandBg};color:{grandFg};font-weight:700;}}");
        // The watermark is fixed to the whole viewport and ignores pointer events, so it lies
        // behind the content at low opacity without blocking selection.
        sb.Append(".wm{position:fixed;inset:0;display:flex;align-items:center;justify-content:center;font-size:64px;color:rgba(0,0,0,.06);transform:rotate(-24deg);pointer-events:none;}");
        sb.Append("</style></head><body>");

        // An empty or missing watermark text writes no div at all.
        string watermark = Str(print, "watermarkText", "");
        if (watermark.Length > 0)
            sb.Append($"<div class=\"wm\">{WebUtility.HtmlEncode(watermark)}</div>");

        sb.Append("<div class=\"wrap\">");

        // The order of these appends is the order on the page; moving a block here moves it on the
        // invoice.
        var header = Obj(sections, "companyHeader");
        if (On(header, "visible"))
            sb.Append(CompanyHeader(bill, ctx, print, header, headerBg));

        var title = Obj(sections, "invoiceTitle");
        if (On(title, "visible"))
            sb.Append($"<div class=\"title\">{WebUtility.HtmlEncode(Str(title, "text", "TAX INVOICE"))}</div>");

        var ribbon = Obj(sections, "invoiceTypeLabel");
        if (On(ribbon, "visible"))
            sb.Append($"<div class=\"ribbon\">{WebUtility.HtmlEncode(Str(ribbon, "text", "ORIGINAL FOR RECIPIENT"))}</div>");

        var info = Obj(sections, "invoiceInfo");
        if (On(info, "visible"))
            sb.Append(InfoBlock(bill, ctx, info));

        var shipToFrom = Obj(sections, "shipToFrom");
        // Unlike the other sections, ship-to/ship-from is off unless the designer sets visible to
        // true. Only the ship-from cell draws on the bill; the ship-to cell prints fixed text
        // after its label.
        if (On(shipToFrom, "visible", false))
        {
            sb.Append("<table style=\"margin:8px 0;\"><tr>");
            sb.Append($"<td style=\"width:50%;\"><b>{WebUtility.HtmlEncode(Str(shipToFrom, "shipToLabel", "Ship to"))}</b><br/>");
            sb.Append($"Sample customer<br/>12 Market Road</td>");
            sb.Append($"<td><b>{WebUtility.HtmlEncode(Str(shipToFrom, "shipFromLabel", "Ship from"))}</b><br/>");
            sb.Append($"{WebUtility.HtmlEncode(bill.ShopName)}<br/>{WebUtility.HtmlEncode(bill.ShopAddress ?? "")}</td>");
            sb.Append("</tr></table>");
        }

        // Two placement names lead to the same spot, so blocks saved under either name land
        // between the header sections and the product table.
        RunBlocks(sb, sections, "afterHeader", "beforeTable");

        var table = Obj(sections, "productTable");
        if (On(table, "visible"))
            sb.Append(ProductTable(bill, table));

        RunBlocks(sb, sections, "afterProducts", "afterTable");

        var words = Obj(sections, "amountInWords");
        if (On(words, "visible"))
            sb.Append($"<p><b>Amount in words:</b> {WebUtility.HtmlEncode(RupeesInWords(bill.FinalAmount))}</p>");

        var tax = Obj(sections, "taxSummary");
        if (On(tax, "visible"))
            sb.Append(TaxTable(bill, tax));

        RunBlocks(sb, sections, "afterTaxSummary");

        var footer = Obj(sections, "footer");
        if (On(footer, "visible"))
            sb.Append(Footer(bill, ctx, footer));

        // inFooter, footer and end all resolve to the very bottom, after the footer table but
        // still inside the bordered wrap.
        RunBlocks(sb, sections, "inFooter", "footer", "end");

        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>What Preview shows when nothing has been billed yet.</summary>
    public static ThermalReceiptRequest SampleBill()
    {
        // A fixed bill for previewing a design: the 10 discount and a final amount of 179, which
        // equals the taxable 169 plus 5 CGST and 5 SGST. BillDate is the current time, so the date
        // and time rows change on each preview.
        return new ThermalReceiptRequest
        {
            ShopName = "Sample Shop",
            ShopAddress = "12 Market Road, Chennai",
            ShopPhone = "9840012345",
            CustomerMobile = "9876543210",
            CustomerBlock = "Block 4",
            InvoiceNumber = "INV-1001",
            BillDate = DateTime.Now,
            Lines = new[]
            {
                new ThermalReceiptItemLine("Rice 1kg", "kg", 2m, 80m, 72m, 144m, "1006", null),
                new ThermalReceiptItemLine("Sugar", "kg", 1m, 50m, 45m, 45m, "1701", null),
            },
            DiscountAmount = 10m,
            FinalAmount = 179m,
            ActualPaid = 200m,
            RoundOffAmount = 0m,
            ShowGstSummaryOnReceipt = true,
            ReceiptTaxableSubtotal = 169m,
            ReceiptTotalCgst = 5m,
            ReceiptTotalSgst = 5m,
            ShowPaidBalanceOnReceipt = true,
        };
    }

    // ── Sections ───────────────────────────────────────────────────

    private static string CompanyHeader(ThermalReceiptRequest bill, BillDesignContext ctx, JsonObject? print, JsonObject? header, string accent)
    {
        // The logo needs both the header's showLogo and the print setting showCompanyLogo (each on
        // by default) and an existing file; a missing file yields null and an empty cell.
        string? logo = On(header, "showLogo") && On(print, "showCompanyLogo") ? DataUri(ctx.LogoPath) : null;
        int logoWidth = Num(print, "logoWidthPx", 72);
        bool logoRight = string.Equals(Str(print, "logoPosition", "left"), "right", StringComparison.OrdinalIgnoreCase);

        // logoWidth sizes the image itself, while the cell holding it stays 80px wide in both
        // layouts.
        string logoTag = logo == null ? "" : $"<img src=\"{logo}\" style=\"width:{logoWidth}px;height:auto;\" alt=\"\"/>";

        var details = new StringBuilder();
        details.Append($"<div style=\"font-size:18px;font-weight:700;color:{accent};\">{WebUtility.HtmlEncode(bill.ShopName)}</div>");
        // A tagline is written only when it is switched on and its text is non-empty.
        if (On(header, "showTagline") && Str(header, "taglineText", "").Length > 0)
            details.Append($"<div>{WebUtility.HtmlEncode(Str(header, "taglineText", ""))}</div>");
        if (On(header, "showAddress") && !string.IsNullOrWhiteSpace(bill.ShopAddress))
            details.Append($"<div>{WebUtility.HtmlEncode(bill.ShopAddress)}</div>");
        if (On(header, "showPhone") && !string.IsNullOrWhiteSpace(bill.ShopPhone))
            details.Append($"<div>Phone: {WebUtility.HtmlEncode(bill.ShopPhone)}</div>");
        if (On(header, "showGst") && !string.IsNullOrWhiteSpace(ctx.Gstin))
            details.Append($"<div>GSTIN: {WebUtility.HtmlEncode(ctx.Gstin)}</div>");

        // The two branches differ only in cell order: logo right puts the details first and
        // right-aligns the logo cell.
        if (logoRight)
        {
            return "<table style=\"border:none;margin-bottom:8px;\"><tr>"
                + $"<td style=\"border:none;\">{details}</td>"
                + $"<td style=\"border:none;width:80px;text-align:right;\">{logoTag}</td></tr></table>";
        }

        return "<table style=\"border:none;margin-bottom:8px;\"><tr>"
            + $"<td style=\"border:none;width:80px;\">{logoTag}</td>"
            + $"<td style=\"border:none;\">{details}</td></tr></table>";
    }

    private static string InfoBlock(ThermalReceiptRequest bill, BillDesignContext ctx, JsonObject? info)
    {
        var rows = new StringBuilder();
        // Row is a local function declared below; C# allows calling it before its declaration. The
        // call order fixes the row order on the card.
        Row("Bill no", bill.InvoiceNumber);
        Row("Date", bill.BillDate.ToString("dd-MM-yyyy", CultureInfo.CurrentCulture));
        Row("Time", bill.BillDate.ToString("hh:mm tt", CultureInfo.CurrentCulture));
        Row("Cashier", ctx.Cashier ?? "");
        Row("Customer", ctx.CustomerName ?? "");
        Row("Mobile", bill.CustomerMobile);
        Row("Block", bill.CustomerBlock ?? "");
        Row("Delivery", "Counter");

        void Row(string k, string v)
        {
            // Blank values are dropped before the visibility check, so a shown row never has an
            // empty value cell.
            if (string.IsNullOrWhiteSpace(v)) return;
            // The designer hides rows, so the info card grows and
            // shrinks with what the shop actually wants on the bill.
            string key = k == "Bill no" ? "showInvoiceNo" : k == "Date" ? "showDate" : k == "Time" ? "showTime"
                : k == "Cashier" ? "showCashier" : k == "Customer" ? "showCustomerName"
                : k == "Mobile" ? "showMobile" : k == "Block" ? "showCustomerAddress" : "showModeOfDelivery";
            // The row label picks the designer key. Every key defaults to visible except
            // showModeOfDelivery, which must be set true, so the fixed "Counter" delivery row is
            // hidden by default.
            if (!On(info, key, key != "showModeOfDelivery")) return;
            rows.Append($"<tr><td class=\"muted\" style=\"border:none;width:42%;\">{WebUtility.HtmlEncode(k)}</td>");
            rows.Append($"<td style=\"border:none;\">{WebUtility.HtmlEncode(v)}</td></tr>");
        }

        // The rows sit in an inner table inside a half-width cell, which keeps the info card to
        // the left half of the page.
        return $"<table style=\"margin:8px 0;\"><tr><td style=\"border:none;width:50%;vertical-align:top;\"><table>{rows}</table></td></tr></table>";
    }

    private static string ProductTable(ThermalReceiptRequest bill, JsonObject? table)
    {
        // The columns the designer turned on, in the order it placed
        // them.
        var spec = new List<(string Id, string Label, int Width)>();
        if (table?["columns"] is JsonArray cols)
        {
            // OrderBy is stable, so columns with equal or missing printOrder (read as 0) keep
            // their array order. For example, orders 2, missing, 1 come out as missing, 1, 2.
            foreach (var node in cols.OrderBy(n => Num(n as JsonObject, "printOrder", 0)))
            {
                // Non-object entries and hidden columns are skipped; visible defaults to true, so
                // a column without the flag shows.
                if (node is not JsonObject o || !On(o, "visible")) continue;
                // The header label falls back to the id, and the width to 40px.
                spec.Add((Str(o, "id", ""), Str(o, "label", Str(o, "id", "")), Num(o, "width", 40)));
            }
        }
        // If no column survives the filter, a single 200px Product column keeps the table from
        // rendering with no cells.
        if (spec.Count == 0)
            spec.Add(("product", "Product", 200));

        var sb = new StringBuilder();
        sb.Append("<table class=\"items\"><thead><tr>");
        foreach (var c in spec)
            sb.Append($"<th style=\"width:{c.Width}px;\">{WebUtility.HtmlEncode(c.Label)}</th>");
        sb.Append("</tr></thead><tbody>");

        int n = 0;
        foreach (var line in bill.Lines)
        {
            // n counts from 1, so it serves both as the serial number for the sno column and for
            // striping: the second, fourth and later even rows get the alt background.
            n++;
            sb.Append(n % 2 == 0 ? "<tr class=\"alt\">" : "<tr>");
            foreach (var c in spec)
            {
                string cell = Cell(c.Id, n, line);
                // Numeric columns get the right class; all other cells get an empty class
                // attribute.
                sb.Append($"<td class=\"{(Numeric(c.Id) ? "right" : "")}\">{WebUtility.HtmlEncode(cell)}</td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
        return sb.ToString();
    }

    private static string TaxTable(ThermalReceiptRequest bill, JsonObject? tax)
    {
        var sb = new StringBuilder("<table style=\"width:280px;margin-left:auto;margin-top:8px;\">");
        // The subtotal is summed from line totals, not read from the bill. For example, line
        // totals of 144 and 45 give 189.
        decimal subtotal = bill.Lines.Sum(l => l.LineTotal);

        void Row(string key, string label, string value, bool grand = false, bool fallback = true)
        {
            // Each row checks its own designer key; fallback decides whether a missing key shows
            // the row.
            if (!On(tax, key, fallback)) return;
            sb.Append(grand ? "<tr class=\"grand\">" : "<tr>");
            sb.Append($"<td>{WebUtility.HtmlEncode(label)}</td><td class=\"right\">{WebUtility.HtmlEncode(value)}</td></tr>");
        }

        Row("showSubTotal", "Sub total", Money(subtotal));
        // Reward discounts are folded into the same row as the plain discount.
        Row("showDiscount", "Discount", Money(bill.DiscountAmount + bill.RewardDiscountAmount));
        // Bill-level ShowGstSummaryOnReceipt gates all five GST rows before their own designer
        // keys are checked, so the designer cannot force them on for a bill without the summary.
        if (bill.ShowGstSummaryOnReceipt)
        {
            Row("showTaxable", "Taxable", Money(bill.ReceiptTaxableSubtotal));
            Row("showCgst", "CGST", Money(bill.ReceiptTotalCgst));
            Row("showSgst", "SGST", Money(bill.ReceiptTotalSgst));
            Row("showIgst", "IGST", Money(bill.ReceiptTotalIgst));
            Row("showTotalGst", "Total GST", Money(bill.ReceiptTotalCgst + bill.ReceiptTotalSgst + bill.ReceiptTotalIgst));
        }
        Row("showRoundOff", "Round off", Money(bill.RoundOffAmount));
        // Shipping and Remarks stay hidden unless their keys are set true, and they always show
        // fixed values.
        Row("showShippingCharges", "Shipping", Money(0m), false, false);
        Row("showRemarks", "Remarks", "Thank you", false, false);
        Row("showGrandTotal", "Grand total", Money(bill.FinalAmount), grand: true);

        // Backs out this bill's unpaid part from the balance after it to find what was owed
        // before. For example, a balance after of 500, a final amount of 179 and 100 paid give 500
        // − 79 = 421. With no balance after, it is 0.
        decimal prevDue = bill.CustomerOutstandingBalanceAfter is decimal afterDue ? afterDue - (bill.FinalAmount - bill.ActualPaid) : 0m;
        if (prevDue > 0m)
            Row("showPreviousBalance", "Balance due", Money(prevDue));

        // prevDue only adds when positive, so an earlier credit never lowers the amount to pay
        // below the bill's final amount.
        decimal totalToPay = bill.FinalAmount + Math.Max(0m, prevDue);
        Row("showTotalToPay", "Total to pay", Money(totalToPay), grand: true);

        // Paid and Balance depend only on the bill's flag, not on any designer key, and sit after
        // the total-to-pay row.
        if (bill.ShowPaidBalanceOnReceipt)
        {
            sb.Append($"<tr><td>Paid</td><td class=\"right\">{Money(bill.ActualPaid)}</td></tr>");
            decimal? due = ThermalPrinterHelper.GetReceiptDueAmountDisplay(bill.FinalAmount, bill.ActualPaid);
            // The helper may return null or a non-positive amount; either way no Balance row is
            // written.
            if (due is > 0m)
                sb.Append($"<tr><td>Balance</td><td class=\"right\">{Money(due.Value)}</td></tr>");
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    private static string Footer(ThermalReceiptRequest bill, BillDesignContext ctx, JsonObject? footer)
    {
        var sb = new StringBuilder("<table style=\"margin-top:12px;border:none;\"><tr>");
        sb.Append("<td style=\"border:none;width:60%;vertical-align:top;\">");

        // The bank block needs a bank name; account, IFSC and holder are each added only when
        // non-blank.
        if (On(footer, "showBankDetails") && !string.IsNullOrWhiteSpace(ctx.BankName))
        {
            sb.Append($"<div><b>Bank</b><br/>{WebUtility.HtmlEncode(ctx.BankName)}");
            if (!string.IsNullOrWhiteSpace(ctx.BankAccount)) sb.Append($"<br/>A/c {WebUtility.HtmlEncode(ctx.BankAccount)}");
            if (!string.IsNullOrWhiteSpace(ctx.BankIfsc)) sb.Append($"<br/>IFSC {WebUtility.HtmlEncode(ctx.BankIfsc)}");
            if (!string.IsNullOrWhiteSpace(ctx.BankHolder)) sb.Append($"<br/>{WebUtility.HtmlEncode(ctx.BankHolder)}");
            sb.Append("</div>");
        }

        if (On(footer, "showTerms") && Str(footer, "termsText", "").Length > 0)
            sb.Append($"<div style=\"margin-top:6px;\">{WebUtility.HtmlEncode(Str(footer, "termsText", "")).Replace("\n", "<br/>")}</div>");

        sb.Append("</td><td style=\"border:none;text-align:right;vertical-align:top;\">");

        // The QR image needs the designer switch, the bill's PrintQrCode and an existing QR file.
        if (On(footer, "showUpiQr") && bill.PrintQrCode)
        {
            string? qr = DataUri(ctx.QrPath);
            if (qr != null) sb.Append($"<img src=\"{qr}\" style=\"width:90px;height:90px;\" alt=\"QR\"/><br/>");
        }

        // The "Authorised signatory" caption is written whenever the section is on, with the
        // signature image above it only if the file exists.
        if (On(footer, "showSignatureSection"))
        {
            string? sig = DataUri(ctx.SignaturePath);
            if (sig != null) sb.Append($"<img src=\"{sig}\" style=\"height:48px;\" alt=\"\"/><br/>");
            sb.Append("Authorised signatory");
        }

        sb.Append("</td></tr></table>");
        return sb.ToString();
    }

    /// <summary>
    /// Called once per spot in Render with that spot's placement names; each call scans all text
    /// blocks, so one block appears only where its placement matches one of the names given.
    /// </summary>
    private static void RunBlocks(StringBuilder sb, JsonObject? sections, params string[] placements)
    {
        if (sections?["textBlocks"] is not JsonArray blocks) return;
        foreach (var node in blocks)
        {
            if (node is not JsonObject block || !On(block, "visible")) continue;
            // A block without a placement goes after the tax summary.
            string place = Str(block, "placement", "afterTaxSummary");
            // Placement matching ignores letter case, so "AfterTable" and "afterTable" land in the
            // same spot.
            if (!placements.Any(p => string.Equals(p, place, StringComparison.OrdinalIgnoreCase))) continue;

            if (On(block, "showTitle") && Str(block, "title", "").Length > 0)
                sb.Append($"<div style=\"font-weight:700;margin-top:8px;\">{WebUtility.HtmlEncode(Str(block, "title", ""))}</div>");

            // Newer and older key names are both read: alignment then align, fontColor then color,
            // each with a final default.
            string align = Str(block, "alignment", Str(block, "align", "left"));
            string color = Str(block, "fontColor", Str(block, "color", "#333333"));
            // The font, size, weight and colour the designer picked.
            string family = Str(block, "fontFamily");
            int fontSize = Num(block, "fontSizePx", 0);
            string style = $"text-align:{WebUtility.HtmlEncode(align)};color:{WebUtility.HtmlEncode(color)};"
                + $"font-weight:{(On(block, "bold", false) ? "700" : "400")};"
                + $"font-style:{(On(block, "italic", false) ? "italic" : "normal")};"
                + $"text-decoration:{(On(block, "underline", false) ? "underline" : "none")};";
            // An empty family or the "(Template default)" choice leaves the font to the body CSS.
            if (family.Length > 0 && family != "(Template default)")
                style += $"font-family:{WebUtility.HtmlEncode(family)};";
            // A size of 0 or less, including a missing key, inherits the base size.
            if (fontSize > 0)
                style += $"font-size:{fontSize}px;";

            string html = Str(block, "html");
            // A non-empty html field is written as it stands; otherwise the plain text is encoded
            // and its newlines become line breaks.
            if (html.Length == 0) html = WebUtility.HtmlEncode(Str(block, "text", "")).Replace("\n", "<br/>");
            sb.Append($"<div style=\"margin:4px 0;{style}\">{html}</div>");
        }
    }

    /// <summary>
    /// Maps a column id to the text of one cell. Several known ids always give an empty cell, and
    /// batch always gives "B1".
    /// </summary>
    private static string Cell(string id, int sno, ThermalReceiptItemLine line) => id switch
    {
        "sno" => sno.ToString(CultureInfo.CurrentCulture),
        "product" => line.ProductName,
        "hsn" => line.HsnCode ?? "",
        "batch" => "B1",
        "expiry" => "",
        "qty" => line.Quantity.ToString("0.###", CultureInfo.CurrentCulture),
        "freeQty" => "",
        "unit" => line.Unit ?? "",
        "mrp" => Money(line.Mrp),
        "rate" => Money(line.SellingPrice),
        "discount" => "",
        "tax" => "",
        "sgstPct" or "cgstPct" or "igstPct" => "",
        "sgstAmt" or "cgstAmt" or "igstAmt" => "",
        "amount" => Money(line.LineTotal),
        _ => line.Extra != null && line.Extra.TryGetValue(id, out var v) && v.Length > 0 ? v
            : id.StartsWith("cx_", StringComparison.Ordinal) ? "Sample"
            : "",
    };

    /// <summary>
    /// Only these five ids are right-aligned; all other columns, including custom ones, stay
    /// left-aligned.
    /// </summary>
    private static bool Numeric(string id) =>
        id is "qty" or "mrp" or "rate" or "amount" or "sno";

    // ── Page and tiny helpers ──────────────────────────────────────

    private static string PageCss(string paper, string orient, JsonObject? print)
    {
        // Thermal rolls get a fixed 200mm page height, and any unknown paper name falls back to
        // A5.
        string size = paper switch
        {
            "A4" => "A4",
            "80mm" => "80mm 200mm",
            "58mm" => "58mm 200mm",
            _ => "A5",
        };
        // The pattern binds as paper is ("A4" or "A5"), so landscape needs both the Landscape
        // orientation and one of those two sizes. An unknown paper drawn as A5 stays portrait.
        bool landscape = orient.Equals("Landscape", StringComparison.OrdinalIgnoreCase) && paper is "A4" or "A5";
        // Each margin is read on its own and defaults to 8mm, in CSS order top, right, bottom,
        // left.
        return $"@page{{size:{size} {(landscape ? "landscape" : "portrait")};"
             + $"margin:{Num(print, "marginTopMm", 8)}mm {Num(print, "marginRightMm", 8)}mm "
             + $"{Num(print, "marginBottomMm", 8)}mm {Num(print, "marginLeftMm", 8)}mm;}}";
    }

    // Embeds the image bytes so the page is self-contained.
    private static string? DataUri(string? path)
    {
        // A blank path or a file that is not there returns null, and every caller then skips the
        // img tag.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Only .jpg and .jpeg are labelled JPEG; every other extension is labelled image/png.
        string mime = ext is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png";
        return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}";
    }

    /// <summary>
    /// Always two decimals, with the decimal separator of the current culture.
    /// </summary>
    private static string Money(decimal n) => n.ToString("0.00", CultureInfo.CurrentCulture);

    internal static string RupeesInWords(decimal amount)
    {
        // Rounds half away from zero to whole rupees: 179.5 gives 180 and 179.49 gives 179.
        long whole = (long)Math.Round(amount, 0, MidpointRounding.AwayFromZero);
        return whole == 0 ? "Rupees zero only" : "Rupees " + Words(whole) + " only";
    }

    private static string Words(long n)
    {
        // Negative input is spelled with a leading "minus" and its magnitude.
        if (n < 0) return "minus " + Words(-n);
        if (n == 0) return "zero";
        string[] ones = { "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
                          "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };
        var parts = new List<string>();
        void Chunk(long value, string name)
        {
            if (value <= 0) return;
            parts.Add(Words(value) + (name.Length == 0 ? "" : " " + name));
        }
        // Splits by Indian grouping, with each chunk spelled recursively. For example, 123456
        // gives "one lakh", then "twenty three thousand", then "four hundred", then "and fifty
        // six". Crore is the last group, so 1000000000 reads "one hundred crore".
        Chunk(n / 10000000, "crore"); n %= 10000000;
        Chunk(n / 100000, "lakh"); n %= 100000;
        Chunk(n / 1000, "thousand"); n %= 1000;
        Chunk(n / 100, "hundred"); n %= 100;
        if (n > 0)
        {
            // "and" is placed only when a larger group came before, so 56 alone reads "fifty six".
            if (parts.Count > 0) parts.Add("and");
            parts.Add(n < 20 ? ones[n] : tens[n / 10] + (n % 10 == 0 ? "" : " " + ones[n % 10]));
        }
        // Joining can leave double spaces where a nested part is empty; the replace and trim tidy
        // them.
        return string.Join(" ", parts).Replace("  ", " ").Trim();
    }

    /// <summary>
    /// Returns null both when the key is missing and when it holds a non-object, so callers treat
    /// both as absent.
    /// </summary>
    private static JsonObject? Obj(JsonObject? parent, string key) => parent?[key] as JsonObject;

    /// <summary>
    /// A missing key or a JSON null gives the fallback; any other node is turned into its text
    /// form.
    /// </summary>
    private static string Str(JsonObject? o, string key, string fallback = "") => o?[key]?.ToString() ?? fallback;

    /// <summary>
    /// Accepts an integer, then any number truncated toward zero (10.7 gives 10), then numeric
    /// text; anything else gives the fallback.
    /// </summary>
    private static int Num(JsonObject? o, string key, int fallback)
    {
        if (o?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var d)) return (int)d;
        return int.TryParse(v.ToString(), out var p) ? p : fallback;
    }

    private static bool On(JsonObject? o, string key, bool fallback = true)
    {
        // Only a real JSON boolean counts; a missing key, or text such as "true", gives the
        // fallback, which is true unless the caller passes false.
        if (o?[key] is not JsonValue v) return fallback;
        return v.TryGetValue<bool>(out var b) ? b : fallback;
    }
}
