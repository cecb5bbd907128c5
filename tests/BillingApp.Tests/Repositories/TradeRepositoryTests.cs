using System.Data;
using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services;
using static BillingApp.Tests.Repositories.RepoTestData;

namespace BillingApp.Tests.Repositories;

/// <summary>Trade documents saved the way the trade screens (TradeScreenCatalog) save them.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class TradeRepositoryTests
{
    private static readonly TradeRepository Trade = AppServices.TradeRepository;

    private static TradeFilter Today(string search = "", int partyId = 0) =>
        new() { From = DateTime.Today, To = DateTime.Today, Search = search, PartyId = partyId };

    private static decimal Num(object value) => Convert.ToDecimal(value, CultureInfo.InvariantCulture);

    private static async Task<(int Id, string Name)> SupplierAsync(decimal opening)
    {
        var name = "Supplier " + Tag();
        await Trade.SaveSupplierAsync(0, name, "9000000000", "33ABCDE1234F1Z5", "Market road", opening);
        return (await Trade.SuppliersAsync()).Single(s => s.Name == name);
    }

    private static async Task<decimal> SupplierDueAsync(string name) =>
        Num(Assert.Single((await Trade.LoadAsync(TradeScreenCatalog.Get("BizSuppliers"), Today(name))).Rows.Cast<DataRow>())["AmountDue"]);

    /// <summary>A document as TradeDocEditorForm.SaveAsync builds it for a screen.</summary>
    private static TradeDocSave Doc(string screenKey, (int Id, string Name) party, string reference, bool purchaseAddsStockForUnlimited = false,
        decimal amount = 0m, params TradeLine[] lines)
    {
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

    private static async Task<decimal> StockAsync(int productId) => (await AppServices.ProductRepository.GetByIdAsync(productId))!.StockQuantity;

    [Fact]
    public async Task A_purchase_bill_adds_stock_sets_the_purchase_rate_raises_the_supplier_due_and_is_listed()
    {
        var supplier = await SupplierAsync(opening: 100m);
        var rice = await ProductAsync(stock: 3, price: 12m);
        var unlimited = await ProductAsync(stock: -1, price: 10m);
        var reference = "PB-" + Tag();

        await Trade.SaveDocumentAsync(Doc("BizPurchaseBill", supplier, reference, lines: new[] { Line(rice, 5m, 10.5m), Line(unlimited, 4m, 8m) }));

        Assert.Equal(8m, await StockAsync(rice.ProductId));
        Assert.Equal(-1m, await StockAsync(unlimited.ProductId));
        Assert.Equal(10.5m, (await AppServices.ProductRepository.GetByIdAsync(rice.ProductId))!.PurchasePrice);
        Assert.Equal(184.5m, await SupplierDueAsync(supplier.Name));
        var listed = Assert.Single((await Trade.LoadAsync(TradeScreenCatalog.Get("BizPurchaseList"), Today(reference))).Rows.Cast<DataRow>());
        Assert.Equal((supplier.Name, 84.5m, "Open", DateTime.Today.ToString("yyyy-MM-dd")), ((string)listed["PartyName"], Num(listed["TotalAmount"]), (string)listed["Status"], (string)listed["DocDate"]));
        Assert.StartsWith("Purchase-", (string)listed["DocNumber"]);
        var ledger = (await Trade.LoadAsync(TradeScreenCatalog.Get("BizSupplierLedger"), Today(partyId: supplier.Id))).Rows.Cast<DataRow>();
        Assert.Contains(ledger, r => ((string)r["Particular"]).StartsWith("Purchase ") && Num(r["Credit"]) == 84.5m);
    }

    [Fact]
    public async Task With_purchase_adds_stock_for_unlimited_a_purchase_turns_unlimited_stock_into_the_bought_quantity()
    {
        var supplier = await SupplierAsync(opening: 0m);
        var unlimited = await ProductAsync(stock: -1);

        await Trade.SaveDocumentAsync(Doc("BizPurchaseBill", supplier, "PB-" + Tag(), purchaseAddsStockForUnlimited: true, lines: Line(unlimited, 6m, 9m)));

        Assert.Equal(6m, await StockAsync(unlimited.ProductId));
    }

    [Fact]
    public async Task A_purchase_return_is_refused_for_unlimited_stock_or_more_than_in_stock_and_then_saves_nothing()
    {
        var supplier = await SupplierAsync(opening: 50m);
        var tracked = await ProductAsync(stock: 2);
        var unlimited = await ProductAsync(stock: -1);
        var reference = "PR-" + Tag();

        var tooMany = await Assert.ThrowsAsync<InvalidOperationException>(() => Trade.SaveDocumentAsync(Doc("BizPurchaseReturn", supplier, reference, lines: Line(tracked, 3m, 10m))));
        Assert.StartsWith("Not enough stock", tooMany.Message);
        var noStock = await Assert.ThrowsAsync<InvalidOperationException>(() => Trade.SaveDocumentAsync(Doc("BizPurchaseReturn", supplier, reference, lines: Line(unlimited, 1m, 10m))));
        Assert.Contains("unlimited stock", noStock.Message);
        Assert.Empty((await Trade.LoadAsync(TradeScreenCatalog.Get("BizPurchaseReturn"), Today(reference))).Rows);
        Assert.Equal(2m, await StockAsync(tracked.ProductId));

        await Trade.SaveDocumentAsync(Doc("BizPurchaseReturn", supplier, reference, lines: Line(tracked, 2m, 10m)));
        Assert.Equal(0m, await StockAsync(tracked.ProductId));
        Assert.Equal(30m, await SupplierDueAsync(supplier.Name));
    }

    [Fact]
    public async Task A_customer_receipt_reduces_the_customers_due_never_below_zero_and_shows_in_collections_and_the_ledger()
    {
        var customer = await CustomerAsync(amountDue: 150m);
        var party = (customer.CustomerId, customer.Name);

        await Trade.SaveDocumentAsync(Doc("BizCustomerReceipt", party, "RC-" + Tag(), amount: 100m));
        Assert.Equal(50m, (await AppServices.CustomerRepository.GetByIdAsync(customer.CustomerId))!.AmountDue);
        await Trade.SaveDocumentAsync(Doc("BizCustomerReceipt", party, "RC-" + Tag(), amount: 80m));
        Assert.Equal(0m, (await AppServices.CustomerRepository.GetByIdAsync(customer.CustomerId))!.AmountDue);

        var collected = Assert.Single((await Trade.LoadAsync(TradeScreenCatalog.Get("BizCollection"), Today(customer.Name))).Rows.Cast<DataRow>());
        Assert.Equal((2m, 180m), (Num(collected["Receipts"]), Num(collected["Collected"])));
        var ledger = (await Trade.LoadAsync(TradeScreenCatalog.Get("BizCustomerLedger"), Today(partyId: customer.CustomerId))).Rows.Cast<DataRow>();
        Assert.Equal(new[] { 80m, 100m }, ledger.Where(r => ((string)r["Particular"]).StartsWith("Receipt ")).Select(r => Num(r["Credit"])).OrderBy(x => x));
    }
}
