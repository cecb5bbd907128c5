namespace BillingApp.Helpers;

/// <summary>GST split of bill lines (CGST + SGST, or IGST) and the stored text of the GST mode.</summary>
public static class GstCalculationHelper
{
    /// <summary>Amounts of one bill line, each tax rounded to paise.</summary>
    public readonly record struct LineResult(decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal LineTotal);

    /// <summary>
    /// Splits <paramref name="lineGross"/> (price x qty) into taxable value and GST.
    /// Inclusive: the gross already holds the tax, so the line total stays the gross.
    /// Exclusive: the tax is added on top of the gross.
    /// With IGST the whole rate (CGST + SGST) is charged as IGST.
    /// </summary>
    public static LineResult CalculateLine(decimal lineGross, decimal cgstPct, decimal sgstPct,
        GstCalculationMode mode, bool includeInCalculations, bool useIgst)
    {
        // Example with CGST 9 and SGST 9: Inclusive gross 118 gives base 100, CGST 9.00, SGST
        // 9.00, taxable 100, total 118. Exclusive gross 100 gives the same taxes and a total of
        // 118.
        var ratePct = cgstPct + sgstPct;
        // GST off, Without GST, or a zero or negative rate: no tax, and the taxable value and
        // total both equal the gross.
        if (!includeInCalculations || mode == GstCalculationMode.WithoutGst || ratePct <= 0)
            return new LineResult(lineGross, 0m, 0m, 0m, lineGross);

        // The base stays unrounded; only each tax amount is rounded.
        var taxableBase = mode == GstCalculationMode.Inclusive
            ? lineGross * 100m / (100m + ratePct)
            : lineGross;

        decimal cgst = 0m, sgst = 0m, igst = 0m;
        if (useIgst)
            igst = Round(taxableBase * DeriveIgstPercent(sgstPct, cgstPct) / 100m);
        else
        {
            // CGST and SGST are rounded separately, so their sum can differ by a paisa from
            // rounding the full rate once.
            cgst = Round(taxableBase * cgstPct / 100m);
            sgst = Round(taxableBase * sgstPct / 100m);
        }
        var tax = cgst + sgst + igst;

        // For Inclusive, the taxable value is the gross minus the rounded tax, so taxable plus tax
        // always equals the gross exactly.
        return mode == GstCalculationMode.Inclusive
            ? new LineResult(lineGross - tax, cgst, sgst, igst, lineGross)
            : new LineResult(lineGross, cgst, sgst, igst, lineGross + tax);
    }

    /// <summary>IGST rate of a product: the sum of its SGST and CGST rates.</summary>
    public static decimal DeriveIgstPercent(decimal sgstPct, decimal cgstPct) => sgstPct + cgstPct;

    /// <summary>
    /// Returns <paramref name="mode"/> when Settings allow it; otherwise the first allowed mode
    /// (Inclusive, Exclusive, Without GST). With GST turned off the bill is always without GST.
    /// </summary>
    public static GstCalculationMode CoerceAllowed(GstCalculationMode mode, bool includeInCalculations,
        bool allowInclusive, bool allowExclusive, bool allowWithout)
    {
        if (!includeInCalculations) return GstCalculationMode.WithoutGst;

        var allowed = mode switch
        {
            GstCalculationMode.Inclusive => allowInclusive,
            GstCalculationMode.Exclusive => allowExclusive,
            _ => allowWithout,
        };
        if (allowed) return mode;
        // Fallback order is Inclusive, then Exclusive, then Without GST. Without GST is returned
        // even when it is not allowed.
        if (allowInclusive) return GstCalculationMode.Inclusive;
        if (allowExclusive) return GstCalculationMode.Exclusive;
        return GstCalculationMode.WithoutGst;
    }

    /// <summary>Reads a stored mode ("Inclusive", "Exclusive", "WithoutGst"); empty or unknown text means Inclusive.</summary>
    public static GstCalculationMode Parse(string? value)
    {
        // IsDefined rejects numeric text such as "7", which TryParse accepts as an undefined enum
        // value.
        return Enum.TryParse<GstCalculationMode>(value?.Trim(), true, out var mode)
               && Enum.IsDefined(typeof(GstCalculationMode), mode)
            ? mode
            : GstCalculationMode.Inclusive;
    }

    /// <summary>Text stored in settings, hold-bill snapshots and Invoices.GstCalculationMode.</summary>
    public static string ToSettingValue(GstCalculationMode mode) => mode.ToString();

    /// <summary>
    /// AwayFromZero: 0.125 becomes 0.13, where the default banker's rounding would give 0.12.
    /// </summary>
    private static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
