/*
 * Checks that a sale shows on the dashboard's Today's sales card and that clicking the card lists
 * that bill. TodaysSalesAsync opens a dashboard and parses the card's labels. The test reads the
 * card before and after one sale, so sales already in the shared database do not change the
 * result.
 */
using System.Globalization;
using BillingApp.Forms;
using BillingApp.Models;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class DashboardTests
{
    /// <summary>Opens the dashboard and reads its "Today's sales" card: the amount and the bill count.</summary>
    private static async Task<(decimal Sales, int Bills, Panel Card)> TodaysSalesAsync(DashboardForm dashboard)
    {
        dashboard.Show();
        // The top products panel appearing is taken as the sign that the cards are built.
        await Ui.Until(() => All<Panel>(dashboard).Any(p => Equals(p.Tag, "Top products this month")));
        var card = All<Panel>(dashboard).First(p => Equals(p.Tag, "Today's sales"));
        var texts = card.Controls.Cast<Label>().Select(l => l.Text).ToList();
        // The amount label starts with the rupee sign. The rest is parsed in the current culture
        // with thousands separators allowed, so "₹1,250.00" gives 1250.
        var sales = decimal.Parse(texts.First(t => t.StartsWith("₹")).Substring(1), NumberStyles.Number, CultureInfo.CurrentCulture);
        // The count is the number before " bills", so "3 bills" gives 3.
        var bills = int.Parse(texts.First(t => t.EndsWith(" bills")).Split(' ')[0], NumberStyles.Number, CultureInfo.CurrentCulture);
        return (sales, bills, card);
    }

    [Fact]
    public async Task The_dashboard_shows_the_days_sales_and_opens_the_days_bills()
    {
        var owner = new User { UserId = 1, Username = "owner" };
        var tea = await Shop.ProductAsync(Shop.Unique("Tea powder"), 90, 20);

        Ui.Run(async () =>
        {
            (decimal Sales, int Bills, Panel) before;
            using (var dashboard = new DashboardForm(owner))
                before = await TodaysSalesAsync(dashboard);
            // Selling two units adds one bill. The expected rise of 180 is two units at 90.
            var bill = await Shop.SellAsync(tea, 2);

            using var again = new DashboardForm(owner);
            var (sales, bills, card) = await TodaysSalesAsync(again);
            Assert.Equal((before.Sales + 180, before.Bills + 1), (sales, bills));

            var opened = false;
            // Registered before the card click, the handler checks the detail grid for the new
            // bill's invoice number.
            Ui.OnOpen<DashboardDetailForm>(detail =>
            {
                opened = Grid(detail).Rows.Cast<DataGridViewRow>().Any(r => Equals(r.Cells["Bill"].Value, bill.InvoiceNumber));
                detail.Close();
            });
            Click(card);
            Assert.True(opened);
        });
    }
}
