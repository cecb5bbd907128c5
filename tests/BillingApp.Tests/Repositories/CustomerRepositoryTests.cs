/*
 * Exercises the customer repository together with the amount-due history, the reward-points
 * balance, the per-bill reward transactions and the reward history. Each test creates its own
 * customers through the Shop helpers and reads rows back through the same repositories. A raw SQL
 * count through Scalar is used only where the test must prove that no second row was written.
 * Assertions compare tuples of fields, so one failure shows every mismatched value together.
 */
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;
using static BillingApp.Tests.Shop;

namespace BillingApp.Tests.Repositories;

/// <summary>Customers, their amount-due history and their reward points.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class CustomerRepositoryTests
{
    /// <summary>
    /// A static readonly field, so every test in the class shares this one repository reference
    /// taken from AppServices.
    /// </summary>
    private static readonly ICustomerRepository Customers = AppServices.CustomerRepository;

    [Fact]
    public async Task A_customer_saves_is_found_by_phone_name_or_block_and_disappears_when_deleted()
    {
        // The tag is built into the name, the phones and the block number, so the Single
        // assertions below expect no other customer to match it.
        var tag = Tag();
        // Both numbers have 10 characters: one leading digit plus the first 9 characters of the
        // tag. Tag must return at least 9 characters, or Substring throws.
        var phone = "8" + tag.Substring(0, 9);
        var alternate = "7" + tag.Substring(0, 9);
        var id = await Customers.InsertAsync(new Customer
        {
            Name = "Meena " + tag, Phone = phone, AlternateMobile = alternate, BlockNumber = "B-" + tag, AmountDue = 120.5m,
            CreatedDate = new DateTime(2024, 3, 5, 10, 0, 0), UpdatedDate = new DateTime(2024, 3, 5, 10, 0, 0),
        });

        var saved = await Customers.GetByIdAsync(id);
        // Reads the fields back as one tuple, including the odd amount 120.5 and the fixed
        // creation date, to show that both are stored unchanged.
        Assert.Equal(("Meena " + tag, phone, alternate, "B-" + tag, 120.5m, new DateTime(2024, 3, 5, 10, 0, 0)),
            (saved!.Name, saved.Phone, saved.AlternateMobile, saved.BlockNumber, saved.AmountDue, saved.CreatedDate));
        // The lookup uses the alternate number padded with spaces, so the test expects phone
        // lookup to cover AlternateMobile and to ignore surrounding whitespace.
        Assert.Equal(id, (await Customers.GetByPhoneAsync(" " + alternate + " "))!.CustomerId);
        // The bare tag appears in both the name and the block number, yet exactly one customer
        // comes back.
        Assert.Equal(id, Assert.Single(await Customers.SearchAsync(tag)).CustomerId);
        Assert.Equal(id, Assert.Single(await Customers.SearchForBillingAsync("B-" + tag, matchName: false, matchBlock: true, matchMobile: false)).CustomerId);
        // With block matching off, the text "B-" plus the tag matches neither the name, which
        // lacks "B-", nor either phone, so nothing is found.
        Assert.Empty(await Customers.SearchForBillingAsync("B-" + tag, matchName: true, matchBlock: false, matchMobile: true));

        // The amount due is replaced, not adjusted: 120.5 becomes 20, not 140.5.
        await Customers.UpdateAmountDueAsync(id, 20m);
        saved = await Customers.GetByIdAsync(id);
        Assert.Equal(20m, saved!.AmountDue);
        saved.Name = "Meena R " + tag;
        saved.UpdatedDate = DateTime.Now;
        // UpdateAsync reports the number of rows changed, which is 1 for an existing id.
        Assert.Equal(1, await Customers.UpdateAsync(saved));
        Assert.Equal("Meena R " + tag, (await Customers.GetByPhoneAsync(phone))!.Name);

        // After a delete that reports one row, the customer is gone from the id lookup, the phone
        // lookup and the full list.
        Assert.Equal(1, await Customers.DeleteAsync(id));
        Assert.Null(await Customers.GetByIdAsync(id));
        Assert.Null(await Customers.GetByPhoneAsync(phone));
        Assert.DoesNotContain(await Customers.GetAllAsync(), c => c.CustomerId == id);
    }

    [Fact]
    public async Task The_amount_due_history_lists_a_customers_changes_newest_first_up_to_the_limit()
    {
        var customer = await CustomerAsync(Unique("Customer"));
        // A second customer gets its own history row, which must not appear in the first
        // customer's list.
        var other = await CustomerAsync(Unique("Customer"));
        var repo = AppServices.CustomerAmountDueHistoryRepository;
        var invoiceId = await InvoiceAsync(300m, customer.CustomerId, balance: 300m, status: "Open");
        // This is the only row linked to an invoice, which is why its InvoiceId and InvoiceNumber
        // are checked when it is read back.
        await repo.InsertAsync(new CustomerAmountDueHistory { CustomerId = customer.CustomerId, InvoiceId = invoiceId, InvoiceNumber = "B101", ChangeAmount = 300m, BalanceAfter = 300m, Note = "Credit bill", CreatedDate = new DateTime(2024, 3, 5, 10, 0, 0) });
        await repo.InsertAsync(new CustomerAmountDueHistory { CustomerId = customer.CustomerId, ChangeAmount = -120.5m, BalanceAfter = 179.5m, Note = "Paid at counter", CreatedDate = new DateTime(2024, 3, 9, 18, 30, 0) });
        await repo.InsertAsync(new CustomerAmountDueHistory { CustomerId = other.CustomerId, ChangeAmount = 10m, BalanceAfter = 10m, Note = "other", CreatedDate = new DateTime(2024, 3, 6) });

        var rows = await repo.GetByCustomerIdAsync(customer.CustomerId);

        // The row from the 9th comes before the row from the 5th, so the list is newest first. The
        // row saved without an invoice reads back a null InvoiceId and an empty InvoiceNumber.
        Assert.Equal(new[] { (-120.5m, 179.5m, "Paid at counter", (int?)null, ""), (300m, 300m, "Credit bill", invoiceId, "B101") },
            rows.Select(h => (h.ChangeAmount, h.BalanceAfter, h.Note, h.InvoiceId, h.InvoiceNumber)));
        // Each history row comes back carrying the owning customer's name, although no name was
        // inserted.
        Assert.All(rows, h => Assert.Equal(customer.Name, h.CustomerName));
        Assert.Equal(new DateTime(2024, 3, 9, 18, 30, 0), rows[0].CreatedDate);
        // With limit 1 only the newest change remains.
        Assert.Equal("Paid at counter", Assert.Single(await repo.GetByCustomerIdAsync(customer.CustomerId, limit: 1)).Note);
    }

    [Fact]
    public async Task Reward_points_insert_once_per_customer_then_update_the_same_row()
    {
        var repo = AppServices.RewardPointsRepository;
        var customer = await CustomerAsync(Unique("Customer"));
        // No reward-points row exists before the first upsert.
        Assert.Null(await repo.GetByCustomerIdAsync(customer.CustomerId));

        var rewardId = await repo.UpsertAsync(new CustomerRewardPoints { CustomerId = customer.CustomerId, PointsEarned = 12.5m, PointsBalance = 12.5m });
        // The second upsert for the same customer returns the first id, so it updated that row
        // instead of inserting a new one.
        Assert.Equal(rewardId, await repo.UpsertAsync(new CustomerRewardPoints { CustomerId = customer.CustomerId, PointsEarned = 20m, PointsRedeemed = 5m, PointsBalance = 15m }));

        var points = await repo.GetByCustomerIdAsync(customer.CustomerId);
        // The stored values are those of the second call and are not summed: PointsEarned is 20,
        // not 32.5.
        Assert.Equal((rewardId, 20m, 5m, 15m), (points!.RewardId, points.PointsEarned, points.PointsRedeemed, points.PointsBalance));
        // A direct SQL count confirms that the table holds one row for the customer. Scalar
        // returns a long, hence 1L.
        Assert.Equal(1L, Scalar($"SELECT COUNT(*) FROM CustomerRewardPoints WHERE CustomerId={customer.CustomerId}"));
    }

    [Fact]
    public async Task A_bills_reward_transaction_is_active_until_marked_inactive_once()
    {
        var repo = AppServices.CustomerRewardTransactionRepository;
        var customer = await CustomerAsync(Unique("Customer"));
        var invoiceId = await InvoiceAsync(500m, customer.CustomerId);
        var created = new DateTime(2024, 3, 5, 12, 0, 0);
        // IsActive is not set here, yet the next read expects it to be 1.
        var id = await repo.InsertAsync(new CustomerRewardTransaction { InvoiceId = invoiceId, CustomerId = customer.CustomerId, PointsEarned = 5m, PointsRedeemed = 2.5m, CreatedDate = created });

        var active = await repo.GetActiveByInvoiceIdAsync(invoiceId);
        Assert.Equal((id, customer.CustomerId, 5m, 2.5m, 1, created), (active!.TransactionId, active.CustomerId, active.PointsEarned, active.PointsRedeemed, active.IsActive, active.CreatedDate));

        // The first mark reports one row changed. The second reports 0 because no active
        // transaction is left for the invoice.
        Assert.Equal(1, await repo.MarkInactiveByInvoiceIdAsync(invoiceId));
        Assert.Null(await repo.GetActiveByInvoiceIdAsync(invoiceId));
        Assert.Equal(0, await repo.MarkInactiveByInvoiceIdAsync(invoiceId));
    }

    [Fact]
    public async Task The_reward_history_filters_by_customer_entry_type_and_date()
    {
        var repo = AppServices.CustomerRewardHistoryRepository;
        var customer = await CustomerAsync(Unique("Customer"));
        await repo.InsertAsync(new CustomerRewardHistory { CustomerId = customer.CustomerId, InvoiceId = 1, InvoiceNumber = "B1", EntryType = "Earn", PointsDelta = 10m, BalanceAfter = 10m, Note = "Earned on bill B1", CreatedDate = new DateTime(2024, 3, 5, 9, 0, 0) });
        await repo.InsertAsync(new CustomerRewardHistory { CustomerId = customer.CustomerId, InvoiceId = 2, InvoiceNumber = "B2", EntryType = "Redeem", PointsDelta = -4m, BalanceAfter = 6m, Note = "Redeemed on bill B2", CreatedDate = new DateTime(2024, 3, 7, 9, 0, 0) });
        // A third entry in April with no InvoiceId, which falls outside the March range.
        await repo.InsertAsync(new CustomerRewardHistory { CustomerId = customer.CustomerId, InvoiceNumber = "", EntryType = "Earn", PointsDelta = 3m, BalanceAfter = 9m, Note = "Later", CreatedDate = new DateTime(2024, 4, 1, 9, 0, 0) });

        // A null entry type applies no type filter, so both types come back for March, newest
        // first, and the April row is left out.
        var march = await repo.GetFilteredAsync(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), customer.CustomerId, null);
        Assert.Equal(new[] { ("Redeem", -4m, 6m, "B2"), ("Earn", 10m, 10m, "B1") }, march.Select(h => (h.EntryType, h.PointsDelta, h.BalanceAfter, h.InvoiceNumber)));
        Assert.All(march, h => Assert.Equal(customer.Name, h.CustomerName));

        // Null dates apply no date bound. The "Earn" filter returns the April row and the 5 March
        // row, newest first.
        var earned = await repo.GetFilteredAsync(null, null, customer.CustomerId, "Earn");
        Assert.Equal(new[] { "Later", "Earned on bill B1" }, earned.Select(h => h.Note));
        // The April entry, inserted without an InvoiceId, reads back a null InvoiceId.
        Assert.Null(earned[0].InvoiceId);
    }
}
