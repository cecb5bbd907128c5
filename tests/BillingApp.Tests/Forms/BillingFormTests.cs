/*
 * UI tests of BillingForm, driven through its named controls and shortcut keys: F6 saves, F4
 * holds, F12 recalls and Ctrl+N opens another bill tab. SeedAsync, shared with
 * BillReportFormTests, writes a cashier, two 5%-GST products and a customer whose names carry the
 * Shop.Tag value. The other helpers open the form, add products and pick customers. Modal dialogs
 * are handled by Ui.OnOpen handlers registered before the action that opens them, and results are
 * checked afterwards through the repositories. The last test renders a thermal receipt preview
 * without the form.
 */
using System.ComponentModel;
using System.Reflection;
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class BillingFormTests
{
    /// <summary>A cashier, two products (5% GST, prices inclusive) and a customer in the shop database, GST on.</summary>
    internal static async Task<(User User, Product Rice, Product Sugar, Customer Customer)> SeedAsync()
    {
        var tag = Shop.Tag();
        // REPLACE INTO turns GST on whether or not the setting row already exists; the tax splits
        // the tests expect rely on it.
        ShopDatabase.Exec("REPLACE INTO AppSettings (SettingKey, SettingValue) VALUES ('GSTIncludeInCalculations', '1')");
        var userName = "cashier" + tag;
        // An active, approved Admin, read back by name to get its stored id.
        await AppServices.UserRepository.InsertAsync(new User { Username = userName, PasswordHash = "-", Role = "Admin", IsActive = true, IsApproved = true });
        var user = (await AppServices.UserRepository.GetByUsernameAsync(userName))!;
        var categoryId = await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Grocery " + tag, CreatedDate = DateTime.Now });
        // Each product has 50 in stock, a purchase price 10 below the selling price, and 2.5% CGST
        // plus 2.5% SGST, 5% GST in all.
        Product NewProduct(string name, string barcode, decimal mrp, decimal sp) => new()
        {
            ProductName = name, ProductNameEnglish = name, BarcodeId = barcode, ItemCode = "IC" + barcode, CategoryId = categoryId,
            MRP = mrp, SellingPrice = sp, PurchasePrice = sp - 10m, StockQuantity = 50m, CgstPercent = 2.5m, SgstPercent = 2.5m, HsnCode = "1006"
        };
        // Rice at MRP 120 sells for 105, and sugar at MRP 60 sells for 52.50.
        var rice = NewProduct("Ponni Rice " + tag + " kg", "890" + tag, 120m, 105m);
        rice.ProductId = await AppServices.ProductRepository.InsertAsync(rice);
        var sugar = NewProduct("Sugar " + tag, "891" + tag, 60m, 52.5m);
        sugar.ProductId = await AppServices.ProductRepository.InsertAsync(sugar);
        // A shop's special price types (another test may have made one) price its products; give ours their selling price.
        foreach (var type in await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync())
            foreach (var p in new[] { rice, sugar })
                await AppServices.ProductSpecialPriceRepository.UpsertPriceAsync(p.ProductId, type.Id, p.SellingPrice);
        return (user, rice, sugar, await Shop.CustomerAsync("Meena " + tag));
    }

    /// <summary>
    /// Counts rows with a positive int product id, so the empty entry row does not count.
    /// </summary>
    internal static int BillLines(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Count(r => r.Cells["ProductId"].Value is int id && id > 0);

    /// <summary>The products on the bill's lines, top to bottom.</summary>
    private static IEnumerable<int> LineProducts(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["ProductId"].Value).OfType<int>().Where(id => id > 0);

    /// <summary>Opens the billing screen and waits for its first bill tab.</summary>
    internal static async Task<(BillingForm Form, DataGridView Grid)> OpenAsync(User user)
    {
        // Shown modeless so the test keeps driving it; the grid is created asynchronously, hence
        // the wait.
        var form = new BillingForm(user);
        form.Show();
        await Ui.Until(() => form.Controls.Find("dgBilling", true).Length > 0);
        return (form, Find<DataGridView>(form, "dgBilling"));
    }

    /// <summary>Types in the product search box and presses Add (of the first bill tab, or of the tab given).</summary>
    private static void SearchAndAdd(Control screen, string text)
    {
        // Controls are found from the one passed in, so passing a tab page targets that tab's
        // search box.
        Find<TextBox>(screen, "txtSearch").Text = text;
        Find<Button>(screen, "btnAddSearch").PerformClick();
    }

    /// <summary>Picks the customer from the list, as a click on it does.</summary>
    private static void SelectCustomer(Form form, Customer customer)
    {
        var combo = Find<ComboBox>(form, "cmbCustomer");
        combo.SelectedItem = combo.Items.OfType<Customer>().First(c => c.CustomerId == customer.CustomerId);
        // Setting SelectedItem in code does not raise SelectionChangeCommitted, so its protected
        // raiser is invoked by reflection to run the form's handling of a pick.
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(combo, [EventArgs.Empty]);
    }

    [Fact]
    public void Saves_a_bill_with_two_products_a_customer_and_a_payment_mode()
    {
        var (user, rice, sugar, customer) = SeedAsync().GetAwaiter().GetResult();
        // The customer owes 100 before this bill.
        AppServices.CustomerRepository.UpdateAmountDueAsync(customer.CustomerId, 100m).GetAwaiter().GetResult();
        Ui.Run(async () =>
        {
            var (form, grid) = await OpenAsync(user);
            using var _ = form;
            var suggestions = Find<ListBox>(form, "lstSuggestions");

            // By name: the suggestion list offers the product and Add takes it.
            Find<TextBox>(form, "txtSearch").Text = rice.ProductName;
            // Add waits until the suggestion list is visible with at least one entry.
            await Ui.Until(() => suggestions.Visible && suggestions.Items.Count > 0);
            Find<Button>(form, "btnAddSearch").PerformClick();
            await Ui.Until(() => BillLines(grid) == 1);

            SearchAndAdd(form, sugar.BarcodeId);
            await Ui.Until(() => BillLines(grid) == 2);

            // The customer owes 100 from before: the prior balance dialog takes 40 of it on this bill.
            var customers = Find<ComboBox>(form, "cmbCustomer");
            // The customer combo fills asynchronously, and the customer must be listed before it
            // can be picked.
            await Ui.Until(() => customers.Items.OfType<Customer>().Any(c => c.CustomerId == customer.CustomerId));
            // The prior-balance dialog opens modally when the customer is picked, so its handler
            // is set first; it takes 40 of the 100.
            Ui.OnOpen<CustomerPriorBalanceForm>(pay =>
            {
                pay.Controls.OfType<NumericUpDown>().Single().Value = 40m;
                pay.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            });
            SelectCustomer(form, customer);
            // The bill takes the repayment once the dialog has returned.
            await Ui.Until(() => Find<TabControl>(form, "tabsBilling").SelectedTab?.Tag is BillingTabState { PriorBalanceRepayment: 40m });
            var modes = Find<ComboBox>(form, "cmbPaymentMode");
            modes.SelectedItem = modes.Items.OfType<PaymentMode>().First(m => m.Name == "UPI");

            Press(form, Keys.F6);
            var busy = Find<Panel>(form, "loadingOverlay");
            // Saving is done when the grid is empty and the overlay hidden; the 30 gives the save
            // a longer limit.
            await Ui.Until(() => BillLines(grid) == 0 && !busy.Visible, 30);
        });

        Assert.Empty(Ui.Messages);
        var bill = AppServices.InvoiceRepository.GetFilteredAsync(DateTime.Today, DateTime.Today, customer.CustomerId, null, null)
            .GetAwaiter().GetResult().Single();
        var items = AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(bill.InvoiceId).GetAwaiter().GetResult();
        // Rice 105 + sugar 52.50 = 157.50, paid in full; the 40 repayment is recorded separately
        // on the bill.
        Assert.Equal((157.50m, 157.50m, 40m), (bill.FinalAmount, bill.ActualPaid, bill.PriorBalanceRepayment));
        // 100 owed − 40 repaid = 60.
        Assert.Equal(60m, AppServices.CustomerRepository.GetByIdAsync(customer.CustomerId).GetAwaiter().GetResult()!.AmountDue);
        Assert.Equal("UPI", AppServices.PaymentModeRepository.GetByIdAsync(bill.PaymentModeId!.Value).GetAwaiter().GetResult()!.Name);
        Assert.Equal(new[] { rice.ProductId, sugar.ProductId }, items.Select(i => i.ProductId).OrderBy(i => i));
        // Inclusive 5% GST: 157.50 / 1.05 = 150 taxable, and 2.5% of 150 is 3.75 each for CGST and
        // SGST.
        Assert.Equal(150m, items.Sum(i => i.TaxableAmount));
        Assert.Equal(3.75m, items.Sum(i => i.CgstAmount));
        Assert.Equal(3.75m, items.Sum(i => i.SgstAmount));
        // Selling one bag took rice stock from 50 to 49.
        Assert.Equal(49m, AppServices.ProductRepository.GetByIdAsync(rice.ProductId).GetAwaiter().GetResult()!.StockQuantity);
    }

    [Fact]
    public void Two_products_without_a_barcode_go_on_two_lines_and_the_one_picked_from_the_sorted_matches_is_billed()
    {
        var (user, _, _, _) = SeedAsync().GetAwaiter().GetResult();
        var tag = Shop.Tag();
        // Both names carry the tag and both barcodes are empty, so only a name search can find
        // them.
        var dal = Shop.ProductAsync("Toor Dal " + tag, 140m, 20m, barcode: "").GetAwaiter().GetResult();
        var oil = Shop.ProductAsync("Gingelly Oil " + tag, 320m, 20m, barcode: "").GetAwaiter().GetResult();
        Ui.Run(async () =>
        {
            var (form, grid) = await OpenAsync(user);
            using var _ = form;
            var suggestions = Find<ListBox>(form, "lstSuggestions");
            // Sums Qty over product lines through Shop.Number, so both a new line and a raised
            // quantity count.
            decimal QtyOnBill() => grid.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["ProductId"].Value is int id && id > 0).Sum(r => Shop.Number(r.Cells["Qty"].Value));
            // Each by name, from the suggestion list as a cashier takes it.
            foreach (var product in new[] { dal, oil })
            {
                var before = QtyOnBill();
                Find<TextBox>(form, "txtSearch").Text = product.ProductName;
                await Ui.Until(() => suggestions.Visible && suggestions.Items.Count > 0);
                Find<Button>(form, "btnAddSearch").PerformClick();
                // Each add must raise the bill by exactly one unit before the next product is
                // searched.
                await Ui.Until(() => QtyOnBill() == before + 1);
            }
            // Two lines, in the order added: items without a barcode are not merged into one line.
            Assert.Equal(new[] { dal.ProductId, oil.ProductId }, LineProducts(grid));

            // By the tag both names carry: the pick dialog lists both; the cashier sorts it by name and picks the oil.
            Ui.OnOpen<ProductPickForm>(pick =>
            {
                // Sorting descending moves rows, so the oil's row is found by name rather than by
                // position before Select.
                var matches = Find<DataGridView>(pick, "dgProducts");
                matches.Sort(matches.Columns["ProductName"], ListSortDirection.Descending);
                matches.CurrentCell = matches.Rows[RowOf(matches, "ProductName", oil.ProductName)].Cells[0];
                Find<Button>(pick, "btnSelect").PerformClick();
            });
            SearchAndAdd(form, tag);
            // Three units in all: the picked product went onto the bill.
            await Ui.Until(() => QtyOnBill() == 3);
            // The oil's existing line went to 2, rather than a new line being added or the dal's
            // line changing.
            Assert.Equal(2m, Shop.Number(grid.Rows[RowOf(grid, "ProductId", oil.ProductId.ToString())].Cells["Qty"].Value));
        });
    }

    [Fact]
    public void A_held_bill_is_recalled_with_its_lines_and_customer()
    {
        var (user, rice, sugar, customer) = SeedAsync().GetAwaiter().GetResult();
        Ui.Run(async () =>
        {
            var (form, grid) = await OpenAsync(user);
            using var _ = form;
            SearchAndAdd(form, rice.BarcodeId);
            await Ui.Until(() => BillLines(grid) == 1);
            var customers = Find<ComboBox>(form, "cmbCustomer");
            await Ui.Until(() => customers.Items.OfType<Customer>().Any(c => c.CustomerId == customer.CustomerId));
            SelectCustomer(form, customer);

            // F4 holds the bill and clears the grid.
            Press(form, Keys.F4);
            await Ui.Until(() => Ui.Messages.Contains("Bill held successfully."));
            Assert.Equal(0, BillLines(grid));
            // A second held bill, of the sugar alone.
            SearchAndAdd(form, sugar.BarcodeId);
            await Ui.Until(() => BillLines(grid) == 1);
            Press(form, Keys.F4);
            await Ui.Until(() => Ui.Messages.Count(m => m == "Bill held successfully.") == 2);

            // The recall dialog is modal, so the handler is set before F12 opens it.
            Ui.OnOpen<RecallBillsForm>(async recall =>
            {
                // The held bill is listed under the customer as the customer box showed it.
                var held = Find<DataGridView>(recall, "dgHeld");
                DataGridViewRow? Ours() => held.Rows.Cast<DataGridViewRow>()
                    .FirstOrDefault(r => ((string)r.Cells["CustomerName"].Value).StartsWith(customer.Name, StringComparison.Ordinal));
                try
                {
                    // Both held rows must be loaded before sorting.
                    await Ui.Until(() => Ours() != null && held.Rows.Count == 2);
                    // Sorted by customer the other way round from how the list loaded: ours changes row.
                    held.Sort(held.Columns["CustomerName"], Ours()!.Index == 0 ? ListSortDirection.Descending : ListSortDirection.Ascending);
                    // The row is looked up again after the sort, since its index changed.
                    held.CurrentCell = Ours()!.Cells[0];
                    Find<Button>(recall, "btnRecall").PerformClick();
                }
                finally
                {
                    // Closed here only if the recall did not already close it, so a failed wait
                    // does not leave the modal open.
                    if (recall.Visible) recall.Close();
                }
            });
            Press(form, Keys.F12);
            await Ui.Until(() => BillLines(grid) == 1);
            // Only the rice line comes back, and the customer with it.
            Assert.Equal(rice.ProductId, LineProducts(grid).Single());
            await Ui.Until(() => (customers.SelectedItem as Customer)?.CustomerId == customer.CustomerId);
        });
    }

    [Fact]
    public void Coming_back_to_the_screen_keeps_the_open_bill_total()
    {
        var (user, rice, sugar, _) = SeedAsync().GetAwaiter().GetResult();
        Ui.Run(async () =>
        {
            var (form, grid) = await OpenAsync(user);
            using var _ = form;
            var tabs = Find<TabControl>(form, "tabsBilling");
            SearchAndAdd(form, rice.BarcodeId);
            await Ui.Until(() => BillLines(grid) == 1);
            // Ctrl+N opens a second bill tab and selects it.
            Press(form, Keys.Control | Keys.N);
            await Ui.Until(() => tabs.TabPages.Count == 2 && tabs.SelectedIndex == 1);
            // Searching within the selected tab page adds the sugar to the second bill.
            SearchAndAdd(tabs.SelectedTab!, sugar.BarcodeId);
            await Ui.Until(() => BillLines(((BillingTabState)tabs.SelectedTab!.Tag).Grid!) == 1);
            tabs.SelectedIndex = 0;
            var total = Find<Label>(form, "lblTotal");
            // The first bill holds only the rice: 105.00.
            await Ui.Until(() => total.Text == 105m.ToString("N2"));

            // Back from another window: the screen reloads its settings and recounts every open bill.
            typeof(Form).GetMethod("OnActivated", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [EventArgs.Empty]);
            // A fixed wait, since nothing signals that the recount has ended; the first tab's
            // total must still read 105.00.
            await Task.Delay(2000);
            Assert.Equal(105m.ToString("N2"), total.Text);
        });
    }

    [Fact]
    public void An_empty_bill_is_refused()
    {
        var (user, _, _, _) = SeedAsync().GetAwaiter().GetResult();
        // All bills are counted beforehand, as other tests write to the same database.
        var billsBefore = AppServices.InvoiceRepository.GetFilteredAsync(null, null, null, null, null).GetAwaiter().GetResult().Count;
        Ui.Run(async () =>
        {
            var (form, _) = await OpenAsync(user);
            using var __ = form;
            Press(form, Keys.F6);
            await Ui.Until(() => Ui.Messages.Count > 0);
        });

        // The only message is the empty-bill refusal, and the bill count is unchanged.
        Assert.Equal(["Add at least one product."], Ui.Messages);
        Assert.Equal(billsBefore, AppServices.InvoiceRepository.GetFilteredAsync(null, null, null, null, null).GetAwaiter().GetResult().Count);
    }

    [Fact]
    public void A_barcode_that_matches_nothing_opens_product_not_found()
    {
        var (user, _, _, _) = SeedAsync().GetAwaiter().GetResult();
        string? notFoundCode = null;
        Ui.Run(async () =>
        {
            var (form, grid) = await OpenAsync(user);
            using var _ = form;
            // The dialog's searched code is recorded and the dialog closed.
            Ui.OnOpen<BarcodeNotFoundForm>(dialog =>
            {
                notFoundCode = dialog.SearchedCode;
                dialog.Close();
            });
            // A barcode no seeded product carries.
            SearchAndAdd(form, "4000000000999");
            await Ui.Until(() => notFoundCode != null);
            // A short pause gives any line time to appear after the dialog closes.
            await Task.Delay(300);
            Assert.Equal(0, BillLines(grid));
        });

        Assert.Equal("4000000000999", notFoundCode);
    }

    [Fact]
    public void A_long_bill_preview_keeps_its_totals()
    {
        // 150 lines of 1 × 10 make 1500.
        var req = new ThermalPrinterHelper.ThermalReceiptRequest
        {
            ShopName = "Test Shop", InvoiceNumber = "(Preview)", BillDate = DateTime.Now, FinalAmount = 1500m, ActualPaid = 1500m,
            Lines = Enumerable.Range(1, 150).Select(i => new ThermalPrinterHelper.ThermalReceiptItemLine("Item " + i, "Nos", 1m, 10m, 10m, 10m)).ToList(),
        };
        // The bitmap is disposed at the end of the test.
        using var preview = ThermalPrinterHelper.RenderPreviewBitmap(req);
        // 150 items take two lines each: the receipt runs past the old fixed 3600 px canvas, down to its totals.
        Assert.True(preview.Height > 3600, $"the preview is cut at {preview.Height} px");
    }
}
