/*
 * Renders a GST invoice with Tamil labels to a bitmap, then shows it in a preview window or prints
 * it in page-sized strips. Render runs Draw twice. The first run uses a 1×1 probe graphics only to
 * learn the total height. The second run draws into a bitmap at RenderScale pixels per logical
 * unit and records y positions between rows as break points. Print cuts the bitmap into strips and
 * moves each cut back to a break point, so rows stay whole. Inside Draw, local helpers share a
 * running y cursor, and every drawn element must advance it or later content overlaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BillingApp;

namespace BillingApp.Reports;

/// <summary>
/// Indian (Tamil) GST invoice, rendered to a bitmap and sent to the same printer as the thermal receipt.
/// </summary>
public static class TamilInvoicePrinter
{
	public const string TemplateSettingKey = "InvoiceTemplate";
	public const string TemplateNew = "New";
	public const string TemplateCurrent = "Current";
	public const string PrintBackgroundSettingKey = "InvoiceTemplatePrintBackground";
	public const string ShopGstinSettingKey = "ShopGstin";

	/// <summary>
	/// PaperColor fills the bitmap in the preview and when the print-background option is on;
	/// otherwise the background is white. InkColor is used for all text, rules and the card border.
	/// </summary>
	public static readonly Color PaperColor = Color.FromArgb(250, 222, 72);
	public static readonly Color InkColor = Color.FromArgb(105, 22, 20);

	/// <summary>
	/// Any setting value other than the legacy string Current selects the Indian Tamil layout.
	/// </summary>
	public static bool IsNewTemplate(string? settingValue) =>
		!string.Equals(settingValue?.Trim(), TemplateCurrent, StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// Draw lays out in these units, so the bitmap is ceil(400 × 3) = 1200 pixels wide; Print also
	/// caps the printed width at this value in page units.
	/// </summary>
	const float LogicalWidth = 400f; // printable width of the roll, in logical units
	const float RenderScale = 3f; // pixels per logical unit for the bitmap
	/// <summary>
	/// Applied as a side margin and as the starting y, so content spans x 6 to 394, a width of 388.
	/// </summary>
	const float Pad = 6f;
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Prefers Indian Tamil Windows faces for Tamil codepoints, then falls back to Segoe UI for digits and Latin.
	/// (GDI+ does not automatically chain fonts: Latin named families ignore U+0B83–U+0BFE and show tofu.)
	/// </summary>
	static string? _fontFamily;

	/// <summary>
	/// The font lookup runs on the first Draw and its result is cached in _fontFamily for the life
	/// of the process.
	/// </summary>
	static string FontFamilyName
	{
		get => _fontFamily ??= ResolveTamilFontFamily();
	}

	/// <summary>
	/// Names are matched case-insensitively and the first installed preference wins; if none is
	/// installed, or enumeration throws, Segoe UI is used.
	/// </summary>
	static string ResolveTamilFontFamily()
	{
		try
		{
			using var col = new InstalledFontCollection();
			var names = new HashSet<string>(
				col.Families.Select(f => f.Name),
				StringComparer.OrdinalIgnoreCase);

			foreach (var pref in new[] { "Nirmala UI", "Latha", "Vijaya", "Arial Unicode MS" })
			{
				if (names.Contains(pref))
					return pref;
			}
		}
		catch
		{
			// best-effort enumeration
		}

		return "Segoe UI";
	}

	/// <summary>
	/// Owns the rendered bitmap; disposing this disposes it. BreakPointsPx holds y positions in
	/// bitmap pixels where a page may be cut between rows.
	/// </summary>
	sealed class RenderedBill : IDisposable
	{
		public Bitmap Bitmap { get; init; } = null!;
		public List<float> BreakPointsPx { get; init; } = [];
		public void Dispose() => Bitmap.Dispose();
	}

	public static void ShowPreview(ThermalPrinterHelper.ThermalReceiptRequest req, TamilInvoiceOptions opt, IWin32Window? owner = null)
	{
		using var bill = Render(req, opt, paintBackground: true);
		// The preview shows the image at half its pixel size, e.g. 1200 px wide becomes 600,
		// giving a 660-wide form; form height is capped at 900 and the panel scrolls.
		int dispW = (int)(bill.Bitmap.Width * 0.5f);
		int dispH = (int)(bill.Bitmap.Height * 0.5f);
		using var form = new Form
		{
			Text = "Bill Preview",
			StartPosition = FormStartPosition.CenterParent,
			Width = dispW + 60,
			Height = Math.Min(900, dispH + 70),
			KeyPreview = true,
		};
		form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) form.Close(); };
		var panel = new Panel
		{
			Dock = DockStyle.Fill,
			AutoScroll = true,
			BackColor = Color.Gainsboro,
		};
		var pb = new PictureBox
		{
			SizeMode = PictureBoxSizeMode.Zoom,
			Width = dispW,
			Height = dispH,
			Location = new Point(12, 12),
			Image = new Bitmap(bill.Bitmap),
		};
		panel.Controls.Add(pb);
		form.Controls.Add(panel);
		form.FormClosed += (_, _) => pb.Image?.Dispose();

		if (owner != null)
			form.ShowDialog(owner);
		else
			form.ShowDialog();
	}

	/// <param name="printerName">Empty or whitespace means the OS default printer.</param>
	public static void Print(ThermalPrinterHelper.ThermalReceiptRequest req, TamilInvoiceOptions opt, string documentName = "Invoice", string? printerName = null)
	{
		try
		{
			// If the resolved name is blank, PrinterName is left unset and PrintDocument uses its
			// default printer.
			printerName = ThermalPrinterHelper.ResolvePrinterName(printerName);
			using var rendered = Render(req, opt, paintBackground: opt.PrintBackgroundColour);
			var bmp = rendered.Bitmap;
			using var pd = new PrintDocument { DocumentName = documentName };
			if (!string.IsNullOrWhiteSpace(printerName))
				pd.PrinterSettings.PrinterName = printerName.Trim();
			// With zero margins and OriginAtMargins off, placement is worked out from
			// VisibleClipBounds in each PrintPage call.
			pd.OriginAtMargins = false;
			pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

			// Captured by the PrintPage handler, so it persists across pages; each page advances
			// it to where the previous strip ended.
			float sourceY = 0f; // next source pixel (rendered at RenderScale) to draw
			pd.PrintPage += (_, e) =>
			{
				var g = e.Graphics!;
				var printable = g.VisibleClipBounds;
				// The printed width is the printable width less a 2-unit guard, capped at
				// LogicalWidth; below 10 units nothing is printed and the job ends.
				float pageW = Math.Min(printable.Width - 2f, LogicalWidth);
				if (pageW <= 10f)
				{
					e.HasMorePages = false;
					return;
				}

				float left = printable.X + (printable.Width - pageW) / 2f;
				// Example: pageW 280 and a 1200 px bitmap give 0.2333 units per pixel, so a
				// printableH of 998 covers about 4277 source pixels.
				float scale = pageW / bmp.Width; // display units per source pixel
				float printableH = printable.Height - 2f; // small guard so edge rows don't render off-page

				// Fit as much of the remaining source as fits, but snap the cut back to the nearest safe row
				// boundary so no line of text is ever split across two pages.
				float endY = Math.Min(bmp.Height, sourceY + printableH / scale);
				if (endY < bmp.Height)
				{
					// Don't snap back more than 70% of the page, so each page still uses a fair part of its height.
					float minSlice = sourceY + printableH / scale * 0.3f;
					float snapped = rendered.BreakPointsPx
						.Where(p => p > minSlice && p <= endY)
						.DefaultIfEmpty(endY)
						.Max();
					endY = snapped;
				}

				float sliceH = endY - sourceY;
				// Stops when a page would make no progress, so a zero-height slice cannot loop
				// forever.
				if (sliceH <= 0.5f)
				{
					e.HasMorePages = false;
					return;
				}
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				// The source strip in pixels is scaled into a destination rectangle of pageW wide
				// by sliceH × scale tall, anchored at the top of the printable area.
				g.DrawImage(bmp, new RectangleF(left, printable.Y, pageW, sliceH * scale),
					new RectangleF(0f, sourceY, bmp.Width, sliceH), GraphicsUnit.Pixel);

				sourceY = endY;
				// The 0.5 px tolerance stops a float rounding remainder from producing an extra
				// blank page.
				e.HasMorePages = sourceY < bmp.Height - 0.5f;
			};
			pd.Print();
		}
		catch (Exception)
		{
			// printing is best-effort
		}
	}

	/// <summary>
	/// The first pass exists only to size the bitmap; its break list is thrown away and the real
	/// breaks come from the second pass.
	/// </summary>
	static RenderedBill Render(ThermalPrinterHelper.ThermalReceiptRequest req, TamilInvoiceOptions opt, bool paintBackground)
	{
		// 1) measure (on a throwaway graphics) so we can size the bitmap exactly
		float totalH;
		using (var probeBitmap = new Bitmap(1, 1))
		using (var probe = Graphics.FromImage(probeBitmap))
		{
			PrepareGraphics(probe);
			totalH = Draw(probe, req, opt, breaks: new List<float>());
		}

		int w = (int)Math.Ceiling(LogicalWidth * RenderScale);
		// Height is ceil(totalH × 3) with a minimum of 1 pixel, because a zero-height Bitmap
		// cannot be created.
		int h = Math.Max(1, (int)Math.Ceiling(totalH * RenderScale));
		var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
		// Print draws into explicit rectangles, so the printed size comes from those rectangles
		// rather than from this resolution value.
		bmp.SetResolution(300f, 300f);
		var breaks = new List<float>();
		using (var g = Graphics.FromImage(bmp))
		{
			g.Clear(paintBackground ? PaperColor : Color.White);
			PrepareGraphics(g);
			Draw(g, req, opt, breaks);
		}
		// Collected lines are in logical units — convert to bitmap pixels.
		return new RenderedBill
		{
			Bitmap = bmp,
			BreakPointsPx = breaks.Select(b => b * RenderScale).ToList(),
		};
	}

	/// <summary>
	/// Both passes must be set up the same way; otherwise the probe's measured height would not
	/// match the real drawing and the bitmap could clip or leave slack.
	/// </summary>
	static void PrepareGraphics(Graphics g)
	{
		g.PageUnit = GraphicsUnit.Pixel;
		g.ScaleTransform(RenderScale, RenderScale); // one logical unit → RenderScale bitmap pixels
		g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
		g.SmoothingMode = SmoothingMode.AntiAlias;
	}

	/// <summary>Draws the invoice in logical units; returns total height used.</summary>
	static float Draw(Graphics g, ThermalPrinterHelper.ThermalReceiptRequest req, TamilInvoiceOptions opt, List<float> breaks)
	{
		string fam = FontFamilyName;
		// Fonts use pixel units in logical space, so after the 3× transform a 10 px body font
		// covers 30 bitmap pixels.
		using var fCompany = new Font(fam, 8f, FontStyle.Bold, GraphicsUnit.Pixel);
		using var fTitle = new Font(fam, 19f, FontStyle.Bold, GraphicsUnit.Pixel);
		using var fBody = new Font(fam, 10f, FontStyle.Regular, GraphicsUnit.Pixel);
		using var fBold = new Font(fam, 10f, FontStyle.Bold, GraphicsUnit.Pixel);
		using var fBodyBold = new Font(fam, 9.5f, FontStyle.Bold, GraphicsUnit.Pixel);
		using var fSmall = new Font(fam, 9.5f, FontStyle.Regular, GraphicsUnit.Pixel);
		using var fAmountBig = new Font(fam, 14f, FontStyle.Bold, GraphicsUnit.Pixel);
		using var ink = new SolidBrush(InkColor);
		using var hairline = new Pen(InkColor, 0.9f);
		using var strong = new Pen(InkColor, 1.4f);

		// The NoWrap formats use character trimming, so a long value is cut off at its cell edge
		// instead of spilling into the next line; only sfWrap lets text flow onto extra lines.
		using var sfWrap = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.Word };
		using var sfCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
		using var sfHeader = new StringFormat(StringFormatFlags.NoWrap)
		{
			Alignment = StringAlignment.Center,
			LineAlignment = StringAlignment.Center,
			Trimming = StringTrimming.Character,
		};
		using var sfOneLine = new StringFormat(StringFormatFlags.NoWrap)
		{
			Alignment = StringAlignment.Near,
			Trimming = StringTrimming.Character,
		};
		using var sfOneLineRight = new StringFormat(StringFormatFlags.NoWrap)
		{
			Alignment = StringAlignment.Far,
			Trimming = StringTrimming.Character,
		};

		float left = Pad;
		float right = LogicalWidth - Pad;
		float width = right - left;
		float y = Pad;

		float LineH(Font f) => f.GetHeight(g);

		// Measures at the given width with a practically unbounded height and returns the larger
		// of one line and the measured height. It does not move y, so the caller must add the
		// result; the extra unit in the rectangle keeps the last line from being clipped.
		float DrawWrapped(string text, Font f, StringFormat fmt, float x, float wToDraw)
		{
			var measured = g.MeasureString(text, f, new SizeF(wToDraw, 10000), fmt);
			float lineH = LineH(f);
			float hn = Math.Max(lineH, measured.Height);
			g.DrawString(text, f, ink, new RectangleF(x, y, wToDraw, hn + 1f), fmt);
			return hn;
		}

		// The label sits in the left 62% and the value is right-aligned across the full width less
		// 4. Each call advances y by one line plus 1 and records a break after the row.
		void AmountRow(string label, string value, Font valueFont)
		{
			float hval = LineH(valueFont) + 1f;
			g.DrawString(label, valueFont, ink, new RectangleF(left + 4f, y, width * 0.62f, hval), sfOneLine);
			g.DrawString(value, valueFont, ink, new RectangleF(left, y, width - 4f, hval), sfOneLineRight);
			y += hval;
			breaks.Add(y);
		}

		// ── Logo above the card ──
		if (req.PrintLogo && !string.IsNullOrWhiteSpace(req.LogoImagePath) && File.Exists(req.LogoImagePath))
		{
			// The logo height is capped at 60 units times the logo scale factor; y advances only
			// if something was actually drawn.
			float logoH = ThermalPrinterHelper.DrawCenteredImage(g, req.LogoImagePath, left, y, width, 60f * ThermalPrinterHelper.GetScaleFactor(req.LogoScalePercent), false);
			if (logoH > 0f)
				y += logoH + 4f;
		}

		// ── Header card: "GST INVOICE" + shop details ──
		float cardTop = y;
		// cardTop marks the top of the border rectangle drawn at the end, so the logo stays
		// outside the card.
		y += 3f;
		bool showB2B = !string.IsNullOrWhiteSpace(opt.Gstin);
		// The title reads GST INVOICE when a GSTIN is set or the GST summary is enabled; otherwise
		// it reads INVOICE.
		string headerTitle = showB2B || req.ShowGstSummaryOnReceipt ? "GST INVOICE" : "INVOICE";
		y += DrawWrapped(headerTitle, fCompany, sfCenter, left, width);
		y += DrawWrapped(req.ShopName ?? "", fTitle, sfCenter, left + 4f, width - 8f) + 1f;
		if (!string.IsNullOrWhiteSpace(req.ShopAddress))
		{
			// CRLF is normalised first so splitting on LF also handles Windows line endings; blank
			// address lines are skipped and each remaining line is centred and wrapped.
			string[] addrLines = req.ShopAddress.Replace("\r\n", "\n").Split('\n');
			foreach (string al in addrLines)
			{
				string a = al.Trim();
				if (a.Length == 0) continue;
				y += DrawWrapped(a, fBody, sfCenter, left + 4f, width - 8f);
			}
		}
		if (!string.IsNullOrWhiteSpace(req.ShopPhone))
			y += DrawWrapped("செல் : " + req.ShopPhone.Trim(), fBody, sfCenter, left + 4f, width - 8f);
		if (showB2B)
			y += DrawWrapped("GSTIN : " + opt.Gstin!.Trim().ToUpperInvariant(), fBold, sfCenter, left + 4f, width - 8f);
		y += 4f;

		g.DrawLine(hairline, left, y, right, y);
		y += 3f;

		// The right info column starts at 58% of the width, 6 + 388 × 0.58 = 231.04, leaving
		// 217.04 for the left column and 158.96 for the right.
		float infoRightX = left + width * 0.58f;
		float infoLeftW = infoRightX - left - 8f;
		float infoRightW = right - infoRightX - 4f;

		void InfoRow(string? leftText, string? rightText)
		{
			float rowH = LineH(fBody) + 1f;
			if (!string.IsNullOrEmpty(leftText))
				g.DrawString(leftText, fBody, ink, new RectangleF(left + 4f, y, infoLeftW, rowH), sfOneLine);
			if (!string.IsNullOrEmpty(rightText))
				g.DrawString(rightText, fBody, ink, new RectangleF(infoRightX, y, infoRightW, rowH), sfOneLine);
			y += rowH;
		}

		InfoRow("BILL NO : " + req.InvoiceNumber, "தேதி : " + req.BillDate.ToString("dd/MM/yyyy", Inv));
		// The mobile number is shown only when PrintCustomerDetailLines is set; the time uses a
		// 12-hour invariant format with an upper-cased AM/PM marker.
		InfoRow(req.PrintCustomerDetailLines && !string.IsNullOrWhiteSpace(req.CustomerMobile) ? "வாடிக்கையாளர் : " + req.CustomerMobile.Trim() : "", "நேரம் : " + req.BillDate.ToString("hh:mm:ss tt", Inv).ToUpperInvariant());
		if (req.PrintCustomerDetailLines && !string.IsNullOrWhiteSpace(req.CustomerBlock))
			InfoRow("பிளாக் : " + req.CustomerBlock.Trim(), "");
		y += 2f;
		g.DrawLine(hairline, left, y, right, y);
		// This break lets a page end after the header block, before the items table.
		breaks.Add(y);

		// ── Items table ──
		var colW = ColumnWidths(width); // HSN | பொருட்கள் | MRP | விலை | அளவு | தொகை
		string[] heads = new[] { "HSN", "பொருட்கள்", "MRP", "விலை", "அளவு", "தொகை" };
		float tableTop = y;
		float headH = LineH(fBodyBold) + 5f;
		float tx = left;
		for (int c = 0; c < colW.Length; c++)
		{
			g.DrawString(heads[c], fBodyBold, ink, new RectangleF(tx + 1f, y, colW[c] - 2f, headH), sfHeader);
			tx += colW[c];
		}
		y += headH;
		g.DrawLine(hairline, left, y, right, y);
		y += 2f;

		decimal totalQty = 0m, totalSaved = 0m, totalAmount = 0m;

		float cellLineH = LineH(fSmall);
		foreach (var it in req.Lines)
		{
			string nameLine = opt.ShowUnitOnLines && !string.IsNullOrWhiteSpace(it.Unit)
				? it.ProductName + " (" + it.Unit.Trim() + ")"
				: it.ProductName;
			float nameW = colW[1] - 5f;
			float cellH = cellLineH;
			var mwh = g.MeasureString(nameLine, fSmall, new SizeF(nameW, 10000), sfWrap);
			// Only the product name wraps, so the row height is the larger of one line and the
			// measured name height, plus 2; the other cells stay on one line at the top of the
			// row.
			float rowContentH = System.Math.Max(cellH, mwh.Height);
			float hRow = rowContentH + 2f;
			float tx2 = left;
			string hsnTxt = string.IsNullOrWhiteSpace(it.HsnCode) ? "" : it.HsnCode.Trim();
			g.DrawString(hsnTxt, fSmall, ink, new RectangleF(tx2 + 2f, y, colW[0] - 3f, cellH + 1f), sfOneLine);
			tx2 += colW[0];
			g.DrawString(nameLine, fSmall, ink, new RectangleF(tx2 + 3f, y, nameW, rowContentH + 1f), sfWrap);
			tx2 += colW[1];
			// MRP drops decimals for whole values (50 gives "50", 49.5 gives "49.50"); price and
			// total use N2 with grouping separators.
			string[] cells = { FormatMrp(it.Mrp), it.SellingPrice.ToString("N2", Inv), it.Quantity.ToString("0.00", Inv), it.LineTotal.ToString("N2", Inv) };
			for (int c = 0; c < cells.Length; c++)
			{
				float cw2 = colW[c + 2];
				g.DrawString(cells[c], fSmall, ink, new RectangleF(tx2 + 1f, y, cw2 - 3f, cellH + 1f), sfOneLineRight);
				tx2 += cw2;
			}
			y += hRow;
			breaks.Add(y);

			totalQty += it.Quantity;
			// Savings are quantity × (MRP − price), e.g. 2 × (50 − 45) = 10; a price above MRP
			// gives a negative amount that reduces the total.
			totalSaved += it.Quantity * (it.Mrp - it.SellingPrice);
			totalAmount += it.LineTotal;
		}

		y += 3f;
		// column separators from the header down to the last item row
		float showX = left;
		// Five separators are drawn for six columns. They are drawn after the rows because the
		// table's bottom y is known only then.
		for (int c = 0; c < colW.Length - 1; c++)
		{
			showX += colW[c];
			g.DrawLine(hairline, showX, tableTop, showX, y);
		}
		g.DrawLine(hairline, left, y, right, y);
		y += 3f;

		// ── Totals ──
		float sfS = LineH(fBold) + 1f;
		// The item figure counts bill lines, not quantity; the quantity total is shown on the
		// right.
		g.DrawString("பொருட்கள் : " + req.Lines.Count,
			fBold, ink, new RectangleF(left + 4f, y, width / 2f, sfS), sfOneLine);
		g.DrawString("மொத்த அளவு : " + FormatQty(totalQty),
			fBold, ink, new RectangleF(left, y, width - 4f, sfS), sfOneLineRight);
		y += sfS + 2f;
		breaks.Add(y);
		AmountRow("மொத்தம்", totalAmount.ToString("N2", Inv), fBody);
		if (req.ShowGstSummaryOnReceipt)
		{
			// Amounts at or below 0.005 count as zero. A positive IGST is shown instead of the
			// CGST and SGST rows.
			bool hasTax = req.ReceiptTotalCgst > 0.005m || req.ReceiptTotalSgst > 0.005m || req.ReceiptTotalIgst > 0.005m;
			if (hasTax)
			{
				AmountRow("வரிக்குட்பட்ட தொகை (Taxable)", req.ReceiptTaxableSubtotal.ToString("N2", Inv), fBody);
				if (req.ReceiptTotalIgst > 0.005m)
					AmountRow("IGST", req.ReceiptTotalIgst.ToString("N2", Inv), fBody);
				else
				{
					AmountRow("CGST", req.ReceiptTotalCgst.ToString("N2", Inv), fBody);
					AmountRow("SGST", req.ReceiptTotalSgst.ToString("N2", Inv), fBody);
				}
			}
		}
		if (req.DiscountAmount > 0.005m)
			AmountRow("தள்ளுபடி", "-" + req.DiscountAmount.ToString("N2", Inv), fBody);
		if (req.RewardDiscountAmount > 0.005m)
			AmountRow("ரிவார்டு தள்ளுபடி", "-" + req.RewardDiscountAmount.ToString("N2", Inv), fBody);
		if (!string.IsNullOrWhiteSpace(req.PaymentFeeLabel) && Math.Abs(req.PaymentFeeAmount) > 0.005m)
			AmountRow(req.PaymentFeeLabel.Trim(), req.PaymentFeeAmount.ToString("N2", Inv), fBody);
		// A positive round-off gets an explicit plus sign; negative values already carry their
		// minus sign from formatting.
		if (Math.Abs(req.RoundOffAmount) > 0.005m)
			AmountRow("ரவுண்ட் ஆஃப்", (req.RoundOffAmount >= 0 ? "+" : "") + req.RoundOffAmount.ToString("N2", Inv), fBody);
		y += 2f;
		g.DrawLine(strong, left, y, right, y);
		y += 3f;

		// The net figure comes straight from req.FinalAmount and is not recomputed from the rows
		// above it.
		AmountRow("நிகர தொகை", "₹ " + req.FinalAmount.ToString("N2", Inv), fAmountBig);
		y += 1f;
		g.DrawLine(strong, left, y, right, y);
		y += 3f;

		// ── Savings highlight ──
		if (totalSaved > 0.005m)
		{
			float savesH = DrawWrapped("நீங்கள் சேமித்தது : ₹ " + totalSaved.ToString("N2", Inv), fBold, sfCenter, left, width) + 2f;
			y += savesH;
			breaks.Add(y);
		}

		// ── Optional reward / paid-balance lines (aligned single row each) ──
		if (!string.IsNullOrWhiteSpace(req.RewardPointsEarnedDisplay))
			AmountRow("பெற்ற புள்ளிகள்", req.RewardPointsEarnedDisplay.Trim(), fBody);
		if (!string.IsNullOrWhiteSpace(req.RewardPointsRedeemedDisplay))
			AmountRow("பயன்படுத்திய புள்ளிகள்", req.RewardPointsRedeemedDisplay.Trim(), fBody);
		if (req.ShowPaidBalanceOnReceipt)
		{
			AmountRow("செலுத்திய தொகை", req.ActualPaid.ToString("N2", Inv), fBold);
			// The balance is FinalAmount − ActualPaid, so an overpayment prints as a negative
			// number.
			AmountRow("மீதம்", (req.FinalAmount - req.ActualPaid).ToString("N2", Inv), fBody);
		}

		if (req.PriorBalanceRepayment > 0.005m)
			AmountRow("முந்தைய நிலுவை செலுத்தியது", req.PriorBalanceRepayment.ToString("N2", Inv), fBody);
		if (req.CustomerOutstandingBalanceAfter is { } outS && outS > 0.005m)
			AmountRow("மொத்த நிலுவை", outS.ToString("N2", Inv), fBold);

		// ── Footer: thank you + QR ──
		y += 3f;
		g.DrawLine(hairline, left, y, right, y);
		y += 4f;
		y += DrawWrapped("நன்றி! மீண்டும் வருக!", fBold, sfCenter, left, width) + 2f;
		breaks.Add(y);

		if (req.PrintQrCode)
		{
			// The QR size is 110 units times the QR scale factor; a UPI URI takes precedence over
			// a QR image file.
			float qrDraw = 110f * ThermalPrinterHelper.GetScaleFactor(req.QrScalePercent);
			float qrH = 0f;
			if (!string.IsNullOrWhiteSpace(req.UpiPaymentUri))
				qrH = ThermalPrinterHelper.DrawGeneratedUpiQr(g, req.UpiPaymentUri, left, y, width, qrDraw);
			else if (!string.IsNullOrWhiteSpace(req.QrImagePath) && File.Exists(req.QrImagePath))
				qrH = ThermalPrinterHelper.DrawCenteredImage(g, req.QrImagePath, left, y, width, qrDraw, true);

			if (qrH > 0f)
				y += qrH + 4f;
		}

		y += 2f;
		// The card border runs from cardTop to the current y, so it encloses everything from the
		// header through the QR code.
		g.DrawRectangle(strong, left, cardTop, width, y - cardTop);
		y += 6f;

		// This last break equals the returned total height, which Render uses to size the bitmap.
		breaks.Add(y);
		return y;
	}

	static float[] ColumnWidths(float total)
	{
		// HSN | பொருட்கள் | MRP | விலை | அளவு | தொகை
		var w = new float[6];
		w[0] = 42f; // HSN
		w[2] = 40f; // MRP
		w[3] = 52f; // விலை
		w[4] = 42f; // அளவு
		w[5] = 60f; // தொகை
		// Fixed columns total 236, so at width 388 the product column gets 152. The 90-unit
		// minimum means a total below 326 would make the columns wider than the space given.
		w[1] = Math.Max(90f, total - w[0] - w[2] - w[3] - w[4] - w[5]); // பொருட்கள்
		return w;
	}

	static string FormatMrp(decimal v) => v == decimal.Truncate(v) ? v.ToString("0", Inv) : v.ToString("0.00", Inv);

	/// <summary>
	/// Whole quantities print without decimals (3 gives "3"); others show up to two places (2.5
	/// gives "2.5", 1.25 gives "1.25").
	/// </summary>
	static string FormatQty(decimal q) => q == decimal.Truncate(q) ? q.ToString("0", Inv) : q.ToString("0.##", Inv);
}
