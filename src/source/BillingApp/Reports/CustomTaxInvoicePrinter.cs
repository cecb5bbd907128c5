/*
 * Prints or previews an A4 GST tax invoice drawn with GDI+, and builds HSN-wise tax summary rows
 * that the invoice's summary table can show. Print and PrintPreview both go through
 * CreateDocument, which attaches one PrintState to the document's BeginPrint and PrintPage events.
 * PrintState.DrawPage runs once per page and keeps its place between calls through its public
 * fields. The header block is drawn only on the first page, and line rows resume from LineIndex.
 * The totals, GST table, amount in words and footer are drawn once all lines are placed and 480
 * units remain below. BuildGstSummaryRows stands apart; DrawPage only reads the GstRows already on
 * the request.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Reports;

/// <summary>
/// GST Tax Invoice presenter (ORIGINAL FOR RECIPIENT) with line-item + HSN/GST summary tables.
/// </summary>
public static class CustomTaxInvoicePrinter
{
    /// <summary>
    /// Fill shared by the title badge, the line-table header and total row, and the GST summary
    /// header.
    /// </summary>
    private static readonly Color HeaderGray = Color.FromArgb(235, 235, 235);
    /// <summary>
    /// Invariant culture keeps "N2" amounts in the form 1,234.50 and dates with "/" separators,
    /// whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Sends straight to the named printer, or to the default printer when printerName is null or
    /// blank; the document is disposed as soon as Print returns.
    /// </summary>
    public static void Print(CustomTaxInvoiceRequest req, string documentName = "Tax Invoice", string? printerName = null)
    {
        using var doc = CreateDocument(req, documentName, printerName);
        doc.Print();
    }

    /// <summary>
    /// Always uses the default document name and printer; the dialog is modal to owner, and both
    /// dialog and document are disposed when it closes.
    /// </summary>
    public static void PrintPreview(CustomTaxInvoiceRequest req, IWin32Window owner)
    {
        using var doc = CreateDocument(req);
        using var preview = new PrintPreviewDialog { Document = doc, Width = 900, Height = 700, StartPosition = FormStartPosition.CenterParent };
        preview.ShowDialog(owner);
    }

    /// <summary>
    /// Page size and margins are in hundredths of an inch, so 827 by 1169 is A4 and e.MarginBounds
    /// later spans 747 by 1079.
    /// </summary>
    private static PrintDocument CreateDocument(CustomTaxInvoiceRequest req, string documentName = "Tax Invoice", string? printerName = null)
    {
        var doc = new PrintDocument { DocumentName = documentName };
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName.Trim();
        doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
        // Left and right margins are 0.4 inch, with 0.5 inch at the top and 0.4 inch at the
        // bottom.
        doc.DefaultPageSettings.Margins = new Margins(40, 40, 50, 40);
        // One state object per document; both handlers close over it, so pagination progress lives
        // here and not in the request.
        var state = new PrintState { Request = req };
        // Resetting on BeginPrint makes every print run start again at the first line with the
        // header still to draw, for example a preview followed by printing from the preview
        // dialog.
        doc.BeginPrint += (_, _) => { state.LineIndex = 0; state.HeaderPrinted = false; state.LinesComplete = false; state.TotalsComplete = false; };
        doc.PrintPage += (_, e) => state.DrawPage(e);
        return doc;
    }

    /// <summary>GST summary rows grouped by HSN and tax rates.</summary>
    public static IReadOnlyList<CustomTaxInvoiceGstRow> BuildGstSummaryRows(IEnumerable<CustomTaxInvoiceLine> lines)
    {
        // Materialised once because the list is enumerated again for the exempt roll-up. Lines
        // with any tax amount above 0.001 are grouped by HSN (null treated as empty) and the three
        // rates. Two lines with HSN 1001 at 9% CGST and 9% SGST, taxable 100 and 200 and CGST
        // amounts 9 and 18, become one row with taxable 300 and CGST 27.
        var taxedLines = lines.ToList();
        var rows = new List<CustomTaxInvoiceGstRow>();
        foreach (var g in taxedLines
                     .Where(l => Math.Abs(l.CgstAmt) > 0.001m || Math.Abs(l.SgstAmt) > 0.001m || Math.Abs(l.IgstAmt) > 0.001m)
                     .GroupBy(l => new { Hsn = l.Hsn ?? "", l.CgstPct, l.SgstPct, l.IgstPct }))
        {
            rows.Add(new CustomTaxInvoiceGstRow
            {
                Hsn = string.IsNullOrWhiteSpace(g.Key.Hsn) ? "—" : g.Key.Hsn,
                Taxable = g.Sum(x => x.TaxableAmount),
                CgstRate = g.Key.CgstPct,
                CgstAmt = g.Sum(x => x.CgstAmt),
                SgstRate = g.Key.SgstPct,
                SgstAmt = g.Sum(x => x.SgstAmt),
                IgstRate = g.Key.IgstPct,
                IgstAmt = g.Sum(x => x.IgstAmt),
                TotalTax = g.Sum(x => x.CgstAmt + x.SgstAmt + x.IgstAmt)
            });
        }

        // Runs only when lines exist but none carries tax, giving one dash-HSN row with zero rates
        // and the summed taxable value; an empty input returns an empty list.
        if (rows.Count == 0 && taxedLines.Count > 0)
        {
            // All exempt rows — show a roll-up with 0 tax rate
            rows.Add(new CustomTaxInvoiceGstRow
            {
                Hsn = "—",
                Taxable = taxedLines.Sum(x => x.TaxableAmount),
                CgstRate = 0,
                CgstAmt = taxedLines.Sum(x => x.CgstAmt),
                SgstRate = 0,
                SgstAmt = taxedLines.Sum(x => x.SgstAmt),
                IgstAmt = taxedLines.Sum(x => x.IgstAmt),
                TotalTax = taxedLines.Sum(x => x.CgstAmt + x.SgstAmt + x.IgstAmt)
            });
        }

        return rows;
    }

    /// <summary>
    /// Mutable pagination state shared by every PrintPage call of one document; the public flags
    /// are reset by the BeginPrint handler in CreateDocument.
    /// </summary>
    private sealed class PrintState
    {
        /// <summary>
        /// Assigned in CreateDocument before any print event fires.
        /// </summary>
        public CustomTaxInvoiceRequest Request = null!;
        /// <summary>
        /// Index into Request.Lines of the next row to draw; it carries over to the next page when
        /// the table breaks.
        /// </summary>
        public int LineIndex;
        /// <summary>
        /// Set once the title, seller, meta and bill-to boxes are drawn, so later pages start the
        /// line table at the top margin.
        /// </summary>
        public bool HeaderPrinted;
        /// <summary>
        /// Set after the last line and the blank padding rows are drawn; from then on DrawPage
        /// skips the line table.
        /// </summary>
        public bool LinesComplete;
        /// <summary>
        /// Once true, DrawPage reports that no pages remain.
        /// </summary>
        public bool TotalsComplete;
        /// <summary>
        /// Top of the line table, kept so the total row's column dividers can be drawn up from it.
        /// </summary>
        private float _lastTableTopY;
        /// <summary>
        /// Stored together with the table top when the lines finish.
        /// </summary>
        private float _lastTableBottomBeforeTotals;

        /// <summary>
        /// Draws one page top to bottom with a single y cursor, and returns early with HasMorePages
        /// set whenever the next block would not fit. The flags decide which block a call starts
        /// with.
        /// </summary>
        public void DrawPage(PrintPageEventArgs e)
        {
            var g = e.Graphics;
            // With pixel units, scaling by DPI/100 makes one drawing unit a hundredth of an inch,
            // matching MarginBounds; at 600 DPI the scale is 6. The transform is reset first so
            // the scale does not compound between pages.
            g.PageUnit = GraphicsUnit.Pixel;
            g.ResetTransform();
            g.ScaleTransform(g.DpiX / 100f, g.DpiY / 100f);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = SmoothingMode.HighQuality;

            RectangleF margin = e.MarginBounds;
            var req = Request;
            // Font sizes are in pixel units, which after the scale means hundredths of an inch.
            using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var fontBold = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var font = new Font("Segoe UI", 8.5f, GraphicsUnit.Pixel);
            using var small = new Font("Segoe UI", 7f, GraphicsUnit.Pixel);
            // Font for the badge caption and the signatory caption.
            using var btn = new Font("Segoe UI", 7f, GraphicsUnit.Pixel);
            using var pen = new Pen(Color.Black, 1f);

            // LineLimit drops a line that would only partly fit its layout box instead of showing
            // it clipped.
            var sfLeft = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near,
                FormatFlags = StringFormatFlags.LineLimit,
                Trimming = StringTrimming.Word
            };
            var sfRight = new StringFormat
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Near,
                FormatFlags = StringFormatFlags.LineLimit
            };
            var sfCenter = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.LineLimit
            };

            // Line step used throughout: the font's height on this Graphics plus one unit of
            // spacing.
            float LineH(Font f) => f.GetHeight(g) + 1;

            float y = margin.Top;
            if (!HeaderPrinted)
            {
                // ORIGINAL FOR RECIPIENT + TAX INVOICE (reference layout)
                var title = "TAX INVOICE";
                var titleSz = g.MeasureString(title, titleFont);
                // The badge is at least 216 wide, or the caption width plus 16. It is at least as
                // tall as the title plus 8, and it is right-aligned to the margin.
                var badgeW = Math.Max(216f, g.MeasureString("ORIGINAL FOR RECIPIENT", btn).Width + 16f);
                var badgeH = Math.Max(titleSz.Height + 8, g.MeasureString("ORIGINAL FOR RECIPIENT", btn, (int)badgeW, StringFormat.GenericTypographic).Height + 10);
                var badgeX = margin.Right - badgeW;
                g.DrawString(title, titleFont, Brushes.Black, margin.Left, y + 2f);
                using (var fill = new SolidBrush(HeaderGray))
                {
                    g.FillRectangle(fill, badgeX, y, badgeW, badgeH);
                    g.DrawRectangle(pen, badgeX, y, badgeW, badgeH);
                    using var ob = new SolidBrush(Color.FromArgb(95, 95, 95));
                    g.DrawString("ORIGINAL FOR RECIPIENT", btn, ob,
                        new RectangleF(badgeX + 4f, y + 4f, badgeW - 8f, badgeH - 8f), sfCenter);
                }

                // Moves below whichever of the title and the badge is taller.
                y += Math.Max(titleSz.Height, badgeH) + 12f;
                var headerY = y;

                // --- Seller (left) + invoice meta (right) like reference ---
                float splitX = margin.Left + margin.Width * 0.52f;
                float metaX = splitX + 4f;
                float metaLabelW = 118f;
                float metaValueX = metaX + metaLabelW + 6f;
                // Values get what remains to the right of the 118-unit label column, but never
                // less than 80.
                float metaValueW = Math.Max(80f, margin.Right - metaValueX - 4f);
                float sellerY = y;
                float sellerX = margin.Left;
                // The file check keeps a missing logo from reaching Image.FromFile. Any other load
                // or draw failure is swallowed, and the seller text then starts at the margin.
                if (!string.IsNullOrWhiteSpace(req.LogoPath) && File.Exists(req.LogoPath))
                {
                    try
                    {
                        using var logo = Image.FromFile(req.LogoPath);
                        // Fits the logo into a 44 by 44 box keeping its aspect ratio. A 200 by 100
                        // image gives height 22 and width 44, and a 100 by 200 image gives height
                        // 44 and width 22. Text then starts 8 units right of it.
                        var logoH = Math.Min(44f, logo.Height * 44f / Math.Max(logo.Width, 1));
                        var logoW = logo.Width * logoH / logo.Height;
                        g.DrawImage(logo, margin.Left, sellerY, logoW, logoH);
                        sellerX = margin.Left + logoW + 8f;
                    }
                    catch
                    {
                        // logo is optional
                    }
                }

                var sellerW = Math.Max(60f, splitX - sellerX - 8f);
                // Clipping keeps a long shop name or address inside the left column, 220 units
                // tall, so it cannot overwrite the invoice meta on the right. The clip is reset
                // before the meta rows are drawn.
                g.SetClip(new RectangleF(margin.Left, sellerY - 2f, splitX - margin.Left - 8f, 220f));
                // The name box allows two lines, but y advances only by one line plus 2.
                g.DrawString(req.ShopName, fontBold, Brushes.Black, new RectangleF(sellerX, sellerY, sellerW, LineH(fontBold) * 2), sfLeft);
                sellerY += LineH(fontBold) + 2f;
                // The address is wrapped beforehand to the column width, so each piece advances y
                // by exactly one line height.
                if (!string.IsNullOrWhiteSpace(req.ShopAddress))
                    foreach (var ln in WrapLines(g, req.ShopAddress, font, (int)sellerW))
                    {
                        g.DrawString(ln, font, Brushes.Black, new RectangleF(sellerX, sellerY, sellerW, LineH(font) * 2), sfLeft);
                        sellerY += LineH(font);
                    }

                if (!string.IsNullOrWhiteSpace(req.ShopMobile))
                {
                    g.DrawString("Mobile: " + req.ShopMobile, font, Brushes.Black,
                        new RectangleF(sellerX, sellerY, sellerW, LineH(font) * 2), sfLeft);
                    sellerY += LineH(font);
                }

                g.ResetClip();

                float metaY = y;
                float metaRowH = LineH(font) + 4f;
                // Each row is as tall as the wrapped label or value plus 4, but never shorter than
                // metaRowH, so a long invoice number pushes the next row down instead of
                // overlapping it.
                void MetaRow(string label, string val)
                {
                    var lh = g.MeasureString(label, fontBold, (int)metaLabelW, StringFormat.GenericTypographic).Height;
                    var vh = g.MeasureString(val, font, (int)metaValueW, StringFormat.GenericTypographic).Height;
                    var h = Math.Max(metaRowH, Math.Max(lh, vh) + 4);
                    g.DrawString(label, fontBold, Brushes.Black, new RectangleF(metaX, metaY, metaLabelW, h), sfLeft);
                    g.DrawString(val, font, Brushes.Black, new RectangleF(metaValueX, metaY, metaValueW, h), sfLeft);
                    metaY += h;
                }

                MetaRow("Invoice No.", req.InvoiceNumber);
                MetaRow("Invoice Date", req.BillDate.ToString("dd/MM/yyyy", CustomTaxInvoicePrinter.Inv));
                MetaRow("Due Date", req.DueDate.ToString("dd/MM/yyyy", CustomTaxInvoicePrinter.Inv));
                // The surrounding box reaches down to the lower of the seller column and the meta
                // column.
                float rightBottom = Math.Max(sellerY, metaY);
                g.DrawRectangle(pen, margin.Left, headerY - 2f, margin.Width, rightBottom - headerY + 4f);
                y = rightBottom + 10f;

                // A rule separates the seller box from the bill-to box.
                g.DrawLine(pen, margin.Left, y, margin.Right, y);
                y += 10f;

                var billToY = y;
                g.DrawString("BILL TO", fontBold, Brushes.Black, margin.Left, y, sfLeft);
                y += LineH(fontBold);
                // A null customer name prints as a dash; the address then wraps to the full width
                // less 8.
                g.DrawString(req.CustomerName ?? "—", fontBold, Brushes.Black, new RectangleF(margin.Left, y, margin.Width, LineH(fontBold) * 2), sfLeft);
                y += LineH(fontBold);
                if (!string.IsNullOrWhiteSpace(req.CustomerAddress))
                    foreach (var ln in WrapLines(g, req.CustomerAddress, font, (int)margin.Width - 8))
                    {
                        g.DrawString(ln, font, Brushes.Black, new RectangleF(margin.Left, y, margin.Width - 8, LineH(font) * 2), sfLeft);
                        y += LineH(font);
                    }

                if (!string.IsNullOrWhiteSpace(req.CustomerMobile))
                {
                    g.DrawString("Mobile: " + req.CustomerMobile, font, Brushes.Black,
                        new RectangleF(margin.Left, y, margin.Width - 8, LineH(font) * 2), sfLeft);
                    y += LineH(font);
                }

                var billToBottom = y;
                g.DrawRectangle(pen, margin.Left, billToY - 2f, margin.Width, billToBottom - billToY + 4f);
                y += 8f;
                HeaderPrinted = true;
            }

            // --- Line table ---
            var cols = ColumnWidths(margin.Width);
            if (!LinesComplete)
            {
                // tblTop is this page's table top; a fresh header row is drawn on every page that
                // continues the table.
                var tblTop = y;
                float tableHeadH = LineH(fontBold) + 10;
                DrawTableHeaderRow(g, fontBold, pen, margin.Left, y, cols, tableHeadH, HeaderGray);
                y += tableHeadH;

                // Rows have a fixed height of at least 34; cell text that does not fit is cut with
                // an ellipsis rather than growing the row.
                float minRow = Math.Max(LineH(font) + 8, 34);
                while (LineIndex < req.Lines.Count)
                {
                    // The bottom 480 units are kept free for the totals, summary and footer. If
                    // the next row would reach into them, the dividers are closed off for this
                    // page and the remaining lines go to the next page.
                    if (y + minRow > margin.Bottom - 480f)
                    {
                        DrawColumnVerticalLines(g, pen, margin.Left, tblTop, y, cols);
                        e.HasMorePages = true;
                        return;
                    }

                    var line = req.Lines[LineIndex];
                    var taxAmt = line.CgstAmt + line.SgstAmt + line.IgstAmt;
                    // The IGST rate is shown when the line has IGST, otherwise CGST plus SGST, so
                    // 9% and 9% appear as " (18%)" after the amount. An untaxed line shows a dash.
                    var taxPct = line.IgstAmt > 0.001m ? line.IgstPct : line.CgstPct + line.SgstPct;
                    var rateLabel = taxPct > 0.001m ? $" ({taxPct.ToString("0.##", Inv)}%)" : "";
                    var taxCell = taxAmt > 0.001m ? taxAmt.ToString("N2", Inv) + rateLabel : "—";

                    DrawDataRow(g, font, pen, margin.Left, y, cols, minRow,
                        line.Serial.ToString(Inv),
                        line.ItemName,
                        string.IsNullOrWhiteSpace(line.Hsn) ? "—" : line.Hsn,
                        FormatQty(line.Qty),
                        line.Rate.ToString("N2", Inv),
                        taxCell,
                        line.LineTotal.ToString("N2", Inv));
                    // y advances by the fixed row height whatever the text length.
                    y += minRow;
                    LineIndex++;
                }

                // Reference-style: pad empty rows so table area feels like a proper bill sheet
                while (y + minRow <= margin.Bottom - 480f)
                    DrawEmptyLineRow(g, font, pen, margin.Left, ref y, cols, minRow);

                // After padding, y sits no lower than margin.Bottom minus 480, so the totals check
                // below normally passes on this same page.
                LinesComplete = true;
                _lastTableTopY = tblTop;
                _lastTableBottomBeforeTotals = y;
                DrawColumnVerticalLines(g, pen, margin.Left, tblTop, y, cols);
            }

            if (LinesComplete && !TotalsComplete)
            {
                // Needs the full 480-unit reserve; otherwise this page ends and the totals start
                // at the top margin of the next page.
                if (y + 480f > margin.Bottom)
                {
                    e.HasMorePages = true;
                    return;
                }

                // Totals are summed over all lines, not just the rows drawn on this page.
                var sumQty = req.Lines.Sum(x => x.Qty);
                var sumTax = req.Lines.Sum(x => x.CgstAmt + x.SgstAmt + x.IgstAmt);
                var sumAmt = req.Lines.Sum(x => x.LineTotal);
                float totalRowH = LineH(fontBold) + 8;
                DrawTotalRow(g, fontBold, pen, margin.Left, y, cols, totalRowH, sumQty, sumTax, sumAmt, HeaderGray);
                // extend column dividers through totals row (reference layout)
                DrawColumnVerticalLines(g, pen, margin.Left, _lastTableTopY, y + totalRowH, cols);
                y += totalRowH + 8;

                // --- totals block ---
                var totY = y;
                // Discount and reward discount print only when above 0.005, with a leading minus.
                // Round off prints when its size exceeds 0.005 and keeps its own sign, so -0.40
                // stays -0.40.
                if (req.DiscountAmount > 0.005m)
                {
                    g.DrawString("Discount", font, Brushes.Black, margin.Left, y, sfLeft);
                    g.DrawString("-" + req.DiscountAmount.ToString("N2", Inv), font, Brushes.Black, new RectangleF(margin.Left, y, margin.Width - 8, LineH(font)), sfRight);
                    y += LineH(font) + 2;
                }

                if (req.RewardDiscountAmount > 0.005m)
                {
                    g.DrawString("Reward discount", font, Brushes.Black, margin.Left, y, sfLeft);
                    g.DrawString("-" + req.RewardDiscountAmount.ToString("N2", Inv), font, Brushes.Black, new RectangleF(margin.Left, y, margin.Width - 8, LineH(font)), sfRight);
                    y += LineH(font) + 2;
                }

                if (Math.Abs(req.RoundOffAmount) > 0.005m)
                {
                    g.DrawString("Round off", font, Brushes.Black, margin.Left, y, sfLeft);
                    g.DrawString(req.RoundOffAmount.ToString("N2", Inv), font, Brushes.Black, new RectangleF(margin.Left, y, margin.Width - 8, LineH(font)), sfRight);
                    y += LineH(font) + 2;
                }

                // Net payable is always printed, and the same value is spelled out in words below.
                g.DrawString("Net payable", fontBold, Brushes.Black, margin.Left, y, sfLeft);
                g.DrawString(req.FinalAmount.ToString("N2", Inv), fontBold, Brushes.Black, new RectangleF(margin.Left, y, margin.Width - 8, LineH(fontBold)), sfRight);
                y += LineH(fontBold) + 8;

                if (req.ShowPaidBalanceOnReceipt)
                {
                    // The balance is final minus paid with no clamping, so 1,000.00 payable with
                    // 1,200.00 paid prints -200.00.
                    var bal = req.FinalAmount - req.ActualPaidForReceipt;
                    g.DrawString("Paid", fontBold, Brushes.Black, margin.Left, y, sfLeft);
                    g.DrawString(
                        "₹ " + req.ActualPaidForReceipt.ToString("N2", Inv),
                        fontBold, Brushes.Black, new RectangleF(margin.Left, y, margin.Width - 8, LineH(fontBold)), sfRight);
                    y += LineH(fontBold) + 2;
                    g.DrawString("Balance", fontBold, Brushes.Black, margin.Left, y, sfLeft);
                    g.DrawString(
                        "₹ " + bal.ToString("N2", Inv),
                        fontBold, Brushes.Black, new RectangleF(margin.Left, y, margin.Width - 8, LineH(fontBold)), sfRight);
                    y += LineH(fontBold) + 2;
                }

                y += 4;
                // The totals box is drawn after its content, so its height follows however many
                // optional rows appeared.
                g.DrawRectangle(pen, margin.Left, totY - 3f, margin.Width, y - totY + 6f);
                y += 8f;

                // GST summary table (reference compact style)
                if (req.ShowGstTables && req.GstRows.Count > 0)
                    y = DrawGstSummaryTable5(g, fontBold, font, pen, margin, y, req.GstRows, sfLeft, sfRight);

                // Gap between the totals box, or the GST table when shown, and the words box.
                y += 8f;

                // --- amount in words + bank | QR | signature ---
                float wordsH = LineH(fontBold) + LineH(font) * 3 + 16;
                // The words box holds a bold title and three text lines; LineLimit drops any text
                // beyond that.
                g.DrawRectangle(pen, margin.Left, y, margin.Width, wordsH);
                g.DrawString("Total Amount (in words)", fontBold, Brushes.Black, margin.Left + 6, y + 4, sfLeft);
                // RupeesInWords converts the net payable, the same FinalAmount shown above.
                var words = RupeesInWords.Format(req.FinalAmount);
                g.DrawString(words, font, Brushes.Black, new RectangleF(margin.Left + 6, y + LineH(fontBold) + 4, margin.Width - 12, wordsH - LineH(fontBold) - 8), sfLeft);
                y += wordsH + 12;

                // The footer is three equal columns, 150 units tall: bank details, a QR heading
                // and the signature.
                float footColW = margin.Width / 3f;
                float footH = 150;
                float left0 = margin.Left;
                float mid0 = left0 + footColW;
                float right0 = mid0 + footColW;

                g.DrawRectangle(pen, left0, y, footColW, footH);
                g.DrawRectangle(pen, mid0, y, footColW, footH);
                g.DrawRectangle(pen, right0, y, footColW, footH);

                float fy = y + 6;
                g.DrawString("Bank Details", fontBold, Brushes.Black, new RectangleF(left0 + 6, fy, footColW - 12, LineH(fontBold)), sfLeft);
                fy += LineH(fontBold) + 10;
                // Each bank field prints only when present, and each printed field moves down one
                // line plus 2.
                if (!string.IsNullOrWhiteSpace(req.BankHolderName))
                {
                    g.DrawString("Name: " + req.BankHolderName, font, Brushes.Black, new RectangleF(left0 + 6, fy, footColW - 12, LineH(font) * 2), sfLeft);
                    fy += LineH(font) + 2;
                }

                if (!string.IsNullOrWhiteSpace(req.BankName))
                {
                    g.DrawString("Bank: " + req.BankName, font, Brushes.Black, new RectangleF(left0 + 6, fy, footColW - 12, LineH(font) * 2), sfLeft);
                    fy += LineH(font) + 2;
                }

                if (!string.IsNullOrWhiteSpace(req.BankIfsc))
                {
                    g.DrawString("IFSC: " + req.BankIfsc, font, Brushes.Black, new RectangleF(left0 + 6, fy, footColW - 12, LineH(font) * 2), sfLeft);
                    fy += LineH(font) + 2;
                }

                if (!string.IsNullOrWhiteSpace(req.BankAccount))
                {
                    g.DrawString("A/c No: " + req.BankAccount, font, Brushes.Black, new RectangleF(left0 + 6, fy, footColW - 12, LineH(font) * 2), sfLeft);
                }

                g.DrawString("Payment QR Code", fontBold, Brushes.Black, new RectangleF(mid0 + 6, y + 6, footColW - 12, LineH(fontBold)), sfLeft);

                float sigY = y + 8f;
                // Same missing-file check and swallowed failure as the logo.
                if (!string.IsNullOrWhiteSpace(req.SignaturePath) && File.Exists(req.SignaturePath))
                {
                    try
                    {
                        using var sig = Image.FromFile(req.SignaturePath);
                        // Fits the signature into a 110 by 58 box and centres it in the right
                        // column; a 300 by 100 image comes out about 110 wide and 36.7 high.
                        var sigH = Math.Min(58f, sig.Height * 110f / Math.Max(sig.Width, 1));
                        var sigW = sig.Width * sigH / sig.Height;
                        g.DrawImage(sig, right0 + (footColW - sigW) / 2f, sigY, sigW, sigH);
                        sigY += sigH + 6f;
                    }
                    catch
                    {
                        // signature image is optional
                    }
                }

                // The caption fills the rest of the column below the signature, or below the
                // 8-unit top offset when no image was drawn.
                g.DrawString("Authorised Signatory For " + req.ShopName, btn, Brushes.Black,
                    new RectangleF(right0 + 4, sigY, footColW - 8, footH - (sigY - y) - 4), sfCenter);

                TotalsComplete = true;
            }

            // Ends the job once the totals block has been drawn.
            e.HasMorePages = !TotalsComplete;
        }

        /// <summary>
        /// Same measure as DrawPage's local LineH, for the static helpers that cannot reach it.
        /// </summary>
        private static float FontLineHeight(Graphics g, Font f) => f.GetHeight(g) + 1;

        /// <summary>
        /// Six fixed columns take 382 units and ITEMS gets the rest, 365 on A4. If that leaves
        /// under 120, ITEMS is held at 120 and the shortfall is taken 40/60 from TAX and AMOUNT so
        /// the total still matches. At width 450 the shortfall is 52, giving TAX 81.2 and AMOUNT
        /// 48.8.
        /// </summary>
        private static float[] ColumnWidths(float totalWidth)
        {
            // Order must match DrawDataRow / header: S.No., ITEMS, HSN, QTY., RATE, TAX, AMOUNT
            var fixedMin = 42f + 54f + 46f + 58f + 102f + 80f;
            var itemsW = totalWidth - fixedMin;
            if (itemsW < 120f)
            {
                var shave = 120f - itemsW;
                return new[] { 42f, 120f, 54f, 46f, 58f, 102f - shave * 0.4f, 80f - shave * 0.6f };
            }

            return new[] { 42f, itemsW, 54f, 46f, 58f, 102f, 80f };
        }

        /// <summary>
        /// S.No. through RATE titles are left-aligned, TAX is centred and AMOUNT is right-aligned,
        /// each trimmed with an ellipsis inside a 3-unit inset.
        /// </summary>
        private static void DrawTableHeaderRow(Graphics g, Font fontBold, Pen pen, float x0, float y, float[] cols, float h, Color headerBg)
        {
            using var fill = new SolidBrush(headerBg);
            var totalW = cols.Sum();
            g.FillRectangle(fill, x0, y, totalW, h);
            g.DrawRectangle(pen, x0, y, totalW, h);
            var titles = new[] { "S.No.", "ITEMS", "HSN", "QTY.", "RATE", "TAX", "AMOUNT" };
            float x = x0;
            for (int i = 0; i < titles.Length; i++)
            {
                var al = i >= 5 ? StringAlignment.Far : StringAlignment.Near;
                if (i == 5) al = StringAlignment.Center;
                g.DrawString(titles[i], fontBold, Brushes.Black,
                    new RectangleF(x + 3, y + 2f, cols[i] - 6, h - 4), new StringFormat { Alignment = al, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter });
                x += cols[i];
            }
        }

        /// <summary>
        /// Cells 0 to 2 are left-aligned, QTY, RATE and AMOUNT right-aligned, and TAX centred. Only
        /// text is drawn here; the column dividers come from DrawColumnVerticalLines.
        /// </summary>
        private static void DrawDataRow(Graphics g, Font font, Pen pen, float x0, float y, float[] cols, float rowH,
            string c0, string c1, string c2, string c3, string c4, string c5, string c6)
        {
            string[] cells = { c0, c1, c2, c3, c4, c5, c6 };
            float x = x0;
            for (int i = 0; i < 7; i++)
            {
                var al = i >= 6 ? StringAlignment.Far : i >= 3 ? StringAlignment.Far : StringAlignment.Near;
                if (i == 5) al = StringAlignment.Center;
                g.DrawString(cells[i], font, Brushes.Black,
                    new RectangleF(x + 3, y + 3, cols[i] - 6, rowH - 6), new StringFormat { Alignment = al, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter });
                x += cols[i];
            }
        }

        /// <summary>
        /// Blank row used to pad the table; y is passed by ref so the caller's cursor advances.
        /// </summary>
        private static void DrawEmptyLineRow(Graphics g, Font font, Pen pen, float x0, ref float y, float[] cols, float rowH)
        {
            DrawDataRow(g, font, pen, x0, y, cols, rowH, "", "", "", "", "", "", "");
            y += rowH;
        }

        /// <summary>
        /// Fills and boxes the row, then writes TOTAL, the summed quantity, tax and amount. Columns
        /// 1, 2 and 4 are skipped when their text is empty, which only advances x.
        /// </summary>
        private static void DrawTotalRow(Graphics g, Font fontBold, Pen pen, float x0, float y, float[] cols, float rowH, decimal sumQty, decimal sumTax, decimal sumAmt, Color headerBg)
        {
            using var fill = new SolidBrush(headerBg);
            var totalW = cols.Sum();
            g.FillRectangle(fill, x0, y, totalW, rowH);
            g.DrawRectangle(pen, x0, y, totalW, rowH);
            float x = x0;
            string[] cells =
            {
                "TOTAL",
                "",
                "",
                sumQty.ToString("0.##", Inv),
                "",
                sumTax.ToString("N2", Inv),
                sumAmt.ToString("N2", Inv)
            };
            for (int i = 0; i < 7; i++)
            {
                var al = i == 0 ? StringAlignment.Near : i >= 6 ? StringAlignment.Far : StringAlignment.Far;
                if (i == 5) al = StringAlignment.Center;
                var show = !(i >= 1 && i <= 2 || i == 4) || !string.IsNullOrEmpty(cells[i]);
                if (!show)
                {
                    x += cols[i];
                    continue;
                }

                g.DrawString(cells[i], fontBold, Brushes.Black,
                    new RectangleF(x + 3, y + 3, cols[i] - 6, rowH - 6), new StringFormat { Alignment = al, LineAlignment = StringAlignment.Center });
                x += cols[i];
            }
        }

        /// <summary>
        /// Draws cols.Length + 1 dividers, the left edge and then one after each column, from yTop
        /// to yBottom.
        /// </summary>
        private static void DrawColumnVerticalLines(Graphics g, Pen pen, float x0, float yTop, float yBottom, float[] cols)
        {
            float x = x0;
            g.DrawLine(pen, x, yTop, x, yBottom);
            for (int i = 0; i < cols.Length; i++)
            {
                x += cols[i];
                g.DrawLine(pen, x, yTop, x, yBottom);
            }
        }

        /// <summary>5-column GST summary: HSN, Taxable, CGST(or IGST), SGST(or blank), Total Tax.</summary>
        private static float DrawGstSummaryTable5(Graphics g, Font fontBold, Font font, Pen pen, RectangleF margin, float y,
            IReadOnlyList<CustomTaxInvoiceGstRow> rows, StringFormat sfLeft, StringFormat sfRight)
        {
            // Five columns at 18, 22, 18, 18 and 24% of the width, which together fill it exactly.
            float tableW = margin.Width;
            float[] subCols = { tableW * 0.18f, tableW * 0.22f, tableW * 0.18f, tableW * 0.18f, tableW * 0.24f };
            float headerH = FontLineHeight(g, fontBold) + 8;
            float x0 = margin.Left;

            using var fill = new SolidBrush(HeaderGray);
            g.FillRectangle(fill, x0, y, tableW, headerH);
            g.DrawRectangle(pen, x0, y, tableW, headerH);

            // A single IGST row switches the whole table to the IGST layout: the third column
            // shows IGST and the fourth stays blank for every row.
            bool useIgst = rows.Any(r => Math.Abs(r.IgstAmt) > 0.001m);
            var titles = useIgst
                ? new[] { "HSN/SAC", "Taxable Value", "IGST", "", "Total Tax amount" }
                : new[] { "HSN/SAC", "Taxable Value", "CGST", "SGST", "Total Tax amount" };
            float x = x0;
            for (int i = 0; i < 5; i++)
            {
                var sf = i == 0 ? sfLeft : sfRight;
                g.DrawString(titles[i], fontBold, Brushes.Black,
                    new RectangleF(x + 4, y + 4, subCols[i] - 8, headerH - 6), sf);
                x += subCols[i];
            }

            y += headerH;
            float rowH = FontLineHeight(g, font) + 6;
            foreach (var r in rows)
            {
                // Each row gets its own box, which supplies the horizontal rules.
                g.DrawRectangle(pen, x0, y, tableW, rowH);
                x = x0;
                string[] cells =
                {
                    r.Hsn,
                    r.Taxable.ToString("N2", Inv),
                    useIgst ? r.IgstAmt.ToString("N2", Inv) : r.CgstAmt.ToString("N2", Inv),
                    useIgst ? "" : r.SgstAmt.ToString("N2", Inv),
                    r.TotalTax.ToString("N2", Inv)
                };
                for (int i = 0; i < 5; i++)
                {
                    var sf = i == 0 ? sfLeft : sfRight;
                    g.DrawString(cells[i], font, Brushes.Black, new RectangleF(x + 4, y + 3, subCols[i] - 8, rowH - 6), sf);
                    x += subCols[i];
                }

                y += rowH;
            }

            // The top argument works back to the y where the table started, so the dividers span
            // the header and all rows; the returned y lies below the last row.
            DrawGstVerticalLines(g, pen, x0, y - rows.Count * rowH - headerH, y, subCols);
            return y;
        }

        private static void DrawGstVerticalLines(Graphics g, Pen pen, float x0, float yTop, float yBottom, float[] cols)
        {
            float x = x0;
            g.DrawLine(pen, x, yTop, x, yBottom);
            foreach (var w in cols)
            {
                x += w;
                g.DrawLine(pen, x, yTop, x, yBottom);
            }
        }

        /// <summary>
        /// Greedy word wrap on whitespace: words are added while the measured line fits maxPx. A
        /// single word wider than maxPx is still returned on its own line, and null or blank text
        /// yields nothing.
        /// </summary>
        private static IEnumerable<string> WrapLines(Graphics g, string text, Font font, int maxPx)
        {
            if (string.IsNullOrWhiteSpace(text))
                yield break;
            var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var line = "";
            foreach (var w in words)
            {
                var test = string.IsNullOrEmpty(line) ? w : line + " " + w;
                if (g.MeasureString(test, font).Width <= maxPx)
                {
                    line = test;
                    continue;
                }
                if (line.Length > 0)
                    yield return line;
                line = w;
            }
            if (line.Length > 0)
                yield return line;
        }

        /// <summary>
        /// Whole quantities print without decimals, such as 3; others keep up to two places, so
        /// 2.50 prints as 2.5.
        /// </summary>
        private static string FormatQty(decimal q) => q == Math.Truncate(q) ? q.ToString("0", Inv) : q.ToString("0.##", Inv);
    }
}
