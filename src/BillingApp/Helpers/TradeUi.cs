namespace BillingApp.Helpers;

/// <summary>
/// How a trade module page is presented. Each module picks one explicit shape.
/// </summary>
public enum TradeUi
{
    /// <summary>List beside a form of one selected row.</summary>
    PartyMaster,
    /// <summary>List beside a name + status form.</summary>
    NamedMaster,
    /// <summary>Party picker, grid editor and priced list.</summary>
    PriceList,
    /// <summary>Order/estimate/credit-note/debit-note.</summary>
    Document,
    /// <summary>Debit/credit entry.</summary>
    AmountDoc,
    /// <summary>Filter bar over a grid.</summary>
    Report,
    /// <summary>Business type and company, one page per category.</summary>
    BusinessType,
    /// <summary>Customer credit limit editor with running balances.</summary>
    CreditLimits,
    /// <summary>Financial year chooser.</summary>
    FinancialYear,
    /// <summary>Loose piece rows with a live weight-to-pieces conversion.</summary>
    LooseScale,
    /// <summary>Max limits and turnover bands for a form.</summary>
    Compliance,
    /// <summary>Reconciliation counts.</summary>
    ShiftClose,
    /// <summary>Single batch with per-unit serial rows.</summary>
    Batch,
}
