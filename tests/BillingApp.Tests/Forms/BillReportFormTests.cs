/*
 * UI tests of editing a saved bill from BillReportForm. Each test saves bills for a newly seeded
 * customer, opens the list, narrows it by date or customer and selects a row. It then registers
 * Ui.OnOpen handlers for the modal billing screen and the reason dialog before clicking Edit,
 * since those windows block until closed. SaveOnBillingScreen reports any failure through a
 * callback so it can be asserted after Ui.Run. Finally, the tests read invoice status and links
 * back through the repositories.
 */
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.Forms.BillingFormTests;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class BillReportFormTests
{
    /// <summary>A bill of two bags of rice saved today through the billing service.</summary>
    private static async Task<(User User, Invoice Bill)> SavedBillAsync()
    {
        var (user, rice, _, customer) = await SeedAsync();
        // Inclusive GST: 2 bags at 105 make 210, split as 200 taxable plus 5 CGST and 5 SGST at
        // 2.5% each.
        var bill = new Invoice { TotalAmount = 210m, FinalAmount = 210m, ActualPaid = 210m, GstCalculationMode = "Inclusive", BilledByUsername = user.Username };
        var items = new List<InvoiceItem>
        {
            new()
            {
                ProductId = rice.ProductId, ProductName = rice.ProductName, BarcodeId = rice.BarcodeId, MRP = rice.MRP, SellingPrice = rice.SellingPrice,
                Quantity = 2m, TotalAmount = 210m, TaxableAmount = 200m, CgstPercent = 2.5m, SgstPercent = 2.5m, CgstAmount = 5m, SgstAmount = 5m
            }
        };
        bill.InvoiceId = await AppServices.BillingService.SaveInvoiceAsync(bill, items, customer.CustomerId);
        // The bill is read back so the test has its invoice number and other values as stored.
        return (user, (await AppServices.InvoiceRepository.GetByIdAsync(bill.InvoiceId))!);
    }

    /// <summary>Opens the bill list, searches from yesterday to today and selects <paramref name="bill"/>.</summary>
    private static async Task<BillReportForm> FindBillAsync(User user, Invoice bill)
    {
        var list = new BillReportForm(user);
        list.Show();
        var grid = Find<DataGridView>(list, "dgBills");
        Find<DateTimePicker>(list, "dtFrom").Value = DateTime.Today.AddDays(-1);
        Find<DateTimePicker>(list, "dtTo").Value = DateTime.Today;
        // A filled customer combo shows the list's Load has finished before Search is pressed.
        await Ui.Until(() => Find<ComboBox>(list, "cmbCustomer").Items.Count > 0);
        Find<Button>(list, "btnSearch").PerformClick();
        // Rows are looked up again on each call, since a search refills the grid.
        DataGridViewRow? Row() => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["InvoiceNo"].Value == bill.InvoiceNumber);
        await Ui.Until(() => Row() != null);
        // The current cell makes this bill the one Edit acts on.
        grid.CurrentCell = Row()!.Cells["InvoiceNo"];
        return list;
    }

    /// <summary>The bill opens on the billing screen (modal); F6 saves it and, once the save is over, the screen is closed.</summary>
    private static void SaveOnBillingScreen(Action<string> fail)
    {
        Ui.OnOpen<BillingForm>(async billing =>
        {
            try
            {
                // The grid is created asynchronously, so the wait starts with finding it at all.
                await Ui.Until(() => billing.Controls.Find("dgBilling", true).Length > 0);
                var grid = Find<DataGridView>(billing, "dgBilling");
                // Loaded: the line and its price type (S.P) are back.
                await Ui.Until(() => BillLines(grid) == 1 && grid.Rows[0].Cells["SpSelector"].Value is string { Length: > 0 });
                Press(billing, Keys.F6);
                var busy = Find<Panel>(billing, "loadingOverlay");
                // Done when the bill is cleared and the loading overlay hidden, or as soon as any
                // message appears; the 30 gives the save a longer limit.
                await Ui.Until(() => BillLines(grid) == 0 && !busy.Visible || Ui.Messages.Count > 0, 30);
            }
            catch (Exception ex)
            {
                // The error is handed out rather than thrown, since this runs inside a window's
                // open handler.
                fail(ex.Message);
            }
            finally
            {
                // Closing in finally lets the modal call from the list return even when a wait
                // fails.
                billing.Close();
            }
        });
    }

    [Fact]
    public void A_bill_found_by_date_is_edited_with_a_reason()
    {
        // Seeding and saving run to completion before the UI loop starts.
        var (user, bill) = SavedBillAsync().GetAwaiter().GetResult();
        string? failure = null;
        Ui.Run(async () =>
        {
            using var list = await FindBillAsync(user, bill);
            // Both handlers are set before the Edit click that opens their windows.
            SaveOnBillingScreen(f => failure = f);
            Ui.OnOpen<EditInvoiceReasonForm>(reason =>
            {
                Find<TextBox>(reason, "txtReason").Text = "Customer returned one bag";
                Find<Button>(reason, "btnOk").PerformClick();
            });
            Find<Button>(list, "btnEdit").PerformClick();
            // The edit is over once no billing screen remains open.
            await Ui.Until(() => !Application.OpenForms.OfType<BillingForm>().Any());

            // The customer's two rows, the edited bill and its replacement, total as the one live bill.
            var customers = Find<ComboBox>(list, "cmbCustomer");
            customers.SelectedItem = customers.Items.OfType<Customer>().First(c => c.CustomerId == bill.CustomerId);
            Find<Button>(list, "btnSearch").PerformClick();
            await Ui.Until(() => FormParts.Get<Label>(list, "lblSummary").Text.EndsWith("2 bill(s)   ·   Total ₹210.00"));
        });

        Assert.Null(failure);
        Assert.Empty(Ui.Messages);
        // The original bill is marked Edited and names its replacement, whose ParentBillNumber
        // points back to it. With the line untouched, the amount stays 210.
        var old = AppServices.InvoiceRepository.GetByIdAsync(bill.InvoiceId).GetAwaiter().GetResult()!;
        Assert.Equal("Edited", old.Status);
        var edited = AppServices.InvoiceRepository.GetByInvoiceNumberAsync(old.SupersededByInvoiceNumber!).GetAwaiter().GetResult()!;
        Assert.Equal(bill.InvoiceNumber, edited.ParentBillNumber);
        Assert.Equal("Customer returned one bag", edited.EditRemarks);
        Assert.Equal(210m, edited.FinalAmount);
    }

    [Fact]
    public void The_bill_picked_after_sorting_the_list_by_amount_is_the_one_edited()
    {
        var (user, rice, sugar, customer) = SeedAsync().GetAwaiter().GetResult();
        // 2 × 105 = 210.00.
        var older = Shop.SellAsync(rice, 2m, customer.CustomerId).GetAwaiter().GetResult(); // 210.00
        // Moving the older bill to yesterday 10:00 keeps it inside the yesterday-to-today range
        // but lists it after the newer one.
        Shop.Backdate(older.InvoiceId, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd 10:00:00"));
        // 5 × 52.50 = 262.50.
        var newer = Shop.SellAsync(sugar, 5m, customer.CustomerId).GetAwaiter().GetResult(); // 262.50, listed first
        string? failure = null;
        Ui.Run(async () =>
        {
            using var list = new BillReportForm(user);
            list.Show();
            var grid = Find<DataGridView>(list, "dgBills");
            // Waiting for Load's first page keeps it from refilling the grid after the filters
            // below are set.
            await Ui.Until(() => FormParts.Get<Label>(list, "lblSummary").Text.Length > 0); // the first page of Load is in
            Find<DateTimePicker>(list, "dtFrom").Value = DateTime.Today.AddDays(-1);
            var customers = Find<ComboBox>(list, "cmbCustomer");
            customers.SelectedItem = customers.Items.OfType<Customer>().First(c => c.CustomerId == customer.CustomerId);
            Find<Button>(list, "btnSearch").PerformClick();
            await Ui.Until(() => grid.Rows.Count == 2 && RowOf(grid, "InvoiceNo", older.InvoiceNumber) >= 0);

            // A click on the Amount header puts 210.00 before 262.50: the newer bill goes to the second row.
            grid.Sort(grid.Columns["Amount"], System.ComponentModel.ListSortDirection.Ascending);
            // After the sort, the row is found by invoice number, not by its old index.
            grid.CurrentCell = grid.Rows[RowOf(grid, "InvoiceNo", newer.InvoiceNumber)].Cells["InvoiceNo"];
            SaveOnBillingScreen(f => failure = f);
            Ui.OnOpen<EditInvoiceReasonForm>(reason =>
            {
                Find<TextBox>(reason, "txtReason").Text = "Sugar weighed again";
                Find<Button>(reason, "btnOk").PerformClick();
            });
            Find<Button>(list, "btnEdit").PerformClick();
            await Ui.Until(() => !Application.OpenForms.OfType<BillingForm>().Any());
        });

        Assert.Null(failure);
        string Status(Invoice bill) => AppServices.InvoiceRepository.GetByIdAsync(bill.InvoiceId).GetAwaiter().GetResult()!.Status;
        // Only the bill chosen after sorting is Edited; the other stays Paid.
        Assert.Equal(("Edited", "Paid"), (Status(newer), Status(older)));
    }

    [Fact]
    public void An_edit_without_a_reason_is_not_saved()
    {
        var (user, bill) = SavedBillAsync().GetAwaiter().GetResult();
        string? failure = null;
        Ui.Run(async () =>
        {
            using var list = await FindBillAsync(user, bill);
            SaveOnBillingScreen(f => failure = f);
            // Closing the reason dialog leaves the reason empty.
            Ui.OnOpen<EditInvoiceReasonForm>(reason => reason.Close());
            Find<Button>(list, "btnEdit").PerformClick();
            await Ui.Until(() => !Application.OpenForms.OfType<BillingForm>().Any());
        });

        Assert.Null(failure);
        // Exactly one message, asking for the reason, was recorded.
        Assert.Equal(["Please enter the reason for editing the bill."], Ui.Messages);
        Assert.NotEqual("Edited", AppServices.InvoiceRepository.GetByIdAsync(bill.InvoiceId).GetAwaiter().GetResult()!.Status);
    }
}
