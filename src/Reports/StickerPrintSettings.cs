/*
 * Holds the layout options for printing barcode stickers in rows, loads them from a key-value
 * settings repository, saves them back, and computes row widths from them. LoadAsync starts from
 * the property defaults, replaces each one with a parsed stored value, and clamps it to a fixed
 * range. SaveAsync writes in invariant culture so the same parser reads the values back.
 * EffectiveStickersPerRow uses these values to drop stickers from a row when the printer type is
 * EscPos and the row would exceed the printable width.
 */
using System.Globalization;
using BillingApp.Repositories;

namespace BillingApp.Reports;

/// <summary>Persisted barcode sticker print options.</summary>
public sealed class StickerPrintSettings
{
    /// <summary>
    /// Repository keys; if a key is renamed, LoadAsync no longer finds the value stored under the
    /// old name and falls back to the default.
    /// </summary>
    public const string KeyPrinterType = "StickerPrinterType";
    public const string KeyStickersPerRow = "StickerStickersPerRow";
    public const string KeyColumnGapMm = "StickerColumnGapMm";
    public const string KeyRowGapMm = "StickerRowGapMm";
    public const string KeyLeftMarginMm = "StickerLeftMarginMm";
    public const string KeyPrintableWidthMm = "StickerPrintableWidthMm";
    public const string KeyPrinterDpi = "StickerPrinterDpi";

    /// <summary>
    /// Lower bound applied to PrintableWidthMm in LoadAsync.
    /// </summary>
    public const double MinPrintableWidthMm = 34d;

    public StickerPrinterType PrinterType { get; set; }
    public int StickersPerRow { get; set; } = 3;
    public double ColumnGapMm { get; set; }
    public double RowGapMm { get; set; } = 2;
    public double LeftMarginMm { get; set; }
    public double PrintableWidthMm { get; set; } = 72;
    public int Dpi { get; set; } = 203;

    public double RowWidthMm(double stickerWidthMm)
        => RowWidthMm(stickerWidthMm, StickersPerRow);

    /// <summary>
    /// Example: margin 0, three stickers 24 mm wide and a 2 mm gap give 0 + 72 + 4 = 76 mm; with
    /// one sticker the gap term is zero.
    /// </summary>
    public double RowWidthMm(double stickerWidthMm, int stickers)
        => LeftMarginMm + stickers * stickerWidthMm + (stickers - 1) * ColumnGapMm;

    /// <summary>Stickers per row that fit the printable width for ESC/POS (reduces count, not size).</summary>
    public int EffectiveStickersPerRow(double stickerWidthMm)
    {
        if (PrinterType != StickerPrinterType.EscPos)
        {
            return StickersPerRow;
        }

        var n = StickersPerRow;
        // Example: printable width 72 mm, stickers 24 mm wide, 2 mm gap, three per row: 76 >
        // 72.01, so n drops to 2 and 50 mm fits. The loop stops at 1 even if a single sticker is
        // wider than the printable width. The 0.01 tolerance keeps an exact fit such as 72 mm from
        // being rejected by floating-point error.
        while (n > 1 && RowWidthMm(stickerWidthMm, n) > PrintableWidthMm + 0.01)
        {
            n--;
        }

        return n;
    }

    public static async Task<StickerPrintSettings> LoadAsync(IAppSettingsRepository repo)
    {
        var s = new StickerPrintSettings();
        s.PrinterType = ParsePrinterType(await repo.GetValueAsync(KeyPrinterType));
        // Stored as text and parsed as a double, then clamped to 1..4 and truncated, so "2.9"
        // loads as 2.
        s.StickersPerRow = (int)Math.Clamp(ParseDouble(await repo.GetValueAsync(KeyStickersPerRow), s.StickersPerRow), 1, 4);
        s.ColumnGapMm = Math.Clamp(ParseDouble(await repo.GetValueAsync(KeyColumnGapMm), s.ColumnGapMm), 0, 20);
        s.RowGapMm = Math.Clamp(ParseDouble(await repo.GetValueAsync(KeyRowGapMm), s.RowGapMm), 0, 30);
        s.LeftMarginMm = Math.Clamp(ParseDouble(await repo.GetValueAsync(KeyLeftMarginMm), s.LeftMarginMm), 0, 30);
        s.PrintableWidthMm = Math.Clamp(ParseDouble(await repo.GetValueAsync(KeyPrintableWidthMm), s.PrintableWidthMm),
            MinPrintableWidthMm, 120);
        // Any value other than exactly 300 after truncation becomes 203, including unparseable
        // text.
        var dpi = (int)ParseDouble(await repo.GetValueAsync(KeyPrinterDpi), s.Dpi);
        s.Dpi = dpi == 300 ? 300 : 203;
        return s;
    }

    public async Task SaveAsync(IAppSettingsRepository repo)
    {
        var inv = CultureInfo.InvariantCulture;
        // The enum is saved by name, which ParsePrinterType matches case-insensitively.
        await repo.SetValueAsync(KeyPrinterType, PrinterType.ToString());
        await repo.SetValueAsync(KeyStickersPerRow, StickersPerRow.ToString(inv));
        // "0.##" keeps at most two decimals, so finer values come back rounded after a save and
        // reload.
        await repo.SetValueAsync(KeyColumnGapMm, ColumnGapMm.ToString("0.##", inv));
        await repo.SetValueAsync(KeyRowGapMm, RowGapMm.ToString("0.##", inv));
        await repo.SetValueAsync(KeyLeftMarginMm, LeftMarginMm.ToString("0.##", inv));
        await repo.SetValueAsync(KeyPrintableWidthMm, PrintableWidthMm.ToString("0.##", inv));
        await repo.SetValueAsync(KeyPrinterDpi, Dpi.ToString(inv));
    }

    /// <summary>
    /// Missing or unrecognised text falls back to Auto.
    /// </summary>
    private static StickerPrinterType ParsePrinterType(string? v) =>
        Enum.TryParse<StickerPrinterType>(v?.Trim(), ignoreCase: true, out var t) ? t : StickerPrinterType.Auto;

    /// <summary>
    /// Invariant culture matches SaveAsync, so a comma-decimal system locale does not misread
    /// "2.5".
    /// </summary>
    private static double ParseDouble(string? v, double fallback) =>
        double.TryParse(v?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
}
