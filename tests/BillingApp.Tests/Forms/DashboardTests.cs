using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormsTestKit;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class DashboardTests
{
    [Fact]
    public async Task The_dashboard_shows_the_days_sales_and_opens_the_days_bills()
    {
        var tea = await NewProductAsync("Tea powder", 20, 90);
        var bill = await SellAsync(tea, 2);
        var today = await AppServices.DayClosingRepository.GetSalesSummaryForDateAsync(DateTime.Today);

        Ui.Run(async () =>
        {
            using var dashboard = new DashboardForm(new User { UserId = 1, Username = "owner" });
            dashboard.Show();
            await Ui.Until(() => All<Panel>(dashboard).Any(p => Equals(p.Tag, "Top products this month")));
            var sales = All<Panel>(dashboard).First(p => Equals(p.Tag, "Today's sales"));
            var texts = sales.Controls.Cast<Label>().Select(l => l.Text).ToList();
            Assert.Contains($"₹{today.TotalSales:N2}", texts);
            Assert.Contains($"{today.TotalBills} bills", texts);

            var opened = false;
            Ui.OnOpen<DashboardDetailForm>(detail =>
            {
                opened = Grid(detail).Rows.Cast<DataGridViewRow>().Any(r => Equals(r.Cells["Bill"].Value, bill.InvoiceNumber));
                detail.Close();
            });
            InvokeClick(sales);
            Assert.True(opened);
        });
    }

    private static void InvokeClick(Control card) =>
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(card, new object[] { EventArgs.Empty });
}
