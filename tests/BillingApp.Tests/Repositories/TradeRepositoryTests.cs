/*
 * Tests TradeRepository by saving trade documents the way the trade screens build them, then
 * reading them back through lists from the screen catalog. SupplierAsync and the shop helpers
 * create parties and products. Doc turns a screen key into a TradeDocSave, and each fact then
 * checks stock, purchase rate, supplier due or customer due. All tests share one database, so
 * every name and reference carries a random tag, and each list is filtered to today's date and to
 * that tag so other tests' rows never match.
 */
using System.Data;
using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services;
using static BillingApp.Tests.Shop;

namespace BillingApp.Tests.Repositories;

/// <summary>Trade documents saved the way the trade screens (TradeScreenCatalog) save them.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class TradeRepositoryTests
{
    /// <summary>
    /// Shared repository instance from AppServices; every helper and fact below goes through it.
    /// </summary>
    private static readonly TradeRepository Trade = AppServices.TradeRepository;

    /// <summary>
    /// From and To are both today, so only documents dated today are listed; Search narrows rows to
    /// a tagged name or reference.
    /// </summary>
    private static TradeFilter Today(string search = "", int partyId = 0) =>
        new() { From = DateTime.Today, To = DateTime.Today, Search = search, PartyId = partyId };

    private static async Task<(int Id, string Name)> SupplierAsync(decimal opening)
    {
        var name = Unique("Supplier");
        // Id 0 is passed and the save's result is not used; the supplier is found afterwards by
        // its unique name.
        await Trade.SaveSupplierAsync(0, name, "9000000000", "33ABCDE1234F1Z5", "Market road", opening);
        // Single throws unless exactly one supplier has this name, which the random tag makes
        // hold.
        return (await Trade.SuppliersAsync()).Single(s => s.Name == name);
    }

    /// <summary>
    /// Loads the supplier list screen filtered to one name, asserts it gives exactly one row, and
    /// converts its AmountDue column with Number, whatever type the column holds.
    /// </summary>
    private static async Task<decimal> SupplierDueAsync(string name) =>
        Number(Assert.Single((await Trade.LoadAsync(TradeScreenCatalog.Get("BizSuppliers"), Today(name))).Rows.Cast<DataRow>())["AmountDue"]);

    /// <summary>A document as TradeDocEditorForm.SaveAsync builds it for a screen.</summary>
    private static TradeDocSave Doc(string screenKey, (int Id, string Name) party, string reference, bool purchaseAddsStockForUnlimited = false,
        decimal amount = 0m, params TradeLine[] lines)
    {
        // DocType and StockSign come from the screen. Unlimited stock is converted on purchases
        // only when the flag is set, and on every sales return. The four purchase-side types get
        // party kind Supplier; all others get Customer.
        var screen = TradeScreenCatalog.Get(screenKey);
        return new TradeDocSave
        {
            DocType = screen.DocType, StockSign = screen.StockSign,
            ConvertUnlimitedStockOnInbound = (screen.DocType == "Purchase" && purchaseAddsStockForUnlimited) || screen.DocType == "SalesReturn",
            DocDate = DateTime.Today,
            PartyKind = screen.DocType is "Purchase" or "PurchaseReturn" or "PurchaseOrder" or "SupplierPayment" ? "Supplier" : "Customer",
            PartyId = party.Id, PartyName = party.Name, RefNumber = reference, TotalAmount = amount, Lines = lines.ToList(),
        };
    }

    private static TradeLine Line(BillingApp.Models.Product p, decimal qty, decimal rate) =>
        new() { ProductId = p.ProductId, ItemName = p.ProductName, Quantity = qty, Rate = rate };

    [Fact]
    public async Task A_purchase_sets_the_purchase_rate_is_in_the_purchase_list_and_turns_unlimited_stock_into_stock_only_when_the_setting_says_so()
    {
        var supplier = await SupplierAsync(opening: 0m);
        // A stock of -1 is the unlimited stock this test name refers to.
        var unlimited = await ProductAsync(Unique("Item"), 10m, -1);
        var reference = "PB-" + Tag();

        // Four at 8 without the flag: the stock stays -1, the purchase price becomes 8, and the
        // listed total is 4 × 8 = 32.
        await Trade.SaveDocumentAsync(Doc("BizPurchaseBill", supplier, reference, lines: Line(unlimited, 4m, 8m)));
        var product = (await AppServices.ProductRepository.GetByIdAsync(unlimited.ProductId))!;
        Assert.Equal((-1m, 8m), (product.StockQuantity, product.PurchasePrice));
        var listed = Assert.Single((await Trade.LoadAsync(TradeScreenCatalog.Get("BizPurchaseList"), Today(reference))).Rows.Cast<DataRow>());
        Assert.Equal((supplier.Name, 32m, "Open"), ((string)listed["PartyName"], Number(listed["TotalAmount"]), (string)listed["Status"]));
        Assert.StartsWith("Purchase-", (string)listed["DocNumber"]);

        // With the flag, six bought at 9 set the stock to 6, replacing -1 rather than adding to
        // it, which would give 5.
        await Trade.SaveDocumentAsync(Doc("BizPurchaseBill", supplier, "PB-" + Tag(), purchaseAddsStockForUnlimited: true, lines: Line(unlimited, 6m, 9m)));
        Assert.Equal(6m, await StockAsync(unlimited.ProductId));
    }

    [Fact]
    public async Task A_purchase_return_is_refused_for_unlimited_stock_or_more_than_in_stock_and_then_saves_nothing()
    {
        // Opening due 50 and a tracked stock of 2 give the numbers the return is checked against.
        var supplier = await SupplierAsync(opening: 50m);
        var tracked = await ProductAsync(Unique("Item"), 20m, 2);
        var unlimited = await ProductAsync(Unique("Item"), 20m, -1);
        var reference = "PR-" + Tag();

        // Returning 3 when only 2 are in stock is refused. Both refusals reuse one reference so
        // the list check below covers them together.
        var tooMany = await Assert.ThrowsAsync<InvalidOperationException>(() => Trade.SaveDocumentAsync(Doc("BizPurchaseReturn", supplier, reference, lines: Line(tracked, 3m, 10m))));
        Assert.StartsWith("Not enough stock", tooMany.Message);
        var noStock = await Assert.ThrowsAsync<InvalidOperationException>(() => Trade.SaveDocumentAsync(Doc("BizPurchaseReturn", supplier, reference, lines: Line(unlimited, 1m, 10m))));
        Assert.Contains("unlimited stock", noStock.Message);
        // An empty list for the reference shows that neither refused attempt left a document
        // behind.
        Assert.Empty((await Trade.LoadAsync(TradeScreenCatalog.Get("BizPurchaseReturn"), Today(reference))).Rows);
        Assert.Equal(2m, await StockAsync(tracked.ProductId));

        await Trade.SaveDocumentAsync(Doc("BizPurchaseReturn", supplier, reference, lines: Line(tracked, 2m, 10m)));
        Assert.Equal(0m, await StockAsync(tracked.ProductId));
        // The supplier due falls from the opening 50 by 2 × 10 returned, to 30.
        Assert.Equal(30m, await SupplierDueAsync(supplier.Name));
    }

    [Fact]
    public async Task A_customer_receipt_above_the_due_leaves_it_at_zero_and_shows_in_collections_and_the_ledger()
    {
        // The customer starts with a due of 150.
        var customer = await CustomerAsync(Unique("Customer"), 150m);

        // A receipt of 180 exceeds the 150 due, and the due is asserted at 0, not -30.
        await Trade.SaveDocumentAsync(Doc("BizCustomerReceipt", (customer.CustomerId, customer.Name), "RC-" + Tag(), amount: 180m));

        Assert.Equal(0m, await DueAsync(customer.CustomerId));
        // The collection row counts one receipt and 180 collected, even though only 150 was owed.
        var collected = Assert.Single((await Trade.LoadAsync(TradeScreenCatalog.Get("BizCollection"), Today(customer.Name))).Rows.Cast<DataRow>());
        Assert.Equal((1m, 180m), (Number(collected["Receipts"]), Number(collected["Collected"])));
        var ledger = (await Trade.LoadAsync(TradeScreenCatalog.Get("BizCustomerLedger"), Today(partyId: customer.CustomerId))).Rows.Cast<DataRow>();
        // The ledger row whose Particular starts with "Receipt " carries the full 180 as credit.
        Assert.Equal(180m, Number(Assert.Single(ledger, r => ((string)r["Particular"]).StartsWith("Receipt "))["Credit"]));
    }
}
