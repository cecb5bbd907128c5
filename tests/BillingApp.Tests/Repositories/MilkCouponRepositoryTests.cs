/*
 * Exercises the milk-coupon repositories: coupon types, coupons issued to customers, deliveries
 * made against a coupon, and the report that sets delivered milk beside a customer's other
 * purchases. Private helpers create a milk product and coupon type, issue a coupon, and record one
 * delivery. Each helper writes through AppServices and returns the ids that the tests chain
 * together. All dates come from D, so they share one fixed year, and due-day, overlap and
 * date-range results are checked against set days rather than the current date.
 */
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Tests.Shop;

namespace BillingApp.Tests.Repositories;

/// <summary>Milk coupon types, coupons, their deliveries and the coupon impact report.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class MilkCouponRepositoryTests
{
    /// <summary>
    /// Returns midnight on the given month and day of the fixed year, so the comparisons against
    /// stored dates involve no time part.
    /// </summary>
    private static DateTime D(int month, int day) => new(2036, month, day);

    /// <summary>
    /// Creates a milk product priced at 30 and a coupon type for it, with a delivery every
    /// everyDays days over a 30-day plan. The tuple returns both.
    /// </summary>
    private static async Task<(Product Milk, MilkCouponType Type)> MilkPlanAsync(int everyDays = 2)
    {
        var milk = await ProductAsync(Unique("Item"), 30m, -1);
        var type = new MilkCouponType
        {
            Code = "MC" + Tag(), Name = "Milk plan " + Tag(), Description = "Half litre", MilkProductId = milk.ProductId,
            MilkPricePerPacket = 30m, FrequencyDays = everyDays, DurationDays = 30,
        };
        // InsertAsync returns the new id, which is copied onto the type so that callers can use
        // type.CouponTypeId.
        type.CouponTypeId = await AppServices.MilkCouponTypeRepository.InsertAsync(type);
        return (milk, type);
    }

    /// <summary>
    /// Issues a coupon with a paid amount of 450 and the given status, which defaults to "Active".
    /// The new id is copied back onto the returned coupon.
    /// </summary>
    private static async Task<MilkCoupon> IssueAsync(int typeId, int customerId, DateTime start, DateTime end, string status = "Active")
    {
        var coupon = new MilkCoupon { CouponTypeId = typeId, CustomerId = customerId, StartDate = start, EndDate = end, CouponPaidAmount = 450m, Status = status };
        coupon.CouponId = await AppServices.MilkCouponRepository.IssueAsync(coupon);
        return coupon;
    }

    /// <summary>
    /// Saves one delivery for the coupon on the given day at the given price, 30 by default, and
    /// returns the new delivery id.
    /// </summary>
    private static Task<int> DeliverAsync(MilkCoupon coupon, int productId, DateTime day, decimal price = 30m) =>
        AppServices.MilkCouponDeliveryRepository.InsertDeliveryAsync(new MilkCouponDelivery { CouponId = coupon.CouponId, DeliveryDate = day, MilkProductId = productId, PriceCharged = price });

    [Fact]
    public async Task A_coupon_type_saves_updates_and_deletes()
    {
        var repo = AppServices.MilkCouponTypeRepository;
        var (milk, type) = await MilkPlanAsync();

        var saved = await repo.GetByIdAsync(type.CouponTypeId);
        // IsActive is never set before the insert, yet it reads back true.
        Assert.Equal((type.Code, type.Name, "Half litre", milk.ProductId, 30m, 2, 30, true),
            (saved!.Code, saved.Name, saved.Description, saved.MilkProductId, saved.MilkPricePerPacket, saved.FrequencyDays, saved.DurationDays, saved.IsActive));

        saved.MilkPricePerPacket = 32.5m;
        saved.IsActive = false;
        Assert.Equal(1, await repo.UpdateAsync(saved));
        // After the update, GetAllAsync still lists the type although it is now inactive, and it
        // shows the new price of 32.5.
        Assert.Contains(await repo.GetAllAsync(), t => t.CouponTypeId == type.CouponTypeId && t.MilkPricePerPacket == 32.5m && !t.IsActive);

        Assert.Equal(1, await repo.DeleteAsync(type.CouponTypeId));
        Assert.Null(await repo.GetByIdAsync(type.CouponTypeId));
    }

    [Fact]
    public async Task An_issued_coupon_reads_back_and_is_listed_while_active_and_inside_the_dates()
    {
        var repo = AppServices.MilkCouponRepository;
        var (_, type) = await MilkPlanAsync();
        var customer = await CustomerAsync(Unique("Customer"));
        var coupon = await IssueAsync(type.CouponTypeId, customer.CustomerId, D(3, 1), D(3, 30));
        // A February coupon in "Closed" status sits beside the active March coupon, so that the
        // active lists can be seen to skip it.
        var closed = await IssueAsync(type.CouponTypeId, customer.CustomerId, D(2, 1), D(2, 28), status: "Closed");

        var saved = await repo.GetByIdAsync(coupon.CouponId);
        // MilkDeliveredCount is 0 because no delivery has been recorded yet.
        Assert.Equal((type.CouponTypeId, customer.CustomerId, D(3, 1), D(3, 30), 450m, "Active", 0),
            (saved!.CouponTypeId, saved.CustomerId, saved.StartDate, saved.EndDate, saved.CouponPaidAmount, saved.Status, saved.MilkDeliveredCount));
        // The active list holds only the March coupon, while the next line's full list counts
        // both.
        Assert.Equal(coupon.CouponId, Assert.Single(await repo.GetActiveByCustomerIdAsync(customer.CustomerId)).CouponId);
        Assert.Equal(2, (await repo.GetAllByCustomerIdAsync(customer.CustomerId)).Count);
        // A range that starts on the coupon's last day, 30 March, still overlaps, so both range
        // ends are inclusive.
        Assert.Equal(coupon.CouponId, Assert.Single(await repo.GetActiveOverlappingAsync(D(3, 30), D(4, 10), type.CouponTypeId)).CouponId);
        // A range that starts one day after the end date does not overlap.
        Assert.Empty(await repo.GetActiveOverlappingAsync(D(3, 31), D(4, 10), type.CouponTypeId));
        // February matches only the closed coupon, which is not active, so nothing is returned.
        Assert.Empty(await repo.GetActiveOverlappingAsync(D(2, 1), D(2, 28), type.CouponTypeId));

        // Filtering by customer name counts both coupons, whatever their status.
        var page = await repo.GetListPagedAsync(0, 50, customer.Name);
        Assert.Equal(2, page.TotalCount);
        Assert.All(page.Items, r => Assert.Equal((type.Name, customer.Name), (r.CouponTypeName, r.CustomerName)));
        // The search text can be a coupon id. Contains is used, with a 500-row page, so the test
        // still passes if other coupons also match the text.
        Assert.Contains((await repo.GetListPagedAsync(0, 500, coupon.CouponId.ToString())).Items, r => r.CouponId == coupon.CouponId);
        // With one row per page, pages 0 and 1 each hold one of the two coupons. The ids are
        // sorted before comparing because the test does not fix the page order.
        var pages = new[] { await repo.GetListPagedAsync(0, 1, customer.Name), await repo.GetListPagedAsync(1, 1, customer.Name) };
        Assert.Equal(new[] { coupon.CouponId, closed.CouponId }, pages.Select(p => Assert.Single(p.Items).CouponId).OrderBy(id => id));
        // A customer with a coupon of this type is listed as having coupon activity for it.
        Assert.Contains(await AppServices.CustomerRepository.GetCustomersWithCouponActivityAsync(type.CouponTypeId), c => c.CustomerId == customer.CustomerId);
    }

    [Fact]
    public async Task Updating_a_coupon_changes_its_dates_and_status_and_deleting_it_removes_its_deliveries()
    {
        var repo = AppServices.MilkCouponRepository;
        var (milk, type) = await MilkPlanAsync();
        var customer = await CustomerAsync(Unique("Customer"));
        var coupon = await IssueAsync(type.CouponTypeId, customer.CustomerId, D(4, 1), D(4, 30));
        var deliveryDay = D(4, 3);
        // A delivery is recorded so that the delete further down can be shown to remove it too.
        await DeliverAsync(coupon, milk.ProductId, deliveryDay);

        coupon.EndDate = D(4, 15);
        coupon.Status = "Cancelled";
        await repo.UpdateAsync(coupon);
        var updated = await repo.GetByIdAsync(coupon.CouponId);
        Assert.Equal((D(4, 15), "Cancelled"), (updated!.EndDate, updated.Status));
        // Once the status is "Cancelled", the coupon no longer appears in the customer's active
        // list.
        Assert.Empty(await repo.GetActiveByCustomerIdAsync(customer.CustomerId));

        await repo.DeleteAsync(coupon.CouponId);
        Assert.Null(await repo.GetByIdAsync(coupon.CouponId));
        // The delivery saved before the delete no longer exists for that coupon and day.
        Assert.False(await AppServices.MilkCouponDeliveryRepository.DeliveryExistsAsync(coupon.CouponId, deliveryDay));
    }

    [Fact]
    public async Task A_coupon_is_due_every_frequency_days_inside_its_dates_until_that_days_delivery_is_saved()
    {
        var deliveries = AppServices.MilkCouponDeliveryRepository;
        var (milk, type) = await MilkPlanAsync(everyDays: 2);
        var customer = await CustomerAsync(Unique("Customer"));
        // The coupon runs from 1 to 9 May and is due every 2 days, counting from the start date.
        var coupon = await IssueAsync(type.CouponTypeId, customer.CustomerId, D(5, 1), D(5, 9));
        // True when the given day's due list contains this coupon.
        async Task<bool> Due(DateTime day) => (await deliveries.GetDueDeliveriesAsync(day)).Any(d => d.CouponId == coupon.CouponId);

        // The expected answers in order: 29 April falls before the start; 1 May is the start; 2
        // May is off cycle; 3 May is 2 days on; 9 May is 8 days on and is the last day, so the end
        // is inclusive; 11 May is on cycle but after the end.
        Assert.Equal(new[] { false, true, false, true, true, false }, new[]
        {
            await Due(D(4, 29)), await Due(D(5, 1)), await Due(D(5, 2)), await Due(D(5, 3)), await Due(D(5, 9)), await Due(D(5, 11)),
        });
        var due = (await deliveries.GetDueDeliveriesAsync(D(5, 3))).Single(d => d.CouponId == coupon.CouponId);
        // A due row carries the customer's name and the type's product, price per packet and
        // frequency.
        Assert.Equal((customer.Name, milk.ProductId, 30m, 2), (due.CustomerName, due.MilkProductId, due.MilkPricePerPacket, due.FrequencyDays));

        await DeliverAsync(coupon, milk.ProductId, D(5, 3));
        Assert.True(await deliveries.DeliveryExistsAsync(coupon.CouponId, D(5, 3)));
        Assert.False(await deliveries.DeliveryExistsAsync(coupon.CouponId, D(5, 5)));
        // Saving the 3 May delivery removes the coupon from that day's due list, while 5 May stays
        // due.
        Assert.False(await Due(D(5, 3)));
        Assert.True(await Due(D(5, 5)));
    }

    [Fact]
    public async Task Deliveries_save_and_are_found_by_customer_date_and_search_then_update_and_delete()
    {
        var deliveries = AppServices.MilkCouponDeliveryRepository;
        var (milk, type) = await MilkPlanAsync();
        var customer = await CustomerAsync(Unique("Customer"));
        var coupon = await IssueAsync(type.CouponTypeId, customer.CustomerId, D(6, 1), D(6, 30));
        var first = await DeliverAsync(coupon, milk.ProductId, D(6, 1));
        // The second delivery is charged 31, so the two rows can be told apart by price.
        var second = await DeliverAsync(coupon, milk.ProductId, D(6, 3), price: 31m);

        var byCustomer = await deliveries.GetDeliveriesByCustomerAndDateRangeAsync(customer.CustomerId, D(6, 1), D(6, 30), type.CouponTypeId);
        // Results come newest first: 3 June, then 1 June.
        Assert.Equal(new[] { (second, D(6, 3), 31m), (first, D(6, 1), 30m) }, byCustomer.Select(d => (d.DeliveryId, d.DeliveryDate, d.PriceCharged)));
        // 2 June alone holds no delivery. A null coupon type means any type.
        Assert.Empty(await deliveries.GetDeliveriesByCustomerAndDateRangeAsync(customer.CustomerId, D(6, 2), D(6, 2), null));
        Assert.Equal(second, Assert.Single(await deliveries.GetDeliveriesByDateAsync(D(6, 3), type.CouponTypeId)).DeliveryId);

        // The search takes a date range, no customer, the coupon type and the product name as
        // text, and returns newest first.
        var found = await deliveries.SearchDeliveriesAsync(D(6, 1), D(6, 30), null, type.CouponTypeId, milk.ProductName);
        Assert.Equal(new[] { second, first }, found.Select(d => d.DeliveryId));
        Assert.All(found, d => Assert.Equal((customer.Name, type.Name, milk.ProductName), (d.CustomerName, d.CouponTypeName, d.ProductName)));
        // The search text can also be a delivery id, here with no date bounds.
        Assert.Contains(await deliveries.SearchDeliveriesAsync(null, null, customer.CustomerId, null, first.ToString()), d => d.DeliveryId == first);

        // The update replaces the row found by DeliveryId, moving it to 2 June at a price of 29.
        await deliveries.UpdateDeliveryAsync(new MilkCouponDelivery { DeliveryId = first, CouponId = coupon.CouponId, DeliveryDate = D(6, 2), MilkProductId = milk.ProductId, PriceCharged = 29m });
        // The predicate picks out this delivery because a null type filter can return other
        // deliveries on that day.
        Assert.Equal(29m, Assert.Single(await deliveries.GetDeliveriesByDateAsync(D(6, 2), null), d => d.DeliveryId == first).PriceCharged);
        await deliveries.DeleteDeliveryAsync(second);
        // After the 3 June delivery is deleted, only the moved delivery is left in June.
        Assert.Equal(first, Assert.Single(await deliveries.GetDeliveriesByCustomerAndDateRangeAsync(customer.CustomerId, D(6, 1), D(6, 30), null)).DeliveryId);
    }

    [Fact]
    public async Task The_coupon_impact_report_adds_delivered_milk_to_other_products_bought_inside_the_coupon_dates()
    {
        var (milk, type) = await MilkPlanAsync();
        var bread = await ProductAsync(Unique("Item"), 40m, 50);
        var customer = await CustomerAsync(Unique("Customer"));
        var coupon = await IssueAsync(type.CouponTypeId, customer.CustomerId, D(7, 1), D(7, 31));
        await DeliverAsync(coupon, milk.ProductId, D(7, 2));
        // Two deliveries at 30 each are expected to give 2 packets and a milk revenue of 60.
        await DeliverAsync(coupon, milk.ProductId, D(7, 4));
        // A bill of 65 with a milk line of 25 and a bread line of 40.
        var inside = await InvoiceAsync(65m, customer.CustomerId);
        await AppServices.InvoiceRepository.InsertInvoiceItemAsync(new InvoiceItem { InvoiceId = inside, ProductId = milk.ProductId, Quantity = 1m, SellingPrice = 25m, TotalAmount = 25m });
        await AppServices.InvoiceRepository.InsertInvoiceItemAsync(new InvoiceItem { InvoiceId = inside, ProductId = bread.ProductId, Quantity = 1m, SellingPrice = 40m, TotalAmount = 40m });
        // Moves the bill to 5 July, inside the coupon's dates.
        Backdate(inside, "2036-07-05 09:00:00");
        var outside = await InvoiceAsync(40m, customer.CustomerId);
        await AppServices.InvoiceRepository.InsertInvoiceItemAsync(new InvoiceItem { InvoiceId = outside, ProductId = bread.ProductId, Quantity = 1m, SellingPrice = 40m, TotalAmount = 40m });
        // This bread bill falls on 10 August, inside the report range but outside the coupon's
        // dates.
        Backdate(outside, "2036-08-10 09:00:00");

        // The report range runs from July to the end of August, filtered to this coupon type.
        var row = Assert.Single(await AppServices.MilkCouponReportRepository.GetCouponImpactAsync(D(7, 1), D(8, 31), type.CouponTypeId));

        Assert.Equal((customer.CustomerId, customer.Name, 1, 2, 60m), (row.CustomerId, row.CustomerName, row.ActiveCouponCount, row.MilkPacketsDelivered, row.MilkRevenue));
        // Only the July bill is counted, because bills are limited to the coupon's dates. The milk
        // line of 25 is left out of the other-products sales, which are 40. TotalEarned is 60 of
        // milk revenue plus 40 of other sales, which gives 100.
        Assert.Equal((1, 65m, 65m, 1, 40m, 100m), (row.TotalInvoicesCount, row.TotalInvoicesFinalAmount, row.TotalInvoicesActualPaid, row.OtherProductsInvoicesCount, row.OtherProductsSales, row.TotalEarned));
        var history = await AppServices.MilkCouponReportRepository.GetCustomerInvoiceHistoryAsync(customer.CustomerId, D(7, 1), D(8, 31));
        // The invoice history covers the whole report range, so both bills appear, newest first:
        // August, then July.
        Assert.Equal(new[] { outside, inside }, history.Select(i => i.InvoiceId));
        var allTypes = Assert.Single(await AppServices.MilkCouponReportRepository.GetCouponImpactAsync(D(7, 1), D(8, 31), null), r => r.CustomerId == customer.CustomerId);
        // With no type filter, the customer's row shows the same other-products sales and total.
        Assert.Equal((40m, 100m), (allTypes.OtherProductsSales, allTypes.TotalEarned));
    }
}
