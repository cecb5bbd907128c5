/*
 * Turns a ThermalReceiptRequest into a GST tax-invoice receipt and sends it to a printer or shows
 * it on screen. BuildReceiptPrintLines builds a list of rows up to 48 monospace columns wide, and
 * that list feeds the plain text, the bitmap preview and line-by-line Windows driver printing.
 * BuildEscPosReceiptBytes builds the same layout as ESC/POS bytes, adding logo and QR raster
 * images and enlarged total text, so any change to layout or wording has to be made in both
 * builders to keep paper and preview matching. PrintReceipt resolves a printer name and uses the
 * Windows driver for virtual, ink, laser and dot-matrix names. Otherwise it sends raw bytes
 * through RawPrinterHelper and falls back to driver printing when that send reports failure.
 * Shared helpers for padding, centering, whole-word wrapping and narrow money formatting keep
 * every path on the same column grid, and the image helpers trim white margins, scale bitmaps and
 * threshold them to black and white.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BillingApp.Reports;

public static class ThermalPrinterHelper
{
    /// <summary>Reference 48-column wide. Wrapping uses <see cref="BodyContentWidthChars"/>.</summary>
    public const int PaperWidthChars = 48;

    /// <summary>
    /// Number of spaces BodyLine puts in front of each body line; at 0 the prefix is empty.
    /// BodyContentWidthChars does not shrink with it, so a non-zero value makes body lines longer
    /// than 48 columns and also shifts the total payable label in DrawTotalPayableLine.
    /// </summary>
    private const int BodyIndentAfterTaxTitle = 0;

    /// <summary>No right trim — use full width from column 0 through 47 before wrap budget for lines (budget = <see cref="PaperWidthChars"/>).</summary>
    private const int BodyRightInsetChars = 0;

    /// <summary>~72 mm logical print area at ~203 dpi for centered ESC/POS raster.</summary>
    private const int ThermalDotsWidth = 576;
    /// <summary>
    /// Every amount and quantity string is formatted with this culture, so decimals use a '.'
    /// separator whatever the Windows regional settings are, e.g. 1234.5m with "0.00" gives
    /// 1234.50.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Cash line on receipt/thermal text: amount posted to Cash when non-zero
    /// and strictly between 0 and total payable (p &gt; 0.005 &amp;&amp; p &lt; finalAmount − 0.005), e.g. ₹3 on a ₹5.50 bill; otherwise the total payable.
    /// </summary>
    public static decimal GetReceiptCashPaidDisplay(decimal finalAmount, decimal actualPaid)
    {
        // A bill with nothing payable (0.005 or less) shows 0 cash, whatever was paid.
        if (finalAmount <= 0.005m) return 0m;
        // Partial payment: the paid amount is shown only when it is clearly above zero and clearly
        // below the bill, so finalAmount 100 with actualPaid 40 returns 40.
        if (actualPaid > 0.005m && actualPaid < finalAmount - 0.005m)
            return actualPaid;
        // Nothing paid, full payment and overpayment all show the full payable. On a 100 bill,
        // actualPaid 0, 100 or 120 each return 100, and so does 99.996 because it is within 0.005
        // of the total.
        return finalAmount;
    }

    /// <summary>Receipt line <c>Cash</c> / <c>C.Total :</c> — delegates to <see cref="GetReceiptCashPaidDisplay(decimal,decimal)"/>.</summary>
    public static decimal GetReceiptCashPaidDisplay(decimal finalAmount, decimal actualPaid, decimal balanceAmount) =>
        GetReceiptCashPaidDisplay(finalAmount, actualPaid);

    /// <summary>
    /// When cash on the bill is between ₹0 and the payable amount, how much remains due after that cash payment (₹0.005 tolerance).
    /// </summary>
    public static decimal? GetReceiptDueAmountDisplay(decimal finalAmount, decimal actualPaid)
    {
        // Uses the same tolerance and partial-payment test as GetReceiptCashPaidDisplay, so a due
        // amount exists exactly when that method shows cash below the total.
        if (finalAmount <= 0.005m)
            return null;
        // finalAmount 100 with actualPaid 40 gives 60 due; actualPaid 0 or 100 falls through to
        // null, meaning no due figure.
        if (actualPaid > 0.005m && actualPaid < finalAmount - 0.005m)
            return finalAmount - actualPaid;
        return null;
    }

    /// <summary>Leading spaces on every body line; wrap budget is <see cref="BodyContentWidthChars"/>.</summary>
    private static string BodyIndentPrefix => new(' ', BodyIndentAfterTaxTitle);

    /// <summary>
    /// Wrap and padding budget for every body row, fixed at the full 48-column paper width.
    /// </summary>
    private static int BodyContentWidthChars => PaperWidthChars;

    /// <summary>
    /// Cuts the text to the body width, then adds the indent prefix; 50 characters keep their first
    /// 48. Every body row in both receipt builders passes through here, which keeps rows from
    /// spilling onto a second paper line.
    /// </summary>
    private static string BodyLine(string innerMaxBodyW)
    {
        if (innerMaxBodyW.Length > BodyContentWidthChars)
            innerMaxBodyW = innerMaxBodyW.Substring(0, BodyContentWidthChars);
        return BodyIndentPrefix + innerMaxBodyW;
    }

    /// <summary>
    /// Divider of 48 hyphens with no indent, used between receipt sections.
    /// </summary>
    private static string BodyDashLine() => new('-', PaperWidthChars);

    /// <summary>Monospace receipt / preview / plain-text body: itemized invoice line (one or many items).</summary>
    public sealed record ThermalReceiptItemLine(
        string ProductName,
        string Unit,
        decimal Quantity,
        decimal Mrp,
        decimal SellingPrice,
        decimal LineTotal,
        string? HsnCode = null,
        IReadOnlyDictionary<string, string>? Extra = null);

    /// <summary>
    /// Input for every receipt path. The line builder, the ESC/POS builder, the preview and the
    /// combined report all read these init-only properties, so one request can be printed and
    /// previewed in any order.
    /// </summary>
    public sealed class ThermalReceiptRequest
    {
        public string ShopName { get; init; } = "";
        public string ShopAddress { get; init; } = "";
        public string ShopPhone { get; init; } = "";
        public string? CustomerMobile { get; init; }
        /// <summary>
        /// Printed after "Block Number :" only when PrintCustomerDetailLines is true; a blank or
        /// null value prints a dash placeholder, as a blank CustomerMobile does.
        /// </summary>
        public string? CustomerBlock { get; init; }
        /// <summary>When true, “Customer No” and “Block Number” lines are printed (after bill date/no / before itemized dashes). Also set to false when there is no mobile and no block (walk-in, add-bill).</summary>
        public bool PrintCustomerDetailLines { get; init; } = true;
        public bool PrintLogo { get; init; }
        public bool PrintQrCode { get; init; }
        public string? LogoImagePath { get; init; }
        public string? QrImagePath { get; init; }
        /// <summary>
        /// Logo and QR percentages go through GetScaleFactor, which clamps them to 10–300%, so 0
        /// acts as 10 and 500 acts as 300.
        /// </summary>
        public int LogoScalePercent { get; init; } = 100;
        public int QrScalePercent { get; init; } = 100;
        /// <summary>Plain-text UPI deep link (<c>upi://pay?pa=…</c>). When present, monochrome QR bitmap is generated for print and preview.</summary>
        public string? UpiPaymentUri { get; init; }
        public string InvoiceNumber { get; init; } = "";
        public DateTime BillDate { get; init; }
        /// <summary>Per-bill order lines; each row shows product MRP per unit (<see cref="ThermalReceiptItemLine.Mrp"/>). GROSS = total qty × MRP; NET = sum of line totals.</summary>
        public IReadOnlyList<ThermalReceiptItemLine> Lines { get; init; } = Array.Empty<ThermalReceiptItemLine>();
        /// <summary>
        /// Discount, reward discount, round-off and payment fee each get their own row only when
        /// their size exceeds 0.005. They do not change the Net Amount row, which is summed from
        /// line totals.
        /// </summary>
        public decimal DiscountAmount { get; init; }
        public decimal RewardDiscountAmount { get; init; }
        public decimal FinalAmount { get; init; }
        /// <summary>Cash / UPI / pay-later amount actually collected on the bill (for thermal receipt).</summary>
        public decimal ActualPaid { get; init; }
        public decimal RoundOffAmount { get; init; }
        /// <summary>
        /// Only the first 16 characters of this label are printed, and only when PaymentFeeAmount
        /// differs from zero by more than 0.005.
        /// </summary>
        public string? PaymentFeeLabel { get; init; }
        public decimal PaymentFeeAmount { get; init; }
        public decimal? BalanceAmount { get; init; }
        /// <summary>When true, item rows with an HSN code print an extra HSN line.</summary>
        public bool ShowHsnOnReceipt { get; init; }
        /// <summary>When true and <see cref="ReceiptTotalCgst"/> / <see cref="ReceiptTotalSgst"/> / <see cref="ReceiptTotalIgst"/> or <see cref="ReceiptTaxableSubtotal"/> &gt; 0, receipt shows pre-GST taxable and tax totals before Net Amount.</summary>
        public bool ShowGstSummaryOnReceipt { get; init; }
        public decimal ReceiptTaxableSubtotal { get; init; }
        public decimal ReceiptTotalCgst { get; init; }
        public decimal ReceiptTotalSgst { get; init; }
        public decimal ReceiptTotalIgst { get; init; }
        /// <summary>When non-empty, printed as a reward line after the total payable, before the paid/balance block.</summary>
        public string? RewardPointsEarnedDisplay { get; init; }
        public string? RewardPointsRedeemedDisplay { get; init; }
        /// <summary>Cash from POS in Prev Bal mode when the bill total becomes negative — shown as asset repayment on the paper.</summary>
        public decimal PriorBalanceRepayment { get; init; }
        /// <summary>When set, printed below prior repayment when outstanding &gt; ₹0.005.</summary>
        public decimal? CustomerOutstandingBalanceAfter { get; init; }
        /// <summary>Bold "Paid" = <see cref="ActualPaid"/> and "Balance" = FinalAmount − ActualPaid on the receipt. Enable via shop setting <c>PrintPaidBalanceOnReceipt</c>.</summary>
        public bool ShowPaidBalanceOnReceipt { get; init; }
        /// <summary>Footer total payable label font (pt → print): <c>TotalPayableLabelFontSize</c> shop settings.</summary>
        public float TotalPayableLabelFontPt { get; init; } = 9f;
        /// <summary>Footer total payable amount font (pt): <c>TotalPayableAmountFontSize</c>.</summary>
        public float TotalPayableAmountFontPt { get; init; } = 9f;
    }

    /// <summary>One output line for <see cref="PrintReceipt(IReadOnlyList{ReceiptPrintLine},string,string?)"/>; non-null Text used unless <see cref="IsTotalPayable"/> is true.</summary>
    public readonly record struct ReceiptPrintLine(
        string Text,
        bool Bold,
        bool ShopHeaderLarge = false,
        bool IsTotalPayable = false,
        string TotalPayableLabel = "",
        string TotalPayableAmount = "",
        float TotalPayableLabelFontPt = 9f,
        float TotalPayableAmountFontPt = 9f);

    /// <summary>Same wording/layout as <see cref="ShowPreview"/>: shop header (wrapped, centered), hyphen divider, tax invoice, etc.</summary>
    public static IReadOnlyList<ReceiptPrintLine> BuildReceiptPrintLines(ThermalReceiptRequest req, bool showUnitOnLines)
    {
        // Rows are added in paper order from top to bottom; BuildEscPosReceiptBytes emits the same
        // sequence as bytes.
        var list = new List<ReceiptPrintLine>();
        const int bw = PaperWidthChars;

        // Rows for the shop name carry ShopHeaderLarge. Preview and driver printing trim the space
        // padding and re-center each row by its measured pixel width in the larger font, while raw
        // line printing sends the padded text unchanged.
        foreach (var w in WrapWholeWordsCentered(req.ShopName, bw))
            list.Add(new ReceiptPrintLine(w, Bold: true, ShopHeaderLarge: true));
        if (!string.IsNullOrWhiteSpace(req.ShopAddress))
        {
            // Each address line the user typed (CRLF turned into LF) wraps on its own; unlike the
            // name and phone, these rows are wrapped but not padded for centering.
            foreach (var part in req.ShopAddress.Replace("\r\n", "\n").Split('\n'))
            {
                foreach (var w in WrapWholeWords(part.Trim(), bw))
                    list.Add(new ReceiptPrintLine(w, false));
            }
        }

        if (!string.IsNullOrWhiteSpace(req.ShopPhone))
        {
            foreach (var w in WrapWholeWordsCentered("Mobile: " + req.ShopPhone.Trim(), bw))
                list.Add(new ReceiptPrintLine(w, false));
        }

        // Built directly rather than through BodyDashLine, but it is the same 48 hyphens.
        list.Add(new ReceiptPrintLine(new string('-', bw), false));

        list.Add(new ReceiptPrintLine(CenterText("TAX INVOICE", bw), false));
        list.Add(new ReceiptPrintLine(BodyDashLine(), false));
        var bd = $"Date: {req.BillDate:dd-MM-yyyy}";
        var bt = $"Time: {req.BillDate:HH:mm:ss}";
        // Date text on the left and time text on the right, padded into one 48-column row.
        list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight(bd, bt, BodyContentWidthChars)), false));
        list.Add(new ReceiptPrintLine(BodyLine("Bill No : " + req.InvoiceNumber), false));
        list.Add(new ReceiptPrintLine(BodyDashLine(), false));
        if (req.PrintCustomerDetailLines)
        {
            // A blank mobile or block value prints a dash placeholder rather than leaving the
            // label empty.
            var mob = string.IsNullOrWhiteSpace(req.CustomerMobile) ? "—" : req.CustomerMobile!.Trim();
            var blk = string.IsNullOrWhiteSpace(req.CustomerBlock) ? "—" : req.CustomerBlock!.Trim();
            list.Add(new ReceiptPrintLine(BodyLine("Customer No : " + mob), false));
            list.Add(new ReceiptPrintLine(BodyLine("Block Number : " + blk), false));
            list.Add(new ReceiptPrintLine(BodyDashLine(), false));
        }

        list.Add(new ReceiptPrintLine(BodyLine("Item Name"), false));
        // The column titles sit on the same 48-character grid as FormatItemNumberRowForBody, so
        // MRP, SP, Sav. and Amt are right-aligned over their values.
        list.Add(new ReceiptPrintLine(BodyLine(FormatColumnHeaderRowForBody(BodyContentWidthChars)), false));
        list.Add(new ReceiptPrintLine(BodyDashLine(), false));

        // n numbers the items from 1 in request order; the four totals build up item by item for
        // the summary rows below.
        var n = 1;
        decimal totalQty = 0, totalGross = 0, totalSav = 0, totalAmt = 0;
        foreach (var ln in req.Lines)
        {
            var sp = ln.SellingPrice;
            var mrp = ln.Mrp;
            // Per-unit saving is MRP minus selling price. It is negative when an item sells above
            // MRP, and that negative value prints and lowers the Saving total.
            var sav = mrp - sp;
            var lineTitle = showUnitOnLines && !string.IsNullOrWhiteSpace(ln.Unit)
                ? $"{ln.ProductName} ({ln.Unit.Trim()})"
                : ln.ProductName;
            // The item name wraps after an "n. " prefix, and continuation lines are indented to
            // the first column of the name; the prefix "12. " leaves 44 columns for words.
            foreach (var piece in WrapWholeWordsWithPrefix($"{n}. ", lineTitle, BodyContentWidthChars))
                list.Add(new ReceiptPrintLine(BodyLine(piece), false));
            if (req.ShowHsnOnReceipt && !string.IsNullOrWhiteSpace(ln.HsnCode))
            {
                foreach (var piece in WrapWholeWords("HSN: " + ln.HsnCode.Trim(), BodyContentWidthChars))
                    list.Add(new ReceiptPrintLine(BodyLine(piece), false));
            }

            // One numeric row follows the name and any HSN rows: quantity, MRP, SP, saving per
            // unit and line amount.
            list.Add(new ReceiptPrintLine(BodyLine(FormatItemNumberRowForBody(
                ln.Quantity, mrp, sp, sav, ln.LineTotal, BodyContentWidthChars)), false));
            totalQty += ln.Quantity;
            // Worked totals: 2 units at MRP 50 and SP 45 with line total 90 add 2 to quantity, 100
            // to gross, 10 to saving and 90 to net.
            totalGross += ln.Quantity * mrp;
            totalSav += ln.Quantity * sav;
            totalAmt += ln.LineTotal;
            n++;
        }

        list.Add(new ReceiptPrintLine(BodyDashLine(), false));

        var itemsCount = req.Lines.Count;
        // The item count counts request lines, not units: lines with qty 2 and 0.5 print
        // "Items/Qty : 2 / 2.5".
        list.Add(new ReceiptPrintLine(BodyLine($"Items/Qty : {itemsCount} / {FormatQty(totalQty)}"), false));
        list.Add(new ReceiptPrintLine(BodyDashLine(), false));

        list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Gross Amount", totalGross.ToString("0.00", Inv), BodyContentWidthChars)), false));
        list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Saving", totalSav.ToString("0.00", Inv), BodyContentWidthChars)), false));
        // The GST block appears only when the shop turns it on and at least one of taxable
        // subtotal, CGST, SGST or IGST exceeds 0.005.
        if (req.ShowGstSummaryOnReceipt && (req.ReceiptTotalCgst > 0.005m || req.ReceiptTotalSgst > 0.005m ||
                                          req.ReceiptTotalIgst > 0.005m || req.ReceiptTaxableSubtotal > 0.005m))
        {
            list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Taxable (pre-GST)", req.ReceiptTaxableSubtotal.ToString("0.00", Inv), BodyContentWidthChars)), false));
            // IGST and the CGST/SGST pair are exclusive here: any IGST above 0.005 hides the CGST
            // and SGST rows even when they hold values.
            if (req.ReceiptTotalIgst > 0.005m)
                list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("IGST", req.ReceiptTotalIgst.ToString("0.00", Inv), BodyContentWidthChars)), false));
            else
            {
                list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("CGST", req.ReceiptTotalCgst.ToString("0.00", Inv), BodyContentWidthChars)), false));
                list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("SGST", req.ReceiptTotalSgst.ToString("0.00", Inv), BodyContentWidthChars)), false));
            }
        }

        // Net Amount is the sum of item line totals, not FinalAmount. The discount, reward,
        // round-off and fee rows after it are shown for information, and the payable figure comes
        // straight from FinalAmount.
        list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Net Amount", totalAmt.ToString("0.00", Inv), BodyContentWidthChars)), false));
        if (req.DiscountAmount > 0.005m)
        {
            list.Add(new ReceiptPrintLine(
                BodyLine(PadLeftRight("Discount", req.DiscountAmount.ToString("0.00", Inv), BodyContentWidthChars)),
                false));
        }

        if (req.RewardDiscountAmount > 0.005m)
        {
            list.Add(new ReceiptPrintLine(
                BodyLine(PadLeftRight("Reward Off", req.RewardDiscountAmount.ToString("0.00", Inv), BodyContentWidthChars)),
                false));
        }

        if (Math.Abs(req.RoundOffAmount) > 0.005m)
        {
            // A positive round-off gets an explicit plus sign, and a negative one already has its
            // minus from formatting, so 0.4 prints +0.40 and -0.3 prints -0.30.
            var roStr = (req.RoundOffAmount >= 0 ? "+" : "") + req.RoundOffAmount.ToString("0.00", Inv);
            list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Round off", roStr, BodyContentWidthChars)), false));
        }

        if (!string.IsNullOrWhiteSpace(req.PaymentFeeLabel) && Math.Abs(req.PaymentFeeAmount) > 0.005m)
        {
            var fl = req.PaymentFeeLabel.Length > 16 ? req.PaymentFeeLabel[..16] : req.PaymentFeeLabel;
            list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight(fl, req.PaymentFeeAmount.ToString("0.00", Inv), BodyContentWidthChars)), false));
        }

        list.Add(new ReceiptPrintLine(BodyDashLine(), false));
        // Placeholder row with empty Text. Every consumer checks IsTotalPayable and draws the
        // label and amount itself, in sizes clamped here to 6–24 pt.
        list.Add(new ReceiptPrintLine(
            "",
            Bold: true,
            false,
            IsTotalPayable: true,
            TotalPayableLabel: "Total payable Amount",
            TotalPayableAmount: req.FinalAmount.ToString("0.00", Inv),
            TotalPayableLabelFontPt: ClampReceiptFontPt(req.TotalPayableLabelFontPt),
            TotalPayableAmountFontPt: ClampReceiptFontPt(req.TotalPayableAmountFontPt)));
        list.Add(new ReceiptPrintLine(BodyDashLine(), false));
        // Reward point texts print as given, only trimmed; a divider follows them only when at
        // least one is present.
        if (!string.IsNullOrWhiteSpace(req.RewardPointsEarnedDisplay))
            list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Reward pts earned", req.RewardPointsEarnedDisplay!.Trim(), BodyContentWidthChars)), false));
        if (!string.IsNullOrWhiteSpace(req.RewardPointsRedeemedDisplay))
            list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Reward pts redeemed", req.RewardPointsRedeemedDisplay!.Trim(), BodyContentWidthChars)), false));
        if (!string.IsNullOrWhiteSpace(req.RewardPointsEarnedDisplay) || !string.IsNullOrWhiteSpace(req.RewardPointsRedeemedDisplay))
            list.Add(new ReceiptPrintLine(BodyDashLine(), false));
        // The Paid and Balance rows come after the reward rows and before the prior-repayment and
        // outstanding rows, and they appear only when the shop flag is on.
        AppendPaidBalanceReceiptLines(list, req, BodyContentWidthChars);
        if (req.PriorBalanceRepayment > 0.005m)
        {
            list.Add(new ReceiptPrintLine(
                BodyLine(PadLeftRight("Previous balance paid", req.PriorBalanceRepayment.ToString("0.00", Inv), BodyContentWidthChars)),
                false));
        }

        // The outstanding customer balance prints only when it is set and above 0.005; zero and
        // negative values are left off.
        if (req.CustomerOutstandingBalanceAfter is { } opbRc && opbRc > 0.005m)
        {
            list.Add(new ReceiptPrintLine(
                BodyLine(PadLeftRight("Customer balance", opbRc.ToString("0.00", Inv), BodyContentWidthChars)),
                false));
        }

        list.Add(new ReceiptPrintLine(BodyDashLine(), false));
        list.Add(new ReceiptPrintLine(BodyLine(CenterText("Thank you! Come again!", BodyContentWidthChars)), false));
        // The shop phone is also used for the bold, centered footer number line; with no phone
        // there is no such line.
        var gpayTrim = string.IsNullOrWhiteSpace(req.ShopPhone) ? "" : req.ShopPhone.Trim();
        if (gpayTrim.Length > 0)
        {
            list.Add(new ReceiptPrintLine(
                BodyLine(CenterText("GPAY No: " + gpayTrim, BodyContentWidthChars)),
                Bold: true));
        }

        /* No extra blanks before tear: after body we print only two line breaks for the printer cut (see PrintRequestViaPrintDocument / BuildEscPos). */
        if (!req.PrintQrCode)
        {
            // Trailing blank rows before the cut: two when no QR is printed, one when a QR image
            // follows the text.
            list.Add(new ReceiptPrintLine("", false));
            list.Add(new ReceiptPrintLine("", false));
        }
        else
            list.Add(new ReceiptPrintLine("", false));

        return list;
    }

    /// <summary>Same content as <see cref="BuildReceiptPrintLines"/>; plain text for hosted preview or clipboard.</summary>
    public static string BuildReceiptText(ThermalReceiptRequest req, bool showUnitOnLines)
    {
        // Flattens the same rows into text, one line each, uppercasing bold rows as the preview
        // does.
        var sb = new StringBuilder();
        foreach (var pl in BuildReceiptPrintLines(req, showUnitOnLines))
        {
            // The total payable row has no Text of its own, so its label and amount are joined
            // with two spaces, e.g. "TOTAL PAYABLE AMOUNT  250.00".
            if (pl.IsTotalPayable)
                sb.AppendLine((pl.TotalPayableLabel + "  " + pl.TotalPayableAmount).ToUpperInvariant());
            else if (pl.Bold)
                sb.AppendLine(pl.Text.ToUpperInvariant());
            else
                sb.AppendLine(pl.Text);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Line-based printing, used for multi-bill reports: it prints no logo or QR images and makes
    /// no ESC/POS size changes, only bold on or off per row.
    /// </summary>
    public static void PrintReceipt(IReadOnlyList<ReceiptPrintLine> lines, string documentName = "Invoice", string? printerName = null)
    {
        try
        {
            // A blank or "(Default)" name is replaced by automatic selection; if no printer is
            // found the call returns without printing and without telling the user.
            printerName = ResolvePrinterName(printerName);
            if (string.IsNullOrWhiteSpace(printerName))
                return;

            // Virtual, ink, laser and dot-matrix printers go through the Windows driver; every
            // other printer gets raw ESC/POS first.
            if (ShouldUseDriverPath(printerName))
            {
                PrintLinesViaPrintDocument(lines, documentName, printerName);
                return;
            }

            // If the raw send reports failure, the same rows are printed through the driver and
            // the user sees the Win32 error code from the raw attempt.
            var raw = BuildRawFromSimpleLines(lines);
            var rawSent = RawPrinterHelper.SendBytesToPrinter(printerName, raw, out var lastErr, documentName);
            if (rawSent)
                return;

            PrintLinesViaPrintDocument(lines, documentName, printerName);
            MessageBox.Show(
                $"RAW print failed, used Windows print fallback.\n\nPrinter: {printerName}\nWin32 error: {lastErr}",
                "Print",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception)
        {
            // Printing should never crash the application flow.
        }
    }

    /// <summary>RAW ESC/POS for receipt printers, driver rendering for virtual, laser, ink and dot-matrix printers.</summary>
    public static void PrintReceipt(ThermalReceiptRequest req, string documentName = "Invoice", string? printerName = null, bool showUnitOnLines = false)
    {
        try
        {
            printerName = ResolvePrinterName(printerName);
            if (string.IsNullOrWhiteSpace(printerName))
                return;

            // Bill report / repeated print: use driver path so GDI+ renders reliably (RAW ESC/POS could no-op).
            if (ShouldUseDriverPath(printerName))
            {
                PrintRequestViaPrintDocument(req, documentName, printerName, showUnitOnLines);
                return;
            }

            // The request-based path builds ESC/POS bytes that include the logo, enlarged total
            // text and the QR raster, none of which the line-based overload sends.
            var escPos = BuildEscPosReceiptBytes(req, showUnitOnLines);
            var rawSent = RawPrinterHelper.SendBytesToPrinter(printerName, escPos, out var lastErr, documentName);
            if (rawSent)
                return;

            // The fallback prints the rendered preview bitmap scaled to the page, so the logo and
            // QR still appear when the raw send fails.
            PrintRequestViaPrintDocument(req, documentName, printerName, showUnitOnLines);
            MessageBox.Show(
                $"RAW print failed, used Windows print fallback.\n\nPrinter: {printerName}\nWin32 error: {lastErr}",
                "Print",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception)
        {
            // Printing should never crash the application flow.
        }
    }

    /// <summary>One physical job with bill boundaries (PDF/thermal) instead of many separate print pages.</summary>
    public static void PrintMultipleReceiptsAsOneJob(
        IReadOnlyList<ThermalReceiptRequest> receipts,
        string documentName = "Bill report",
        string? printerName = null,
        bool showUnitOnLines = false)
    {
        // A null or empty list prints nothing.
        if (receipts == null || receipts.Count == 0)
            return;
        // A single bill takes the request-based path, so it keeps its logo, QR and ESC/POS sizing.
        if (receipts.Count == 1)
        {
            PrintReceipt(receipts[0], documentName, printerName, showUnitOnLines);
            return;
        }

        // Several bills are merged into one row list and printed as one job through the line-based
        // overload, which prints text only.
        var all = new List<ReceiptPrintLine>();
        for (var i = 0; i < receipts.Count; i++)
        {
            if (i > 0)
            {
                // Between consecutive bills: a blank row, 48 '=' characters, then a blank row;
                // nothing is added before the first bill or after the last.
                all.Add(new ReceiptPrintLine("", false));
                all.Add(new ReceiptPrintLine(new string('=', PaperWidthChars), false));
                all.Add(new ReceiptPrintLine("", false));
            }

            all.AddRange(BuildReceiptPrintLines(receipts[i], showUnitOnLines));
        }

        PrintReceipt(all, documentName, printerName);
    }

    /// <summary>
    /// Returns a <see cref="ThermalReceiptRequest"/>-shaped payload for one combined receipt/print (e.g. hosted invoice preview: concatenated lines, summed amounts).
    /// The returned request is synthetic; shop metadata comes from <paramref name="shopTemplate"/>.
    /// </summary>
    public static ThermalReceiptRequest BuildCombinedSingleHeaderReceipt(
        ThermalReceiptRequest shopTemplate,
        IReadOnlyList<ThermalReceiptRequest> bills,
        string documentLabel)
    {
        // Items from every bill are joined in bill order and the money fields are summed; an empty
        // bills list gives no lines and zero totals.
        var allLines = bills.SelectMany(b => b.Lines).ToList();
        var finalSum = bills.Sum(b => b.FinalAmount);
        var paidSum = bills.Sum(b => b.ActualPaid);
        // Shop identity, images and display settings come from the template. Customer lines and
        // the GST summary are turned off, the date is the moment of building, and documentLabel
        // stands in the bill number row. The fee label becomes "Pay fee" when any bill has a fee
        // above 0.001, but the fee row still prints only when the summed fee exceeds 0.005 in
        // size.
        return new ThermalReceiptRequest
        {
            ShopName = shopTemplate.ShopName,
            ShopAddress = shopTemplate.ShopAddress,
            ShopPhone = shopTemplate.ShopPhone,
            PrintLogo = shopTemplate.PrintLogo,
            PrintQrCode = shopTemplate.PrintQrCode,
            LogoImagePath = shopTemplate.LogoImagePath,
            QrImagePath = shopTemplate.QrImagePath,
            LogoScalePercent = shopTemplate.LogoScalePercent,
            QrScalePercent = shopTemplate.QrScalePercent,
            UpiPaymentUri = shopTemplate.UpiPaymentUri,
            InvoiceNumber = documentLabel,
            BillDate = DateTime.Now,
            PrintCustomerDetailLines = false,
            Lines = allLines,
            DiscountAmount = bills.Sum(b => b.DiscountAmount),
            RewardDiscountAmount = bills.Sum(b => b.RewardDiscountAmount),
            FinalAmount = finalSum,
            ActualPaid = paidSum,
            RoundOffAmount = bills.Sum(b => b.RoundOffAmount),
            PaymentFeeLabel = bills.Any(b => b.PaymentFeeAmount > 0.001m) ? "Pay fee" : null,
            PaymentFeeAmount = bills.Sum(b => b.PaymentFeeAmount),
            BalanceAmount = null,
            ShowHsnOnReceipt = shopTemplate.ShowHsnOnReceipt,
            ShowGstSummaryOnReceipt = false,
            PriorBalanceRepayment = bills.Sum(b => b.PriorBalanceRepayment),
            CustomerOutstandingBalanceAfter = null,
            TotalPayableLabelFontPt = shopTemplate.TotalPayableLabelFontPt,
            TotalPayableAmountFontPt = shopTemplate.TotalPayableAmountFontPt,
            ShowPaidBalanceOnReceipt = shopTemplate.ShowPaidBalanceOnReceipt
        };
    }

    /// <summary>
    /// Draws the receipt in Consolas fonts on a tall scratch canvas of the given pixel width, then
    /// returns a new bitmap cropped to the height actually used; the caller owns and disposes the
    /// result.
    /// </summary>
    public static Bitmap RenderPreviewBitmap(ThermalReceiptRequest req, int width = 430, bool showUnitOnLines = false)
    {
        var lines = BuildReceiptPrintLines(req, showUnitOnLines);

        // Canvas height is the larger of 3600 px and the estimate, which leaves room for the
        // images before cropping.
        var bmp = new Bitmap(width, Math.Max(3600, EstimatePreviewCanvasHeight(req, lines)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var font = new Font("Consolas", 9f);
            using var boldFont = new Font("Consolas", 9f, FontStyle.Bold);
            using var shopHeaderFont = new Font("Consolas", 10.5f, FontStyle.Bold);
            using var fmt = StringFormat.GenericTypographic;
            fmt.Alignment = StringAlignment.Near;
            fmt.LineAlignment = StringAlignment.Near;
            // Side margins are 8 px, so at the default width of 430 text lays out in 414 px.
            var x = 8f;
            var y = 0f;
            var drawWidth = width - 16f;

            // The logo is drawn only if the file exists, in a box 72 px high times the scale
            // factor; a failed load draws nothing and adds only the 0.5 px gap.
            if (req.PrintLogo && File.Exists(req.LogoImagePath))
            {
                var logoHeight = DrawCenteredImage(g, req.LogoImagePath!, x, y, drawWidth, 72f * GetScaleFactor(req.LogoScalePercent), false);
                y += logoHeight + 0.5f;
            }

            foreach (var pl in lines)
            {
                if (pl.IsTotalPayable)
                {
                    DrawTotalPayableLine(g, pl, x, y, drawWidth, fmt);
                    y += GetTotalPayableLineHeight(g, pl);
                    continue;
                }

                // Font choice: the larger bold font for the shop name, bold for bold rows, regular
                // for the rest; bold rows are uppercased, shop name rows are not.
                var f = pl.ShopHeaderLarge ? shopHeaderFont : pl.Bold ? boldFont : font;
                var lineHeight = f.GetHeight(g);
                var t = pl.ShopHeaderLarge ? pl.Text : pl.Bold ? pl.Text.ToUpperInvariant() : pl.Text;
                if (pl.ShopHeaderLarge)
                {
                    // Shop name rows arrive padded with spaces for 48 columns; trimming and
                    // measuring re-centers them in pixels for the 10.5 pt font, whose width
                    // differs from the body font.
                    var hdr = (t ?? string.Empty).Trim();
                    var hsz = g.MeasureString(hdr, f, int.MaxValue, StringFormat.GenericTypographic);
                    var cx = x + Math.Max(0f, (drawWidth - hsz.Width) / 2f);
                    // The layout box is two lines tall so descenders are not clipped, while y
                    // still advances by one line height plus 1 px.
                    g.DrawString(hdr, f, Brushes.Black, new RectangleF(cx, y, drawWidth, lineHeight * 2f), fmt);
                }
                else
                    g.DrawString(t, f, Brushes.Black, new RectangleF(x, y, drawWidth, lineHeight * 2f), fmt);
                y += lineHeight + 1f;
            }

            // QR source order: a UPI URI generates a fresh QR; failing that, an existing QR image
            // file is drawn; with neither, nothing is added.
            if (req.PrintQrCode)
            {
                if (!string.IsNullOrWhiteSpace(req.UpiPaymentUri) || File.Exists(req.QrImagePath))
                {
                    y += 0.5f;
                    if (!string.IsNullOrWhiteSpace(req.UpiPaymentUri))
                        y += DrawGeneratedUpiQr(g, req.UpiPaymentUri!, x, y, drawWidth, 110f * GetScaleFactor(req.QrScalePercent));
                    else
                        y += DrawCenteredImage(g, req.QrImagePath!, x, y, drawWidth, 110f * GetScaleFactor(req.QrScalePercent), isQrLikeImage: true);
                }
            }

            // Leaves an 8 px margin below the last drawn content.
            y += 8f;

            // Final height is the used height rounded up, at least 200 px and at most the canvas
            // height, so y = 812.3 gives 813.
            var rendered = Math.Clamp((int)Math.Ceiling(y), 200, bmp.Height);
            var clipped = new Bitmap(width, rendered, PixelFormat.Format32bppArgb);
            using var gClip = Graphics.FromImage(clipped);
            gClip.Clear(Color.White);
            gClip.DrawImage(bmp, 0, 0, new Rectangle(0, 0, width, rendered), GraphicsUnit.Pixel);
            return clipped;
        }
    }

    /// <summary>
    /// Shows the preview bitmap in a modal window with a scrolling grey panel; the call blocks
    /// until the user closes it.
    /// </summary>
    public static void ShowPreview(ThermalReceiptRequest req, IWin32Window? owner = null, bool showUnitOnLines = false)
    {
        // Uses the same 430 px width that driver printing renders, so the preview and the printed
        // page are scaled from the same image.
        using var image = RenderPreviewBitmap(req, 430, showUnitOnLines);
        using var form = new Form();
        form.Text = "Bill Preview";
        form.StartPosition = FormStartPosition.CenterParent;
        form.Size = new Size(560, 720);

        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.Gainsboro
        };

        // The PictureBox gets a Bitmap constructed from the preview, while the preview image
        // itself is disposed by its using when the method ends after the dialog closes.
        var pictureBox = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.AutoSize,
            Image = new Bitmap(image),
            Location = new Point(8, 8)
        };

        panel.Controls.Add(pictureBox);
        form.Controls.Add(panel);

        if (owner != null)
            form.ShowDialog(owner);
        else
            form.ShowDialog();
    }

    /// <summary>
    /// Upper-bound height estimate drawn on a 1×1 probe graphics. Room for the logo and the QR is
    /// always reserved at their scaled size, whether or not they are printed, and each row adds the
    /// same height the render loop adds.
    /// </summary>
    private static int EstimatePreviewCanvasHeight(ThermalReceiptRequest req, IReadOnlyList<ReceiptPrintLine> lines)
    {
        using var probe = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(probe);
        using var font = new Font("Consolas", 9f);
        using var boldFont = new Font("Consolas", 9f, FontStyle.Bold);
        using var shopHeaderFont = new Font("Consolas", 10.5f, FontStyle.Bold);
        // With both scales at 100% the fixed part is 72 + 110 + 16 = 198 px.
        var h = 72f * GetScaleFactor(req.LogoScalePercent) + 110f * GetScaleFactor(req.QrScalePercent) + 16f;
        foreach (var pl in lines)
            h += pl.IsTotalPayable
                ? GetTotalPayableLineHeight(g, pl)
                : (pl.ShopHeaderLarge ? shopHeaderFont : pl.Bold ? boldFont : font).GetHeight(g) + 1f;
        return (int)Math.Ceiling(h);
    }

    /// <summary>
    /// Sizes outside 6–24 pt are pulled into range, and zero or negative means the 9 pt default: 0
    /// → 9, 4 → 6, 30 → 24.
    /// </summary>
    private static float ClampReceiptFontPt(float pt) =>
        Math.Clamp(pt <= 0f ? 9f : pt, 6f, 24f);

    private static float GetTotalPayableVerticalPad(ReceiptPrintLine pl)
    {
        // The space above and below the total row grows with the larger of its two font sizes.
        var maxPt = Math.Max(ClampReceiptFontPt(pl.TotalPayableLabelFontPt), ClampReceiptFontPt(pl.TotalPayableAmountFontPt));
        if (maxPt <= 9.5f) return 3f;
        // Up to 9.5 pt the pad is 3 px; at 14 pt it is 3 + 5 × 0.65 = 6.25; at the 24 pt cap it is
        // 12.75.
        return 3f + (maxPt - 9f) * 0.65f;
    }

    /// <summary>Left label, right value; sizes from shop settings so label and amount can differ.</summary>
    private static void DrawTotalPayableLine(Graphics g, ReceiptPrintLine pl, float x, float y, float drawWidth, StringFormat? fmt = null)
    {
        // A null label or amount falls back to the default label or an empty amount; bold rows
        // uppercase both.
        var label = (pl.TotalPayableLabel ?? "Total payable Amount").Trim();
        var amt = (pl.TotalPayableAmount ?? "").Trim();
        if (pl.Bold)
        {
            label = label.ToUpperInvariant();
            amt = amt.ToUpperInvariant();
        }

        using var labelFnt = new Font("Consolas", ClampReceiptFontPt(pl.TotalPayableLabelFontPt), FontStyle.Bold);
        using var amtFnt = new Font("Consolas", ClampReceiptFontPt(pl.TotalPayableAmountFontPt), FontStyle.Bold);
        var useFmt = fmt ?? StringFormat.GenericTypographic;
        var pad = GetTotalPayableVerticalPad(pl);
        var rowTop = y + pad;
        // The indent is measured in the label font so the label starts where body text would; with
        // the indent at 0 this width is 0.
        var indentPx = g.MeasureString(BodyIndentPrefix, labelFnt, int.MaxValue, StringFormat.GenericTypographic).Width;
        var leftX = x + indentPx;
        var amtSz = g.MeasureString(amt, amtFnt, int.MaxValue, StringFormat.GenericTypographic);
        // The amount is right-aligned to drawWidth but never starts to the left of the indent,
        // even when it is very wide.
        var rightX = x + Math.Max(indentPx, drawWidth - amtSz.Width);
        // The label box stops 4 px before the amount and is at least 20 px wide, so a long label
        // stays inside its own box and is not drawn over the amount.
        var labelW = Math.Max(20f, rightX - leftX - 4f);
        var lh = Math.Max(labelFnt.GetHeight(g), g.MeasureString(label, labelFnt, int.MaxValue, StringFormat.GenericTypographic).Height);
        var ah = Math.Max(amtFnt.GetHeight(g), amtSz.Height);
        g.DrawString(label, labelFnt, Brushes.Black, new RectangleF(leftX, rowTop, labelW, lh + 2f), useFmt);
        g.DrawString(amt, amtFnt, Brushes.Black, new RectangleF(rightX, rowTop, amtSz.Width + 2f, ah + 2f), useFmt);
    }

    /// <summary>
    /// Measures the total row with sample strings ("Ay" and "0") rather than the real text, so the
    /// preview estimate, the render loop and page layout all get the same height for the same font
    /// sizes.
    /// </summary>
    private static float GetTotalPayableLineHeight(Graphics g, ReceiptPrintLine pl)
    {
        using var labelFnt = new Font("Consolas", ClampReceiptFontPt(pl.TotalPayableLabelFontPt), FontStyle.Bold);
        using var amtFnt = new Font("Consolas", ClampReceiptFontPt(pl.TotalPayableAmountFontPt), FontStyle.Bold);
        var lh = Math.Max(labelFnt.GetHeight(g), g.MeasureString("Ay", labelFnt, int.MaxValue, StringFormat.GenericTypographic).Height);
        var ah = Math.Max(amtFnt.GetHeight(g), g.MeasureString("0", amtFnt, int.MaxValue, StringFormat.GenericTypographic).Height);
        var pad = GetTotalPayableVerticalPad(pl);
        // Tallest font line plus the pad above and below plus 2 px; with both sizes at 9 pt that
        // is one line height plus 8 px.
        return Math.Max(lh, ah) + pad * 2f + 2f;
    }

    /// <summary>Receipt printers: character size n byte → ~9pt base, larger settings step up.</summary>
    private static byte MapFontPtToEscPosCharSize(float pt)
    {
        // ESC/POS GS ! size byte: the high nibble doubles the width and the low nibble doubles the
        // height. 9 pt → 0x00 normal, 11 → 0x01 double height, 14 → 0x10 double width, 20 → 0x11
        // both.
        pt = ClampReceiptFontPt(pt);
        if (pt <= 9.5f) return 0x00;
        if (pt <= 12.5f) return 0x01;
        if (pt <= 16.5f) return 0x10;
        return 0x11;
    }

    /// <summary>
    /// ESC/POS form of the total payable row; the label is a fixed uppercase text and is not read
    /// from the request.
    /// </summary>
    private static void AppendEscPosTotalPayableLine(List<byte> b, ThermalReceiptRequest req, int bw)
    {
        var label = "TOTAL PAYABLE AMOUNT";
        var amt = req.FinalAmount.ToString("0.00", Inv);
        var maxPt = Math.Max(ClampReceiptFontPt(req.TotalPayableLabelFontPt), ClampReceiptFontPt(req.TotalPayableAmountFontPt));
        // When either size setting exceeds 9.5 pt, a blank line is added before and after to give
        // the enlarged text room.
        if (maxPt > 9.5f)
            AppendAsciiLine(b, "");
        AppendBold(b, true);
        // Label and amount are sent with separate size bytes, so either one can be enlarged while
        // the other stays normal.
        AppendEscPosCharSize(b, MapFontPtToEscPosCharSize(req.TotalPayableLabelFontPt));
        // Spacing is counted in normal-width characters: a 7-character amount gives 48 − 20 − 7 =
        // 21 spaces, and at least one space is always kept.
        var gap = Math.Max(1, bw - label.Length - amt.Length);
        var mid = new string(' ', gap);
        b.AddRange(Encoding.ASCII.GetBytes(BodyIndentPrefix + label + mid));
        AppendEscPosCharSize(b, MapFontPtToEscPosCharSize(req.TotalPayableAmountFontPt));
        b.AddRange(Encoding.ASCII.GetBytes(amt));
        b.Add(0x0A);
        // Size and bold are reset after the line feed so the rows that follow print at normal
        // size.
        AppendEscPosCharSize(b, 0x00);
        AppendBold(b, false);
        if (maxPt > 9.5f)
            AppendAsciiLine(b, "");
    }

    private static string FormatQty(decimal q)
    {
        // Whole quantities print without decimals and others with up to two: 3 → "3", 2.50 →
        // "2.5", 0.333 → "0.33".
        if (q == Math.Truncate(q))
            return q.ToString("0", Inv);
        return q.ToString("0.##", Inv);
    }

    /// <summary>Column titles aligned to same layout as item rows (Item/Qty, MRP, SP, Sav., Amt — no Unit column).</summary>
    private static string FormatColumnHeaderRow()
    {
        // Header with 8-wide titles, 44 characters long: "Item/Qty", four spaces, then MRP, SP,
        // Sav. and Amt right-aligned.
        var pIndent = new string(' ', 4);
        return "Item/Qty" + pIndent + PadLeft("MRP", 8) + PadLeft("SP", 8) + PadLeft("Sav.", 8) + PadLeft("Amt", 8);
    }

    /// <summary>Column titles for the body layout of <see cref="FormatItemNumberRowForBody"/>, capped to <paramref name="bodyW"/>.</summary>
    private static string FormatColumnHeaderRowForBody(int bodyW)
    {
        var sep = new string(' ', 2);
        var ten = new string(' ', 10);
        // 8 + 2 + 10 + 4 × 7 = 48 characters, exactly the body width, so the cut below changes
        // nothing at 48.
        var t = "Item/Qty" + sep + ten + PadLeft("MRP", 7) + PadLeft("SP", 7) + PadLeft("Sav.", 7) + PadLeft("Amt", 7);
        if (t.Length > bodyW)
            return t.Substring(0, bodyW);
        return t;
    }

    /// <summary>4-space pIndent; qty 5 wide; MRP/SP/S./Amt/8 so values match header & 2-space column alignment.</summary>
    private static string FormatItemNumberRow(decimal qty, decimal mrp, decimal sp, decimal savPerUnit, decimal amt)
    {
        // The parts add up to 4 + 5 + 4 × 8 = 41 characters, with no width cap.
        const int lead = 4;
        var p = new string(' ', lead);
        return p + PadLeft(FormatQty(qty), 5) + PadLeft(mrp.ToString("0.00", Inv), 8)
            + PadLeft((sp).ToString("0.00", Inv), 8) + PadLeft((savPerUnit).ToString("0.00", Inv), 8)
            + PadLeft(amt.ToString("0.00", Inv), 8);
    }

    /// <summary>Item number row for the body layout (qty 8 wide, money columns 7 wide), total length capped to <paramref name="bodyW"/>.</summary>
    private static string FormatItemNumberRowForBody(decimal qty, decimal mrp, decimal sp, decimal savPerUnit, decimal amt, int bodyW)
    {
        const int lead = 2;
        const int largeValWidth = 7;
        var p = new string(' ', lead);
        // 2 + 8 + 10 = 20 characters come before the money columns, matching the header's
        // "Item/Qty" + 2 + 10, so each 7-wide value ends under its title and the full row is 48.
        var t = p + PadLeft(FormatQty(qty), 8) + "          " + PadLeft(FormatMoneyForNarrowColumn(mrp, largeValWidth), largeValWidth)
                + PadLeft(FormatMoneyForNarrowColumn(sp, largeValWidth), largeValWidth)
                + PadLeft(FormatMoneyForNarrowColumn(savPerUnit, largeValWidth), largeValWidth)
                + PadLeft(FormatMoneyForNarrowColumn(amt, largeValWidth), largeValWidth);
        // Money columns are always exactly 7 wide, so only a quantity text longer than 8
        // characters can push the row past bodyW and be cut.
        if (t.Length > bodyW)
            return t.Substring(0, bodyW);
        return t;
    }

    /// <summary>Fits a money value into a narrow column: fewer decimals first, then K/M/B abbreviations, cropping only as a last resort.</summary>
    private static string FormatMoneyForNarrowColumn(decimal value, int width)
    {
        // Tries two, one and zero decimals in turn and keeps the first that fits; with width 7,
        // 1234.50 stays "1234.50", 12345.67 becomes "12345.7" and 123456.78 becomes "123457".
        foreach (var fmt in new[] { "0.00", "0.0", "0" })
        {
            var s = value.ToString(fmt, Inv);
            if (s.Length <= width)
                return s;
        }

        var a = Math.Abs(value);
        var neg = value < 0 ? "-" : "";
        // Suffixes are tried from largest to smallest, skipping any the value is below; 12345678.9
        // is 8 digits even without decimals and becomes 12.3 + "M" = "12.3M".
        foreach (var (d, suf) in new[]
                 {
                     (1_000_000_000m, "B"),
                     (1_000_000m, "M"),
                     (1000m, "K")
                 })
        {
            if (a < d)
                continue;
            // One optional decimal after dividing, with the sign put back in front, so -2500000
            // becomes "-2.5M".
            var mid = (a / d).ToString("0.#", Inv) + suf;
            var t = neg + mid;
            if (t.Length <= width)
                return t;
        }

        // If even the abbreviated forms are too wide, the whole-number text keeps only its first
        // width characters, so the result is never wider than width.
        var fallback = value.ToString("0", Inv);
        return fallback.Length > width ? fallback.Substring(0, width) : fallback;
    }

    /// <summary>
    /// Right-aligns text in a field; text already at or above width is returned unchanged and is
    /// never cut.
    /// </summary>
    private static string PadLeft(string s, int width) =>
        s.Length >= width ? s : new string(' ', width - s.Length) + s;

    private static string PadLeftRight(string left, string right, int width)
    {
        var gap = width - left.Length - right.Length;
        // Label on the left and value on the right, with the gap filling to width: "Gross Amount"
        // (12) and "1234.50" (7) at 48 get 29 spaces. When they do not fit, one space separates
        // them and the result is longer than width, which BodyLine then cuts back to 48.
        if (gap < 1) return left + " " + right;
        return left + new string(' ', gap) + right;
    }

    private static string CenterText(string text, int width)
    {
        // Text at or over width is cut to width characters.
        if (text.Length >= width) return text[..width];
        // Padding goes on the left only and is rounded down: "TAX INVOICE" (11) at 48 gets 18
        // spaces and no trailing spaces.
        var pad = (width - text.Length) / 2;
        return new string(' ', Math.Max(0, pad)) + text;
    }

    /// <summary>Soft-wrap shop name / multi-line address by words; never hard-cut mid-word.</summary>
    private static IEnumerable<string> WrapWholeWordsCentered(string text, int maxWidth)
    {
        // Each wrapped piece is centered; a single word longer than maxWidth, which WrapWholeWords
        // leaves whole, is cut to maxWidth by CenterText.
        foreach (var w in WrapWholeWords(text, maxWidth))
            yield return CenterText(w, maxWidth);
    }

    /// <summary>Greedy word wrap: whole words only, never split a word across lines (long tokens get their own line).</summary>
    private static IEnumerable<string> WrapWholeWords(string? text, int maxWidth)
    {
        // Null, empty or whitespace text yields no lines at all rather than one empty line.
        if (string.IsNullOrWhiteSpace(text))
            yield break;
        // A null separator array splits on any whitespace, so runs of spaces, tabs and newlines
        // collapse and words are rejoined with single spaces.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var line = "";
        foreach (var word in parts)
        {
            // A word wider than the budget first flushes the pending line and then goes out alone,
            // longer than maxWidth.
            if (word.Length > maxWidth)
            {
                if (line.Length > 0)
                {
                    yield return line;
                    line = "";
                }

                yield return word;
                continue;
            }

            // Greedy fill: at width 10, "Main Road Near Bus Stand" gives "Main Road", "Near Bus",
            // "Stand".
            var next = string.IsNullOrEmpty(line) ? word : line + " " + word;
            if (next.Length <= maxWidth)
                line = next;
            else
            {
                if (line.Length > 0)
                    yield return line;
                line = word;
            }
        }

        if (line.Length > 0)
            yield return line;
    }

    /// <summary>Item name line: whole words only, first line uses <paramref name="maxWidth"/> minus <paramref name="prefix"/> length, spill lines are indented to align under the name — never split a word.</summary>
    private static IEnumerable<string> WrapWholeWordsWithPrefix(string prefix, string text, int maxWidth)
    {
        // Continuation lines are indented by the prefix length so they sit under the name.
        var indent = new string(' ', Math.Min(prefix.Length, Math.Max(0, maxWidth - 1)));
        // Both budgets have a floor of 4 so a very long prefix still leaves room; with "1. " and
        // 48, the first line and each continuation line get 45 columns for words.
        var firstBudget = Math.Max(4, maxWidth - prefix.Length);
        var nextBudget = Math.Max(4, maxWidth - indent.Length);

        var remaining = text.Trim();
        var isFirst = true;
        while (remaining.Length > 0)
        {
            var budget = isFirst ? firstBudget : nextBudget;
            // Each pass takes as many whole words as fit the current budget, and every pass uses
            // up at least one word, so the loop always ends.
            var (whole, remainder) = TakeWordsUpToWidth(remaining, budget);
            if (whole.Length > 0)
                yield return (isFirst ? prefix : indent) + whole;
            isFirst = false;
            remaining = remainder.TrimStart();
        }
    }

    /// <summary>
    /// Splits text into the longest run of whole words that fits maxWidth and the rest; the rest is
    /// rejoined with single spaces for the next call.
    /// </summary>
    private static (string piece, string remainder) TakeWordsUpToWidth(string text, int maxWidth)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return ("", "");
        var cur = "";
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            // An oversized word ends the current piece; if it is the first word it becomes the
            // whole piece, unshortened, so the caller still makes progress.
            if (w.Length > maxWidth)
            {
                if (cur.Length > 0)
                    return (cur, string.Join(" ", words.Skip(i)));
                return (w, string.Join(" ", words.Skip(i + 1)));
            }

            var t = cur.Length == 0 ? w : cur + " " + w;
            if (t.Length <= maxWidth)
                cur = t;
            else
                return (cur, string.Join(" ", words.Skip(i)));
        }

        // All remaining words fit, so the remainder is empty and the caller's loop stops.
        return (cur, "");
    }

    /// <summary>
    /// Loads and trims the image, scales it to fit both width and maxHeight (small images are
    /// enlarged too) and centers it across width at y. Returns the height drawn, or 0 on any
    /// failure, so callers can add the result without checks.
    /// </summary>
    internal static float DrawCenteredImage(Graphics g, string imagePath, float x, float y, float width, float maxHeight, bool isQrLikeImage)
    {
        try
        {
            using var source = LoadTrimmedMonochromeFriendlyBitmap(imagePath);
            if (source.Width <= 0 || source.Height <= 0)
                return 0f;

            var scale = Math.Min(width / source.Width, maxHeight / source.Height);
            if (scale <= 0)
                return 0f;

            var drawWidth = source.Width * scale;
            var drawHeight = source.Height * scale;
            var drawX = x + (width - drawWidth) / 2f;

            // The interpolation and pixel-offset modes are saved and restored, so later text
            // drawing on the same Graphics is unaffected.
            var oldInterpolation = g.InterpolationMode;
            var oldPixelOffset = g.PixelOffsetMode;
            // Nearest-neighbour keeps QR module edges hard when enlarged; bicubic smooths logos.
            g.InterpolationMode = isQrLikeImage
                ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(source, drawX, y, drawWidth, drawHeight);
            g.InterpolationMode = oldInterpolation;
            g.PixelOffsetMode = oldPixelOffset;
            return drawHeight;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// ESC/POS form of a row list: resets the printer, aligns left, sets bold per row, sends each
    /// row as ASCII, then feeds and cuts.
    /// </summary>
    private static byte[] BuildRawFromSimpleLines(IReadOnlyList<ReceiptPrintLine> lines)
    {
        var b = new List<byte>(2048);
        AppendInitialize(b);
        // Paper & itemized lines: flush left (RIGHT text alignment breaks width vs PaperWidthChars).
        AppendAlignLeft(b);
        foreach (var pl in lines)
        {
            if (pl.IsTotalPayable)
            {
                AppendBold(b, true);
                // The total row goes out as one bold line padded to 48 columns with no character
                // enlargement, unlike the request-based ESC/POS path.
                AppendAsciiLine(b, BodyLine(PadLeftRight(string.IsNullOrWhiteSpace(pl.TotalPayableLabel) ? "Total payable Amount" : pl.TotalPayableLabel!, pl.TotalPayableAmount ?? "", BodyContentWidthChars)));
                AppendBold(b, false);
            }
            else
            {
                AppendBold(b, pl.Bold);
                var t = pl.ShopHeaderLarge ? pl.Text : pl.Bold ? pl.Text.ToUpperInvariant() : pl.Text;
                AppendAsciiLine(b, t);
            }
        }

        // Bold is turned off before the cut so the printer is left in normal weight.
        AppendBold(b, false);
        AppendFooterFeedAndCut(b);
        return b.ToArray();
    }

    /// <summary>
    /// Driver printing of text rows: each row is drawn in 8 pt Consolas at its own height, and rows
    /// that do not fit continue on further pages.
    /// </summary>
    private static void PrintLinesViaPrintDocument(IReadOnlyList<ReceiptPrintLine> lines, string documentName, string? printerName)
    {
        using var doc = new PrintDocument();
        doc.DocumentName = documentName;
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName.Trim();
        // The origin is the page corner and all margins are zero, so x = 2 sits close to the paper
        // edge.
        doc.OriginAtMargins = false;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // The queue outlives each PrintPage call, so each new page starts at the first row not yet
        // drawn.
        var queue = new Queue<ReceiptPrintLine>(lines);

        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            // Display units on a printer are 1/100 inch, the same unit as PageBounds.
            g.PageUnit = GraphicsUnit.Display;
            var x = 2f;
            var width = e.PageBounds.Width - 4f;
            // Width is kept at 180 units or more even when the page reports less.
            if (width < 180) width = 180;
            var y = 0f;
            using var regularFont = new Font("Consolas", 8f);
            using var boldFont = new Font("Consolas", 8f, FontStyle.Bold);
            using var shopHeaderFont = new Font("Consolas", 9.5f, FontStyle.Bold);

            while (queue.Count > 0)
            {
                // Peeks first, so a row that would cross the bottom stays queued and is drawn
                // first on the next page.
                var pl = queue.Peek();
                var lineHeight = pl.IsTotalPayable
                    ? GetTotalPayableLineHeight(g, pl)
                    : (pl.ShopHeaderLarge ? shopHeaderFont : pl.Bold ? boldFont : regularFont).GetHeight(g);
                if (y + lineHeight > e.PageBounds.Bottom - 2f)
                {
                    e.HasMorePages = true;
                    return;
                }

                queue.Dequeue();
                if (pl.IsTotalPayable)
                {
                    DrawTotalPayableLine(g, pl, x, y, width);
                    y += lineHeight;
                    continue;
                }

                var font = pl.ShopHeaderLarge ? shopHeaderFont : pl.Bold ? boldFont : regularFont;
                var txt = pl.ShopHeaderLarge ? pl.Text : pl.Bold ? pl.Text.ToUpperInvariant() : pl.Text;
                if (pl.ShopHeaderLarge)
                {
                    var hdr = (txt ?? string.Empty).Trim();
                    var hsz = g.MeasureString(hdr, font, int.MaxValue, StringFormat.GenericTypographic);
                    var cx = x + Math.Max(0f, (width - hsz.Width) / 2f);
                    g.DrawString(hdr, font, Brushes.Black, new RectangleF(cx, y, width, lineHeight * 2f), StringFormat.GenericTypographic);
                }
                else
                    g.DrawString(txt, font, Brushes.Black, new RectangleF(x, y, width, lineHeight * 2f), StringFormat.GenericTypographic);
                y += lineHeight + 1f;
            }

            e.HasMorePages = false;
        };

        doc.Print();
    }

    /// <summary>
    /// Driver printing of a full request: renders the same preview bitmap and prints it scaled to
    /// the page width, sliced across pages.
    /// </summary>
    private static void PrintRequestViaPrintDocument(ThermalReceiptRequest req, string documentName, string? printerName, bool showUnitOnLines)
    {
        using var doc = new PrintDocument();
        doc.DocumentName = documentName;
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName.Trim();
        doc.OriginAtMargins = false;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        using var bmp = RenderPreviewBitmap(req, 430, showUnitOnLines);
        // The handler captures sourceY and advances it after each page; it marks the first bitmap
        // row not yet printed.
        var sourceY = 0f;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var pageW = Math.Max(1, e.PageBounds.Width);
            var pageH = Math.Max(1, e.PageBounds.Height);
            var scale = pageW / (float)bmp.Width;
            // Page height converted to bitmap pixels: a 300-unit wide page prints the 430 px
            // bitmap at 300/430 ≈ 0.698, so an 1100-unit page holds about 1577 bitmap rows.
            var logicalPageH = pageH / scale;
            var remainingSrc = (bmp.Height - sourceY);
            var sliceH = Math.Min(logicalPageH, remainingSrc);
            // Less than half a pixel row left ends the job without drawing an empty page.
            if (sliceH <= 0.5f)
            {
                e.HasMorePages = false;
                return;
            }

            var srcRect = new RectangleF(0, sourceY, bmp.Width, sliceH);
            var destRect = new RectangleF(0, 0, pageW, sliceH * scale);
            g.DrawImage(bmp, destRect, srcRect, GraphicsUnit.Pixel);

            sourceY += sliceH;
            // Another page is requested while at least half a pixel row remains.
            e.HasMorePages = sourceY < bmp.Height - 0.5f;
        };

        doc.Print();
    }

    private static void AppendPaidBalanceReceiptLines(List<ReceiptPrintLine> list, ThermalReceiptRequest req, int bw)
    {
        if (!req.ShowPaidBalanceOnReceipt)
            return;
        // Balance is FinalAmount minus ActualPaid with no tolerance, so it can be negative: 100
        // payable with 120 paid prints Balance -20.00.
        var balance = req.FinalAmount - req.ActualPaid;
        list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Paid", req.ActualPaid.ToString("0.00", Inv), bw)), Bold: true));
        list.Add(new ReceiptPrintLine(BodyLine(PadLeftRight("Balance", balance.ToString("0.00", Inv), bw)), false));
    }

    /// <summary>
    /// ESC/POS counterpart of AppendPaidBalanceReceiptLines with the same values and a bold Paid
    /// row; bold is turned off before the Balance row.
    /// </summary>
    private static void AppendEscPosPaidBalanceLines(List<byte> b, ThermalReceiptRequest req, int bw)
    {
        if (!req.ShowPaidBalanceOnReceipt)
            return;
        var balance = req.FinalAmount - req.ActualPaid;
        AppendBold(b, true);
        AppendAsciiLine(b, BodyLine(PadLeftRight("Paid", req.ActualPaid.ToString("0.00", Inv), bw)));
        AppendBold(b, false);
        AppendAsciiLine(b, BodyLine(PadLeftRight("Balance", balance.ToString("0.00", Inv), bw)));
    }

    /// <summary>GDI+-rendered invoices look wrong on many 3-inch thermal drivers; use RAW ESC/POS like auto-print (see StartupPrintJobProcessor).</summary>
    private static bool ShouldUseDriverPath(string? printerName)
    {
        // Without a name the raw ESC/POS path is chosen.
        if (string.IsNullOrWhiteSpace(printerName))
            return false;
        // Matching is by lowercase substring, so a name containing "Laser" or "PDF" routes to the
        // driver.
        var p = printerName.Trim().ToLowerInvariant();
        if (IsVirtualDocumentPrinterName(p))
            return true;
        if (p.Contains("dot matrix") || p.Contains("lq-") || p.Contains("epson lq") || p.Contains("ink") || p.Contains("laser"))
            return true;
        return false;
    }

    /// <summary>
    /// Configured name, else thermal/receipt/POS-style printer, else any non-virtual printer, else Windows default.
    /// </summary>
    public static string? ResolvePrinterName(string? configuredName)
    {
        // A configured name other than "(Default)" is returned trimmed, without checking that it
        // is installed.
        var n = configuredName?.Trim();
        if (!string.IsNullOrWhiteSpace(n)
            && !n.Equals("(Default)", StringComparison.OrdinalIgnoreCase))
            return n;

        // First pass: the first installed non-virtual printer whose name contains one of the
        // receipt-printer hints; "pos" and "esc" match anywhere in the name.
        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            var low = name.Trim().ToLowerInvariant();
            if (IsVirtualDocumentPrinterName(low))
                continue;
            if (low.Contains("thermal") || low.Contains("receipt") || low.Contains("pos")
                || low.Contains("rp326") || low.Contains("esc") || low.Contains("80mm") || low.Contains("58mm"))
                return name;
        }

        // Second pass: the first non-virtual printer in installation order, whatever its type.
        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            if (!IsVirtualDocumentPrinterName(name.Trim().ToLowerInvariant()))
                return name;
        }

        // Last resort: the Windows default printer from a fresh PrinterSettings, which may itself
        // be virtual; null is returned only if that name is blank too.
        var defaultPs = new PrinterSettings();
        if (!string.IsNullOrWhiteSpace(defaultPs.PrinterName))
            return defaultPs.PrinterName;
        return null;
    }

    /// <summary>
    /// Expects a name already in lowercase; every caller lowercases it before the call.
    /// </summary>
    private static bool IsVirtualDocumentPrinterName(string printerLower)
    {
        return printerLower.Contains("pdf")
               || printerLower.Contains("xps")
               || printerLower.Contains("fax")
               || printerLower.Contains("onenote")
               || printerLower.Contains("document writer");
    }

    /// <summary>Monospace invoice: centered shop name, hyphen divider, TAX INVOICE, date/time/bill, items with indented names and totals, Thank you, GPAY number when a shop phone is set. Body lines fit <see cref="PaperWidthChars"/> chars.</summary>
    private static byte[] BuildEscPosReceiptBytes(ThermalReceiptRequest req, bool showUnitOnLines)
    {
        // Logical width: full thermal paper (body below uses <see cref="BodyIndentAfterTaxTitle"/> when &gt; 0).
        var b = new List<byte>(16384);
        var bw = PaperWidthChars;

        // ESC @ clears formatting left by earlier jobs before anything else is sent.
        AppendInitialize(b);

        if (req.PrintLogo && !string.IsNullOrWhiteSpace(req.LogoImagePath) && File.Exists(req.LogoImagePath))
        {
            // The logo fits within 360 × 140 dots times the logo scale and is centered by the
            // printer's alignment command; an empty byte array means the image failed and it is
            // skipped.
            var imgBytes = BuildEscPosRasterImage(req.LogoImagePath!, (int)Math.Round(360f * GetScaleFactor(req.LogoScalePercent)), (int)Math.Round(140f * GetScaleFactor(req.LogoScalePercent)));
            if (imgBytes.Length > 0)
            {
                AppendAlignCenter(b);
                b.AddRange(imgBytes);
                b.Add(0x0A);
            }
        }

        /* Shop name in double-size characters, wrapped at half the paper width. */
        AppendAlignCenter(b);
        AppendBold(b, true);
        AppendEscPosCharSize(b, 0x11); /* double width and height — header only */
        // Double-width characters take two columns each, so the name wraps at 24 characters (half
        // of 48), with a floor of 10.
        var shopWrapW = Math.Max(10, bw / 2);
        foreach (var wrap in WrapWholeWords(req.ShopName, shopWrapW))
            AppendAsciiLine(b, wrap);
        // Back to normal size and weight; the address and phone lines stay under center alignment.
        AppendEscPosCharSize(b, 0x00);
        AppendBold(b, false);

        if (!string.IsNullOrWhiteSpace(req.ShopAddress))
        {
            foreach (var part in req.ShopAddress.Replace("\r\n", "\n").Split('\n'))
            {
                foreach (var wrap in WrapWholeWords(part.Trim(), bw))
                    AppendAsciiLine(b, wrap);
            }
        }

        // The phone line is sent unwrapped and is centered by the printer rather than by spaces.
        if (!string.IsNullOrWhiteSpace(req.ShopPhone))
            AppendAsciiLine(b, "Mobile: " + req.ShopPhone.Trim());

        AppendBold(b, true);
        AppendAsciiLine(b, "TAX INVOICE");
        AppendBold(b, false);

        // A full-width divider still under center alignment; left alignment for the body starts
        // right after it.
        AppendAsciiLine(b, new string('-', bw));
        var bodyW = BodyContentWidthChars;
        AppendAlignLeft(b);

        var bd = $"Date: {req.BillDate:dd-MM-yyyy}";
        var bt = $"Time: {req.BillDate:HH:mm:ss}";
        AppendAsciiLine(b, BodyLine(PadLeftRight(bd, bt, bodyW)));
        AppendAsciiLine(b, BodyLine("Bill No : " + req.InvoiceNumber));
        AppendAsciiLine(b, BodyDashLine());
        if (req.PrintCustomerDetailLines)
        {
            var mob = string.IsNullOrWhiteSpace(req.CustomerMobile) ? "—" : req.CustomerMobile!.Trim();
            var blk = string.IsNullOrWhiteSpace(req.CustomerBlock) ? "—" : req.CustomerBlock!.Trim();
            AppendAsciiLine(b, BodyLine("Customer No : " + mob));
            AppendAsciiLine(b, BodyLine("Block Number : " + blk));
            AppendAsciiLine(b, BodyDashLine());
        }

        AppendAsciiLine(b, BodyLine("Item Name"));
        AppendAsciiLine(b, BodyLine(FormatColumnHeaderRowForBody(bodyW)));
        AppendAsciiLine(b, BodyDashLine());

        // The item loop, totals and summary rows follow BuildReceiptPrintLines step for step, with
        // the same worked totals.
        var n = 1;
        decimal totalQty = 0, totalGross = 0, totalSav = 0, totalAmt = 0;
        foreach (var ln in req.Lines)
        {
            var mrp = ln.Mrp;
            var sp = ln.SellingPrice;
            var savPerUnit = mrp - sp;
            var lineTitle = showUnitOnLines && !string.IsNullOrWhiteSpace(ln.Unit)
                ? $"{ln.ProductName} ({ln.Unit.Trim()})"
                : ln.ProductName;
            foreach (var piece in WrapWholeWordsWithPrefix($"{n}. ", lineTitle, bodyW))
                AppendAsciiLine(b, BodyLine(piece));
            if (req.ShowHsnOnReceipt && !string.IsNullOrWhiteSpace(ln.HsnCode))
            {
                foreach (var piece in WrapWholeWords("HSN: " + ln.HsnCode.Trim(), bodyW))
                    AppendAsciiLine(b, BodyLine(piece));
            }

            AppendAsciiLine(
                b,
                BodyLine(FormatItemNumberRowForBody(ln.Quantity, mrp, sp, savPerUnit, ln.LineTotal, bodyW)));
            totalQty += ln.Quantity;
            totalGross += ln.Quantity * mrp;
            totalSav += ln.Quantity * savPerUnit;
            totalAmt += ln.LineTotal;
            n++;
        }

        AppendAsciiLine(b, BodyDashLine());
        var itemsCount = req.Lines.Count;
        AppendAsciiLine(b, BodyLine($"Items/Qty : {itemsCount} / {FormatQty(totalQty)}"));
        AppendAsciiLine(b, BodyDashLine());

        AppendAsciiLine(b, BodyLine(PadLeftRight("Gross Amount", totalGross.ToString("0.00", Inv), bodyW)));
        AppendAsciiLine(b, BodyLine(PadLeftRight("Saving", totalSav.ToString("0.00", Inv), bodyW)));
        if (req.ShowGstSummaryOnReceipt && (req.ReceiptTotalCgst > 0.005m || req.ReceiptTotalSgst > 0.005m ||
                                          req.ReceiptTotalIgst > 0.005m || req.ReceiptTaxableSubtotal > 0.005m))
        {
            AppendAsciiLine(b, BodyLine(PadLeftRight("Taxable (pre-GST)", req.ReceiptTaxableSubtotal.ToString("0.00", Inv), bodyW)));
            if (req.ReceiptTotalIgst > 0.005m)
                AppendAsciiLine(b, BodyLine(PadLeftRight("IGST", req.ReceiptTotalIgst.ToString("0.00", Inv), bodyW)));
            else
            {
                AppendAsciiLine(b, BodyLine(PadLeftRight("CGST", req.ReceiptTotalCgst.ToString("0.00", Inv), bodyW)));
                AppendAsciiLine(b, BodyLine(PadLeftRight("SGST", req.ReceiptTotalSgst.ToString("0.00", Inv), bodyW)));
            }
        }

        AppendAsciiLine(b, BodyLine(PadLeftRight("Net Amount", totalAmt.ToString("0.00", Inv), bodyW)));
        if (req.DiscountAmount > 0.005m)
        {
            AppendAsciiLine(
                b,
                BodyLine(PadLeftRight("Discount", req.DiscountAmount.ToString("0.00", Inv), bodyW)));
        }

        if (req.RewardDiscountAmount > 0.005m)
        {
            AppendAsciiLine(
                b,
                BodyLine(PadLeftRight("Reward Off", req.RewardDiscountAmount.ToString("0.00", Inv), bodyW)));
        }

        if (Math.Abs(req.RoundOffAmount) > 0.005m)
        {
            var ro = (req.RoundOffAmount >= 0 ? "+" : "") + req.RoundOffAmount.ToString("0.00", Inv);
            AppendAsciiLine(b, BodyLine(PadLeftRight("Round off", ro, bodyW)));
        }

        if (!string.IsNullOrWhiteSpace(req.PaymentFeeLabel) && Math.Abs(req.PaymentFeeAmount) > 0.005m)
        {
            var pf = req.PaymentFeeLabel.Length > 16 ? req.PaymentFeeLabel[..16] : req.PaymentFeeLabel;
            AppendAsciiLine(b, BodyLine(PadLeftRight(pf, req.PaymentFeeAmount.ToString("0.00", Inv), bodyW)));
        }

        AppendAsciiLine(b, BodyDashLine());
        // The total payable row here uses ESC/POS character sizes instead of the pixel fonts used
        // on screen.
        AppendEscPosTotalPayableLine(b, req, bodyW);

        AppendAsciiLine(b, BodyDashLine());
        if (!string.IsNullOrWhiteSpace(req.RewardPointsEarnedDisplay))
        {
            AppendAsciiLine(
                b,
                BodyLine(PadLeftRight("Reward pts earned", req.RewardPointsEarnedDisplay!.Trim(), bodyW)));
        }

        if (!string.IsNullOrWhiteSpace(req.RewardPointsRedeemedDisplay))
        {
            AppendAsciiLine(
                b,
                BodyLine(PadLeftRight("Reward pts redeemed", req.RewardPointsRedeemedDisplay!.Trim(), bodyW)));
        }

        if (!string.IsNullOrWhiteSpace(req.RewardPointsEarnedDisplay) || !string.IsNullOrWhiteSpace(req.RewardPointsRedeemedDisplay))
            AppendAsciiLine(b, BodyDashLine());
        AppendEscPosPaidBalanceLines(b, req, bodyW);
        if (req.PriorBalanceRepayment > 0.005m)
        {
            AppendAsciiLine(
                b,
                BodyLine(PadLeftRight("Previous balance paid", req.PriorBalanceRepayment.ToString("0.00", Inv), bodyW)));
        }

        if (req.CustomerOutstandingBalanceAfter is { } opbE && opbE > 0.005m)
        {
            AppendAsciiLine(
                b,
                BodyLine(PadLeftRight("Customer balance", opbE.ToString("0.00", Inv), bodyW)));
        }

        AppendAsciiLine(b, BodyDashLine());
        // Alignment is set back to left before the footer, whose centering comes from spaces.
        AppendAlignLeft(b);
        AppendAsciiLine(b, BodyLine(CenterText("Thank you! Come again!", bodyW)));
        if (!string.IsNullOrWhiteSpace(req.ShopPhone))
            AppendAsciiLine(b, BodyLine(CenterText("GPAY No: " + req.ShopPhone.Trim(), bodyW)));

        if (!req.PrintQrCode)
        {
            AppendAsciiLine(b, "");
            AppendAsciiLine(b, "");
        }
        else
            AppendAsciiLine(b, "");

        // A UPI URI takes priority over a QR image file; generation errors are swallowed and leave
        // the receipt without a QR.
        if (req.PrintQrCode && !string.IsNullOrWhiteSpace(req.UpiPaymentUri))
        {
            try
            {
                using var gen = BuildGeneratedUpiQrBitmap(req.UpiPaymentUri!, 14);
                // Generated at 14 px per module and reduced, never enlarged, to fit 220 × 220 dots
                // times the QR scale, using the QR black threshold.
                var imgQrSq = BuildEscPosRasterImage(gen, (int)Math.Round(220f * GetScaleFactor(req.QrScalePercent)), (int)Math.Round(220f * GetScaleFactor(req.QrScalePercent)), qrOptimized: true);
                if (imgQrSq.Length > 0)
                {
                    AppendAlignCenter(b);
                    b.AddRange(imgQrSq);
                    b.Add(0x0A);
                }
            }
            catch { }
        }
        else if (req.PrintQrCode && !string.IsNullOrWhiteSpace(req.QrImagePath) && File.Exists(req.QrImagePath))
        {
            var imgQr = BuildEscPosRasterImage(req.QrImagePath!, (int)Math.Round(220f * GetScaleFactor(req.QrScalePercent)), (int)Math.Round(220f * GetScaleFactor(req.QrScalePercent)), qrOptimized: true);
            if (imgQr.Length > 0)
            {
                AppendAlignCenter(b);
                b.AddRange(imgQr);
                b.Add(0x0A);
            }
        }

        // Feed and cut end the job after the text and any QR.
        AppendFooterFeedAndCut(b);
        return b.ToArray();
    }

    private static void AppendInitialize(List<byte> b)
    {
        // ESC @ returns the printer to its power-on settings; alignment and bold are then set
        // explicitly.
        b.AddRange(new byte[] { 0x1B, 0x40 });
        AppendAlignLeft(b);
        AppendBold(b, false);
    }

    /// <summary>
    /// ESC a n with n = 0 aligns left; the center variant below uses n = 1.
    /// </summary>
    private static void AppendAlignLeft(List<byte> b) => b.AddRange(new byte[] { 0x1B, 0x61, 0x00 });

    private static void AppendAlignCenter(List<byte> b) => b.AddRange(new byte[] { 0x1B, 0x61, 0x01 });

    /// <summary>
    /// ESC E n turns bold on with 1 and off with 0.
    /// </summary>
    private static void AppendBold(List<byte> b, bool on) =>
        b.AddRange(new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) });

    /// <summary>
    /// GS ! n sets character size from MapFontPtToEscPosCharSize; 0x00 is normal.
    /// </summary>
    private static void AppendEscPosCharSize(List<byte> b, byte n)
        => b.AddRange(new byte[] { 0x1D, 0x21, n });

    private static void AppendAsciiLine(List<byte> b, string text)
    {
        // Trailing spaces are dropped before sending, so left padding survives but right padding
        // does not. Encoding.ASCII turns any non-ASCII character into "?", and null text sends
        // only a line feed.
        b.AddRange(Encoding.ASCII.GetBytes((text ?? "").TrimEnd()));
        b.Add(0x0A);
    }

    private static void AppendFooterFeedAndCut(List<byte> b)
    {
        b.Add(0x0A);
        // One extra line feed, then GS V with m = 1 to ask the printer to cut.
        b.AddRange(new byte[] { 0x1D, 0x56, 0x01 });
    }

    private static byte[] BuildEscPosRasterImage(string path, int maxWidthDots, int maxHeightDots, bool qrOptimized = false)
    {
        try
        {
            using var src = LoadTrimmedMonochromeFriendlyBitmap(path);
            return BuildEscPosRasterImage(src, maxWidthDots, maxHeightDots, qrOptimized);
        }
        catch
        {
            // Any load or decode error returns an empty array, which every caller treats as no
            // image.
            return Array.Empty<byte>();
        }
    }

    private static byte[] BuildEscPosRasterImage(Bitmap src, int maxWidthDots, int maxHeightDots, bool qrOptimized = false)
    {
        try
        {
            if (src.Width <= 0 || src.Height <= 0)
                return Array.Empty<byte>();

            // The width limit is clamped to 64–576 dots and the height limit to at least 64, so a
            // 0.1 scale on 220 still allows 64 dots.
            maxWidthDots = Math.Max(64, Math.Min(ThermalDotsWidth, maxWidthDots));
            maxHeightDots = Math.Max(64, maxHeightDots);
            var scale = Math.Min(maxWidthDots / (float)src.Width, maxHeightDots / (float)src.Height);
            // Images are only shrunk: a 150 × 150 QR in a 220 box stays 150 × 150.
            scale = Math.Min(1f, scale);
            var newWidth = Math.Max(1, (int)Math.Round(src.Width * scale));
            var newHeight = Math.Max(1, (int)Math.Round(src.Height * scale));

            // Raster rows are whole bytes, so the width rounds up to a multiple of 8: 150 → 152,
            // giving 19 bytes per row, and the extra columns stay white from the Clear.
            var normalizedWidth = (newWidth + 7) & ~7;
            using var normalized = new Bitmap(normalizedWidth, newHeight);
            using (var g = Graphics.FromImage(normalized))
            {
                g.Clear(Color.White);
                g.InterpolationMode = qrOptimized
                    ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                    : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, newWidth, newHeight);
            }

            var byteWidth = normalizedWidth / 8;
            var raster = new byte[byteWidth * newHeight];
            for (var y = 0; y < newHeight; y++)
            {
                for (var xByte = 0; xByte < byteWidth; xByte++)
                {
                    byte bits = 0;
                    for (var bit = 0; bit < 8; bit++)
                    {
                        var xPixel = (xByte * 8) + bit;
                        var pixel = normalized.GetPixel(xPixel, y);
                        // Integer luminance with 30/59/11 weights; pure red (255, 0, 0) gives 76
                        // and prints black.
                        var gray = (pixel.R * 30 + pixel.G * 59 + pixel.B * 11) / 100;
                        // The QR threshold of 200 counts more mid-grey as black than the logo
                        // threshold of 165.
                        var threshold = qrOptimized ? 200 : 165;
                        // The leftmost pixel of each group of eight goes into the most significant
                        // bit.
                        if (gray < threshold)
                            bits |= (byte)(0x80 >> bit);
                    }

                    raster[y * byteWidth + xByte] = bits;
                }
            }

            // The header gives width in bytes and height in dots, each as low byte then high byte:
            // 19 bytes and 150 rows give 13 00 96 00.
            var cmd = new List<byte>(8 + raster.Length);
            // ESC/POS raster: GS v 0 m xL xH yL yH.
            cmd.AddRange(new byte[]
            {
                0x1D, 0x76, 0x30, 0x00,
                (byte)(byteWidth & 0xFF),
                (byte)((byteWidth >> 8) & 0xFF),
                (byte)(newHeight & 0xFF),
                (byte)((newHeight >> 8) & 0xFF)
            });
            cmd.AddRange(raster);
            return cmd.ToArray();
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// The percent is clamped to 10–300 and turned into a multiplier: 5 → 0.1, 150 → 1.5, 500 →
    /// 3.0.
    /// </summary>
    internal static float GetScaleFactor(int pct) => Math.Max(10, Math.Min(300, pct)) / 100f;

    private static Bitmap LoadTrimmedMonochromeFriendlyBitmap(string path)
    {
        // The bitmap loaded from the file is disposed after trimming; the returned bitmap is a
        // separate object that the caller must dispose.
        using var raw = new Bitmap(path);
        return TrimWhiteMargins(raw);
    }

    private static Bitmap TrimWhiteMargins(Bitmap source)
    {
        // The bounds start inverted (left = width, right = -1), so the first content pixel sets
        // all four.
        var left = source.Width;
        var top = source.Height;
        var right = -1;
        var bottom = -1;

        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                var pixel = source.GetPixel(x, y);
                // A pixel counts as content when any channel is at or below 245; near-white pixels
                // above that are trimmed away.
                if (pixel.R <= 245 || pixel.G <= 245 || pixel.B <= 245)
                {
                    if (x < left) left = x;
                    if (y < top) top = y;
                    if (x > right) right = x;
                    if (y > bottom) bottom = y;
                }
            }
        }

        // For an all-white image no bounds were set, so the whole image is returned as a new
        // bitmap.
        if (right < left || bottom < top)
            return new Bitmap(source);

        // Right and bottom are inclusive, so +1 gives the exclusive rectangle edge.
        var cropRect = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        return source.Clone(cropRect, source.PixelFormat);
    }

    /// <summary>Draws a crisp monochrome UPI URI QR from <paramref name="upiUri"/> (same string as EMV/PhonePe “Data” URI). Returns height drawn (px).</summary>
    internal static float DrawGeneratedUpiQr(Graphics g, string upiUri, float x, float y, float width, float maxHeight)
    {
        try
        {
            using var gen = BuildGeneratedUpiQrBitmap(upiUri, 14);
            // Uses the same fit, centering and mode restore as DrawCenteredImage, always with
            // nearest-neighbour; any failure draws nothing and returns 0.
            var scale = Math.Min(width / gen.Width, maxHeight / gen.Height);
            if (scale <= 0)
                return 0f;
            var dw = gen.Width * scale;
            var dh = gen.Height * scale;
            var drawX = x + (width - dw) / 2f;
            var oldI = g.InterpolationMode;
            var oldPx = g.PixelOffsetMode;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(gen, drawX, y, dw, dh);
            g.InterpolationMode = oldI;
            g.PixelOffsetMode = oldPx;
            return dh;
        }
        catch
        {
            return 0f;
        }
    }

    private static Bitmap BuildGeneratedUpiQrBitmap(string payload, int pixelsPerModule)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // QRCoder encodes the payload unchanged at error-correction level Q.
        using var qrData = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new QRCoder.QRCode(qrData);
        // At least 4 pixels per module, black modules on white, with the quiet zone included
        // around the code.
        return qrCode.GetGraphic(Math.Max(4, pixelsPerModule), Color.Black, Color.White, drawQuietZones: true);
    }
}
