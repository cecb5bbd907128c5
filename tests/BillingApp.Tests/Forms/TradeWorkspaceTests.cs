/*
 * Drives the trade workspace screens end to end on the UI thread. Each test opens a
 * TradeWorkspaceForm for a named screen and arms a handler for the dialog that its "New" button
 * opens. It then clicks New and waits until the grid lists the saved row. After Ui.Run, the
 * repositories are queried directly to check stock, dues, or that a refused voucher left no row.
 * OnEditor funnels editor failures into a list that each test checks with Assert.Empty. Names are
 * made unique so lookups against the shared database match only this run's rows.
 */
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

/// <summary>
/// Tests in this xUnit collection share its fixture and are not run in parallel with each other.
/// </summary>
[Collection(ShopDatabaseCollection.Name)]
public class TradeWorkspaceTests
{
    /// <summary>Runs <paramref name="fill"/> on the next document editor that opens; its errors come back through <paramref name="errors"/>.</summary>
    private static void OnEditor(List<Exception> errors, Func<TradeDocEditorForm, Task> fill) =>
        Ui.OnOpen<TradeDocEditorForm>(async editor =>
        {
            try
            {
                // Waits until every combo box in the editor has items, so the handler's Select
                // calls on Party and Product have entries to pick.
                await Ui.Until(() => All<ComboBox>(editor).All(c => c.Items.Count > 0));
                await fill(editor);
            }
            catch (Exception ex)
            {
                // Records the failure for the test's Assert.Empty, then closes the editor so the
                // test does not stay on an open dialog.
                errors.Add(ex);
                editor.Close();
            }
        });

    [Fact]
    public async Task A_supplier_and_a_purchase_bill_from_them_raise_stock_and_their_due_and_the_ledger_shows_the_bill()
    {
        var supplier = Shop.Unique("Sri Traders");
        // Opening stock is 10, which the final check expects to become 15 after the 5-unit
        // purchase.
        var dal = await Shop.ProductAsync(Shop.Unique("Toor dal"), 120, 10);
        var errors = new List<Exception>();

        Ui.Run(async () =>
        {
            using (var master = new TradeWorkspaceForm("BizSuppliers"))
            {
                master.Show();
                await Ui.Until(() => Grid(master).DataSource != null);
                // The handler is armed before New is clicked because the editor opens during
                // PerformClick.
                Ui.OnOpen<SupplierEditForm>(edit =>
                {
                    Field<TextBox>(edit, "Name *").Text = supplier;
                    Field<TextBox>(edit, "Phone *").Text = "98400 12345";
                    Button(edit, "Save").PerformClick();
                });
                Button(master, "New").PerformClick();
                // The supplier must be saved and listed before the purchase screen opens, so that
                // its Party combo can offer this supplier.
                await Ui.Until(() => Rows(Grid(master)).Any(r => Equals(r["Name"], supplier)));
            }

            using (var purchase = new TradeWorkspaceForm("BizPurchaseBill"))
            {
                purchase.Show();
                OnEditor(errors, editor =>
                {
                    Select(Field<ComboBox>(editor, "Party"), supplier);
                    Select(Field<ComboBox>(editor, "Product"), dal.ProductName);
                    // 5 units at rate 100 make a 500 bill, the amount later expected both as the
                    // ledger credit and as the supplier's due.
                    Field<NumericUpDown>(editor, "Qty").Value = 5;
                    Field<NumericUpDown>(editor, "Rate").Value = 100;
                    Button(editor, "Add line").PerformClick();
                    Field<TextBox>(editor, "Reference").Text = "INV-77";
                    Button(editor, "Save").PerformClick();
                    return Task.CompletedTask;
                });
                Button(purchase, "New").PerformClick();
                // Matching on both the reference and the party name confirms that the bill was
                // saved against this supplier.
                await Ui.Until(() => Rows(Grid(purchase)).Any(r => Equals(r["RefNumber"], "INV-77") && Equals(r["PartyName"], supplier)));
            }

            using (var ledger = new TradeWorkspaceForm("BizSupplierLedger"))
            {
                ledger.Show();
                var party = Field<ComboBox>(ledger, "Supplier");
                await Ui.Until(() => party.Items.Count > 0);
                Select(party, supplier);
                Button(ledger, "Refresh").PerformClick();
                // A row whose Particular starts with "Purchase " and whose Credit is 500 (5 × 100)
                // is the purchase bill in the supplier's ledger.
                await Ui.Until(() => Rows(Grid(ledger)).Any(r => r["Particular"].ToString()!.StartsWith("Purchase ") && Shop.Number(r["Credit"]) == 500));
            }
        });

        Assert.Empty(errors);
        // 10 opening units plus the 5 bought gives 15.
        Assert.Equal(15, (await AppServices.ProductRepository.GetByIdAsync(dal.ProductId))!.StockQuantity);
        // The unique supplier name makes the search return this supplier as Rows[0].
        var suppliers = await AppServices.TradeRepository.LoadAsync(TradeScreenCatalog.Get("BizSuppliers"), new TradeFilter { Search = supplier });
        Assert.Equal(500, Shop.Number(suppliers.Rows[0]["AmountDue"]));
    }

    [Fact]
    public async Task A_customer_receipt_lowers_their_due_and_is_listed()
    {
        // The customer starts owing 500, so a 200 receipt should leave 300.
        var customer = await Shop.CustomerAsync(Shop.Unique("Ravi"), due: 500);
        var errors = new List<Exception>();

        Ui.Run(async () =>
        {
            using var receipts = new TradeWorkspaceForm("BizCustomerReceipt");
            receipts.Show();
            OnEditor(errors, editor =>
            {
                Select(Field<ComboBox>(editor, "Party"), customer.Name);
                Field<NumericUpDown>(editor, "Amount").Value = 200;
                Button(editor, "Save").PerformClick();
                return Task.CompletedTask;
            });
            Button(receipts, "New").PerformClick();
            await Ui.Until(() => Rows(Grid(receipts)).Any(r => Equals(r["PartyName"], customer.Name) && Shop.Number(r["TotalAmount"]) == 200));
        });

        Assert.Empty(errors);
        Assert.Equal(300, (await AppServices.CustomerRepository.GetByIdAsync(customer.CustomerId))!.AmountDue);
    }

    [Fact]
    public async Task A_voucher_dated_inside_the_locked_books_is_refused()
    {
        // The lock date is 400 days back, so a voucher dated one day earlier falls inside the
        // locked books.
        var lockedUntil = DateTime.Today.AddDays(-400);
        var expense = Shop.Unique("Rent");
        var errors = new List<Exception>();

        Ui.Run(async () =>
        {
            using (var year = new TradeWorkspaceForm("BizFinancialYear"))
            {
                year.Show();
                var month = Field<ComboBox>(year, "Year starts in");
                await Ui.Until(() => month.SelectedIndex >= 0);
                // Single also asserts that the screen has exactly one checkbox, which is ticked
                // before the lock date is set.
                All<CheckBox>(year).Single().Checked = true;
                Field<DateTimePicker>(year, "Date").Value = lockedUntil;
                Button(year, "Save").PerformClick();
                // Waiting for the confirmation makes sure the lock is stored before a voucher is
                // tried against it.
                await Ui.Until(() => Ui.Messages.Contains("Financial year saved."));
            }

            using var vouchers = new TradeWorkspaceForm("BizExpense");
            vouchers.Show();
            OnEditor(errors, async editor =>
            {
                // One day before the lock date, so the date is inside the locked period.
                Field<DateTimePicker>(editor, "Date").Value = lockedUntil.AddDays(-1);
                Field<TextBox>(editor, "Name").Text = expense;
                Field<NumericUpDown>(editor, "Amount").Value = 1000;
                Button(editor, "Save").PerformClick();
                // After the refusal message, the handler closes the editor itself.
                await Ui.Until(() => Ui.Messages.Contains("That date is inside the locked financial year."));
                editor.Close();
            });
            Button(vouchers, "New").PerformClick();
        });

        Assert.Empty(errors);
        // The date window runs from 10 days before the lock date to today, which covers the
        // attempted voucher date, so zero rows proves nothing was saved.
        var saved = await AppServices.TradeRepository.LoadAsync(TradeScreenCatalog.Get("BizExpense"),
            new TradeFilter { From = lockedUntil.AddDays(-10), To = DateTime.Today, Search = expense });
        Assert.Equal(0, saved.Rows.Count);
    }
}
