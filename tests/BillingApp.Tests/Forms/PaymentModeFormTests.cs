using BillingApp.Forms;
using BillingApp.Services;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class PaymentModeFormTests
{
    [Fact]
    public void A_payment_mode_is_added_and_deactivated()
    {
        var name = "Wallet " + Environment.TickCount % 100000;
        Ui.Answer = DialogResult.Yes;
        Ui.Run(async () =>
        {
            using var form = new PaymentModeForm();
            form.Show();
            var grid = FormParts.Get<DataGridView>(form, "dgModes");
            await Ui.Until(() => grid.Rows.Count > 1);

            Ui.OnOpen<AddPaymentModeForm>(dialog =>
            {
                FormParts.Get<TextBox>(dialog, "_txtName").Text = name;
                FormParts.Get<NumericUpDown>(dialog, "_numFee").Value = 1.5m;
                FormParts.Get<Button>(dialog, "_btnOk").PerformClick();
            });
            FormParts.ClickCell(grid, "ColEdit", 0);
            await Ui.Until(() => FormParts.RowOf(grid, "Name", name) > 0);

            FormParts.ClickCell(grid, "ColDelete", FormParts.RowOf(grid, "Name", name));
            await Ui.Until(() => (string)grid.Rows[FormParts.RowOf(grid, "Name", name)].Cells["IsActive"].Value == "No");
        });

        var all = AppServices.PaymentModeRepository.GetAllOrderedAsync().GetAwaiter().GetResult();
        var mode = all.Single(m => m.Name == name);
        Assert.Equal(1.5m, mode.FeePercent);
        Assert.False(mode.IsActive);
        Assert.DoesNotContain(AppServices.PaymentModeRepository.GetActiveOrderedAsync().GetAwaiter().GetResult(), m => m.Name == name);
    }
}
