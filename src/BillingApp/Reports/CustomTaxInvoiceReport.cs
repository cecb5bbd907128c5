/*
 * Holds the data for a custom tax invoice in three init-only types: one per item line, one per tax
 * summary row, and a request that groups shop and customer details, both lists, bill totals, bank
 * details and a signature path. The types only carry values: each property is set once in an
 * object initializer, and nothing here computes or checks amounts, so line totals, tax figures and
 * the final amount must already agree when the request is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Text.Json;
using ZXing;
using ZXing.Common;

namespace BillingApp.Reports;

public sealed class CustomTaxInvoiceLine
{
    public string ItemName { get; init; } = "";
    public string Hsn { get; init; } = "";
    public int Serial { get; init; }
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public decimal CgstPct { get; init; }
    public decimal SgstPct { get; init; }
    public decimal CgstAmt { get; init; }
    public decimal SgstAmt { get; init; }
    public decimal IgstPct { get; init; }
    public decimal IgstAmt { get; init; }
    public decimal LineTotal { get; init; }
    public decimal TaxableAmount { get; init; }
}

public sealed class CustomTaxInvoiceGstRow
{
    public string Hsn { get; init; } = "";
    public decimal Taxable { get; init; }
    public decimal CgstRate { get; init; }
    public decimal CgstAmt { get; init; }
    public decimal SgstRate { get; init; }
    public decimal SgstAmt { get; init; }
    public decimal IgstRate { get; init; }
    public decimal IgstAmt { get; init; }
    public decimal TotalTax { get; init; }
}

public sealed class CustomTaxInvoiceRequest
{
    public string ShopName { get; init; } = "";
    public string? ShopAddress { get; init; }
    public string? ShopMobile { get; init; }
    public string? LogoPath { get; init; }
    public string InvoiceNumber { get; init; } = "";
    /// <summary>
    /// Left unset, both dates are DateTime.MinValue, since neither has a default.
    /// </summary>
    public DateTime BillDate { get; init; }
    public DateTime DueDate { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerAddress { get; init; }
    public string? CustomerMobile { get; init; }
    /// <summary>
    /// Both lists default to empty, so a request built without lines or tax rows has none rather
    /// than null.
    /// </summary>
    public IReadOnlyList<CustomTaxInvoiceLine> Lines { get; init; } = [];
    public IReadOnlyList<CustomTaxInvoiceGstRow> GstRows { get; init; } = [];
    public decimal DiscountAmount { get; init; }
    public decimal RewardDiscountAmount { get; init; }
    public decimal FinalAmount { get; init; }
    public decimal ActualPaidForReceipt { get; init; }
    public decimal RoundOffAmount { get; init; }
    public string? BankName { get; init; }
    public string? BankIfsc { get; init; }
    public string? BankAccount { get; init; }
    public string? BankHolderName { get; init; }
    public string? SignaturePath { get; init; }
    /// <summary>
    /// Defaults to true, so the GST tables stay on unless a caller sets this to false.
    /// </summary>
    public bool ShowGstTables { get; init; } = true;
    public bool ShowPaidBalanceOnReceipt { get; init; }
}
