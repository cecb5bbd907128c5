/*
 * Holds the data shapes for trade (non-POS) documents: TradeLine for one item, TradeDocSave
 * bundling header fields with its lines for a single save, and TradeFilter for listing saved
 * documents. Properties are init-only, so they are set only when an object is created. String
 * properties default to empty instead of null, and Status defaults to "Open".
 */
namespace BillingApp.Repositories;

/// <summary>One line of a trade (non-POS) document.</summary>
public sealed class TradeLine
{
    public int ProductId { get; init; }
    public string ItemName { get; init; } = "";
    public string BatchNo { get; init; } = "";
    public string ExpiryDate { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal Rate { get; init; }
    public string UnitName { get; init; } = "";
}

/// <summary>Everything needed to save one trade (non-POS) document as a whole.</summary>
public sealed class TradeDocSave
{
    public string DocType { get; init; } = "";
    public string DocNumber { get; init; } = "";
    public DateTime DocDate { get; init; }
    public string PartyKind { get; init; } = "";
    public int PartyId { get; init; }
    public string PartyName { get; init; } = "";
    public string RefNumber { get; init; } = "";
    public string Notes { get; init; } = "";
    public decimal TotalAmount { get; init; }
    public int StockSign { get; init; }
    public string Status { get; init; } = "Open";
    public bool SkipPartyBalance { get; init; }
    public bool ConvertUnlimitedStockOnInbound { get; init; }
    /// <summary>
    /// Starts as an empty list, so a document built without lines has zero lines rather than null;
    /// the property is init-only but the list's contents can still change.
    /// </summary>
    public List<TradeLine> Lines { get; init; } = new();
}

/// <summary>Filter for listing saved trade documents.</summary>
public sealed class TradeFilter
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public int PartyId { get; init; }
    public string Search { get; init; } = "";
    public bool Slow { get; init; }
}
