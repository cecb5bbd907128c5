/*
 * Tests BillingService on the shared database: saving credit and paid bills, bill numbering,
 * refusing a sale beyond stock, cancelling, partial returns and edits. After each step it checks
 * stock, customer due, the due history and reward points. InitializeAsync writes the settings
 * every fact relies on before it runs, and the products, customers and bills come from the Shop
 * helpers.
 */
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests.Services;

/// <summary>Bills saved, cancelled, returned and edited through AppServices.BillingService.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class BillingServiceTests : IAsyncLifetime
{
    // One point per ₹10 of bill, points on credit bills too, no rounding of the bill amount.
    public Task InitializeAsync() => Shop.SettingsAsync(("RewardAmountFor100Points", "1000"), ("RewardPointsAwardOnPaidOnly", "0"),
        ("RoundOffBillAmount", "0"), ("ReuseCancelledReturnedBillNumbers", "0"));

    /// <summary>
    /// Nothing to undo; the settings written above stay in the shared database for the next test.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task A_credit_bill_saves_its_lines_payment_mode_stock_customer_due_and_reward_points()
    {
        // Rice at 250 with 10 in stock, and a customer who owes 100 and holds 20 points.
        var rice = await Shop.ProductAsync("Ponni rice 5kg", 250m, stock: 10m);
        var customer = (await Shop.CustomerAsync("Lakshmi (bill)", due: 100m)).CustomerId;
        await AppServices.RewardPointsRepository.UpsertAsync(new CustomerRewardPoints
            { CustomerId = customer, PointsEarned = 20, PointsBalance = 20 });
        var upi = await Shop.PaymentModeIdAsync("UPI");
        // A bill of 500 with 300 paid by UPI leaves a balance of 200.
        var bill = Shop.Bill(total: 500m, paid: 300m, upi);
        bill.PriorBalanceRepayment = 50m; // cash paid against the old due

        // Traced: due 100 - 50 repaid = 50, plus the 200 balance = 250 after the bill. Points: 20
        // + 500/10 = 70 earned, 5 redeemed, 65 left.
        var id = await AppServices.BillingService.SaveInvoiceAsync(bill, [Shop.Line(rice, 2m)], customer, rewardPointsRedeemed: 5m);

        var saved = (await AppServices.InvoiceRepository.GetByIdAsync(id))!;
        Assert.NotEqual("", bill.InvoiceNumber);
        Assert.Equal((bill.InvoiceNumber, customer, "Lakshmi (bill)", 500m, 300m, 200m, true, "Open", upi, 50m, 250m),
            (saved.InvoiceNumber, saved.CustomerId, saved.CustomerName, saved.FinalAmount, saved.ActualPaid, saved.BalanceAmount,
             saved.IsCredit, saved.Status, saved.PaymentModeId, saved.PriorBalanceRepayment, saved.CustomerBalanceAfterBill));
        var line = Assert.Single(await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(id));
        Assert.Equal((rice.ProductId, "Ponni rice 5kg", "Nos", 2m, 250m, 500m),
            (line.ProductId, line.ProductName, line.ProductUnit, line.Quantity, line.SellingPrice, line.TotalAmount));
        // Two of the ten bags are sold, leaving 8.
        Assert.Equal(8m, await Shop.StockAsync(rice.ProductId));

        Assert.Equal(250m, await Shop.DueAsync(customer));
        // Sorting by ChangeAmount puts the -50 repayment (due down to 50) before the +200 new bill
        // (due up to 250).
        var dues = (await AppServices.CustomerAmountDueHistoryRepository.GetByCustomerIdAsync(customer))
            .OrderBy(h => h.ChangeAmount).Select(h => (h.InvoiceId, h.ChangeAmount, h.BalanceAfter, h.Note));
        Assert.Equal([((int?)id, -50m, 50m, "Prior balance payment on bill " + bill.InvoiceNumber),
                      (id, 200m, 250m, "New bill " + bill.InvoiceNumber)], dues);

        // The earned total includes the 20 from before; redemption only reduces the balance.
        var points = (await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customer))!;
        Assert.Equal((70m, 5m, 65m), (points.PointsEarned, points.PointsRedeemed, points.PointsBalance));
        var pointHistory = (await AppServices.CustomerRewardHistoryRepository.GetFilteredAsync(null, null, customer, null))
            .OrderBy(h => h.PointsDelta).Select(h => (h.EntryType, h.PointsDelta, h.BalanceAfter));
        // Both history rows show the final balance of 65, including the Earn row of 50.
        Assert.Equal([("Redeem", -5m, 65m), ("Earn", 50m, 65m)], pointHistory);

        // A customer's advance (a negative due) is no repayment: the next credit bill takes it off.
        var advance = (await Shop.CustomerAsync("Meena (advance)", due: -35.04m)).CustomerId;
        var credit = Shop.Bill(total: 45m, paid: 0m);
        await AppServices.BillingService.SaveInvoiceAsync(credit, [Shop.AdhocLine("Milk", 45m)], advance);
        // Traced: the repayment stays 0 and -35.04 + 45 = 9.96 remains owed, both on the bill and
        // on the customer.
        Assert.Equal((0m, 9.96m, 9.96m), (credit.PriorBalanceRepayment, credit.CustomerBalanceAfterBill, await Shop.DueAsync(advance)));
    }

    [Fact]
    public async Task A_saved_bill_is_read_back_with_its_remark()
    {
        // A paid bill with no customer, carrying a remark in BillNotes.
        var bill = Shop.Bill(60m, 60m);
        bill.BillNotes = "Deliver to block C by 6 pm";
        var id = await AppServices.BillingService.SaveInvoiceAsync(bill, [Shop.AdhocLine("Flowers", 60m)], null);

        Assert.Equal("Deliver to block C by 6 pm", (await AppServices.InvoiceRepository.GetByIdAsync(id))!.BillNotes);
        // The remark is read back through both lookups, by id and by bill number.
        Assert.Equal("Deliver to block C by 6 pm", (await AppServices.InvoiceRepository.GetByInvoiceNumberAsync(bill.InvoiceNumber))!.BillNotes);
    }

    [Fact]
    public async Task Bills_take_the_next_bill_number_and_a_refused_sale_saves_nothing_and_keeps_its_number()
    {
        // Only 2 in stock, so a sale of 3 is refused.
        var oil = await Shop.ProductAsync("Gingelly oil 1L", 320m, stock: 2m);
        // Fixes the next bill number so the numbers taken below can be asserted exactly.
        await AppServices.BillingService.SetNextInvoiceNumberAsync(880001);

        var tooMany = Shop.Bill(960m, 960m);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AppServices.BillingService.SaveInvoiceAsync(tooMany, [Shop.Line(oil, 3m)], null));

        Assert.Equal("Gingelly oil 1L: Out of stock or insufficient quantity. Available: 2, bill needs: 3.", ex.Message);
        // The refused bill never received a number, and no bill 880001 exists, so the number is
        // still free.
        Assert.Equal("", tooMany.InvoiceNumber);
        Assert.Null(await AppServices.InvoiceRepository.GetByInvoiceNumberAsync("880001"));
        // Stock is untouched by the refused sale.
        Assert.Equal(2m, await Shop.StockAsync(oil.ProductId));

        var first = Shop.Bill(320m, 320m);
        var second = Shop.Bill(320m, 320m);
        await AppServices.BillingService.SaveInvoiceAsync(first, [Shop.Line(oil, 1m)], null);
        await AppServices.BillingService.SaveInvoiceAsync(second, [Shop.Line(oil, 1m)], null);
        // The two saved bills take 880001 and 880002 in turn, so the refused sale did not use up a
        // number.
        Assert.Equal(("880001", "880002"), (first.InvoiceNumber, second.InvoiceNumber));
        // Paid in full, so the bill is not credit and its status is Paid.
        Assert.Equal((false, "Paid"), (first.IsCredit, first.Status));
        Assert.Equal(0m, await Shop.StockAsync(oil.ProductId));
    }

    [Fact]
    public async Task Cancelling_a_bill_restores_stock_due_and_points_and_a_closed_bill_is_refused_every_change()
    {
        var dal = await Shop.ProductAsync("Toor dal 1kg", 150m, stock: 10m);
        var customer = (await Shop.CustomerAsync("Murugan (cancel)")).CustomerId;
        // 300 billed with 100 paid leaves a due of 200 and takes stock from 10 to 8.
        var bill = Shop.Bill(300m, 100m);
        var id = await AppServices.BillingService.SaveInvoiceAsync(bill, [Shop.Line(dal, 2m)], customer);
        Assert.Equal((8m, 200m), (await Shop.StockAsync(dal.ProductId), await Shop.DueAsync(customer)));

        await AppServices.BillingService.CancelInvoiceAsync(id, "wrong customer");

        var cancelled = (await AppServices.InvoiceRepository.GetByIdAsync(id))!;
        // Cancelling clears the balance and the credit flag. The cancel note number starts with CA
        // and is written into EditRemarks together with the reason.
        Assert.Equal(("Cancelled", 0m, false), (cancelled.Status, cancelled.BalanceAmount, cancelled.IsCredit));
        Assert.StartsWith("CA", cancelled.SupersededByInvoiceNumber);
        Assert.Equal("Cancel note " + cancelled.SupersededByInvoiceNumber + ": wrong customer", cancelled.EditRemarks);
        Assert.Equal((10m, 0m), (await Shop.StockAsync(dal.ProductId), await Shop.DueAsync(customer)));
        // The single negative due entry reverses the full 200, bringing the due back to 0.
        var reversal = (await AppServices.CustomerAmountDueHistoryRepository.GetByCustomerIdAsync(customer)).Single(h => h.ChangeAmount < 0);
        Assert.Equal((-200m, 0m, "Bill cancelled " + bill.InvoiceNumber), (reversal.ChangeAmount, reversal.BalanceAfter, reversal.Note));
        var points = (await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customer))!;
        // The 30 points earned on the 300 bill are taken back, and no active reward transaction is
        // left on the bill.
        Assert.Equal((0m, 0m), (points.PointsEarned, points.PointsBalance));
        Assert.Null(await AppServices.CustomerRewardTransactionRepository.GetActiveByInvoiceIdAsync(id));

        // Once cancelled, the bill refuses cancel, return and edit alike, each message naming its
        // status.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.BillingService.CancelInvoiceAsync(id, ""));
        Assert.Equal($"Bill {bill.InvoiceNumber} cannot be cancelled (status: Cancelled).", again.Message);
        var ret = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.BillingService.ReturnInvoiceAsync(id, ""));
        Assert.Equal($"Bill {bill.InvoiceNumber} cannot be returned (status: Cancelled).", ret.Message);
        var edit = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AppServices.BillingService.SaveInvoiceEditedAsync(Shop.Bill(150m, 150m), [Shop.Line(dal, 1m)], id, "fix"));
        Assert.Equal($"Bill {bill.InvoiceNumber} cannot be edited (status: Cancelled).", edit.Message);
        // An id with no bill gives "Bill not found."
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.BillingService.CancelInvoiceAsync(int.MaxValue, ""));
        Assert.Equal("Bill not found.", missing.Message);
        // Stock is still 10 after all the refused calls, so none of them moved stock.
        Assert.Equal(10m, await Shop.StockAsync(dal.ProductId));
    }

    [Fact]
    public async Task A_partial_return_puts_stock_back_cuts_the_due_and_refuses_more_than_was_sold()
    {
        var soap = await Shop.ProductAsync("Bath soap", 40m, stock: 10m);
        var customer = (await Shop.CustomerAsync("Selvi (return)")).CustomerId;
        // Three soaps for 120 on credit: stock 7, due 120.
        var bill = Shop.Bill(120m, 0m);
        var id = await AppServices.BillingService.SaveInvoiceAsync(bill, [Shop.Line(soap, 3m)], customer);
        var line = Assert.Single(await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(id));

        var returnNo = await AppServices.BillingService.SavePartialSalesReturnAsync(id,
            [new InvoiceItem { InvoiceItemId = line.InvoiceItemId, Quantity = 1m }], "damaged");

        Assert.StartsWith("SR", returnNo);
        Assert.Equal(8m, await Shop.StockAsync(soap.ProductId));
        Assert.Equal(80m, await Shop.DueAsync(customer));
        var afterReturn = (await AppServices.InvoiceRepository.GetByIdAsync(id))!;
        Assert.Equal(("Open", 80m), (afterReturn.Status, afterReturn.BalanceAmount));
        Assert.Equal(1m, Assert.Single(await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(id)).ReturnedQuantity);

        var tooMany = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.BillingService.SavePartialSalesReturnAsync(id,
            [new InvoiceItem { InvoiceItemId = line.InvoiceItemId, Quantity = 3m }], ""));
        // The limit is sold minus already returned: 3 - 1 = 2, so asking for 3 is refused.
        Assert.Equal("Bath soap: can return at most 2 (already returned 1 of 3).", tooMany.Message);
        var nothing = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.BillingService.SavePartialSalesReturnAsync(id,
            [new InvoiceItem { InvoiceItemId = line.InvoiceItemId, Quantity = 0m }], ""));
        // A return made only of zero quantities is refused as well.
        Assert.Equal("Enter at least one quantity to return.", nothing.Message);
        // Neither refused return changed stock.
        Assert.Equal(8m, await Shop.StockAsync(soap.ProductId));

        // The customer kept two: editing or cancelling the bill puts back only what was not returned already.
        var kept = await AppServices.BillingService.SaveInvoiceEditedAsync(Shop.Bill(80m, 0m), [Shop.Line(soap, 2m)], id, "kept two");
        // Traced: the edit puts back the 2 not yet returned and sells 2 again, 8 + 2 - 2 = 8.
        Assert.Equal(8m, await Shop.StockAsync(soap.ProductId));
        await AppServices.BillingService.SavePartialSalesReturnAsync(kept,
            [new InvoiceItem { InvoiceItemId = Assert.Single(await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(kept)).InvoiceItemId, Quantity = 1m }], "");
        await AppServices.BillingService.CancelInvoiceAsync(kept, "");
        // Returning one from the edited bill brings stock to 9, and cancelling it puts back only
        // the one not returned, so stock ends at 10.
        Assert.Equal(10m, await Shop.StockAsync(soap.ProductId));
    }

    [Fact]
    public async Task Editing_a_bill_moves_stock_due_and_points_by_the_difference()
    {
        var sugar = await Shop.ProductAsync("Sugar 1kg", 45m, stock: 10m);
        var customer = (await Shop.CustomerAsync("Ravi (edit)")).CustomerId;
        // Four bags for 180 on credit: stock 6, due 180, 18 points.
        var oldId = await AppServices.BillingService.SaveInvoiceAsync(Shop.Bill(180m, 0m), [Shop.Line(sugar, 4m)], customer);

        await AppServices.BillingService.SaveInvoiceEditedAsync(Shop.Bill(90m, 0m), [Shop.Line(sugar, 2m)], oldId, "two bags returned at counter");

        // Traced: the edit puts back 4 and takes 2, 6 + 4 - 2 = 8. The due becomes 90, and points
        // drop to 90/10 = 9.
        Assert.Equal(8m, await Shop.StockAsync(sugar.ProductId));
        Assert.Equal(90m, await Shop.DueAsync(customer));
        Assert.Equal(9m, (await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customer))!.PointsBalance);
    }
}
