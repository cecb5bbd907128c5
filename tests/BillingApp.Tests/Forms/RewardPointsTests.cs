/*
 * Checks that reward points earned on a sale show on the reward points screen. The screen must
 * show them both as the customer's available balance and as an "Earn" row in the history grid. The
 * balance is read from the repository first and then compared with the label and the history row.
 */
using BillingApp.Forms;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class RewardPointsTests
{
    [Fact]
    public async Task Points_earned_on_a_bill_show_as_the_balance_and_in_the_history()
    {
        var customer = await Shop.CustomerAsync(Shop.Unique("Priya"));
        var ghee = await Shop.ProductAsync(Shop.Unique("Ghee"), 300, 50);
        var bill = await Shop.SellAsync(ghee, 1, customer.CustomerId);
        // Points are earned by the sale itself, so a positive balance proves they were credited
        // before the screen is opened.
        var balance = (await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customer.CustomerId))!.PointsBalance;
        Assert.True(balance > 0);

        Ui.Run(async () =>
        {
            using var form = new RewardPointsForm();
            form.Show();
            // The customer picker is found by being a drop-down list placed directly on a tab
            // page.
            var customers = All<ComboBox>(form).First(c => c.DropDownStyle == ComboBoxStyle.DropDownList && c.Parent is TabPage);
            await Ui.Until(() => customers.Items.Count > 0);
            customers.SelectedValue = customer.CustomerId;
            var label = All<Label>(form).First(l => l.Text.StartsWith("Available Points"));
            // The label shows the balance with thousand separators (N0), so 1234 points would read
            // "Available Points: 1,234".
            await Ui.Until(() => label.Text == $"Available Points: {balance:N0}");

            var history = All<DataGridView>(form).Single();
            // The history row for this invoice must carry an "Earn" entry whose points match the
            // whole balance, since this new customer has no other entries.
            await Ui.Until(() => history.Rows.Cast<DataGridViewRow>().Any(r =>
                Equals(r.Cells["InvoiceNumber"].Value, bill.InvoiceNumber) && Equals(r.Cells["EntryType"].Value, "Earn")
                && Equals(r.Cells["PointsDelta"].Value, balance.ToString("N0"))));
        });
    }
}
