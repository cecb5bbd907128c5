namespace BillingApp.Reports;

/// <summary>
/// Values are fixed at construction through init setters.
/// </summary>
public sealed class TamilInvoiceOptions
{
    public string? Gstin { get; init; }
    public bool ShowUnitOnLines { get; init; }

    /// <summary>Whether background colour fills are printed.</summary>
    public bool PrintBackgroundColour { get; init; } = true;
}
