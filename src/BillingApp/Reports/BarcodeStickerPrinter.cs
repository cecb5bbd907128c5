/*
 * Draws 34×25 mm product stickers (shop name, product line, a Code 128 or QR code, prices and
 * packed/expiry dates) as bitmaps for on-screen previews, and prints them by one of three routes:
 * ESC/POS raster bytes, a TSPL command script, or a Windows PrintDocument. Print picks the route
 * from StickerPrintSettings.PrinterType; in the default (automatic) mode it chooses by the printer
 * name and falls back to the document route when raw TSPL sending fails or throws.
 * DrawStickerContent is the shared layout used by the previews, the ESC/POS raster and the
 * document route, while the TSPL route positions its own commands. Every route groups copies into
 * rows of stickers and takes the encoded text from GetStickerBarcodeData.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace BillingApp.Reports
{
    public static class BarcodeStickerPrinter
    {
        public const string CodeTypeSettingKey = "StickerCodeType";

        /// <summary>
        /// The centimetre pair only sets the preview aspect ratio in RenderPreviewBitmap; the
        /// layout and print code uses the millimetre pair, which describes the same size.
        /// </summary>
        private const double StickerWidthCm = 3.4;
        private const double StickerHeightCm = 2.5;
        public const double StickerWidthMm = 34;
        public const double StickerHeightMm = 25;

        /// <summary>
        /// True only for "QR" in any letter case once surrounding whitespace is trimmed, so " qr "
        /// gives true. A null value or any other text gives false.
        /// </summary>
        public static bool IsQrCodeSetting(string? value) =>
            string.Equals(value?.Trim(), "QR", StringComparison.OrdinalIgnoreCase);

        /// <summary>Value encoded under the product name on the label and in the barcode (uses pack unit only when requested).</summary>
        public static string GetStickerBarcodeData(BarcodeStickerPayload p)
        {
            // A null BarcodeId counts as empty. Example: id "A12" with unit code "kg" and
            // ShowUnitInBarcode set gives "A12 kg". An empty id gives "kg", and an empty unit code
            // gives "A12".
            var baseId = (p.BarcodeId ?? "").Trim();
            if (!p.ShowUnitInBarcode)
                return baseId;

            var u = (p.MeasureUnitCode ?? "").Trim();
            if (string.IsNullOrEmpty(u))
                return baseId;
            return string.IsNullOrEmpty(baseId) ? u : baseId + " " + u;
        }

        // ===== Print / preview =====

        /// <summary>Page size of a single 34×25 mm sticker, in hundredths of an inch.</summary>
        public static PaperSize StickerPaperSize =>
            new PaperSize(
                "Sticker34x25mm",
                (int)Math.Round(StickerWidthMm / 25.4 * 100),
                (int)Math.Round(StickerHeightMm / 25.4 * 100));

        /// <summary>
        /// Page size for the document route, one full row wide. Millimetres become hundredths of an
        /// inch as mm / 25.4 × 100, so the 25 mm height becomes 98.4, which rounds to 98. The width
        /// comes from RowWidthMm for the configured StickersPerRow.
        /// </summary>
        private static PaperSize GetStickerRowPaperSize(StickerPrintSettings s)
        {
            var w = s.RowWidthMm(StickerWidthMm);
            return new PaperSize(
                $"StickerRow{s.StickersPerRow}x34x25mm",
                (int)Math.Round(w / 25.4 * 100),
                (int)Math.Round(StickerHeightMm / 25.4 * 100));
        }

        /// <summary>
        /// The height keeps the 3.4:2.5 sticker ratio. With the default width of 476 px it is 476 ×
        /// 2.5 / 3.4 = 350 px, and Max keeps it at least 1 px for tiny widths.
        /// </summary>
        public static Bitmap RenderPreviewBitmap(BarcodeStickerPayload payload, int previewWidthPx = 476)
        {
            int hPx = Math.Max(1, (int)Math.Round(previewWidthPx * StickerHeightCm / StickerWidthCm));
            return RenderStickerBitmap(payload, previewWidthPx, hPx);
        }

        public static int StickersPerRowThatPrint(StickerPrintSettings s) =>
            s.EffectiveStickersPerRow(StickerWidthMm);

        /// <summary>
        /// Applies only to ESC/POS. It compares the row width computed for a single sticker with
        /// the printable width, and the 0.01 mm tolerance stops floating-point noise from flagging
        /// a sticker that fits exactly.
        /// </summary>
        public static bool SingleStickerExceedsPrintableWidth(StickerPrintSettings s) =>
            s.PrinterType == StickerPrinterType.EscPos && s.RowWidthMm(StickerWidthMm, 1) > s.PrintableWidthMm + 0.01;

        /// <summary>
        /// Preview of one row: printable labels plus normal dashed outlines; labels outside the printable
        /// width are drawn as "NOT PRINTED" so the operator can fix the configuration before printing.
        /// </summary>
        public static Bitmap RenderRowPreviewBitmap(BarcodeStickerPayload payload, StickerPrintSettings s, int previewWidthPx)
        {
            double requestedRowWidthMm = s.RowWidthMm(StickerWidthMm);
            // For ESC/POS the canvas is the wider of the requested row and the printable width, so
            // both the red limit line and any labels past it fit in the preview.
            double canvasMm = s.PrinterType == StickerPrinterType.EscPos ? Math.Max(requestedRowWidthMm, s.PrintableWidthMm) : requestedRowWidthMm;
            // Chooses a resolution that makes the canvas exactly previewWidthPx wide. For example,
            // 600 px over a 72 mm canvas gives 600 × 25.4 / 72 ≈ 211.7 dpi.
            float dpi = (float)(previewWidthPx * 25.4 / canvasMm);
            // Every configured label is rendered, including those that will not print, so they can
            // be shaded below. The row bitmap may be narrower than the preview, and the white fill
            // covers the rest.
            using var rowBmp = RenderStickerRowBitmap(payload, s, s.StickersPerRow, dpi, dpi);
            var bmp = new Bitmap(previewWidthPx, rowBmp.Height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.DrawImage(rowBmp, new Rectangle(0, 0, rowBmp.Width, rowBmp.Height));
            // Pixels per millimetre at the preview resolution.
            float px = dpi / 25.4f;
            // If even one sticker does not fit, every label counts as skipped. Otherwise the first
            // StickersPerRowThatPrint labels are outlined only.
            int printableLabels = SingleStickerExceedsPrintableWidth(s) ? 0 : StickersPerRowThatPrint(s);
            using var printablePen = new Pen(Color.Silver) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using var skippedFill = new SolidBrush(Color.FromArgb(190, 255, 205, 205));
            using var skippedFont = new Font("Segoe UI", Math.Max(6, rowBmp.Height * 0.11f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            for (int i = 0; i < s.StickersPerRow; i++)
            {
                // Each label starts at the left margin plus i pitches of 34 mm and the column gap.
                // The rectangle is 1 px short in width and height so its right and bottom outline
                // stay inside the drawn area.
                float x = (float)(s.LeftMarginMm + i * (StickerWidthMm + s.ColumnGapMm)) * px;
                var rect = new RectangleF(x, 0, 34 * px - 1, rowBmp.Height - 1);
                g.DrawRectangle(printablePen, rect.X, rect.Y, rect.Width, rect.Height);
                if (i < printableLabels) continue;

                // Labels beyond the printable width are shaded and marked so that
                // margin mistakes are visible in the preview before printing.
                g.FillRectangle(skippedFill, rect);
                // The label box is padded by 4 px on each side and 2 px above and below the
                // measured text. It is filled white so the red text stays readable over the shaded
                // label.
                var label = g.MeasureString("NOT PRINTED", skippedFont);
                var box = new RectangleF(
                    rect.X + (rect.Width - label.Width) / 2 - 4,
                    rect.Y + (rect.Height - label.Height) / 2 - 2,
                    label.Width + 8,
                    label.Height + 4);
                g.FillRectangle(Brushes.White, box);
                g.DrawRectangle(Pens.DarkRed, box.X, box.Y, box.Width, box.Height);
                g.DrawString("NOT PRINTED", skippedFont, Brushes.DarkRed, box, center);
            }
            if (s.PrinterType == StickerPrinterType.EscPos)
            {
                // Printable/cut edge marker: anything to the right is outside the ESC/POS raster.
                float limitX = (float)s.PrintableWidthMm * px;
                using var limitPen = new Pen(Color.Red, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                g.DrawLine(limitPen, limitX, 0, limitX, rowBmp.Height);
            }
            return bmp;
        }

        /// <param name="copies">Total stickers to print (filled in full rows across pages).</param>
        /// <param name="printerName">Target printer. Empty = default for document / driver.</param>
        /// <param name="settings">Column counts and printer options from app settings.</param>
        public static void Print(BarcodeStickerPayload payload, int copies, string? printerName, StickerPrintSettings settings)
        {
            // Clamps copies to the range 1–999, so zero or negative counts still print one
            // sticker.
            if (copies < 1) copies = 1;
            if (copies > 999) copies = 999;

            // A blank name becomes null, which the document route treats as the default printer.
            // The raw routes need a real name.
            var p = string.IsNullOrWhiteSpace(printerName) ? null : printerName.Trim();

            // Respect the configured printer type; only the automatic mode looks at the printer name.
            switch (settings.PrinterType)
            {
                case StickerPrinterType.EscPos:
                    // ESC/POS has no fallback: a missing printer name or a failed send raises an
                    // error for the caller.
                    if (p == null) throw new InvalidOperationException("Select the sticker (barcode) printer in Settings to print on an ESC/POS printer.");
                    if (!PrintEscPosRows(payload, copies, p, settings))
                        throw new InvalidOperationException($"Could not send stickers to printer \"{p}\".");
                    break;
                case StickerPrinterType.Tspl:
                    // Raw TSPL is tried only when a name is given. If it returns false the
                    // stickers go through the document route with errors suppressed, but, unlike
                    // the default branch, exceptions thrown by TryPrintTsplRows are not caught
                    // here.
                    if (p != null && TryPrintTsplRows(payload, copies, p, settings)) break;
                    PrintViaDocument(payload, copies, p, settings, swallowErrors: true);
                    break;
                case StickerPrinterType.WindowsDriver:
                    // With the driver type, errors from the print job reach the caller.
                    PrintViaDocument(payload, copies, p, settings, swallowErrors: false);
                    break;
                default:
                    // In automatic mode, names that look like office or impact printers go
                    // straight to the driver. Any other name first gets raw TSPL with every
                    // exception ignored, then the document route if that did not succeed.
                    if (ShouldUseDriverPath(p)) PrintViaDocument(payload, copies, p, settings, swallowErrors: false);
                    else
                    {
                        if (p != null) try { if (TryPrintTsplRows(payload, copies, p, settings)) break; } catch { }
                        PrintViaDocument(payload, copies, p, settings, swallowErrors: true);
                    }
                    break;
            }
        }

        /// <summary>Prints the stickers as ESC/POS raster images, one image per row, with a paper feed between rows.</summary>
        private static bool PrintEscPosRows(BarcodeStickerPayload payload, int copies, string printerName, StickerPrintSettings s)
        {
            // Printer dots per millimetre. At 203 dpi this is about 7.99, so a label is 272 × 200
            // dots.
            double px = s.Dpi / 25.4;
            int labelW = (int)Math.Round(StickerWidthMm * px);
            int labelH = (int)Math.Round(StickerHeightMm * px);
            int leftPx = (int)Math.Round(s.LeftMarginMm * px);
            int gapPx = (int)Math.Round(s.ColumnGapMm * px);
            // ESC/POS raster width must be divisible by 8. Use the printable-area
            // width, not the physical row width.
            int canvasW = (int)Math.Round(s.PrintableWidthMm * px) & ~7;
            int escLabelH = labelH;

            var full = new List<byte>(65536);
            full.AddRange(new byte[] { 27, 64 });             // ESC @ init
            full.AddRange(new byte[] { 27, 51, 0 });          // ESC 3 0: line spacing = 0
            // The check comes before any raster is built. When it throws, nothing has been sent to
            // the printer, and it also keeps the row loop below from starting with zero printable
            // labels.
            if (SingleStickerExceedsPrintableWidth(s))
                throw new InvalidOperationException(
                    $"A {StickerWidthMm:0.#} mm sticker does not fit in the {s.PrintableWidthMm:0.#} mm printable width. Reduce the left margin or check the printable width in sticker settings.");
            int printable = StickersPerRowThatPrint(s);
            for (int printed = 0; printed < copies; )
            {
                // Each pass prints one row of up to the printable count. For example, 7 copies
                // with 3 printable per row gives rows of 3, 3 and 1.
                int n = Math.Min(printable, copies - printed);
                using (var bmp = new Bitmap(canvasW, escLabelH, PixelFormat.Format32bppArgb))
                {
                    // Setting the bitmap resolution to the printer's dpi makes the point-sized
                    // fonts in DrawStickerContent come out at their intended physical size.
                    bmp.SetResolution(s.Dpi, s.Dpi);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.PageUnit = GraphicsUnit.Pixel;
                        // One-bit text gives pure black or white glyph edges, instead of grey
                        // pixels that the threshold in ToEscPosRaster would have to split.
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                        for (int i = 0; i < n; i++)
                        {
                            var rect = new Rectangle(leftPx + i * (labelW + gapPx), 0, labelW, escLabelH);
                            DrawStickerContent(g, rect, payload);
                        }
                    }
                    full.AddRange(ToEscPosRaster(bmp));
                }
                // Keep physical gaps between nearby sticker lines without relying on a printer model's default spacing.
                int gapPx2 = (int)Math.Round(s.RowGapMm * px);
                // ESC J takes a single byte, so longer feeds are split into steps of at most 255
                // dots. For example, 40 mm at 203 dpi is 320 dots, sent as 255 then 65.
                for (int g = gapPx2; g > 0; g -= 255)
                    full.AddRange(new byte[] { 27, 74, (byte)Math.Min(255, g) }); // ESC J n: feed n dots
                printed += n;
            }
            // The whole job goes out as one buffer after all rows are built. The result is whether
            // the send succeeded.
            return RawPrinterHelper.SendBytesToPrinter(printerName, full.ToArray(), "Stickers (ESC/POS)");
        }

        /// <summary>GS v 0 raster (row-major bits), MSB first; bit set = black (matches grayscale &lt; 160).</summary>
        private static byte[] ToEscPosRaster(Bitmap bmp)
        {
            // Callers pass a width that is a multiple of 8, so width / 8 bytes cover every pixel
            // of a row.
            int width = bmp.Width;
            int height = bmp.Height;
            int bytesPerRow = width / 8;
            var data = new byte[8 + bytesPerRow * height];
            // Header: GS v 0 with mode 0, then bytes-per-row and height in dots, each as a
            // little-endian 16-bit pair.
            data[0] = 0x1D;
            data[1] = (byte)'v';
            data[2] = (byte)'0';
            data[3] = 0x00;
            data[4] = (byte)(bytesPerRow & 0xFF);
            data[5] = (byte)(bytesPerRow >> 8);
            data[6] = (byte)(height & 0xFF);
            data[7] = (byte)(height >> 8);

            // Locked as 32 bpp, so each pixel is 4 bytes in blue, green, red, alpha order. Rows
            // are addressed through the stride because a row may hold more bytes than width × 4.
            var bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int stride = bd.Stride; // BGRA
                var pixels = new byte[stride * height];
                Marshal.Copy(bd.Scan0, pixels, 0, pixels.Length);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int idx = y * stride + x * 4;
                        byte b = pixels[idx], g = pixels[idx + 1], r = pixels[idx + 2];
                        // Integer luma weights of 30/59/11 percent; alpha is ignored. White (255)
                        // gives no dot, while mid-grey 128 falls below 160 and prints.
                        int gray = (r * 30 + g * 59 + b * 11) / 100; // ITU-R 601 luma
                        if (gray < 160)
                            data[8 + y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(bd);
            }

            return data;
        }

        /// <summary>
        /// A case-insensitive substring test on the printer name. A name such as "Office Laser"
        /// contains "laser" and uses the driver. A blank name returns false.
        /// </summary>
        private static bool ShouldUseDriverPath(string? printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return false;
            var n = printerName.Trim().ToLowerInvariant();
            if (n.Contains("ink") || n.Contains("laser") || n.Contains("dot matrix") || n.Contains("lq-") || n.Contains("epson lq"))
                return true;
            return false;
        }

        private static void PrintViaDocument(BarcodeStickerPayload payload, int copies, string? printerName, StickerPrintSettings s, bool swallowErrors)
        {
            using var doc = new PrintDocument();
            // The job name shows the barcode id in the print queue.
            doc.DocumentName = "Sticker-" + payload.BarcodeId;
            if (!string.IsNullOrWhiteSpace(printerName))
                doc.PrinterSettings.PrinterName = printerName.Trim();
            // Zero margins, no origin offset and a paper size of one row make the row bitmap start
            // at the physical page corner.
            doc.OriginAtMargins = false;
            doc.DefaultPageSettings.PaperSize = GetStickerRowPaperSize(s);
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            // State captured by the PrintPage handler across pages: the cached row bitmap, the
            // label count and DPI it was rendered for, and how many stickers have been printed so
            // far.
            Image? cache = null;
            int cacheLabelsInRow = 0;
            float cacheDpiX = 96f, cacheDpiY = 96f;
            int printed = 0;

            doc.PrintPage += (_, e) =>
            {
                if (e.Graphics == null) return;
                var g = e.Graphics;
                float dpiX = g.DpiX, dpiY = g.DpiY;
                // Each page is one row, and the last page may be partial. For example, 5 copies at
                // 2 per row gives pages of 2, 2 and 1. The cache is reused for the second page and
                // re-rendered for the third. This route uses StickersPerRow, not the
                // printable-width count.
                int labelsInRow = Math.Min(s.StickersPerRow, copies - printed);
                // The row is rendered again only when the label count or the device resolution
                // changes by more than half a dpi.
                if (cache == null || cacheLabelsInRow != labelsInRow ||
                    Math.Abs(cacheDpiX - dpiX) > 0.5 || Math.Abs(cacheDpiY - dpiY) > 0.5)
                {
                    cache?.Dispose();
                    cacheDpiX = dpiX; cacheDpiY = dpiY; cacheLabelsInRow = labelsInRow;
                    cache = RenderStickerRowBitmap(payload, s, labelsInRow, dpiX, dpiY);
                }
                // For printer graphics, Display units are hundredths of an inch, the same unit as
                // PageBounds, so dest stretches the row bitmap over the whole page.
                g.PageUnit = GraphicsUnit.Display;
                // Nearest-neighbour scaling keeps barcode bars hard-edged instead of blended into
                // grey.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                var dest = new Rectangle(0, 0, e.PageBounds.Width, e.PageBounds.Height);
                g.DrawImage(cache, dest);
                printed += labelsInRow;
                // Pages continue until the running count reaches the requested copies.
                e.HasMorePages = printed < copies;
            };
            // The cached bitmap belongs to this method and is released when the job ends.
            doc.EndPrint += (_, _) => { cache?.Dispose(); cache = null; };

            // When swallowErrors is false, exceptions from Print reach the caller. When it is
            // true, they are discarded after the cache is released.
            try { doc.Print(); }
            catch when (swallowErrors) { cache?.Dispose(); }
        }

        /// <summary>Sends the sticker rows as a TSPL script directly to the printer.</summary>
        private static bool TryPrintTsplRows(BarcodeStickerPayload p, int copies, string printerName, StickerPrintSettings s)
        {
            int perRow = s.StickersPerRow;
            // Rows are rounded up and clamped to 1–999. Every column always receives a label, so 7
            // copies at 3 per row prints 3 rows, which is 9 stickers.
            int numRows = (int)Math.Ceiling(copies / (double)perRow);
            if (numRows < 1) numRows = 1;
            if (numRows > 999) numRows = 999;

            double sd = s.Dpi / 25.4;
            // Column pitch in printer dots: 273 dots at 203 dpi plus the configured gap.
            int pitch = (int)Math.Round(
                273 * s.Dpi / 203.0 + s.ColumnGapMm * sd);
            int xOffset = (int)Math.Round(27 * s.Dpi / 203.0);
            // The row width sent in SIZE: with 2 stickers and a 2 mm gap it is 34.1667 × 2 + 2 ≈
            // 70.33 mm.
            double rowWmm = 34.166666666666664 * perRow + s.ColumnGapMm * (perRow - 1);

            var sb = new StringBuilder(4096);
            // Invariant formatting keeps '.' as the decimal separator whatever the machine's
            // culture.
            sb.AppendLine(FormattableString.Invariant($"SIZE {rowWmm:0.##} mm,{StickerHeightMm:0.##} mm"));
            // GAP is written only for the TSPL printer type, so the automatic mode sends no GAP
            // command.
            if (s.PrinterType == StickerPrinterType.Tspl)
                sb.AppendLine(FormattableString.Invariant($"GAP {s.RowGapMm:0.##} mm,0 mm"));
            sb.AppendLine("DIRECTION 0,0");
            sb.AppendLine("REFERENCE 0,0");
            sb.AppendLine("OFFSET 0 mm");
            sb.AppendLine("SET PEEL OFF");
            sb.AppendLine("SET CUTTER OFF");
            sb.AppendLine("SET PARTIAL_CUTTER OFF");
            sb.AppendLine("SET TEAR ON");
            // CLS clears the image buffer before any drawing commands are given.
            sb.AppendLine("CLS");
            sb.AppendLine("CODEPAGE 1252");

            // Anchors are computed from the right end because every item is drawn rotated 180°.
            // With 2 per row, pitch 289 and offset 27, the anchors are 551 and 262.
            int[] cols = Enumerable.Range(0, perRow).Select(idx => (perRow - idx) * pitch - xOffset).ToArray();
            foreach (int xc in cols)
            {
                if (p.UseQrCode)
                {
                    AppendTsplQrLabel(sb, xc, p);
                    continue;
                }
                // Item x positions are offsets left of each column anchor. The leading space in
                // the shop text is part of the printed string.
                sb.AppendLine($"TEXT {xc - 4},178,\"0\",180,9,10,\" {TsplEsc(p.ShopName)}\"");
                var barcodeData = GetStickerBarcodeData(p);
                var unitLine = string.IsNullOrWhiteSpace(p.MeasureUnitCode)
                    ? p.UnitValue.Trim()
                    : $"{p.UnitValue.Trim()} {p.MeasureUnitCode.Trim()}".Trim();
                // Same title rule as GetProductLine. The title is cut to 26 characters, with no
                // ellipsis.
                var titleLine = p.ShowUnitInBarcode && !string.IsNullOrWhiteSpace(unitLine)
                    ? p.ProductName + " " + unitLine
                    : p.ProductName;
                sb.AppendLine($"TEXT {xc},155,\"ROMAN.TTF\",180,1,7,\"{TsplEsc(TrimForLabel(titleLine, 26))}\"");
                sb.AppendLine($"TEXT {xc},57,\"0\",180,7,10,\"MRP:{p.MRP:0.00}\"");
                sb.AppendLine($"TEXT {xc - 101},57,\"0\",180,7,10,\"SP:{p.SellingPrice:0.00}\"");
                // A 128M barcode, 52 dots high, rotated 180°, with narrow and wide bars of 2 dots.
                // The "!104" control sequence comes before the escaped data.
                sb.AppendLine($"BARCODE {xc},133,\"128M\",52,0,180,2,2,\"!104{TsplEsc(barcodeData)}\"");
                sb.AppendLine($"TEXT {xc - 10},82,\"ROMAN.TTF\",180,1,7,\"{TsplEsc(barcodeData)}\"");
                sb.AppendLine($"TEXT {xc},29,\"0\",180,6,7,\"PKD:{p.PackedDate:dd-MM-yyyy}\"");
                sb.AppendLine($"TEXT {xc - 104},29,\"0\",180,6,7,\"EXP:{p.ExpiryDate:dd-MM-yyyy}\"");
            }
            // PRINT 1,n prints the one row layout n times, which makes every printed row
            // identical.
            sb.AppendLine($"PRINT 1,{numRows}");

            // Encoding.ASCII turns any character outside ASCII into '?' before the bytes are sent.
            var data = Encoding.ASCII.GetBytes(sb.ToString());
            return RawPrinterHelper.SendBytesToPrinter(printerName, data, "Barcode Stickers (TSPL)");
        }

        /// <summary>TSPL commands for one QR label: shop, QR code, rate, code text, product line and PKD|EXP.</summary>
        private static void AppendTsplQrLabel(StringBuilder sb, int x, BarcodeStickerPayload p)
        {
            // The same text fills both the QR code and the readable line under it. The shop name
            // is cut to 24 characters.
            var qrData = GetStickerBarcodeData(p);
            sb.AppendLine($"TEXT {x - 4},190,\"0\",180,8,8,\"{TsplEsc(TrimForLabel(p.ShopName, 24))}\"");
            // QR code with error correction M, cell width 4 dots, automatic mode and 180°
            // rotation, placed at the column's right edge.
            sb.AppendLine($"QRCODE {x - 6},166,M,4,A,180,\"{TsplEsc(qrData)}\"");
            sb.AppendLine($"TEXT {x - 112},160,\"0\",180,9,9,\"RATE:\"");
            sb.AppendLine($"TEXT {x - 112},128,\"0\",180,14,14,\"{p.SellingPrice:0.00}\"");
            sb.AppendLine($"TEXT {x - 6},80,\"0\",180,8,8,\"{TsplEsc(qrData)}\"");
            sb.AppendLine($"TEXT {x - 6},56,\"0\",180,7,7,\"{TsplEsc(TrimForLabel(GetProductLine(p), 26))}\"");
            sb.AppendLine($"TEXT {x - 6},32,\"0\",180,7,7,\"{GetQrDatesLine(p)}\"");
        }

        /// <summary>
        /// Dates appear as month and two-digit year with invariant culture, so the separator is
        /// always '/'.
        /// </summary>
        private static string GetQrDatesLine(BarcodeStickerPayload p) =>
            "PKD:" + p.PackedDate.ToString("MM/yy", System.Globalization.CultureInfo.InvariantCulture) + "  EXP:" + p.ExpiryDate.ToString("MM/yy", System.Globalization.CultureInfo.InvariantCulture);

        private static string GetProductLine(BarcodeStickerPayload p)
        {
            // UnitValue is trimmed directly and must not be null. For example, "500" with code "g"
            // gives "500 g", and product "Rice" then becomes "Rice 500 g" when ShowUnitInBarcode
            // is set.
            var unitLine = string.IsNullOrWhiteSpace(p.MeasureUnitCode)
                ? p.UnitValue.Trim()
                : $"{p.UnitValue.Trim()} {p.MeasureUnitCode.Trim()}".Trim();
            return p.ShowUnitInBarcode && !string.IsNullOrWhiteSpace(unitLine)
                ? p.ProductName + " " + unitLine
                : p.ProductName;
        }

        private static string TsplEsc(string? s)
        {
            // Double quotes delimit TSPL string arguments, so they become single quotes and
            // backslashes become spaces. Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", " ")
                .Replace("\"", "'")
                .Trim();
        }

        private static string TrimForLabel(string? value, int maxLen)
        {
            // Trims whitespace and cuts to maxLen characters with no ellipsis. Null or blank input
            // gives "".
            if (string.IsNullOrWhiteSpace(value)) return "";
            var t = value.Trim();
            return t.Length <= maxLen ? t : t.Substring(0, maxLen);
        }

        private static Bitmap RenderStickerBitmap(BarcodeStickerPayload payload, int pxW, int pxH, float dpiX = 96f, float dpiY = 96f)
        {
            // The 96 dpi default makes point-sized fonts scale as on screen. ClearType text suits
            // the screen previews this is used for.
            var bmp = new Bitmap(pxW, pxH, PixelFormat.Format32bppArgb);
            bmp.SetResolution(dpiX, dpiY);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.PageUnit = GraphicsUnit.Pixel;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            DrawStickerContent(g, new Rectangle(0, 0, pxW, pxH), payload);
            return bmp;
        }

        // One sticker row: height 25 mm, width N × 34 mm plus left margin and gaps (each sticker 34×25 mm).
        private static Bitmap RenderStickerRowBitmap(
            BarcodeStickerPayload payload, StickerPrintSettings s, int labelsInRow, float dpiX, float dpiY)
        {
            // Sizes in device pixels. At 203 dpi a sticker is 272 × 200 px. Only labelsInRow
            // labels are drawn, so a partial last row leaves the remaining positions white on a
            // full-width bitmap.
            int perPx = Math.Max(1, (int)Math.Round(StickerWidthMm / 25.4 * dpiX));
            int pageH = Math.Max(1, (int)Math.Round(StickerHeightMm / 25.4 * dpiY));
            int leftPx = (int)Math.Round(s.LeftMarginMm / 25.4 * dpiX);
            int gapPx = (int)Math.Round(s.ColumnGapMm / 25.4 * dpiX);
            var bmp = new Bitmap(
                Math.Max(1, (int)Math.Round(s.RowWidthMm(StickerWidthMm) / 25.4 * dpiX)),
                pageH,
                PixelFormat.Format32bppArgb);
            bmp.SetResolution(dpiX, dpiY);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.PageUnit = GraphicsUnit.Pixel;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            for (int i = 0; i < labelsInRow; i++)
            {
                var r = new Rectangle(leftPx + i * (perPx + gapPx), 0, perPx, pageH);
                DrawStickerContent(g, r, payload);
            }
            return bmp;
        }

        internal static void DrawStickerContent(Graphics g, Rectangle r, BarcodeStickerPayload p)
        {
            // QR stickers use a separate pixel-proportional layout.
            if (p.UseQrCode)
            {
                DrawQrStickerContent(g, r, p);
                return;
            }

            var ci = CultureInfo.InvariantCulture;

            // ── Inner card inset ─────────────────────────────────────────────────
            float bw = Math.Max(1.5f, r.Width * 0.020f);
            // The card is inset on all sides by 2% of the width, at least 1.5 px. A card under 8
            // px in either dimension draws nothing.
            var cr = new RectangleF(r.X + bw, r.Y + bw, r.Width - 2 * bw, r.Height - 2 * bw);
            if (cr.Width < 8 || cr.Height < 8) return;

            // ── Font sizes ───────────────────────────────────────────────────────
            // Shop name   : largest, bold
            // Product     : bold title line
            // MRP / SP    : small, bold
            // PKD / EXP   : small, bold
            // Barcode     : the digits below the graphic
            float baseFs = System.Math.Min(cr.Width / 126f, cr.Height / 92f);
            float fsShop  = System.Math.Clamp(5.7f * baseFs, 4.6f, 6.7f);
            float fsBold  = System.Math.Clamp(4.8f * baseFs, 4.0f, 5.8f);
            float fsSmall = System.Math.Clamp(3.9f * baseFs, 3.2f, 4.6f);
            float fsBar   = System.Math.Clamp(3.6f * baseFs, 3.0f, 4.2f);

            // Sizes are in points, so the same point size covers more pixels on higher-dpi
            // bitmaps.
            using var fontShop  = new Font("Segoe UI", fsShop,  FontStyle.Bold, GraphicsUnit.Point);
            using var fontBold  = new Font("Segoe UI", fsBold,  FontStyle.Bold, GraphicsUnit.Point);
            using var fontSmall = new Font("Segoe UI", fsSmall, FontStyle.Bold, GraphicsUnit.Point);
            using var fontBar   = new Font("Consolas",  fsBar,   FontStyle.Bold, GraphicsUnit.Point);
            using var fmtLeft   = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter };
            using var fmtCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

            // ── Vertical layout ──────────────────────────────────────────────────
            float topPad        = System.Math.Max(6f, cr.Height * 0.09f);
            float bottomPad     = System.Math.Max(12f, cr.Height * 0.16f);
            float gapAfterShop    = 0.5f;
            float gapAfterTitle   = 1f;
            float gapAfterBarcode = 6f;
            float gapAfterDigits  = 1f;
            float gapAfterPrices  = 1f;

            // Line heights are 95% of each font's height, but never under 7 px.
            float lhShop  = System.Math.Max(fontShop.Height  * 0.95f, 7f);
            float lhBold  = System.Math.Max(fontBold.Height  * 0.95f, 7f);
            float lhBar   = System.Math.Max(fontBar.Height   * 0.95f, 7f);
            float lhSmall = System.Math.Max(fontSmall.Height * 0.95f, 7f);
            float lhDates = lhSmall;

            // ── Barcode: takes the remaining height, at least a minimum and at most 22% of the card. ──
            float minBarcodeH = System.Math.Max(10f, cr.Height * 0.14f);
            float fixedH = topPad + lhShop + gapAfterShop + lhBold + gapAfterTitle + gapAfterBarcode
                + lhBar + gapAfterDigits + lhSmall + gapAfterPrices + lhDates + bottomPad;
            // The barcode gets whatever height the fixed rows leave, at least minBarcodeH and at
            // most 22% of the card. On cards under about 45 px tall, the 22% cap is the lower
            // value and wins.
            float barcodeH = System.Math.Max(minBarcodeH, cr.Height - fixedH);
            barcodeH = System.Math.Min(barcodeH, cr.Height * 0.22f);
            float totalH = fixedH + barcodeH;

            // If content exceeds card, compress everything below the top padding proportionally
            if (totalH > cr.Height)
            {
                // For example, a layout totalling 120 px on a 100 px card gives a scale of 0.833.
                // The top padding keeps its size.
                float scale = cr.Height / totalH;
                lhShop *= scale;
                lhBold *= scale;
                barcodeH *= scale;
                lhBar *= scale;
                lhSmall *= scale;
                lhDates *= scale;
                gapAfterShop *= scale;
                gapAfterTitle *= scale;
                gapAfterBarcode *= scale;
                gapAfterDigits *= scale;
                gapAfterPrices *= scale;
                bottomPad *= scale;
            }

            float cursor = cr.Y + topPad;

            // 1. Shop Name
            g.DrawString(p.ShopName, fontShop, Brushes.Black, new RectangleF(cr.X, cursor, cr.Width, lhShop), fmtCenter);
            cursor += lhShop + gapAfterShop;

            // 2. Product name + pack unit placed together on one line
            var unitLine = string.IsNullOrWhiteSpace(p.MeasureUnitCode)
                ? p.UnitValue.Trim()
                : $"{p.UnitValue.Trim()} {p.MeasureUnitCode.Trim()}".Trim();
            // The drawn title separates product and unit with two spaces, while GetProductLine and
            // the TSPL title use one.
            var titleLine = p.ShowUnitInBarcode && !string.IsNullOrWhiteSpace(unitLine)
                ? p.ProductName + "  " + unitLine
                : p.ProductName;
            g.DrawString(titleLine, fontBold, Brushes.Black, new RectangleF(cr.X, cursor, cr.Width, lhBold), fmtCenter);
            cursor += lhBold + gapAfterTitle;

            // 3. CODE128 barcode graphic, fitted to the card width and the barcode height budget.
            var barcodeStr = GetStickerBarcodeData(p);
            // With no barcode text, no graphic is drawn, but the cursor still moves past the
            // reserved height, so the lower lines keep their positions.
            if (!string.IsNullOrEmpty(barcodeStr))
            {
                // The bitmap is built at least 32 × 18 px, then drawn into the card-width by
                // barcodeH rectangle. The interpolation settings stay on g after this method
                // returns.
                int barW = System.Math.Max(32, (int)cr.Width);
                int barH = System.Math.Max(18, (int)barcodeH);
                using var barBmp = BuildBarcodeBitmap(barcodeStr, barW, barH);
                var barRect = new RectangleF(cr.X, cursor, cr.Width, barcodeH);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(barBmp, System.Drawing.Rectangle.Round(barRect));
            }
            cursor += barcodeH + gapAfterBarcode;

            // 4. Barcode text under the image
            g.DrawString(barcodeStr, fontBar, Brushes.Black, new RectangleF(cr.X, cursor, cr.Width, lhBar), fmtCenter);
            cursor += lhBar + gapAfterDigits;

            // 5. MRP / SP — one line only
            var mrpLine = "MRP: ₹" + p.MRP.ToString("N2", ci);
            var spLine = "SP: ₹" + p.SellingPrice.ToString("N2", ci);
            // The line is split at 48% of the width with a 2 px gutter on each side. MRP is
            // left-aligned and SP is centred in the right part.
            float midX = cr.X + cr.Width * 0.48f;
            g.DrawString(mrpLine, fontSmall, Brushes.Black,
                new RectangleF(cr.X, cursor, midX - cr.X - 2f, lhSmall), fmtLeft);
            g.DrawString(spLine, fontSmall, Brushes.Black,
                new RectangleF(midX + 2f, cursor, cr.Right - midX - 2f, lhSmall), fmtCenter);
            cursor += lhSmall + gapAfterPrices;

            // 6. Dates at bottom, kept above the bottom padding.
            var datesLine = $"PKD: {p.PackedDate:dd-MM-yyyy}   EXP: {p.ExpiryDate:dd-MM-yyyy}";
            // If the prices pushed the cursor into the bottom padding, the dates line is pulled up
            // to end exactly at the padding.
            float datesTop = System.Math.Min(cursor, cr.Bottom - bottomPad - lhDates);
            g.DrawString(datesLine, fontSmall, Brushes.Black, new RectangleF(cr.X, datesTop, cr.Width, lhDates), fmtLeft);
        }

        private static void DrawQrStickerContent(Graphics g, Rectangle r, BarcodeStickerPayload p)
        {
            // Inset of 3% of the width. Fonts and spacing are fractions of the card height in
            // pixels, so this layout scales directly with the bitmap size, unlike the point-based
            // Code 128 layout.
            float bw = Math.Max(1.5f, r.Width * 0.030f);
            var cr = new RectangleF(r.X + bw, r.Y + bw, r.Width - 2 * bw, r.Height - 2 * bw);
            if (cr.Width < 8 || cr.Height < 8) return;
            float cardH = cr.Height;
            using var fontShop  = new Font("Segoe UI", cardH * 0.075f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var fontRate  = new Font("Segoe UI", cardH * 0.095f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var fontRate2 = new Font("Segoe UI", cardH * 0.15f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var fontBar   = new Font("Segoe UI", cardH * 0.072f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var brush     = new SolidBrush(Color.Black);
            using var fmt       = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            using var fmtC      = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

            float padV = cardH * 0.010f;
            float gapH = cardH * 0.040f;

            float lineShop      = cardH * 0.095f;
            float lineRateValue = cardH * 0.092f;
            float fgap          = cardH * 0.010f;

            // shop at top; then QR+rate; then 3 info strips
            float y1 = cr.Y + padV;

            g.DrawString(p.ShopName, fontShop, brush, new RectangleF(cr.X, y1, cr.Width, lineShop), fmt);
            y1 += lineShop + fgap;

            // Height left for the QR code after the shop line, the bottom gap, three text lines
            // and two small gaps. For a card about 256 × 184 px this is about 101 px, under the
            // 42% width cap of 107, so the QR code is about 101 px.
            float avail = cr.Bottom - gapH - y1 - ( 3 * lineRateValue) - 2*fgap;
            float qrPx  = Math.Max(16f, Math.Min(avail, cr.Width *0.42f));
            var barcodeData = GetStickerBarcodeData(p);
            using (var qrBmp = BuildQrBitmap(barcodeData, (int)qrPx))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(qrBmp, new Rectangle((int)cr.X, (int)y1, (int)qrPx, (int)qrPx));
            }

            // The rate column fills the space to the right of the QR code, after a gap of three
            // fgap.
            float rtLeft = cr.X + qrPx + fgap*3f;
            float rtW    = cr.Right - rtLeft;
            // Vertically center the label+value pair on the QR code so the rate sits
            // visually next to the QR instead of drifting toward the bottom of the card.
            float rateLabelH = cardH * 0.13f;
            float rateValueH = cardH * 0.2f;
            // Max(0) keeps the label at the QR code's top when the label and value are taller than
            // the code.
            float rtTop  = y1 + Math.Max(0, (qrPx - rateLabelH - rateValueH) / 2f);
            g.DrawString("RATE:", fontRate, brush, new RectangleF(rtLeft, rtTop, rtW, rateLabelH), fmtC);
            // The rate is formatted with invariant culture and has no currency sign.
            g.DrawString(p.SellingPrice.ToString("0.00", CultureInfo.InvariantCulture), fontRate2, brush, new RectangleF(rtLeft, rtTop + rateLabelH, rtW, rateValueH), fmtC);

            y1 += qrPx + fgap;
            g.DrawString(barcodeData, fontBar, brush, new RectangleF(cr.X, y1, cr.Width, lineRateValue), fmt);
            y1 += lineRateValue;
            g.DrawString(GetProductLine(p), fontBar, brush, new RectangleF(cr.X, y1, cr.Width, lineRateValue), fmt);
            y1 += lineRateValue;
            // The dates line is pulled up if the text lines would run into the bottom gap.
            float datesY = Math.Min(y1, cr.Bottom - gapH - lineRateValue);
            g.DrawString(GetQrDatesLine(p), fontBar, brush, new RectangleF(cr.X, datesY, cr.Width, lineRateValue), fmt);
        }

        /// <summary>QR with barcodeId string (scan decodes to sticker text). Size: target square.</summary>
        public static Bitmap BuildQrBitmap(string? data, int sizePx)
        {
            // Sizes below 16 px are raised to 16. Null or empty data is encoded as a single space
            // so the encoder still gets input.
            if (sizePx < 16) sizePx = 16;
            var qw = new QRCodeWriter();
            // Width and height of 0 make the encoder return the matrix at its natural module
            // count, including the 1-module quiet zone set by MARGIN.
            var matrix = qw.encode(
                string.IsNullOrEmpty(data) ? " " : data,
                BarcodeFormat.QR_CODE,
                0, 0,
                new Dictionary<EncodeHintType, object>
                {
                    [EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
                    [EncodeHintType.MARGIN] = 1
                });
            var w = matrix.Width;
            // Whole-pixel cells keep every module the same size, and the leftover pixels are split
            // as a centring pad. For example, a 100 px target and a 23-module matrix give 4 px
            // cells, 92 px of code and a 4 px pad.
            var cell = System.Math.Max(1, sizePx / w);
            int outSide = w * cell;
            int pad = (sizePx - outSide) / 2;
            var b = new Bitmap(sizePx, sizePx, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                for (int y = 0; y < w; y++)
                for (int x = 0; x < w; x++)
                {
                    // A true matrix entry is a dark module.
                    if (matrix[x, y]) g.FillRectangle(Brushes.Black, pad + x * cell, pad + y * cell, cell, cell);
                }
            }
            return b;
        }

        private static float MeasureLineHeight(Graphics g, string text, Font font, float maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return font.Height * 0.9f;
            var sz = g.MeasureString(text, font, new SizeF(maxWidth, 5000), StringFormat.GenericTypographic);
            return Math.Max(font.Height * 0.85f, Math.Min(sz.Height + 2, font.Height * 3));
        }

        /// <summary>Code128 without human-readable text, scaled to the exact target bitmap size.</summary>
        private static Bitmap BuildBarcodeBitmap(string barcodeId, int targetWidthPx, int targetHeightPx)
        {
            // The code is encoded larger than the target, at 2.4 × the width and 1.25 × the height
            // (at least 220 × 52), with a 12-pixel margin and no human-readable text. The result
            // is then reduced to the exact target. For example, a 261 × 41 target requests 626 ×
            // 52.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    Width = Math.Max(220, (int)(targetWidthPx * 2.4)),
                    Height = Math.Max(52, (int)(targetHeightPx * 1.25)),
                    Margin = 12,
                    PureBarcode = true
                }
            };
            var pixelData = writer.Write(barcodeId);
            var raw = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppArgb);
            var data = raw.LockBits(
                new Rectangle(0, 0, pixelData.Width, pixelData.Height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                // At 32 bpp a row is exactly width × 4 bytes, so one block copy fills the locked
                // bitmap row by row.
                Marshal.Copy(pixelData.Pixels, 0, data.Scan0, pixelData.Pixels.Length);
            }
            finally
            {
                raw.UnlockBits(data);
            }

            // An exact-size result is returned as it is. Otherwise the raw bitmap is scaled with
            // nearest-neighbour sampling and then disposed, and the caller owns whichever bitmap
            // comes back.
            if (pixelData.Width == targetWidthPx && pixelData.Height == targetHeightPx)
                return raw;

            var scaled = new Bitmap(targetWidthPx, targetHeightPx, PixelFormat.Format32bppArgb);
            using (var dg = Graphics.FromImage(scaled))
            {
                dg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                dg.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                dg.Clear(Color.White);
                dg.DrawImage(raw, 0, 0, targetWidthPx, targetHeightPx);
            }
            raw.Dispose();
            return scaled;
        }
    }
}
