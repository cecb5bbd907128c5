/*
 * These tests drive the milk coupon screens through a whole workflow: create a coupon type, issue
 * a coupon, record deliveries, and read the report and the customer statement. Each form is shown,
 * filled in through its labelled controls, and submitted with its buttons. After each action the
 * test waits with Ui.Until for the grid rows or the message that action should produce. Customers
 * and products are created first through Shop, and later steps reuse their ids.
 */
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

/// <summary>
/// xUnit does not run tests in the same named collection in parallel.
/// </summary>
[Collection(ShopDatabaseCollection.Name)]
public class MilkCouponTests
{
    /// <summary>
    /// Reads each row's DataBoundItem and keeps only those of type T, so rows with no bound item or
    /// an item of another type are skipped.
    /// </summary>
    private static IEnumerable<T> Bound<T>(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<T>();

    [Fact]
    public async Task A_coupon_type_an_issue_and_deliveries_are_saved_and_reported()
    {
        var customer = await Shop.CustomerAsync(Shop.Unique("Lakshmi"));
        var milk = await Shop.ProductAsync(Shop.Unique("Milk 500ml"), 24, -1);
        var typeName = Shop.Unique("Morning milk");

        Ui.Run(async () =>
        {
            using (var types = new MilkCouponTypeForm())
            {
                types.Show();
                var product = Field<ComboBox>(types, "Milk product:");
                // The product list must be loaded before SelectedValue is set, or the value would
                // match no item.
                await Ui.Until(() => product.Items.Count > 0);
                Field<TextBox>(types, "Code:").Text = "AM";
                Field<TextBox>(types, "Name:").Text = typeName;
                product.SelectedValue = milk.ProductId;
                Field<NumericUpDown>(types, "Price / packet:").Value = 24;
                Field<NumericUpDown>(types, "Duration (days):").Value = 30;
                Button(types, "Save type").PerformClick();
                await Ui.Until(() => Bound<MilkCouponType>(Grid(types)).Any(t => t.Name == typeName));
            }

            MilkCouponListRow coupon;
            using (var issue = new MilkCouponIssueForm())
            {
                issue.Show();
                var type = Field<ComboBox>(issue, "Coupon type:");
                await Ui.Until(() => type.Items.Count > 0 && Grid(issue).DataSource != null);
                Field<ComboBox>(issue, "Customer:").SelectedValue = customer.CustomerId;
                type.SelectedItem = type.Items.Cast<MilkCouponType>().First(t => t.Name == typeName);
                // The amount is the price times the duration: 24 × 30 = 720.
                Assert.Equal(24 * 30, Field<NumericUpDown>(issue, "Amount paid:").Value);
                // A 30-day coupon starting today ends 29 days on, because the start day counts as
                // day one.
                Assert.Equal(DateTime.Today.AddDays(29), Field<DateTimePicker>(issue, "End date:").Value.Date);
                Button(issue, "Issue coupon").PerformClick();
                await Ui.Until(() => Bound<MilkCouponListRow>(Grid(issue)).Any(c => c.CustomerId == customer.CustomerId));
                coupon = Bound<MilkCouponListRow>(Grid(issue)).First(c => c.CustomerId == customer.CustomerId);
            }

            using (var delivery = new MilkCouponDeliveryForm())
            {
                delivery.Show();
                var customers = Field<ComboBox>(delivery, "Customer:");
                await Ui.Until(() => customers.Items.Count > 0);
                customers.SelectedValue = customer.CustomerId;
                // The form has one NumericUpDown, the price. It reaches 24 once the customer's
                // coupon is picked up.
                var price = All<NumericUpDown>(delivery).Single();
                await Ui.Until(() => price.Value == 24);
                Button(delivery, "Save delivery").PerformClick();
                await Ui.Until(() => Ui.Messages.Contains("Delivery saved."));
                // Saving again for the same coupon and date must be refused as a duplicate.
                Button(delivery, "Save delivery").PerformClick();
                await Ui.Until(() => Ui.Messages.Contains("A delivery for this coupon on that date already exists."));
            }

            using (var issue = new MilkCouponIssueForm())
            {
                issue.Show();
                await Ui.Until(() => Grid(issue).DataSource != null);
                var tabs = All<TabControl>(issue).Single();
                // The due-date picker on the second tab is set to tomorrow before that tab is
                // selected. Today already has a delivery.
                All<DateTimePicker>(tabs.TabPages[1]).Single().Value = DateTime.Today.AddDays(1);
                tabs.SelectedIndex = 1;
                var due = All<DataGridView>(tabs.TabPages[1]).Single();
                await Ui.Until(() => Bound<MilkCouponDueDelivery>(due).Any(d => d.CouponId == coupon.CouponId));
                due.ClearSelection();
                // Only this coupon's row is selected, so the expected message counts exactly one
                // delivery.
                due.Rows.Cast<DataGridViewRow>().First(r => ((MilkCouponDueDelivery)r.DataBoundItem).CouponId == coupon.CouponId).Selected = true;
                Button(issue, "Deliver selected").PerformClick();
                await Ui.Until(() => Ui.Messages.Contains("1 deliveries recorded."));
            }

            using (var report = new MilkCouponReportForm())
            {
                report.Show();
                var summaries = All<DataGridView>(report).First(g => g.Columns.Cast<DataGridViewColumn>().Any(c => c.DataPropertyName == "MilkRevenue"));
                await Ui.Until(() => summaries.DataSource != null);
                // Widening the range to tomorrow takes in both deliveries. That gives 2 packets at
                // 24, which is 48 revenue.
                Field<DateTimePicker>(report, "To:").Value = DateTime.Today.AddDays(1);
                Button(report, "Search").PerformClick();
                await Ui.Until(() => Bound<MilkCouponImpactRow>(summaries).Any(r => r.CustomerId == customer.CustomerId
                    && r.ActiveCouponCount == 1 && r.MilkPacketsDelivered == 2 && r.MilkRevenue == 48));
            }
        });
    }

    [Fact]
    public async Task The_coupon_customers_statement_lists_their_coupon_and_store_bills()
    {
        var customer = await Shop.CustomerAsync(Shop.Unique("Meena"));
        var milk = await Shop.ProductAsync(Shop.Unique("Milk 1L"), 48, -1);
        // The type and coupon are written straight through the repositories, without the forms.
        // Ten days at 48 is the 480 paid, and the end date is today plus 9.
        var typeId = await AppServices.MilkCouponTypeRepository.InsertAsync(new MilkCouponType
        {
            Code = "PM", Name = Shop.Unique("Evening milk"), MilkProductId = milk.ProductId, MilkPricePerPacket = 48, FrequencyDays = 1, DurationDays = 10
        });
        var couponId = await AppServices.MilkCouponRepository.IssueAsync(new MilkCoupon
        {
            CustomerId = customer.CustomerId, CouponTypeId = typeId, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(9), CouponPaidAmount = 480, Status = "Active"
        });
        var bread = await Shop.ProductAsync(Shop.Unique("Bread"), 40, 20);
        // Two loaves at 40 make the bill of 80 that the statement must show.
        var bill = await Shop.SellAsync(bread, 2, customer.CustomerId);

        Ui.Run(async () =>
        {
            using var form = new CouponCustomerBillsForm();
            form.Show();
            // The coupons and deliveries above keep the height they are given; the bills take the rest.
            Assert.Equal(260, All<SplitContainer>(form).Single(s => s.Orientation == Orientation.Horizontal).SplitterDistance);
            var customers = Field<ComboBox>(form, "Customer:");
            await Ui.Until(() => customers.Items.Cast<Customer>().Any(c => c.CustomerId == customer.CustomerId));
            customers.SelectedValue = customer.CustomerId;
            // The grid list is taken once, but Bound re-reads each grid's rows on every check.
            var grids = All<DataGridView>(form).ToList();
            // Wait for the bills grid to be filled before the coupon grid is checked.
            await Ui.Until(() => grids.Any(g => Bound<Invoice>(g).Any(i => i.InvoiceNumber == bill.InvoiceNumber && i.FinalAmount == 80)));
            Assert.Contains(grids, g => Bound<MilkCoupon>(g).Any(c => c.CouponId == couponId));
        });
    }
}
