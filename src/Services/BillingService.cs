/*
 * Runs the bill lifecycle: saving new bills, saving edited revisions, cancelling, and full or
 * partial sales returns, each bill operation wrapped in DbUnitOfWork.RunAsync so its stock,
 * customer-due, reward-point and invoice-row writes go through one unit of work. Bill numbers come
 * from one reservation path that first drains a comma-separated pool of released numbers kept in
 * AppSettings and otherwise advances the InvoiceNumberNext pointer. Cancellation and full returns
 * reverse stock and dues, then may rename the old bill to an archival number and push its original
 * number into that pool for reuse. Customer AmountDue changes are paired with
 * CustomerAmountDueHistory rows, and reward totals with per-bill transaction rows that are
 * deactivated when the bill is cancelled or replaced by an edit.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    /// <summary>
    /// Main billing service — invoice creation, cancellation, returns, stock updates.
    /// Pattern applied: Business Logic Separation, Unit of Work, Repository.
    /// </summary>
    public class BillingService : IBillingService
    {
        /// <summary>
        /// Injected repositories, set once in the constructor; the reward and history ones are only
        /// touched when a bill has a customer whose record is found.
        /// </summary>
        private readonly IInvoiceRepository _invoiceRepo;
        private readonly ICustomerRepository _customerRepo;
        private readonly IProductRepository _productRepo;
        private readonly IAppSettingsRepository _settingsRepo;
        private readonly IRewardPointsRepository _rewardRepo;
        private readonly ICustomerRewardTransactionRepository _rewardTxnRepo;
        private readonly ICustomerAmountDueHistoryRepository _dueHistoryRepo;
        private readonly ICustomerRewardHistoryRepository _rewardHistoryRepo;

        /// <summary>
        /// AppSettings key whose value is the next sequential bill number not yet issued;
        /// ReserveInvoiceNumberAsync returns it and stores its successor, and
        /// SetNextInvoiceNumberAsync overwrites it.
        /// </summary>
        private const string InvoiceNumberNextKey = "InvoiceNumberNext";

        public BillingService(
            IInvoiceRepository invoiceRepo,
            ICustomerRepository customerRepo,
            IProductRepository productRepo,
            IAppSettingsRepository settingsRepo,
            IRewardPointsRepository rewardRepo,
            ICustomerRewardTransactionRepository rewardTxnRepo,
            ICustomerAmountDueHistoryRepository dueHistoryRepo,
            ICustomerRewardHistoryRepository rewardHistoryRepo)
        {
            _invoiceRepo = invoiceRepo;
            _customerRepo = customerRepo;
            _productRepo = productRepo;
            _settingsRepo = settingsRepo;
            _rewardRepo = rewardRepo;
            _rewardTxnRepo = rewardTxnRepo;
            _dueHistoryRepo = dueHistoryRepo;
            _rewardHistoryRepo = rewardHistoryRepo;
        }

        /// <summary>
        /// Consumes a number rather than peeking: each call either removes an entry from the reuse
        /// pool or advances the pointer, so a number obtained here but never saved is skipped by
        /// later reservations unless the pointer is reset.
        /// </summary>
        public Task<string> GetNextInvoiceNumberAsync()
            => DbUnitOfWork.RunAsync(ReserveInvoiceNumberAsync);

        /// <summary>
        /// Reuses bills freed from cancel/return (pool), otherwise assigns <c>InvoiceNumberNext</c>
        /// with row locking (MySQL/MariaDB) until the bill row is inserted.
        /// </summary>
        private async Task<string> ReserveInvoiceNumberAsync()
        {
            // Pool first: when reuse is switched on and a released number is free, it is returned
            // and the pointer is left untouched.
            var reused = await TryTakeReusableInvoiceNumberAsync();
            if (!string.IsNullOrWhiteSpace(reused))
                return reused;

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // Local helper so the locking read can be repeated after the key row is created; FOR
            // UPDATE makes other lockers of this row wait on the holding transaction, and a
            // missing row yields null rather than an empty string.
            async Task<string?> ReadNextPointerAsync()
            {
                using var select = conn.CreateCommand();
                select.CommandText = "SELECT SettingValue FROM AppSettings WHERE SettingKey=@k FOR UPDATE";
                select.Parameters.AddWithValue("@k", InvoiceNumberNextKey);
                var scalar = await select.ExecuteScalarAsync();
                return scalar != null ? scalar.ToString() : null;
            }

            var nextVal = await ReadNextPointerAsync();
            // No AppSettings row yet: a separate connection inserts the key with an empty value,
            // then the locked read runs again and now finds that row.
            if (nextVal == null)
            {
                await using (var own = new BillingApp.Database.MySqlCompat.MySqlCompatConnection(DbProvider.MariaDbConnectionString))
                {
                    await own.OpenAsync();
                    using var ensure = own.CreateCommand();
                    ensure.CommandText = "INSERT OR IGNORE INTO AppSettings (SettingKey, SettingValue) VALUES (@k, '')";
                    ensure.Parameters.AddWithValue("@k", InvoiceNumberNextKey);
                    await ensure.ExecuteNonQueryAsync();
                }

                nextVal = await ReadNextPointerAsync();
            }

            // An empty or non-numeric pointer falls back to the highest existing bill sequence
            // plus one, e.g. max 57 gives 58; a parseable pointer such as "42", surrounding spaces
            // trimmed, is used as is.
            int next;
            if (string.IsNullOrWhiteSpace(nextVal)
                || !int.TryParse(nextVal.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out next))
            {
                var max = await _invoiceRepo.GetMaxInvoiceSequenceAsync();
                next = max + 1;
            }

            // The pointer is moved one past the number being returned: issuing 42 stores "43", and
            // the fallback case issuing 58 stores "59", which also replaces a blank or invalid
            // value.
            using (var update = conn.CreateCommand())
            {
                update.CommandText = "UPDATE AppSettings SET SettingValue=@v WHERE SettingKey=@k";
                update.Parameters.AddWithValue("@v", (next + 1).ToString(CultureInfo.InvariantCulture));
                update.Parameters.AddWithValue("@k", InvoiceNumberNextKey);
                await update.ExecuteNonQueryAsync();
            }

            return next.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reuse is on only when the setting, trimmed, is exactly "1"; any other value such as
        /// "true" or "0" disables both releasing and taking pooled numbers.
        /// </summary>
        private async Task<bool> IsReuseCancelledReturnedBillNumbersEnabledAsync()
        {
            var raw = await _settingsRepo.GetValueAsync("ReuseCancelledReturnedBillNumbers");
            return raw.Trim() == "1";
        }

        /// <summary>
        /// Frees a bill's number once the bill stops being live: the old row is renamed to a unique
        /// archival name built as original~note number, e.g. "105~CA7", and "105" goes into the
        /// pool. Nothing happens when reuse is off or the original number is blank.
        /// </summary>
        private async Task MaybeReleaseInvoiceNumberForReuseAsync(int invoiceId, string originalInvoiceNumber, string noteNumber)
        {
            if (!await IsReuseCancelledReturnedBillNumbersEnabledAsync())
                return;

            var orig = (originalInvoiceNumber ?? "").Trim();
            if (orig.Length == 0)
                return;

            var archival = orig + "~" + (noteNumber ?? "").Trim();
            // Over-long names fall back to original~timestamp, still keeping the original number
            // as the prefix.
            if (archival.Length > 700)
                archival = orig + "~" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

            // Finds the first unused archival name: if "105~CA7" exists, "105~CA7-1", then
            // "105~CA7-2" and so on are tried.
            var suffix = 0;
            var candidate = archival;
            while (await _invoiceRepo.InvoiceNumberExistsAsync(candidate))
            {
                suffix++;
                candidate = archival + "-" + suffix.ToString(CultureInfo.InvariantCulture);
            }

            // Renaming before enqueueing means that when the pool later hands out "105", no row
            // still carries it, which is the condition TryTakeReusableInvoiceNumberAsync checks
            // before returning an entry.
            await _invoiceRepo.RenameInvoiceNumberAsync(invoiceId, candidate);
            await EnqueueReusableInvoiceNumberAsync(orig);
        }

        private async Task EnqueueReusableInvoiceNumberAsync(string invoiceNumber)
        {
            var n = (invoiceNumber ?? "").Trim();
            if (n.Length == 0)
                return;

            // The pool is one comma-separated setting; blanks and stray spaces are dropped on
            // read, so " 101, ,103" becomes [101, 103].
            var raw = await _settingsRepo.GetValueAsync("ReusableInvoiceNumberPool");
            var pool = raw.Trim().Split(',').Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
            // Duplicates are ignored case-insensitively, so adding "103" leaves the pool as is
            // while adding "104" rewrites it as "101,103,104".
            if (pool.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                return;
            pool.Add(n);
            await _settingsRepo.SetValueAsync("ReusableInvoiceNumberPool", string.Join(",", pool));
        }

        private async Task<string?> TryTakeReusableInvoiceNumberAsync()
        {
            if (!await IsReuseCancelledReturnedBillNumbersEnabledAsync())
                return null;

            var raw = await _settingsRepo.GetValueAsync("ReusableInvoiceNumberPool");
            var pool = raw.Trim().Split(',').Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
            // An empty pool returns null, letting the caller advance the pointer instead.
            if (pool.Count == 0)
                return null;

            // Entries are taken oldest first and each removal is saved before the existence check,
            // so an entry that already names an existing bill is dropped for good; with "101,102"
            // and 101 in use, the pool ends empty and 102 is returned.
            while (pool.Count > 0)
            {
                var candidate = pool[0];
                pool.RemoveAt(0);
                await _settingsRepo.SetValueAsync("ReusableInvoiceNumberPool", string.Join(",", pool));
                if (!await _invoiceRepo.InvoiceNumberExistsAsync(candidate))
                    return candidate;
            }

            // Every entry was already in use; the pool is now empty and the pointer path takes
            // over.
            return null;
        }

        public async Task SetNextInvoiceNumberAsync(int nextNumber)
        {
            // Zero and negatives are rejected; the value is written as invariant digits, so the
            // invariant parse in ReserveInvoiceNumberAsync reads it back.
            if (nextNumber < 1)
                throw new ArgumentOutOfRangeException(nameof(nextNumber), "Next bill number must be at least 1.");

            await _settingsRepo.SetValueAsync(InvoiceNumberNextKey, nextNumber.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sales return and cancel note numbers run on their own pointer and prefix keys, separate
        /// from bill numbers, and are written through the BillDocumentNumbers helper.
        /// </summary>
        public Task SetNextSalesReturnNumberAsync(int nextNumber, string prefix)
            => BillingApp.Helpers.BillDocumentNumbers.SaveAsync(_settingsRepo,
                "SalesReturnNumberNext",
                "SalesReturnNumberPrefix",
                nextNumber,
                prefix);

        public Task SetNextCancelledBillNumberAsync(int nextNumber, string prefix)
            => BillingApp.Helpers.BillDocumentNumbers.SaveAsync(_settingsRepo,
                "CancelledBillNumberNext",
                "CancelledBillNumberPrefix",
                nextNumber,
                prefix);

        /// <summary>
        /// RunAsync is generic over a result, so the cancellation returns a dummy 0 to fit it.
        /// </summary>
        public Task CancelInvoiceAsync(int invoiceId, string reason)
            => DbUnitOfWork.RunAsync<int>(async () =>
            {
                await CancelInvoiceInTransactionAsync(invoiceId, reason);
                return 0;
            });

        private async Task CancelInvoiceInTransactionAsync(int invoiceId, string reason)
        {
            // Only live bills can be cancelled; Cancelled, Edited and Returned ones are refused
            // before anything changes.
            var invoice = await _invoiceRepo.GetByIdAsync(invoiceId)
                ?? throw new InvalidOperationException("Bill not found.");
            if (invoice.Status == "Cancelled" ||
                invoice.Status == "Edited" ||
                invoice.Status == "Returned")
                throw new InvalidOperationException($"Bill {invoice.InvoiceNumber} cannot be cancelled (status: {invoice.Status}).");

            var items = await _invoiceRepo.GetItemsByInvoiceIdAsync(invoiceId);
            foreach (var item in items)
            {
                if (item.ProductId <= 0)
                    continue;
                // Stock goes back only for the unreturned part of each line, e.g. 5 sold with 2
                // already returned puts 3 back; lines without a product id and fully returned
                // lines are skipped, and a failed adjustment aborts the cancellation.
                var restoreQty = Math.Max(0m, item.Quantity - item.ReturnedQuantity);
                if (restoreQty <= 0)
                    continue;
                if (!await _productRepo.AdjustStockAsync(item.ProductId, restoreQty, convertUnlimitedOnInbound: true))
                    throw new InvalidOperationException($"Could not restore stock for product id {item.ProductId}.");
            }

            // Called once after all of this bill's stock adjustments rather than per product.
            await CatalogSyncTrigger.FlushPendingUploadAsync();

            if (invoice.CustomerId.HasValue && invoice.CustomerId.Value > 0)
            {
                var customer = await _customerRepo.GetByIdAsync(invoice.CustomerId.Value);
                if (customer != null)
                {
                    // Undoes the bill's effect on the customer's due: its unpaid balance is
                    // removed and the prior-balance repayment taken on it is added back. Due 500,
                    // balance 200, repayment 50 gives 350; results below zero become 0.
                    var previousDue = customer.AmountDue;
                    var nextDue = previousDue - invoice.BalanceAmount + invoice.PriorBalanceRepayment;
                    if (nextDue < 0)
                        nextDue = 0;
                    customer.AmountDue = nextDue;
                    customer.UpdatedDate = DateTime.Now;
                    await _customerRepo.UpdateAsync(customer);

                    // The history row records the actual change after clamping, and nothing is
                    // written when the due did not move.
                    var delta = nextDue - previousDue;
                    if (delta != 0)
                    {
                        await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                        {
                            CustomerId = invoice.CustomerId.Value,
                            InvoiceId = invoiceId,
                            InvoiceNumber = invoice.InvoiceNumber,
                            ChangeAmount = delta,
                            BalanceAfter = nextDue,
                            Note = "Bill cancelled " + invoice.InvoiceNumber,
                            CreatedDate = DateTime.Now
                        });
                    }

                    // Reward reversal uses the bill's active transaction: its earned and redeemed
                    // points are subtracted from the customer totals, each floored at 0, the
                    // balance is recomputed, and the transaction is then marked inactive. A
                    // customer without a reward row gets a fresh one.
                    var oldTxn = await _rewardTxnRepo.GetActiveByInvoiceIdAsync(invoiceId);
                    if (oldTxn != null)
                    {
                        var reward = await _rewardRepo.GetByCustomerIdAsync(invoice.CustomerId.Value) ?? new CustomerRewardPoints
                        {
                            CustomerId = invoice.CustomerId.Value
                        };
                        reward.PointsEarned -= oldTxn.PointsEarned;
                        reward.PointsRedeemed -= oldTxn.PointsRedeemed;
                        if (reward.PointsEarned < 0) reward.PointsEarned = 0;
                        if (reward.PointsRedeemed < 0) reward.PointsRedeemed = 0;
                        reward.PointsBalance = reward.PointsEarned - reward.PointsRedeemed;
                        reward.LastUpdated = DateTime.Now;
                        await _rewardRepo.UpsertAsync(reward);

                        await _rewardTxnRepo.MarkInactiveByInvoiceIdAsync(invoiceId);
                    }
                }
            }

            // The cancel note number comes from its own sequence and is reserved before the bill
            // is marked, so it can be stored on the row and used as the archival suffix.
            var cancelNo = await BillingApp.Helpers.BillDocumentNumbers.ReserveFormattedAsync(_settingsRepo,
                "CancelledBillNumberNext",
                "CancelledBillNumberPrefix",
                "CA");
            var cancelNote = string.IsNullOrWhiteSpace(reason)
                ? "Cancel note " + cancelNo
                : "Cancel note " + cancelNo + ": " + reason.Trim();
            // Captured before marking, because releasing the number renames the bill row and this
            // value is the one pushed to the pool.
            var originalNumber = invoice.InvoiceNumber;
            var cancelled = await _invoiceRepo.MarkInvoiceAsCancelledAsync(invoiceId, cancelNo, cancelNote);
            if (cancelled <= 0)
                throw new InvalidOperationException("Bill " + invoice.InvoiceNumber + " could not be cancelled.");

            // Release comes last, after the bill is marked Cancelled, so a bill that fails to
            // cancel keeps its number.
            await MaybeReleaseInvoiceNumberForReuseAsync(invoiceId, originalNumber, cancelNo);
        }

        public Task<string> ReturnInvoiceAsync(int invoiceId, string reason)
            => DbUnitOfWork.RunAsync(() => ReturnInvoiceInTransactionAsync(invoiceId, reason));

        private async Task<string> ReturnInvoiceInTransactionAsync(int invoiceId, string reason)
        {
            var invoice = await _invoiceRepo.GetByIdAsync(invoiceId)
                ?? throw new InvalidOperationException("Bill not found.");
            if (invoice.Status == "Cancelled" ||
                invoice.Status == "Edited" ||
                invoice.Status == "Returned")
                throw new InvalidOperationException($"Bill {invoice.InvoiceNumber} cannot be returned (status: {invoice.Status}).");

            // Every line still holding unreturned quantity is returned in full, netting out
            // earlier partial returns, e.g. 5 sold with 2 returned sends back 3. Lines without a
            // product id are kept here, unlike the stock loops.
            var items = await _invoiceRepo.GetItemsByInvoiceIdAsync(invoiceId);
            var remaining = items
                .Select(i => new
                {
                    Item = i,
                    Qty = Math.Max(0m, i.Quantity - i.ReturnedQuantity)
                })
                .Where(x => x.Qty > 0)
                .ToList();

            // Return lines are priced at the original selling price; blank names become "Item" and
            // a null unit an empty string.
            var lines = remaining.Select(x => new TradeLine
            {
                ProductId = x.Item.ProductId,
                ItemName = string.IsNullOrWhiteSpace(x.Item.ProductName) ? "Item" : x.Item.ProductName,
                Quantity = x.Qty,
                Rate = x.Item.SellingPrice,
                UnitName = x.Item.ProductUnit ?? ""
            }).ToList();
            // A bill with no lines, or whose lines were all returned earlier, is refused.
            if (lines.Count == 0)
                throw new InvalidOperationException("This bill has no returnable lines.");

            // One sales return number is reserved and used as the return document's number, in the
            // bill's note and in the due history.
            var returnNo = await BillingApp.Helpers.BillDocumentNumbers.ReserveFormattedAsync(_settingsRepo,
                "SalesReturnNumberNext",
                "SalesReturnNumberPrefix",
                "SR");
            var invoiceNote = string.IsNullOrWhiteSpace(reason)
                ? "Full return " + returnNo
                : "Full return " + returnNo + ": " + reason.Trim();
            var originalNumber = invoice.InvoiceNumber;
            // The bill is marked Returned before the per-line quantities are raised; each
            // increment must touch a row or the return is aborted.
            var returned = await _invoiceRepo.MarkInvoiceAsReturnedAsync(invoiceId, returnNo, invoiceNote);
            if (returned <= 0)
                throw new InvalidOperationException("Bill " + invoice.InvoiceNumber + " could not be marked returned.");

            foreach (var x in remaining)
            {
                var affected = await _invoiceRepo.AddReturnedQuantityAsync(x.Item.InvoiceItemId, x.Qty);
                if (affected <= 0)
                    throw new InvalidOperationException("Could not record returned qty for " + x.Item.ProductName + ".");
            }

            // Bills without a customer give party id 0; a customer bill missing a stored name
            // takes the customer's current name.
            var partyId = invoice.CustomerId ?? 0;
            var displayName = invoice.CustomerName ?? "";
            if (partyId > 0 && string.IsNullOrWhiteSpace(displayName))
                displayName = (await _customerRepo.GetByIdAsync(partyId))?.Name ?? "";
            var noteText = string.IsNullOrWhiteSpace(reason)
                ? "Return of bill " + originalNumber
                : "Return of bill " + originalNumber + ": " + reason.Trim();

            // The return document carries the stock movement, as this method makes no direct stock
            // adjustment; StockSign 1 with ConvertUnlimitedStockOnInbound marks it inbound, and
            // SkipPartyBalance leaves the due to the code below.
            await new TradeRepository().SaveDocumentAsync(new TradeDocSave
            {
                DocType = "SalesReturn",
                DocNumber = returnNo,
                StockSign = 1,
                ConvertUnlimitedStockOnInbound = true,
                DocDate = DateTime.Today,
                PartyKind = "Customer",
                PartyId = partyId,
                PartyName = displayName,
                RefNumber = originalNumber,
                Notes = noteText,
                SkipPartyBalance = true,
                Lines = lines
            });

            // A full return writes off the bill's whole unpaid balance: due 900 with a balance of
            // 250 becomes 650, floored at 0. Paid bills with a balance of 0 or less leave the due
            // unchanged, and the prior-balance repayment is not added back here.
            if (partyId > 0 && invoice.BalanceAmount > 0)
            {
                var customer = await _customerRepo.GetByIdAsync(partyId);
                if (customer != null)
                {
                    var previousDue = customer.AmountDue;
                    var nextDue = previousDue - invoice.BalanceAmount;
                    if (nextDue < 0)
                        nextDue = 0;

                    customer.AmountDue = nextDue;
                    customer.UpdatedDate = DateTime.Now;
                    await _customerRepo.UpdateAsync(customer);

                    await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                    {
                        CustomerId = partyId,
                        InvoiceId = invoiceId,
                        InvoiceNumber = originalNumber,
                        ChangeAmount = nextDue - previousDue,
                        BalanceAfter = nextDue,
                        Note = "Sales return " + returnNo + " for bill " + originalNumber,
                        CreatedDate = DateTime.Now
                    });
                }
            }

            await MaybeReleaseInvoiceNumberForReuseAsync(invoiceId, originalNumber, returnNo);
            // Returns the sales return number; by now the original bill number may already be
            // renamed away and pooled.
            return returnNo;
        }

        public Task<string> SavePartialSalesReturnAsync(int invoiceId, List<InvoiceItem> returnLines, string reason)
            => DbUnitOfWork.RunAsync(() => SavePartialSalesReturnInTransactionAsync(invoiceId, returnLines, reason));

        private async Task<string> SavePartialSalesReturnInTransactionAsync(int invoiceId, List<InvoiceItem> returnLines, string reason)
        {
            var invoice = await _invoiceRepo.GetByIdAsync(invoiceId)
                ?? throw new InvalidOperationException("Bill not found.");
            if (invoice.Status == "Cancelled" ||
                invoice.Status == "Edited" ||
                invoice.Status == "Returned")
                throw new InvalidOperationException($"Bill {invoice.InvoiceNumber} cannot be returned (status: {invoice.Status}).");

            var items = await _invoiceRepo.GetItemsByInvoiceIdAsync(invoiceId);
            // Lines of this bill keyed by id, so each requested line is checked against its
            // current returned quantity.
            var byId = items.ToDictionary(i => i.InvoiceItemId);

            var applied = new List<(InvoiceItem item, decimal qty)>();
            // A null list counts as empty; zero or negative quantities are skipped rather than
            // rejected.
            foreach (var ret in returnLines ?? new List<InvoiceItem>())
            {
                if (ret.Quantity <= 0)
                    continue;
                if (!byId.TryGetValue(ret.InvoiceItemId, out var line))
                    throw new InvalidOperationException("A return line does not belong to this bill.");
                var maxQty = Math.Max(0m, line.Quantity - line.ReturnedQuantity);
                // A 0.0001 tolerance absorbs decimal noise: with 5 sold and 2 returned, 3.00005
                // passes but 3.001 is refused with the limits in the message.
                if (ret.Quantity > maxQty + 0.0001m)
                    throw new InvalidOperationException($"{line.ProductName}: can return at most {maxQty:0.###} (already returned {line.ReturnedQuantity:0.###} of {line.Quantity:0.###}).");
                applied.Add((line, ret.Quantity));
            }

            // Fails when nothing positive was requested, before any return number is reserved.
            if (applied.Count == 0)
                throw new InvalidOperationException("Enter at least one quantity to return.");

            var tradeLines = applied.Select(a => new TradeLine
            {
                ProductId = a.item.ProductId,
                ItemName = string.IsNullOrWhiteSpace(a.item.ProductName) ? "Item" : a.item.ProductName,
                Quantity = a.qty,
                Rate = a.item.SellingPrice,
                UnitName = a.item.ProductUnit ?? ""
            }).ToList();

            // Return value at original selling prices, e.g. 2 × 150 + 1 × 40 = 340; it caps the
            // due reduction further down.
            var returnTotal = tradeLines.Sum(l => l.Quantity * l.Rate);
            var returnNo = await BillingApp.Helpers.BillDocumentNumbers.ReserveFormattedAsync(_settingsRepo,
                "SalesReturnNumberNext",
                "SalesReturnNumberPrefix",
                "SR");

            foreach (var a in applied)
            {
                var affected = await _invoiceRepo.AddReturnedQuantityAsync(a.item.InvoiceItemId, a.qty);
                if (affected <= 0)
                    throw new InvalidOperationException("Could not record return for " + a.item.ProductName + ".");
            }

            // Lines are read again after the increments so the test sees updated totals; the bill
            // is fully returned when every line, within 0.0001, has returned its whole quantity,
            // and a bill with no lines never is.
            var remaining = await _invoiceRepo.GetItemsByInvoiceIdAsync(invoiceId);
            var fullyReturned = remaining.Count > 0
                && remaining.All(i => i.ReturnedQuantity + 0.0001m >= i.Quantity);

            var originalNumber = invoice.InvoiceNumber;
            var partyId = invoice.CustomerId ?? 0;
            var partyName = invoice.CustomerName ?? "";
            if (partyId > 0 && string.IsNullOrWhiteSpace(partyName))
            {
                var c = await _customerRepo.GetByIdAsync(partyId);
                partyName = c?.Name ?? "";
            }

            // Notes say "Return of bill" when this return completes the bill and "Partial return
            // of bill" otherwise, with any reason appended after a colon.
            var notes = string.IsNullOrWhiteSpace(reason)
                ? (fullyReturned ? "Return of bill " + originalNumber : "Partial return of bill " + originalNumber)
                : (fullyReturned ? "Return of bill " + originalNumber + ": " + reason.Trim()
                   : "Partial return of bill " + originalNumber + ": " + reason.Trim());

            // Only the return that completes the bill marks it Returned, which blocks later
            // cancels, edits and returns of it.
            if (fullyReturned)
            {
                var invoiceNote = string.IsNullOrWhiteSpace(reason)
                    ? "Full return " + returnNo
                    : "Full return " + returnNo + ": " + reason.Trim();
                var returned = await _invoiceRepo.MarkInvoiceAsReturnedAsync(invoiceId, returnNo, invoiceNote);
                if (returned <= 0)
                    throw new InvalidOperationException("Bill " + originalNumber + " could not be marked returned.");
            }

            await new TradeRepository().SaveDocumentAsync(new TradeDocSave
            {
                DocType = "SalesReturn",
                DocNumber = returnNo,
                StockSign = 1,
                ConvertUnlimitedStockOnInbound = true,
                DocDate = DateTime.Today,
                PartyKind = "Customer",
                PartyId = partyId,
                PartyName = partyName,
                RefNumber = originalNumber,
                Notes = notes,
                SkipPartyBalance = true,
                Lines = tradeLines
            });

            // The due cut is the smaller of the return value and the bill's unpaid balance, never
            // negative: 340 returned on a balance of 200 cuts 200, on 500 cuts 340, and a paid
            // bill cuts nothing. Cuts of 0.0005 or less are ignored.
            var dueCut = Math.Min(returnTotal, Math.Max(0m, invoice.BalanceAmount));
            if (partyId > 0 && dueCut > 0.0005m)
            {
                var customer = await _customerRepo.GetByIdAsync(partyId);
                if (customer != null)
                {
                    var previousDue = customer.AmountDue;
                    var nextDue = previousDue - dueCut;
                    if (nextDue < 0)
                        nextDue = 0;

                    customer.AmountDue = nextDue;
                    customer.UpdatedDate = DateTime.Now;
                    await _customerRepo.UpdateAsync(customer);

                    await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                    {
                        CustomerId = partyId,
                        InvoiceId = invoiceId,
                        InvoiceNumber = originalNumber,
                        ChangeAmount = nextDue - previousDue,
                        BalanceAfter = nextDue,
                        Note = "Sales return " + returnNo + " for bill " + originalNumber,
                        CreatedDate = DateTime.Now
                    });
                }

                // A partial return also lowers the bill's own balance, so the next partial return
                // caps against what is left, e.g. 500 becomes 160 after a 340 cut; a completing
                // return leaves it because the bill is now Returned.
                if (!fullyReturned)
                    await _invoiceRepo.ReduceBalanceAmountAsync(invoiceId, dueCut);
            }

            // Only a completing return frees the bill number for reuse.
            if (fullyReturned)
                await MaybeReleaseInvoiceNumberForReuseAsync(invoiceId, originalNumber, returnNo);

            return returnNo;
        }

        /// <summary>
        /// A new bill takes a reserved number only when the caller left the number blank; a
        /// supplied number is kept.
        /// </summary>
        public Task<int> SaveInvoiceAsync(Invoice invoice, List<InvoiceItem> items, int? customerId, decimal? rewardPointsRedeemed = null)
            => SaveWithBillNumberAsync(invoice, () => SaveInvoiceInTransactionAsync(invoice, items, customerId, rewardPointsRedeemed));

        private async Task<int> SaveWithBillNumberAsync(Invoice invoice, Func<Task<int>> save)
        {
            // Number reservation and the save run inside the same RunAsync call, so the number is
            // taken as part of the save itself.
            var assignNumber = string.IsNullOrWhiteSpace(invoice.InvoiceNumber);
            try
            {
                return await DbUnitOfWork.RunAsync(async () =>
                {
                    if (assignNumber)
                        invoice.InvoiceNumber = await ReserveInvoiceNumberAsync();
                    return await save();
                });
            }
            catch
            {
                // On any failure a number assigned here is cleared from the caller's invoice, so a
                // retry with the same object reserves afresh; a caller-supplied number is left
                // alone, and the exception is rethrown unchanged.
                if (assignNumber)
                    invoice.InvoiceNumber = string.Empty;
                throw;
            }
        }

        private async Task<int> SaveInvoiceInTransactionAsync(Invoice invoice, List<InvoiceItem> items, int? customerId, decimal? rewardPointsRedeemed)
        {
            // Rounding follows Math.Round's default to-even rule at midpoints: 100.5 becomes 100
            // and 101.5 becomes 102. Only the exact setting "1" turns it on.
            if (await _settingsRepo.GetValueAsync("RoundOffBillAmount") == "1")
                invoice.FinalAmount = Math.Round(invoice.FinalAmount, 0);

            // Balance is final minus paid, so overpayment gives a negative balance and status
            // Paid. IsCredit needs more than 0.005 while Open needs anything above 0, so a balance
            // of 0.003 is Open but not credit.
            invoice.BalanceAmount = invoice.FinalAmount - invoice.ActualPaid;
            invoice.IsCredit = invoice.BalanceAmount > 0.005m;
            invoice.CustomerId = customerId;
            invoice.Status = invoice.BalanceAmount > 0
                ? "Open"
                : "Paid";

            // Without a known customer the bill carries no prior repayment and no balance-after
            // figure.
            Customer? customer = null;
            if (customerId.HasValue && customerId.Value > 0)
            {
                customer = await _customerRepo.GetByIdAsync(customerId.Value);
                if (customer != null)
                {
                    var dueBefore = customer.AmountDue;
                    // Repayment of older due is clamped between 0 and what the customer owes: due
                    // 300 with 500 requested keeps 300, so the balance after the bill is 0 plus
                    // this bill's balance.
                    var priorRepay = Math.Max(0m, Math.Min(
                        invoice.PriorBalanceRepayment,
                        dueBefore));
                    invoice.PriorBalanceRepayment = priorRepay;
                    var dueAfterPrior = dueBefore - priorRepay;
                    invoice.CustomerBalanceAfterBill = dueAfterPrior + invoice.BalanceAmount;
                }
                else
                {
                    invoice.PriorBalanceRepayment = 0;
                    invoice.CustomerBalanceAfterBill = null;
                }
            }
            else
            {
                invoice.PriorBalanceRepayment = 0;
                invoice.CustomerBalanceAfterBill = null;
            }

            // Stock is checked for the whole bill before anything is inserted, so a shortage fails
            // with no rows written.
            await ValidateStockForSaleAsync(items, null);

            // Each item gets the new bill id before insert; the list passed in is changed in
            // place.
            var invoiceId = await _invoiceRepo.InsertInvoiceAsync(invoice);
            foreach (var item in items)
            {
                item.InvoiceId = invoiceId;
                await _invoiceRepo.InsertInvoiceItemAsync(item);
            }

            // A second pass reduces stock by each product line's quantity once all item rows
            // exist; lines without a product id are skipped.
            foreach (var item in items)
            {
                if (item.ProductId <= 0)
                    continue;
                if (!await _productRepo.AdjustStockAsync(item.ProductId, -item.Quantity, convertUnlimitedOnInbound: false))
                    throw new InvalidOperationException($"Could not reduce stock for product id {item.ProductId}.");
            }

            await CatalogSyncTrigger.FlushPendingUploadAsync();

            if (customerId.HasValue && customerId.Value > 0)
            {
                // The customer is read again and the new due is old due minus the clamped
                // repayment plus this bill's balance, e.g. 300 − 100 + 250 = 450.
                customer = await _customerRepo.GetByIdAsync(customerId.Value);
                if (customer != null)
                {
                    var dueBefore = customer.AmountDue;
                    var priorRepay = invoice.PriorBalanceRepayment;
                    var afterPrior = dueBefore - priorRepay;
                    customer.AmountDue = afterPrior + invoice.BalanceAmount;
                    customer.UpdatedDate = DateTime.Now;
                    await _customerRepo.UpdateAsync(customer);

                    // Up to two history rows: the repayment with the balance just after it, and
                    // the bill's own balance with the final due; an exactly settled bill adds no
                    // second row.
                    if (priorRepay > 0.005m)
                    {
                        await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                        {
                            CustomerId = customerId.Value,
                            InvoiceId = invoiceId,
                            InvoiceNumber = invoice.InvoiceNumber,
                            ChangeAmount = -priorRepay,
                            BalanceAfter = afterPrior,
                            Note = "Prior balance payment on bill " + invoice.InvoiceNumber,
                            CreatedDate = DateTime.Now
                        });
                    }

                    if (invoice.BalanceAmount != 0)
                    {
                        await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                        {
                            CustomerId = customerId.Value,
                            InvoiceId = invoiceId,
                            InvoiceNumber = invoice.InvoiceNumber,
                            ChangeAmount = invoice.BalanceAmount,
                            BalanceAfter = customer.AmountDue,
                            Note = "New bill " + invoice.InvoiceNumber,
                            CreatedDate = DateTime.Now
                        });
                    }

                    // Points are the floored discounted total over the amount per point, e.g.
                    // (1000 − 100) / 15 = 60. With RewardPointsAwardOnPaidOnly set to "1", an Open
                    // bill earns 0.
                    decimal amountPerPoint = await GetAmountPerPointAsync();
                    var awardOnPaidOnly = await _settingsRepo.GetValueAsync("RewardPointsAwardOnPaidOnly") == "1";
                    var discountedTotal = invoice.TotalAmount - invoice.DiscountAmount;
                    decimal pointsEarned = awardOnPaidOnly && invoice.Status != "Paid"
                        ? 0
                        : Math.Floor(discountedTotal / amountPerPoint);
                    var reward = await _rewardRepo.GetByCustomerIdAsync(customerId.Value) ?? new CustomerRewardPoints
                    {
                        CustomerId = customerId.Value,
                        PointsEarned = 0,
                        PointsRedeemed = 0,
                        PointsBalance = 0
                    };
                    // Redemption is capped at the customer's current point balance and never goes
                    // below 0; a request of 0 or less redeems nothing.
                    decimal pointsRedeemedToApply = rewardPointsRedeemed ?? 0;
                    if (pointsRedeemedToApply > 0)
                    {
                        pointsRedeemedToApply = Math.Min(pointsRedeemedToApply, reward.PointsBalance);
                        if (pointsRedeemedToApply < 0)
                            pointsRedeemedToApply = 0;
                        reward.PointsRedeemed = reward.PointsRedeemed + pointsRedeemedToApply;
                    }
                    reward.PointsEarned = reward.PointsEarned + pointsEarned;
                    reward.PointsBalance = reward.PointsEarned - reward.PointsRedeemed;
                    reward.LastUpdated = DateTime.Now;
                    await _rewardRepo.UpsertAsync(reward);

                    // One active transaction per bill stores exactly what this bill added, which
                    // cancellation and edits later subtract.
                    await _rewardTxnRepo.InsertAsync(new CustomerRewardTransaction
                    {
                        InvoiceId = invoiceId,
                        CustomerId = customerId.Value,
                        PointsEarned = pointsEarned,
                        PointsRedeemed = pointsRedeemedToApply,
                        IsActive = 1,
                        CreatedDate = DateTime.Now
                    });

                    // Both history rows carry the balance after earning and redeeming together.
                    await RecordRewardHistoryAsync(customerId.Value, invoiceId, invoice.InvoiceNumber, pointsEarned, pointsRedeemedToApply, reward.PointsBalance);
                }
            }

            return invoiceId;
        }

        /// <summary>
        /// Saves an edited bill as a new revision inside a single transaction via
        /// <see cref="DbUnitOfWork.RunAsync{T}"/>: new-bill insert, stock restore from the old items,
        /// stock decrement, due ledger, reward points reversal and marking the old bill as edited.
        ///
        /// If any step throws, the entire transaction rolls back and the old bill remains in its
        /// pre-edit state.
        /// </summary>
        public Task<int> SaveInvoiceEditedAsync(Invoice invoice, List<InvoiceItem> items, int editingInvoiceId, string editReason, decimal? rewardPointsRedeemed = null)
            => SaveWithBillNumberAsync(invoice, () => SaveInvoiceEditedInTransactionAsync(invoice, items, editingInvoiceId, editReason, rewardPointsRedeemed));

        private async Task<int> SaveInvoiceEditedInTransactionAsync(Invoice invoice, List<InvoiceItem> items, int editingInvoiceId, string editReason, decimal? rewardPointsRedeemed)
        {
            var oldInvoice = await _invoiceRepo.GetByIdAsync(editingInvoiceId);
            if (oldInvoice == null)
                throw new InvalidOperationException("Invoice to edit not found.");
            // Only block when the bill itself is no longer live.
            if (oldInvoice.Status == "Cancelled" ||
                oldInvoice.Status == "Edited" ||
                oldInvoice.Status == "Returned")
                throw new InvalidOperationException($"Bill {oldInvoice.InvoiceNumber} cannot be edited (status: {oldInvoice.Status}).");

            var oldItems = await _invoiceRepo.GetItemsByInvoiceIdAsync(editingInvoiceId);
            // Old items are read once and passed in, so the stock check credits back their
            // unreturned quantities.
            await ValidateStockForSaleAsync(items, editingInvoiceId, oldItems);

            invoice.ParentBillNumber = oldInvoice.InvoiceNumber;
            invoice.EditRemarks = editReason;

            if (await _settingsRepo.GetValueAsync("RoundOffBillAmount") == "1")
                invoice.FinalAmount = Math.Round(invoice.FinalAmount, 0);

            invoice.BalanceAmount = invoice.FinalAmount - invoice.ActualPaid;
            invoice.IsCredit = invoice.BalanceAmount > 0.005m;
            // The customer always comes from the old bill, overriding whatever the passed invoice
            // held.
            invoice.CustomerId = oldInvoice.CustomerId;
            invoice.Status = invoice.BalanceAmount > 0
                ? "Open"
                : "Paid";

            // Edit recalculates the bill against CURRENT items — it does not apply any
            // prior outstanding balance to this revision. The balance after the bill is the
            // customer's current due plus the signed change caused by the edit.
            invoice.PriorBalanceRepayment = 0;
            if (oldInvoice.CustomerId.HasValue && oldInvoice.CustomerId.Value > 0)
            {
                var customerForEdit = await _customerRepo.GetByIdAsync(oldInvoice.CustomerId.Value);
                // Due 800 with an old balance of 300 and a new one of 200 gives 700 as the balance
                // after this revision.
                if (customerForEdit != null)
                    invoice.CustomerBalanceAfterBill = customerForEdit.AmountDue
                        + (invoice.BalanceAmount - oldInvoice.BalanceAmount);
                else
                    invoice.CustomerBalanceAfterBill = null;
            }
            else
            {
                invoice.CustomerBalanceAfterBill = null;
            }

            // The revision row and its items are written before any stock moves, as in a new save.
            var invoiceId = await _invoiceRepo.InsertInvoiceAsync(invoice);

            foreach (var item in items)
            {
                item.InvoiceId = invoiceId;
                await _invoiceRepo.InsertInvoiceItemAsync(item);
            }

            // Old lines' unreturned quantities go back before new lines are deducted, so each
            // product's net change is new minus old, matching what the validation allowed; the
            // unlimited-stock conversion flag is off here.
            foreach (var item in oldItems)
            {
                if (item.ProductId <= 0)
                    continue;
                var restoreQty = Math.Max(0m, item.Quantity - item.ReturnedQuantity);
                if (restoreQty <= 0)
                    continue;
                if (!await _productRepo.AdjustStockAsync(item.ProductId, restoreQty, convertUnlimitedOnInbound: false))
                    throw new InvalidOperationException($"Could not restore stock for product id {item.ProductId}.");
            }

            foreach (var item in items)
            {
                if (item.ProductId <= 0)
                    continue;
                if (!await _productRepo.AdjustStockAsync(item.ProductId, -item.Quantity, convertUnlimitedOnInbound: false))
                    throw new InvalidOperationException($"Could not reduce stock for product id {item.ProductId}.");
            }

            await CatalogSyncTrigger.FlushPendingUploadAsync();

            if (oldInvoice.CustomerId.HasValue && oldInvoice.CustomerId.Value > 0)
            {
                var customer = await _customerRepo.GetByIdAsync(oldInvoice.CustomerId.Value);
                if (customer != null)
                {
                    // The due moves by the signed balance change only, e.g. old 300 and new 200
                    // lowers it by 100.
                    var delta = invoice.BalanceAmount - oldInvoice.BalanceAmount;
                    customer.AmountDue = customer.AmountDue + delta;
                    customer.UpdatedDate = DateTime.Now;
                    await _customerRepo.UpdateAsync(customer);

                    if (delta != 0)
                    {
                        await _dueHistoryRepo.InsertAsync(new CustomerAmountDueHistory
                        {
                            CustomerId = oldInvoice.CustomerId.Value,
                            InvoiceId = invoiceId,
                            InvoiceNumber = invoice.InvoiceNumber,
                            ChangeAmount = delta,
                            BalanceAfter = customer.AmountDue,
                            Note = "Bill edit: " + invoice.ParentBillNumber + " → " + invoice.InvoiceNumber,
                            CreatedDate = DateTime.Now
                        });
                    }

                    // Without an active reward transaction on the old bill, its earned and
                    // redeemed count as 0 and nothing is reversed.
                    var oldTxn = await _rewardTxnRepo.GetActiveByInvoiceIdAsync(editingInvoiceId);
                    var oldTxnEarned = oldTxn?.PointsEarned ?? 0;
                    var oldTxnRedeemed = oldTxn?.PointsRedeemed ?? 0;

                    decimal amountPerPoint = await GetAmountPerPointAsync();
                    var awardOnPaidOnly = await _settingsRepo.GetValueAsync("RewardPointsAwardOnPaidOnly") == "1";
                    var discountedTotal = invoice.TotalAmount - invoice.DiscountAmount;
                    decimal newPointsEarned = awardOnPaidOnly && invoice.Status != "Paid"
                        ? 0
                        : Math.Floor(discountedTotal / amountPerPoint);

                    var reward = await _rewardRepo.GetByCustomerIdAsync(oldInvoice.CustomerId.Value) ?? new CustomerRewardPoints
                    {
                        CustomerId = oldInvoice.CustomerId.Value,
                        PointsEarned = 0,
                        PointsRedeemed = 0,
                        PointsBalance = 0
                    };

                    // Redemption on the revision is capped as if the old bill's points were
                    // already undone: balance 120, old earned 40, old redeemed 10 gives 90, so a
                    // request of 100 redeems 90.
                    var balanceAfterReversal = reward.PointsBalance - oldTxnEarned + oldTxnRedeemed;
                    var pointsRedeemedToApply = rewardPointsRedeemed ?? 0;
                    if (pointsRedeemedToApply > 0)
                    {
                        pointsRedeemedToApply = Math.Min(pointsRedeemedToApply, balanceAfterReversal);
                        if (pointsRedeemedToApply < 0)
                            pointsRedeemedToApply = 0;
                    }

                    // Totals swap the old transaction's figures for the new ones; the old
                    // transaction is then deactivated and a new active one is written under the
                    // revision id.
                    reward.PointsEarned = reward.PointsEarned - oldTxnEarned + newPointsEarned;
                    reward.PointsRedeemed = reward.PointsRedeemed - oldTxnRedeemed + pointsRedeemedToApply;
                    reward.PointsBalance = reward.PointsEarned - reward.PointsRedeemed;
                    reward.LastUpdated = DateTime.Now;
                    await _rewardRepo.UpsertAsync(reward);

                    if (oldTxn != null)
                        await _rewardTxnRepo.MarkInactiveByInvoiceIdAsync(editingInvoiceId);

                    await _rewardTxnRepo.InsertAsync(new CustomerRewardTransaction
                    {
                        InvoiceId = invoiceId,
                        CustomerId = oldInvoice.CustomerId.Value,
                        PointsEarned = newPointsEarned,
                        PointsRedeemed = pointsRedeemedToApply,
                        IsActive = 1,
                        CreatedDate = DateTime.Now
                    });
                }
            }

            // Runs inside the same transaction as the writes above.
            await _invoiceRepo.MarkInvoiceAsEditedAsync(editingInvoiceId, invoice.InvoiceNumber, editReason);

            // Returns the new revision's id, not the edited bill's.
            return invoiceId;
        }

        /// <summary>
        /// Checks each product's total need across all lines, so two lines of 3 against stock 5
        /// fail. For edits, quantities still on the old bill, sold minus returned, count as
        /// available again.
        /// </summary>
        private async Task ValidateStockForSaleAsync(List<InvoiceItem> items, int? editingInvoiceId, List<InvoiceItem>? cachedOldItems = null)
        {
            var releasedByProduct = new Dictionary<int, decimal>();
            if (editingInvoiceId.HasValue)
            {
                var oldLines = cachedOldItems ?? await _invoiceRepo.GetItemsByInvoiceIdAsync(editingInvoiceId.Value);
                foreach (var o in oldLines)
                {
                    if (o.ProductId <= 0)
                        continue;
                    releasedByProduct[o.ProductId] = releasedByProduct.GetValueOrDefault(o.ProductId) + Math.Max(0m, o.Quantity - o.ReturnedQuantity);
                }
            }

            foreach (var g in items.GroupBy(i => i.ProductId))
            {
                var pid = g.Key;
                if (pid <= 0)
                    continue;
                var need = g.Sum(x => x.Quantity);
                var p = await _productRepo.GetByIdAsync(pid);
                // Products not found, or with negative stock, are not checked.
                if (p == null || p.StockQuantity < 0)
                    continue;
                var released = releasedByProduct.GetValueOrDefault(pid);
                // Stock 4 with 3 released gives 7 available: a need of 6 passes, 8 throws.
                var available = p.StockQuantity + released;
                if (need > available)
                    throw new InvalidOperationException($"{p.ProductName}: Out of stock or insufficient quantity. Available: {available}, bill needs: {need}.");
            }
        }

        /// <summary>
        /// Redeem is written before Earn, both rows show the balance after the whole bill, and zero
        /// amounts write no row.
        /// </summary>
        private async Task RecordRewardHistoryAsync(int customerId, int invoiceId, string invoiceNumber, decimal pointsEarned, decimal pointsRedeemed, decimal balanceAfter)
        {
            var now = DateTime.Now;
            if (pointsRedeemed > 0)
            {
                await _rewardHistoryRepo.InsertAsync(new CustomerRewardHistory
                {
                    CustomerId = customerId,
                    InvoiceId = invoiceId,
                    InvoiceNumber = invoiceNumber,
                    EntryType = "Redeem",
                    PointsDelta = -pointsRedeemed,
                    BalanceAfter = balanceAfter,
                    Note = "Redeemed on bill " + invoiceNumber,
                    CreatedDate = now
                });
            }

            if (pointsEarned > 0)
            {
                await _rewardHistoryRepo.InsertAsync(new CustomerRewardHistory
                {
                    CustomerId = customerId,
                    InvoiceId = invoiceId,
                    InvoiceNumber = invoiceNumber,
                    EntryType = "Earn",
                    PointsDelta = pointsEarned,
                    BalanceAfter = balanceAfter,
                    Note = "Earned on bill " + invoiceNumber,
                    CreatedDate = now
                });
            }
        }

        /// <summary>
        /// Resolves the amount of money per reward point from settings, first usable one wins:
        /// RewardAmountFor100Points of 500 gives 5 per point, and values under 100 are raised to 1.
        /// </summary>
        private async Task<decimal> GetAmountPerPointAsync()
        {
            if (decimal.TryParse(
                    await _settingsRepo.GetValueAsync("RewardAmountFor100Points"),
                    out var windowAmount)
                && windowAmount > 0)
            {
                return Math.Max(1m, windowAmount / 100m);
            }

            // The fallback setting is used directly as the amount per point, also floored at 1;
            // both parses follow the current culture.
            if (decimal.TryParse(
                    await _settingsRepo.GetValueAsync("RewardPointsRedeemPerRupee"),
                    out var amountPerPoint)
                && amountPerPoint > 0)
            {
                return Math.Max(1m, amountPerPoint);
            }

            // With neither setting usable, each point costs 15.
            return 15m;
        }
    }
}
