/*
 * Exercises the customer list and its edit dialog with the same UI helpers: a customer is added
 * and edited through grid clicks, the edit icon is checked against a sorted grid, and the mobile
 * number rules are tested. The stored results are read back from the customer repository.
 */
using BillingApp.Forms;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class CustomerFormsTests
{
    [Fact]
    public void A_customer_is_added_and_edited_from_the_customer_list()
    {
        Ui.Run(async () =>
        {
            using var form = new CustomerForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgCustomers");
            await Ui.Until(() => grid.Rows.Count > 0);

            // The phone is typed with a country code and spaces. The list shows it as the ten
            // digits 9840012345, which is also the key used to find the customer later.
            Ui.OnOpen<CustomerEditForm>(f =>
            {
                Get<TextBox>(f, "txtName").Text = "Meena";
                Get<TextBox>(f, "txtPhone").Text = "+91 98400 12345";
                Get<TextBox>(f, "txtBlock").Text = "B-4";
                Get<NumericUpDown>(f, "numAmountDue").Value = 150;
                Get<Button>(f, "btnSave").PerformClick();
            });
            // The edit cell of row 0 adds a new customer.
            ClickCell(grid, "ColEdit", 0);
            await Ui.Until(() => RowOf(grid, "Phone", "9840012345") > 0);

            Ui.OnOpen<CustomerEditForm>(f =>
            {
                Get<TextBox>(f, "txtBlock").Text = "C-7";
                Get<Button>(f, "btnSave").PerformClick();
            });
            ClickCell(grid, "ColEdit", RowOf(grid, "Phone", "9840012345"));
            // The Name column joins the name to the block, so "Meena - C-7" appearing proves the
            // block edit was saved.
            await Ui.Until(() => RowOf(grid, "Name", "Meena - C-7") > 0);

            // Sorted by name (Z to A), the add row leaves the top: the edit icon of row 0 opens the customer shown there.
            grid.Sort(grid.Columns["Name"], System.ComponentModel.ListSortDirection.Descending);
            string? name = null;
            Ui.OnOpen<CustomerEditForm>(f => { name = Get<TextBox>(f, "txtName").Text; f.Close(); });
            ClickCell(grid, "ColEdit", 0);
            await Ui.Until(() => name != null);
            // The dialog's name is compared with the customer whose id sits in row 0, which proves
            // the click follows the sorted row.
            Assert.Equal((await AppServices.CustomerRepository.GetByIdAsync((int)grid.Rows[0].Cells["CustomerId"].Value))!.Name, name);

            var saved = await AppServices.CustomerRepository.GetByPhoneAsync("9840012345");
            // AmountDue 150 from the add survives the edit, which changed only the block.
            Assert.Equal(("Meena", "C-7", 150m), (saved!.Name, saved.BlockNumber, saved.AmountDue));
        });
    }

    [Fact]
    public void The_customer_dialog_refuses_a_missing_or_malformed_mobile_number()
    {
        Ui.Run(async () =>
        {
            // The dialog opens with the name Ravi and an empty phone.
            using var dialog = new CustomerEditForm(null, "Ravi", "");
            dialog.Show();
            var save = Get<Button>(dialog, "btnSave");
            Get<TextBox>(dialog, "txtBlock").Text = "A-1";
            save.PerformClick();
            Get<TextBox>(dialog, "txtPhone").Text = "12345";
            // "12345" has five digits, which gives the second message with its digit count.
            save.PerformClick();

            Assert.Equal(new[] { "Phone number is required.", "Mobile number must be 10 digits. You entered 5 digits." }, Ui.Messages);
            // No customer named Ravi exists after both refusals.
            Assert.DoesNotContain(await AppServices.CustomerRepository.SearchAsync("Ravi"), c => c.Name == "Ravi");
        });
    }
}
