using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests.Services;

/// <summary>Closing a day from that day's bills through AppServices.DayClosingService.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class DayClosingServiceTests
{
    private static readonly DateTime Day = new(2001, 2, 3);

    /// <summary>Saves a bill through BillingService and moves it onto <see cref="Day"/>.</summary>
    private static async Task<int> BillOnDayAsync(decimal amount, decimal paid, string? mode)
    {
        var id = await AppServices.BillingService.SaveInvoiceAsync(
            Shop.Bill(amount, paid, mode == null ? null : await Shop.PaymentModeIdAsync(mode)), [Shop.AdhocLine("Counter sale", amount)], null);
        ShopDatabase.Exec($"UPDATE Invoices SET CreatedDate = '2001-02-03 11:00:00' WHERE InvoiceId = {id}");
        return id;
    }

    private static int EditAuditCount(int closingId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM DayClosingEdits WHERE ClosingId = " + closingId;
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    [Fact]
    public async Task A_day_is_closed_from_its_bills_with_cash_counted_against_the_expected_cash()
    {
        await AppServices.DayClosingService.SaveAsync(new DayClosing { BusinessDate = Day.AddDays(-1), Count500 = 2 }, userId: 1);
        await BillOnDayAsync(200m, 200m, "Cash");
        await BillOnDayAsync(150m, 150m, "Card");
        await BillOnDayAsync(120m, 120m, "UPI");
        await BillOnDayAsync(300m, 0m, "Cash");  // on credit
        await BillOnDayAsync(80m, 80m, null);    // no mode recorded: cash
        await AppServices.BillingService.CancelInvoiceAsync(await BillOnDayAsync(999m, 999m, "Cash"), "");

        var (summary, opening, existing) = await AppServices.DayClosingService.LoadForDateAsync(Day);

        Assert.Null(existing);
        Assert.Equal(1000m, opening); // the previous day's cash in hand
        Assert.Equal((850m, 280m, 150m, 120m, 300m, 5),
            (summary.TotalSales, summary.CashSales, summary.CardSales, summary.UpiSales, summary.CreditSales, summary.TotalBills));

        var closing = new DayClosing
        {
            BusinessDate = Day, OpeningBalance = opening, TotalSales = summary.TotalSales, CashSales = summary.CashSales,
            CardSales = summary.CardSales, UpiSales = summary.UpiSales, CreditSales = summary.CreditSales, TotalBills = summary.TotalBills,
            Count500 = 2, Count200 = 1, Count50 = 1, Count10 = 2, Count2 = 2, Count1 = 1, ClosingNotes = "short by 5"
        };
        await AppServices.DayClosingService.SaveAsync(closing, userId: 1);

        var (_, _, saved) = await AppServices.DayClosingService.LoadForDateAsync(Day);
        Assert.NotNull(saved);
        Assert.Equal((closing.ClosingId, 1275m, 1280m, -5m, 850m, 5, "short by 5"),
            (saved!.ClosingId, saved.CashInHand, saved.ExpectedCash, saved.CashDifference, saved.TotalSales, saved.TotalBills, saved.ClosingNotes));
    }

    [Fact]
    public async Task Editing_a_saved_closing_needs_a_reason_and_is_recorded()
    {
        var day = new DateTime(2001, 3, 9);
        var closing = await AppServices.DayClosingService.SaveAsync(new DayClosing { BusinessDate = day, CashSales = 100m, Count100 = 1 }, userId: 1);
        Assert.True(closing.ClosingId > 0);

        closing.Count100 = 0;
        closing.Count50 = 2;
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.DayClosingService.SaveAsync(closing, 1, "  "));
        Assert.Equal("Please enter a reason for editing today's day closing.", ex.Message);
        Assert.Equal(0, EditAuditCount(closing.ClosingId));

        await AppServices.DayClosingService.SaveAsync(closing, 1, "recounted");

        var (_, _, saved) = await AppServices.DayClosingService.LoadForDateAsync(day);
        Assert.Equal((closing.ClosingId, 100m, 0m), (saved!.ClosingId, saved.CashInHand, saved.CashDifference));
        Assert.Equal(1, EditAuditCount(closing.ClosingId));
    }
}
