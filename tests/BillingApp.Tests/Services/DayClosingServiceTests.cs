/*
 * Tests how DayClosingService builds a day's summary from its bills and how it saves a closing
 * with counted notes. Bills are saved through BillingService and then backdated onto one fixed
 * past date, so bills from other tests, stamped with the current time, stay out of the totals.
 * LoadForDateAsync gives the summary, the opening cash and any closing already saved; SaveAsync
 * stores the counted closing.
 */
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests.Services;

/// <summary>The rules of closing a day from that day's bills, through AppServices.DayClosingService.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class DayClosingServiceTests
{
    /// <summary>
    /// A fixed past date, kept apart from the bills other tests create today.
    /// </summary>
    private static readonly DateTime Day = new(2001, 2, 3);

    /// <summary>Saves a bill through BillingService and moves it onto <see cref="Day"/> (or the given time).</summary>
    private static async Task<int> BillOnDayAsync(decimal amount, decimal paid, string? mode, string at = "2001-02-03 11:00:00")
    {
        var id = await AppServices.BillingService.SaveInvoiceAsync(
            Shop.Bill(amount, paid, mode == null ? null : await Shop.PaymentModeIdAsync(mode)), [Shop.AdhocLine("Counter sale", amount)], null);
        // Saving stamps the current time, so CreatedDate is rewritten with plain SQL to move the
        // bill onto the chosen day.
        Shop.Backdate(id, at);
        return id;
    }

    [Fact]
    public async Task A_day_is_closed_from_its_bills_by_payment_mode_and_credit_with_cash_counted_against_the_expected_cash()
    {
        // Closes the previous day with two 500 notes; that 1000 becomes this day's opening.
        await AppServices.DayClosingService.SaveAsync(new DayClosing { BusinessDate = Day.AddDays(-1), Count500 = 2 }, userId: 1);
        var onAccount = "Credit " + Shop.Tag();
        // A new mode named apart from Cash, Card and UPI; a fully paid bill on it still counts as
        // credit below.
        await AppServices.PaymentModeRepository.InsertAsync(new PaymentMode { Name = onAccount });
        await BillOnDayAsync(200m, 200m, "Cash");
        await BillOnDayAsync(150m, 150m, "Card");
        await BillOnDayAsync(120m, 120m, "UPI");
        await BillOnDayAsync(300m, 0m, "Cash");     // on credit
        await BillOnDayAsync(30m, 25m, "Cash");     // part paid: credit
        await BillOnDayAsync(40m, 40m, onAccount);  // paid on an on-account mode: credit
        await BillOnDayAsync(80m, 80m, null);       // no mode recorded: cash
        // The cancelled and returned bills are left out of the totals and the bill count.
        await AppServices.BillingService.CancelInvoiceAsync(await BillOnDayAsync(999m, 999m, "Cash"), "");
        await AppServices.BillingService.ReturnInvoiceAsync(await BillOnDayAsync(888m, 888m, "Cash"), "");
        // Five seconds into the next day, so it falls outside Day.
        await BillOnDayAsync(1000m, 1000m, "Cash", at: "2001-02-04 00:00:05"); // the next day

        var (summary, opening, existing) = await AppServices.DayClosingService.LoadForDateAsync(Day);

        Assert.Null(existing);
        Assert.Equal(1000m, opening); // the previous day's cash in hand
        // Traced: total 200+150+120+300+30+40+80 = 920; cash 200+80 = 280; credit 300+30+40 = 370;
        // seven bills.
        Assert.Equal((920m, 280m, 150m, 120m, 370m, 7),
            (summary.TotalSales, summary.CashSales, summary.CardSales, summary.UpiSales, summary.CreditSales, summary.TotalBills));

        // Counted cash is 2×500 + 200 + 50 + 2×10 + 2×2 + 1 = 1275.
        var closing = new DayClosing
        {
            BusinessDate = Day, OpeningBalance = opening, TotalSales = summary.TotalSales, CashSales = summary.CashSales,
            CardSales = summary.CardSales, UpiSales = summary.UpiSales, CreditSales = summary.CreditSales, TotalBills = summary.TotalBills,
            Count500 = 2, Count200 = 1, Count50 = 1, Count10 = 2, Count2 = 2, Count1 = 1, ClosingNotes = "short by 5"
        };
        // The saved closing's id is set on this object, and the load below matches it.
        await AppServices.DayClosingService.SaveAsync(closing, userId: 1);

        var (_, _, saved) = await AppServices.DayClosingService.LoadForDateAsync(Day);
        Assert.NotNull(saved);
        // Expected cash is the 1000 opening plus 280 cash sales, 1280; counted 1275 minus expected
        // 1280 gives a difference of -5.
        Assert.Equal((closing.ClosingId, 1275m, 1280m, -5m, 920m, 7, "short by 5"),
            (saved!.ClosingId, saved.CashInHand, saved.ExpectedCash, saved.CashDifference, saved.TotalSales, saved.TotalBills, saved.ClosingNotes));
    }
}
