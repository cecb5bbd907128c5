/*
 * Turns a label layout held as JSON into a bitmap. The JSON gives the sticker size in millimetres
 * and a list of positioned text, barcode and QR elements. Millimetres are converted to pixels at a
 * given DPI, and each element is drawn with the payload value its field selects. Print wraps this
 * in a PrintDocument whose paper size matches the sticker, renders each page at 300 DPI and
 * stretches the image to the page bounds. Missing or unparseable numbers fall back to defaults
 * through one helper, and a null body in Render gets the default layout.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.Json.Nodes;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace BillingApp.Reports;

/// <summary>
/// Renders label-designer JSON (widthMm/heightMm/elements) to sticker images and prints them.
/// </summary>
public static class StickerTemplatePrinter
{
    /// <summary>
    /// Default 50 by 30 mm layout: shop and product names across the top, a Code 128 barcode in the
    /// middle, MRP on the left and price on the right along the bottom, all measured in mm from the
    /// top-left corner.
    /// </summary>
    public static JsonObject CreateDefault() =>
        new()
        {
            ["widthMm"] = 50,
            ["heightMm"] = 30,
            ["elements"] = new JsonArray
            {
                Element("text", "shop", 1, 1, 48, 4, 7, true, "center"),
                Element("text", "product", 1, 5, 48, 6, 8, true, "center"),
                Element("barcode", "barcode", 3, 12, 44, 10, 8, false, "center"),
                Element("text", "mrp", 1, 23, 24, 5, 7, false, "left"),
                Element("text", "price", 25, 23, 24, 5, 7, true, "right")
            }
        };

    public static Bitmap Render(JsonObject? body, BarcodeStickerPayload payload, int dpi)
    {
        body ??= CreateDefault();
        // Pixel size is mm / 25.4 × dpi; for example, 50 by 30 mm at 203 DPI gives round(399.6) =
        // 400 by round(239.8) = 240 pixels, with a floor of 40 by 30.
        dpi = Math.Max(72, dpi);
        var wmm = Num(body, "widthMm", 50);
        var hmm = Num(body, "heightMm", 30);
        var pw = Math.Max(40, (int)Math.Round(wmm / 25.4 * dpi));
        var ph = Math.Max(30, (int)Math.Round(hmm / 25.4 * dpi));
        var bitmap = new Bitmap(pw, ph, PixelFormat.Format24bppRgb);
        // Recording the DPI on the bitmap makes its Graphics convert DrawText's point-sized fonts
        // to pixels at this resolution.
        bitmap.SetResolution(dpi, dpi);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Without an elements array the result is a blank white sticker of the right size.
        if (body["elements"] is not JsonArray elements)
        {
            return bitmap;
        }

        foreach (var node in elements)
        {
            if (node is not JsonObject el)
            {
                continue;
            }

            var x = Mm(el, "x", dpi);
            var y = Mm(el, "y", dpi);
            // x and y default to 0 when missing, and width and height are at least 4 pixels;
            // elements are drawn in array order, so later ones paint over earlier ones.
            var w = Math.Max(4, Mm(el, "w", dpi));
            var h = Math.Max(4, Mm(el, "h", dpi));
            var rect = new RectangleF(x, y, w, h);
            // Any type other than barcode or qr, including a missing type, is drawn as text.
            var type = (el["type"]?.ToString() ?? "text").ToLowerInvariant();
            var content = FieldText(el, payload);
            if (type is "barcode" or "qr")
            {
                DrawCode(g, rect, type == "qr", content);
            }
            else
            {
                DrawText(g, rect, el, content);
            }
        }

        return bitmap;
    }

    public static void Print(JsonObject body, BarcodeStickerPayload payload, int copies, string? printerName)
    {
        // Copies are clamped to 1..999, which also keeps the cast to short in range.
        if (copies < 1)
        {
            copies = 1;
        }

        if (copies > 999)
        {
            copies = 999;
        }

        var wmm = Num(body, "widthMm", 50);
        var hmm = Num(body, "heightMm", 30);
        using var pd = new PrintDocument();
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            pd.PrinterSettings.PrinterName = printerName.Trim();
        }

        pd.PrinterSettings.Copies = (short)copies;
        pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // PaperSize is in hundredths of an inch: 50 mm gives round(196.85) = 197 and 30 mm gives
        // 118, with a minimum of 20.
        pd.DefaultPageSettings.PaperSize = new PaperSize("Sticker",
            Math.Max(20, (int)Math.Round(wmm / 25.4 * 100)),
            Math.Max(20, (int)Math.Round(hmm / 25.4 * 100)));

        // Each page renders a fresh 300 DPI bitmap and stretches it to PageBounds; HasMorePages is
        // false, so the document is a single page and repeats come from the Copies setting.
        pd.PrintPage += (_, e) =>
        {
            if (e.Graphics == null)
            {
                return;
            }

            using var bmp = Render(body, payload, 300);
            e.Graphics.DrawImage(bmp, e.PageBounds);
            e.HasMorePages = false;
        };
        pd.Print();
    }

    private static void DrawText(Graphics g, RectangleF rect, JsonObject el, string text)
    {
        // Points below 5 are raised to 5; only a JSON boolean true turns bold on.
        var fontSize = (float)Num(el, "fontSize", 8);
        if (fontSize < 5)
        {
            fontSize = 5;
        }

        var bold = el["bold"] is JsonValue bv && bv.TryGetValue<bool>(out var b) && b;
        using var font = new Font("Segoe UI", fontSize, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        var align = (el["align"]?.ToString() ?? "left").ToLowerInvariant();
        // Text is centred vertically, and trimming with LineLimit shows only whole lines that fit,
        // ending in an ellipsis.
        using var fmt = new StringFormat
        {
            Alignment = align switch
            {
                "center" => StringAlignment.Center,
                "right" => StringAlignment.Far,
                _ => StringAlignment.Near
            },
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.LineLimit
        };
        g.DrawString(text, font, Brushes.Black, rect, fmt);
    }

    private static void DrawCode(Graphics g, RectangleF rect, bool qr, string data)
    {
        // ZXing writers reject empty content, so blank data is encoded as a single space.
        if (string.IsNullOrWhiteSpace(data))
        {
            data = " ";
        }

        BitMatrix matrix;
        if (qr)
        {
            // QR is requested at size 0, giving its minimal module matrix for MatrixBitmap to
            // scale up; Code 128 is requested at the box size, so its matrix already spans about
            // the box.
            matrix = new QRCodeWriter().encode(data, BarcodeFormat.QR_CODE, 0, 0);
        }
        else
        {
            matrix = new MultiFormatWriter().encode(data, BarcodeFormat.CODE_128, Math.Max(8, (int)rect.Width), Math.Max(8, (int)rect.Height));
        }

        // QR is fitted into a square whose side is the smaller box dimension, while barcodes use
        // the whole box; the image is centred, with the offset clamped at zero when it is larger
        // than the box.
        var size = Math.Max(8, (int)Math.Min(rect.Width, rect.Height));
        using var bmp = MatrixBitmap(matrix, qr ? size : Math.Max(8, (int)rect.Width),
            qr ? size : Math.Max(8, (int)rect.Height));
        var dx = rect.X + Math.Max(0, (rect.Width - bmp.Width) / 2f);
        var dy = rect.Y + Math.Max(0, (rect.Height - bmp.Height) / 2f);
        g.DrawImage(bmp, dx, dy, bmp.Width, bmp.Height);
    }

    private static Bitmap MatrixBitmap(BitMatrix matrix, int width, int height)
    {
        var mw = matrix.Width;
        var mh = matrix.Height;
        // Whole-number scaling keeps the modules sharp: a 25-module matrix into 110 pixels gives
        // scale 4 and a 100-pixel image. The scale is at least 1, so a matrix larger than the box
        // produces an image larger than the box.
        var scale = Math.Max(1, Math.Min(width / Math.Max(1, mw), height / Math.Max(1, mh)));
        var outW = mw * scale;
        var outH = mh * scale;
        var bmp = new Bitmap(Math.Max(1, outW), Math.Max(1, outH), PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        for (var y = 0; y < mh; y++)
        {
            for (var x = 0; x < mw; x++)
            {
                if (!matrix[x, y])
                {
                    continue;
                }

                g.FillRectangle(Brushes.Black, x * scale, y * scale, scale, scale);
            }
        }

        return bmp;
    }

    private static string FieldText(JsonObject el, BarcodeStickerPayload payload)
    {
        // The field defaults to product; unknown fields show the custom text when it is non-empty,
        // otherwise the product name.
        var field = (el["field"]?.ToString() ?? "product").ToLowerInvariant();
        var custom = el["text"]?.ToString() ?? "";
        return field switch
        {
            "shop" => payload.ShopName,
            "product" => payload.ProductName,
            "barcode" => payload.BarcodeId,
            "mrp" => "MRP " + payload.MRP.ToString("0.00"),
            "price" => "Rs " + payload.SellingPrice.ToString("0.00"),
            "unit" => (payload.UnitValue + " " + payload.MeasureUnitCode).Trim(),
            "packed" => "Pkd " + payload.PackedDate.ToString("dd/MM/yy"),
            "expiry" => "Exp " + payload.ExpiryDate.ToString("dd/MM/yy"),
            "custom" => custom,
            _ => custom.Length > 0 ? custom : payload.ProductName
        };
    }

    private static JsonObject Element(string type, string field, double x, double y, double w, double h, double font,
        bool bold, string align) =>
        new()
        {
            ["type"] = type,
            ["field"] = field,
            ["x"] = x,
            ["y"] = y,
            ["w"] = w,
            ["h"] = h,
            ["fontSize"] = font,
            ["bold"] = bold,
            ["align"] = align,
            ["text"] = ""
        };

    /// <summary>
    /// Parses the node's text in invariant culture, so JSON numbers and numeric strings both work;
    /// anything else returns the fallback.
    /// </summary>
    private static double Num(JsonObject obj, string name, double fallback)
    {
        var node = obj[name];
        if (node == null)
        {
            return fallback;
        }

        return double.TryParse(node.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d
            : fallback;
    }

    /// <summary>
    /// Example: x = 25 mm at 203 DPI gives 199.8 pixels, kept fractional as a float.
    /// </summary>
    private static float Mm(JsonObject obj, string name, int dpi) =>
        (float)(Num(obj, name, 0) / 25.4 * dpi);
}
