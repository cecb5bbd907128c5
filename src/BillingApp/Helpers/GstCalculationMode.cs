namespace BillingApp.Helpers;

/// <summary>How the GST amount is derived from a product's taxable price.</summary>
public enum GstCalculationMode
{
    /// <summary>GST is already inside the price, so the sale total stays the shelf price.</summary>
    Inclusive,
    /// <summary>GST is added on top of the price, so the sale total grows by the tax.</summary>
    Exclusive,
    /// <summary>Billed without tax - no GST regardless of the product's rate.</summary>
    WithoutGst,
}
