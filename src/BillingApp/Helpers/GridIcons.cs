/*
 * Builds the small coloured glyphs for the grids' action columns. Each icon is a Lazy bitmap
 * rendered by Draw on first request. Draw hands it a shape routine that places its strokes as
 * fractions of the icon size. The 16-pixel and 20-pixel variants share the same routines, and
 * every getter returns the same cached Bitmap instance on each call.
 */
using System.Drawing.Drawing2D;

namespace BillingApp.Helpers;

/// <summary>Small add / edit / delete glyphs for the action columns of the grids, drawn once and shared.</summary>
public static class GridIcons
{
    /// <summary>
    /// Lazy's default mode builds each bitmap once even if two threads ask at the same time;
    /// nothing here disposes them.
    /// </summary>
    private static readonly Lazy<Bitmap> Add = new(() => Draw(16, Color.FromArgb(40, 167, 69), DrawPlus));
    private static readonly Lazy<Bitmap> Edit = new(() => Draw(16, Color.FromArgb(0, 122, 204), DrawPencil));
    private static readonly Lazy<Bitmap> Delete = new(() => Draw(16, Color.FromArgb(220, 53, 69), DrawBin));
    private static readonly Lazy<Bitmap> BillingEdit = new(() => Draw(20, Color.FromArgb(0, 122, 204), DrawPencil));
    private static readonly Lazy<Bitmap> BillingDelete = new(() => Draw(20, Color.FromArgb(220, 53, 69), DrawBin));

    public static Bitmap GetAddIcon() => Add.Value;
    public static Bitmap GetEditIcon() => Edit.Value;
    public static Bitmap GetDeleteIcon() => Delete.Value;
    public static Bitmap GetBillingGridEditIcon() => BillingEdit.Value;
    public static Bitmap GetBillingGridDeleteIcon() => BillingDelete.Value;

    private static Bitmap Draw(int size, Color color, Action<Graphics, Pen, float> paint)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Stroke width is one eighth of the size but never under 2, so a 16-pixel icon gets 2 and
        // a 20-pixel one gets 2.5.
        using var pen = new Pen(color, Math.Max(2f, size / 8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        paint(g, pen, size);
        return bmp;
    }

    private static void DrawPlus(Graphics g, Pen pen, float s)
    {
        g.DrawLine(pen, s / 2, s * 0.2f, s / 2, s * 0.8f);
        g.DrawLine(pen, s * 0.2f, s / 2, s * 0.8f, s / 2);
    }

    private static void DrawPencil(Graphics g, Pen pen, float s)
    {
        g.DrawLine(pen, s * 0.25f, s * 0.75f, s * 0.75f, s * 0.25f);
        g.DrawLine(pen, s * 0.2f, s * 0.85f, s * 0.35f, s * 0.85f);
    }

    private static void DrawBin(Graphics g, Pen pen, float s)
    {
        g.DrawLine(pen, s * 0.2f, s * 0.25f, s * 0.8f, s * 0.25f);
        g.DrawRectangle(pen, s * 0.3f, s * 0.35f, s * 0.4f, s * 0.5f);
    }
}
