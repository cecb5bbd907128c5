/*
 * Exercises the invoice repository and the held-bill repository against the shared shop database.
 * The tests save a bill with its lines and read every field back, page through filtered bills with
 * totals taken over all matches, take one bill through payments, returns and cancellation, and
 * take a held bill from save to deletion. Methods that change rows are checked by the count they
 * return, so 0 marks a change the repository did not apply.
 */
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;
using static BillingApp.Tests.Shop;

namespace BillingApp.Tests.Repositories;

/// <summary>Invoices, held bills and day closings.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class SalesRepositoryTests
{
    /// <summary>
    /// The repository is taken once from AppServices and shared by every test in the class.
    /// </summary>
    private static readonly IInvoiceRepository Invoices = AppServices.InvoiceRepository;

    [Fact]
    public async Task An_invoice_saves_with_its_items_and_reads_back_with_totals_and_gst()
    {
        var product = await ProductAsync(Unique("Item"), 50m, 10, "B" + Tag());
        var customer = await CustomerAsync(Unique("Customer"));
        // Payment modes are looked up by name to get the id that the bill stores.
        var card = await Shop.PaymentModeIdAsync("Card");
        var number = "T" + Tag();
        // Every money, payment-fee, balance and GST field is set, so the read-back below covers
        // the whole row.
        var id = await Invoices.InsertInvoiceAsync(new Invoice
        {
            InvoiceNumber = number, CustomerId = customer.CustomerId, TotalAmount = 99.5m, DiscountAmount = 4.5m,
            RoundOffAmount = 0.25m, FinalAmount = 95.25m, ActualPaid = 80m, BalanceAmount = 15.25m, IsCredit = true, Status = "Open",
            PaymentModeId = card, PaymentFeePercent = 1.5m, PaymentFeeAmount = 1.2m, PriorBalanceRepayment = 5m,
            CustomerBalanceAfterBill = 20.25m, GstCalculationMode = "Exclusive", UseIgstOnBill = true, DeliveryVanSelected = true,
        });
        // The line names a real product but carries the name "typed over", which the read-back
        // replaces with the product's name.
        await Invoices.InsertInvoiceItemAsync(new InvoiceItem
        {
            InvoiceId = id, ProductId = product.ProductId, ProductName = "typed over", Quantity = 2m, MRP = 50m, SellingPrice = 45m,
            PurchasePrice = 40m, TaxableAmount = 85.71m, CgstPercent = 2.5m, SgstPercent = 2.5m, IgstPercent = 5m,
            CgstAmount = 2.14m, SgstAmount = 2.15m, IgstAmount = 4.29m, HsnCode = "0401", TotalAmount = 94.5m, ProductUnit = "pkt",
        });
        // An ad-hoc line with no ProductId and a name padded with spaces.
        await Invoices.InsertInvoiceItemAsync(new InvoiceItem
        {
            InvoiceId = id, ProductName = " Carry bag ", Quantity = 1m, MRP = 5m, SellingPrice = 5m, TaxableAmount = 5m, TotalAmount = 5m,
        });

        var invoice = await Invoices.GetByInvoiceNumberAsync(number);
        Assert.Equal((id, customer.CustomerId, customer.Name, "Open"), (invoice!.InvoiceId, invoice.CustomerId, invoice.CustomerName, invoice.Status));
        Assert.Equal((99.5m, 4.5m, 0.25m, 95.25m, 80m, 15.25m, true), (invoice.TotalAmount, invoice.DiscountAmount, invoice.RoundOffAmount, invoice.FinalAmount, invoice.ActualPaid, invoice.BalanceAmount, invoice.IsCredit));
        Assert.Equal((card, 1.5m, 1.2m, 5m, 20.25m), (invoice.PaymentModeId, invoice.PaymentFeePercent, invoice.PaymentFeeAmount, invoice.PriorBalanceRepayment, invoice.CustomerBalanceAfterBill));
        // HasSpecialPrice is expected to be true although the invoice never set it.
        Assert.Equal(("Exclusive", true, true, true), (invoice.GstCalculationMode, invoice.UseIgstOnBill, invoice.DeliveryVanSelected, invoice.HasSpecialPrice));

        var items = await Invoices.GetItemsByInvoiceIdAsync(id);
        var line = Assert.Single(items, i => i.ProductId == product.ProductId);
        // The name and the barcode come from the product, not from the text saved on the line.
        Assert.Equal((product.ProductName, product.BarcodeId, "pkt", "0401", 2m, 45m, 94.5m), (line.ProductName, line.BarcodeId, line.ProductUnit, line.HsnCode, line.Quantity, line.SellingPrice, line.TotalAmount));
        Assert.Equal((85.71m, 2.5m, 2.5m, 5m, 2.14m, 2.15m, 4.29m), (line.TaxableAmount, line.CgstPercent, line.SgstPercent, line.IgstPercent, line.CgstAmount, line.SgstAmount, line.IgstAmount));
        // The ad-hoc line reads back a ProductId of 0 and its name with the spaces trimmed.
        var adhoc = Assert.Single(items, i => i.ProductId == 0);
        Assert.Equal(("Carry bag", 5m), (adhoc.ProductName, adhoc.TotalAmount));

        // The existence check ignores surrounding spaces, but adding one character makes it fail.
        Assert.True(await Invoices.InvoiceNumberExistsAsync(" " + number + " "));
        Assert.False(await Invoices.InvoiceNumberExistsAsync(number + "X"));
    }

    [Fact]
    public async Task The_paged_filter_counts_and_sums_all_matches_and_returns_one_page()
    {
        // A 10-character phone, so the bills can be checked for the customer's phone.
        var customer = await CustomerAsync(Unique("Customer"), phone: "9" + Tag().Substring(0, 9));
        var cash = await Shop.PaymentModeIdAsync("Cash");
        var upi = await Shop.PaymentModeIdAsync("UPI");
        await InvoiceAsync(100m, customer.CustomerId, cash);
        // The only bill that is open with a balance and paid by UPI, so several filters below
        // single it out.
        var upiBill = await InvoiceAsync(200m, customer.CustomerId, upi, balance: 20m, status: "Open");
        var edited = await InvoiceAsync(50m, customer.CustomerId, cash);
        // The 50 bill is marked edited, which points it to a next number with a reason.
        Assert.Equal(1, await Invoices.MarkInvoiceAsEditedAsync(edited, "T-next", "price fixed"));

        var first = await Invoices.GetFilteredPagedAsync(DateTime.Today, DateTime.Today, customer.CustomerId, null, null, pageIndex: 0, pageSize: 2);
        // The page holds 2 rows, but the count of 3 and the amount of 350, that is 100 + 200 + 50,
        // cover every match.
        Assert.Equal((2, 3, 350m), (first.Items.Count, first.TotalCount, first.TotalAmount));
        Assert.All(first.Items, i => Assert.Equal((customer.Name, customer.Phone), (i.CustomerName, i.CustomerPhone)));
        // The second page of size 2 holds the third bill.
        Assert.Single((await Invoices.GetFilteredPagedAsync(null, null, customer.CustomerId, null, null, pageIndex: 1, pageSize: 2)).Items);

        var notEdited = await Invoices.GetFilteredPagedAsync(null, null, customer.CustomerId, null, null, 0, 10, hideEditedOriginalBills: true);
        // Hiding edited originals drops the 50 bill, which leaves 2 bills and 300.
        Assert.Equal((2, 300m), (notEdited.TotalCount, notEdited.TotalAmount));
        var byMode = await Invoices.GetFilteredPagedAsync(null, null, customer.CustomerId, null, null, 0, 10, paymentModeId: upi);
        Assert.Equal(upiBill, Assert.Single(byMode.Items).InvoiceId);
        // With the fourth argument true, only the bill created with a balance matches.
        var credit = await Invoices.GetFilteredPagedAsync(null, null, customer.CustomerId, true, null, 0, 10);
        Assert.Equal(upiBill, Assert.Single(credit.Items).InvoiceId);
        var byNumber = (await Invoices.GetByIdAsync(upiBill))!.InvoiceNumber;
        // Searching by part of the bill number, with no customer filter, finds just this bill.
        Assert.Equal(upiBill, Assert.Single((await Invoices.GetFilteredPagedAsync(null, null, null, null, byNumber.Substring(2), 0, 10)).Items).InvoiceId);
        // A start date of tomorrow leaves no matches.
        Assert.Equal(0, (await Invoices.GetFilteredPagedAsync(DateTime.Today.AddDays(1), null, customer.CustomerId, null, null, 0, 10)).TotalCount);
        // The unpaged filter honours the same hide flag as the paged one.
        Assert.Equal(2, (await Invoices.GetFilteredAsync(DateTime.Today, DateTime.Today, customer.CustomerId, null, null, hideEditedOriginalBills: true)).Count);
    }

    [Fact]
    public async Task Payments_returns_and_closing_a_bill_follow_the_status_rules()
    {
        var id = await InvoiceAsync(100m, balance: 50m, status: "Open");
        var itemId = await Invoices.InsertInvoiceItemAsync(new InvoiceItem { InvoiceId = id, ProductName = "Rice", Quantity = 2m, SellingPrice = 50m, TotalAmount = 100m });

        // A payment of 30 against a balance of 50 leaves 20; the bill stays on credit and "Open".
        Assert.Equal(1, await Invoices.ReduceBalanceAmountAsync(id, 30m));
        var partly = await Invoices.GetByIdAsync(id);
        Assert.Equal((20m, true, "Open"), (partly!.BalanceAmount, partly.IsCredit, partly.Status));
        // Paying 25 against the 20 still owed leaves a balance of 0, clears IsCredit and sets the
        // status to "Paid".
        Assert.Equal(1, await Invoices.ReduceBalanceAmountAsync(id, 25m));
        var paid = await Invoices.GetByIdAsync(id);
        Assert.Equal((0m, false, "Paid"), (paid!.BalanceAmount, paid.IsCredit, paid.Status));
        // A payment of 0 on a paid bill changes no row.
        Assert.Equal(0, await Invoices.ReduceBalanceAmountAsync(id, 0m));

        // 1.5 of the 2 units sold are returned.
        Assert.Equal(1, await Invoices.AddReturnedQuantityAsync(itemId, 1.5m));
        Assert.Equal(0, await Invoices.AddReturnedQuantityAsync(itemId, 1m)); // more than was sold
        Assert.Equal(1.5m, Assert.Single(await Invoices.GetItemsByInvoiceIdAsync(id)).ReturnedQuantity);

        // The cancellation stores the credit-note number and the reason in
        // SupersededByInvoiceNumber and EditRemarks.
        Assert.Equal(1, await Invoices.MarkInvoiceAsCancelledAsync(id, "CN-1", "wrong customer"));
        // A cancelled bill cannot also be marked returned.
        Assert.Equal(0, await Invoices.MarkInvoiceAsReturnedAsync(id, "SR-1", "again"));
        // A payment attempted after cancellation leaves the status at "Cancelled", as the read
        // below shows.
        await Invoices.ReduceBalanceAmountAsync(id, 1m);
        var cancelled = await Invoices.GetByIdAsync(id);
        Assert.Equal(("Cancelled", "CN-1", "wrong customer"), (cancelled!.Status, cancelled.SupersededByInvoiceNumber, cancelled.EditRemarks));
    }

    [Fact]
    public async Task A_held_bill_is_listed_updated_in_place_recalled_and_leaves_the_list_when_converted()
    {
        var repo = AppServices.HoldBillRepository;
        // The tag makes this snapshot distinct, so reading it back shows the exact text was kept.
        var snapshot = "{\"items\":[{\"name\":\"" + Tag() + "\",\"qty\":2}]}";
        // With no id set the upsert inserts. The name is padded to show that it is trimmed.
        var id = await repo.UpsertHeldAsync(new HoldBill { CustomerName = " Ravi ", FinalAmount = 99.5m, ItemCount = 2, SnapshotJson = snapshot });

        var held = Assert.Single(await repo.GetHeldAsync(), h => h.HoldBillId == id);
        // A hold code starting with "HLD-" is assigned on insert.
        Assert.StartsWith("HLD-", held.HoldCode);
        Assert.Equal(("Ravi", 99.5m, 2, "Held", snapshot), (held.CustomerName, held.FinalAmount, held.ItemCount, held.Status, held.SnapshotJson));

        held.FinalAmount = 120m;
        held.ItemCount = 3;
        // Upserting the read-back bill, id included, updates that row and returns the same id. The
        // hold code stays the same.
        Assert.Equal(id, await repo.UpsertHeldAsync(held));
        var recalled = await repo.GetByIdAsync(id);
        Assert.Equal((held.HoldCode, 120m, 3), (recalled!.HoldCode, recalled.FinalAmount, recalled.ItemCount));

        Assert.Equal(1, await repo.MarkConvertedAsync(id));
        // A converted bill leaves the held list, but its row remains with status "Converted".
        Assert.DoesNotContain(await repo.GetHeldAsync(), h => h.HoldBillId == id);
        Assert.Equal("Converted", (await repo.GetByIdAsync(id))!.Status);
        Assert.Equal(1, await repo.DeleteAsync(id));
        Assert.Null(await repo.GetByIdAsync(id));
    }
}
