/*
 * Exercises the units, HSN and payment-mode list screens and their add/edit dialogs. Each test
 * shows the list form and arms a Ui.OnOpen handler that fills the dialog's named controls and
 * clicks its OK or Save button. The dialog is opened with ClickCell on the ColEdit column: row 0
 * adds a new entry, and the row found by RowOf edits that entry. The test then waits for the grid
 * to reflect the change before checking the repository. The validation tests read Ui.Messages and
 * check that DialogResult stays None, meaning the dialog was not accepted.
 */
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class UnitHsnPaymentFormsTests
{
    [Fact]
    public void A_unit_is_added_and_edited_from_the_units_list()
    {
        Ui.Run(async () =>
        {
            using var form = new UnitsForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgUnits");
            // ClickCell on row 0 needs the grid to be loaded first.
            await Ui.Until(() => grid.Rows.Count > 0);

            Ui.OnOpen<AddMeasureUnitForm>(f =>
            {
                // The code is typed in lower case; the wait below looks for "KGS", so the saved
                // code is upper-cased.
                Get<TextBox>(f, "_txtCode").Text = "kgs";
                Get<TextBox>(f, "_txtName").Text = "Kilogram";
                Get<Button>(f, "_btnOk").PerformClick();
            });
            ClickCell(grid, "ColEdit", 0);
            // RowOf returns a positive index once the new unit appears below row 0.
            await Ui.Until(() => RowOf(grid, "Code", "KGS") > 0);

            Ui.OnOpen<AddMeasureUnitForm>(f =>
            {
                Get<TextBox>(f, "_txtName").Text = "Kilograms";
                // Clearing Active here is what makes IsActive false in the final check.
                Get<CheckBox>(f, "_chkActive").Checked = false;
                Get<Button>(f, "_btnOk").PerformClick();
            });
            ClickCell(grid, "ColEdit", RowOf(grid, "Code", "KGS"));
            await Ui.Until(() => RowOf(grid, "Name", "Kilograms") > 0);

            // Single also proves that the edit changed the existing KGS row rather than adding a
            // second one.
            var unit = (await AppServices.MeasureUnitRepository.GetAllOrderedAsync()).Single(u => u.Code == "KGS");
            Assert.Equal(("Kilograms", false), (unit.Name, unit.IsActive));
        });
    }

    [Fact]
    public void The_unit_and_payment_mode_dialogs_refuse_an_empty_code_or_name()
    {
        Ui.Run(() =>
        {
            using var unit = new AddMeasureUnitForm("Add unit");
            unit.Show();
            // OK is clicked with every field empty, so each dialog should refuse.
            Get<Button>(unit, "_btnOk").PerformClick();
            using var mode = new AddPaymentModeForm("Add payment mode");
            mode.Show();
            Get<Button>(mode, "_btnOk").PerformClick();

            // The exact sequence shows that the unit dialog and then the payment-mode dialog each
            // reported one message, and nothing else was reported.
            Assert.Equal(new[] { "Enter a unit code (e.g. KG, PCS).", "Enter a name." }, Ui.Messages);
            Assert.Equal((DialogResult.None, DialogResult.None), (unit.DialogResult, mode.DialogResult));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void An_hsn_code_is_added_edited_and_deleted_from_the_hsn_list()
    {
        Ui.Run(async () =>
        {
            using var form = new HsnForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgHsn");
            await Ui.Until(() => grid.Rows.Count > 0);

            Ui.OnOpen<AddHsnForm>(f =>
            {
                Get<TextBox>(f, "_txtCode").Text = "1006";
                Get<TextBox>(f, "_txtDescription").Text = "Rice";
                // 2.5 CGST plus 2.5 SGST; IGST is never set here, yet 5 is expected below, so the
                // dialog derives it as their sum.
                Get<NumericUpDown>(f, "_numCgst").Value = 2.5m;
                Get<NumericUpDown>(f, "_numSgst").Value = 2.5m;
                Get<Button>(f, "_btnSave").PerformClick();
            });
            ClickCell(grid, "ColEdit", 0);
            await Ui.Until(() => RowOf(grid, "Code", "1006") > 0);
            var added = await AppServices.HsnCodeRepository.FindByCodeAsync("1006");
            Assert.Equal(("Rice", 2.5m, 2.5m, 5m), (added!.Description, added.CgstPercent, added.SgstPercent, added.IgstPercent));

            Ui.OnOpen<AddHsnForm>(f =>
            {
                Get<TextBox>(f, "_txtDescription").Text = "Rice, broken";
                Get<Button>(f, "_btnSave").PerformClick();
            });
            ClickCell(grid, "ColEdit", RowOf(grid, "Code", "1006"));
            await Ui.Until(() => RowOf(grid, "Description", "Rice, broken") > 0);

            ClickCell(grid, "ColDelete", RowOf(grid, "Code", "1006"));
            // RowOf returns a negative value once no row has that code.
            await Ui.Until(() => RowOf(grid, "Code", "1006") < 0);
            Assert.Null(await AppServices.HsnCodeRepository.FindByCodeAsync("1006"));
        });
    }

    [Fact]
    public void The_hsn_screen_refuses_an_empty_or_repeated_code()
    {
        Ui.Run(async () =>
        {
            // Seeds 0402 directly so that the second dialog's save hits the duplicate check.
            await AppServices.HsnCodeRepository.InsertAsync(new HsnCode { Code = "0402", Description = "Milk powder", IsActive = true });
            using var dialog = new AddHsnForm("Add HSN");
            dialog.Show();
            // Saving the empty dialog gives the first expected message, "Enter an HSN code."
            Get<Button>(dialog, "_btnSave").PerformClick();
            Assert.Equal(DialogResult.None, dialog.DialogResult);

            using var form = new HsnForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgHsn");
            await Ui.Until(() => RowOf(grid, "Code", "0402") > 0);
            Ui.OnOpen<AddHsnForm>(f =>
            {
                Get<TextBox>(f, "_txtCode").Text = "0402";
                Get<Button>(f, "_btnSave").PerformClick();
            });
            ClickCell(grid, "ColEdit", 0);
            // Two messages are expected: the empty-code refusal from the standalone dialog and the
            // duplicate refusal from the grid's dialog.
            await Ui.Until(() => Ui.Messages.Count == 2);

            Assert.Equal(new[] { "Enter an HSN code.", "HSN code '0402' already exists." }, Ui.Messages);
            // The refused duplicate must leave exactly one 0402 row.
            Assert.Single(await AppServices.HsnCodeRepository.GetAllOrderedAsync(), h => h.Code == "0402");
        });
    }

    [Fact]
    public void A_payment_mode_is_added_and_deactivated()
    {
        var name = Shop.Unique("Wallet");
        Ui.Run(async () =>
        {
            using var form = new PaymentModeForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgModes");
            // More than one row means entries exist beyond row 0, which is used to add.
            await Ui.Until(() => grid.Rows.Count > 1);

            Ui.OnOpen<AddPaymentModeForm>(dialog =>
            {
                Get<TextBox>(dialog, "_txtName").Text = name;
                Get<NumericUpDown>(dialog, "_numFee").Value = 1.5m;
                Get<Button>(dialog, "_btnOk").PerformClick();
            });
            ClickCell(grid, "ColEdit", 0);
            await Ui.Until(() => RowOf(grid, "Name", name) > 0);

            // On this screen ColDelete deactivates the mode rather than removing it; the grid then
            // shows "No" in IsActive.
            ClickCell(grid, "ColDelete", RowOf(grid, "Name", name));
            await Ui.Until(() => (string)grid.Rows[RowOf(grid, "Name", name)].Cells["IsActive"].Value == "No");
        });

        // The test method is void, so the repository is read synchronously after Ui.Run returns.
        var mode = AppServices.PaymentModeRepository.GetAllOrderedAsync().GetAwaiter().GetResult().Single(m => m.Name == name);
        Assert.Equal((1.5m, false), (mode.FeePercent, mode.IsActive));
        // The inactive mode must be left out of the active list.
        Assert.DoesNotContain(AppServices.PaymentModeRepository.GetActiveOrderedAsync().GetAwaiter().GetResult(), m => m.Name == name);
    }
}
