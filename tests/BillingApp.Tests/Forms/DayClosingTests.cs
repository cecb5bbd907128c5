/*
 * Checks the day-closing screens end to end against the shared shop database. The first test
 * records two sales and opens the report form. It clicks Close day, fills the closing dialog
 * through a handler given to Ui.OnOpen, and reads the saved closing back from the report grid. The
 * second test saves a closing for a past date through the service, then edits it on the form.
 * Saving the edit must be refused until an edit reason is typed, and that reason must end up in
 * the audit table.
 */
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class DayClosingTests
{
    /// <summary>
    /// Passed to both forms as the signed-in user. Its UserId is also the id the second test saves
    /// its closing under.
    /// </summary>
    private static readonly User Cashier = new() { UserId = 1, Username = "cashier", Role = "Admin" };

    /// <summary>
    /// The closing form counts as loaded once a label starting with "Sales " appears. Until then
    /// its fields may still be overwritten by the load.
    /// </summary>
    private static bool Loaded(Form closing) => All<Label>(closing).Any(l => l.Text.StartsWith("Sales "));

    [Fact]
    public async Task Closing_the_day_saves_that_days_bill_totals_and_the_report_lists_them()
    {
        // Other tests in the collection may already have sold something today, so totals are
        // checked as increases over this snapshot rather than as absolute values.
        var before = await AppServices.DayClosingRepository.GetSalesSummaryForDateAsync(DateTime.Today);
        // Judging by the checks below, 50 is the unit price: 2 units by cash add 100, 3 units by
        // UPI add 150, and the two bills add 250 in all.
        var rice = await Shop.ProductAsync(Shop.Unique("Rice"), 50, 100);
        await Shop.SellAsync(rice, 2, paymentMode: "Cash");
        await Shop.SellAsync(rice, 3, paymentMode: "UPI");

        // An exception thrown inside the dialog handler would not fail the test by itself. It is
        // kept here, the dialog is closed so the report form does not wait on it, and the
        // exception is asserted null after Ui.Run.
        Exception? dialogError = null;
        Ui.Run(async () =>
        {
            using var report = new DayClosingReportForm(Cashier);
            report.Show();
            // The handler registered here works on the DayClosingForm that the Close day click
            // below opens.
            Ui.OnOpen<DayClosingForm>(async closing =>
            {
                try
                {
                    await Ui.Until(() => Loaded(closing));
                    Field<NumericUpDown>(closing, "₹500 ×").Value = 2;
                    Field<NumericUpDown>(closing, "₹100 ×").Value = 1;
                    var reason = Field<TextBox>(closing, "Edit reason:");
                    // Today may already have been closed by an earlier run. In that case the form
                    // shows the reason box and the "Update closing" button instead of "Save
                    // closing", so both cases are handled.
                    if (reason.Visible) reason.Text = "Closed again by the test";
                    All<Button>(closing).First(b => b.Text is "Save closing" or "Update closing").PerformClick();
                }
                catch (Exception ex) { dialogError = ex; closing.Close(); }
            });
            // The handler for the closing dialog must be registered before this click.
            Button(report, "Close day").PerformClick();

            var grid = Grid(report);
            // The grid is polled until today's row shows the new total (before + 250). Only then
            // is the row read, so the checks below do not see a stale grid.
            await Ui.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => r.DataBoundItem is DayClosing c
                && c.BusinessDate == DateTime.Today && c.TotalSales == before.TotalSales + 250));
            var row = grid.Rows.Cast<DataGridViewRow>().Select(r => (DayClosing)r.DataBoundItem).First(c => c.BusinessDate == DateTime.Today);
            Assert.Equal(before.CashSales + 100, row.CashSales);
            Assert.Equal(before.UpiSales + 150, row.UpiSales);
            Assert.Equal(before.TotalBills + 2, row.TotalBills);
            // Cash in hand comes from the counted notes alone: 2 × 500 + 1 × 100 = 1100.
            Assert.Equal(1100, row.CashInHand);
        });
        // Failures raised inside the dialog handler surface here, after the UI run has finished.
        Assert.Null(dialogError);
        Assert.Contains("Day closing saved.", Ui.Messages);
    }

    [Fact]
    public async Task Saving_a_closed_day_again_needs_a_reason_which_is_kept_in_the_edit_audit()
    {
        // A date five years back keeps this closing apart from today's closing, which the first
        // test writes.
        var day = DateTime.Today.AddYears(-5);
        // Stores an existing closing with one 100-rupee note, so the form opens in edit mode with
        // the reason box shown.
        await AppServices.DayClosingService.SaveAsync(new DayClosing { BusinessDate = day, Count100 = 1 }, Cashier.UserId);

        Ui.Run(async () =>
        {
            var closing = new DayClosingForm(Cashier, false, day);
            closing.Show();
            await Ui.Until(() => Loaded(closing));
            Field<NumericUpDown>(closing, "₹100 ×").Value = 3;
            Button(closing, "Update closing").PerformClick();
            // The first Update click has no reason, so exactly one message is expected and nothing
            // is saved.
            await Ui.Until(() => Ui.Messages.Count == 1);
            Assert.Equal("Please enter a reason for editing today's day closing.", Ui.Messages[0]);
            Assert.False(closing.SavedSuccessfully);

            Field<TextBox>(closing, "Edit reason:").Text = "Recounted the till";
            Button(closing, "Update closing").PerformClick();
            // The form disposing itself is the sign that the second save went through.
            await Ui.Until(() => closing.IsDisposed);
        });

        var saved = await AppServices.DayClosingRepository.GetByBusinessDateAsync(day);
        Assert.Equal(3, saved!.Count100);
        // The edit audit row is found by the closing id read back from the repository.
        Assert.Equal("Recounted the till", Shop.Scalar($"SELECT EditReason FROM DayClosingEdits WHERE ClosingId={saved.ClosingId}"));
    }
}
