/*
 * Reads and writes invoice headers and their line items in the Invoices and InvoiceItems tables
 * through parameterized SQL, taking a new connection from DbConnectionFactory.CreateConnection for
 * every call and disposing it before returning. Inserts, status changes and balance updates each
 * run as one statement and return either the affected-row count or the new row id, so a caller
 * learns from a 0 that nothing matched. Every invoice read passes through MapInvoice, which looks
 * columns up by name and falls back to defaults for any column the query left out. Timestamps are
 * written as local-time text in yyyy-MM-dd HH:mm:ss form, and the date filters compare only the
 * calendar-day part.
 */
using System.Data;
using System.Data.Common;
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;
using MySqlConnector;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Holds no state besides the shared invariant culture, so nothing is cached between calls.
    /// Each method sees the database as it is when it runs, and no two calls share a connection or
    /// a transaction.
    /// </summary>
    public class InvoiceRepository : IInvoiceRepository
    {
        /// <summary>
        /// Invariant culture for parsing invoice numbers, so a digit string such as 0042 parses the
        /// same way whatever the machine's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Sets the delivery-van flag on one invoice, stored as 1 or 0, and stamps LastUpdated. The
        /// single UPDATE's affected-row count is returned, and it is 0 when no invoice has the
        /// given id.
        /// </summary>
        public async Task<int> SetDeliveryVanSelectedAsync(int invoiceId, bool selected)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE Invoices SET DeliveryVanSelected=@V, LastUpdated=@Updated WHERE InvoiceId=@Id";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    cmd.Parameters.AddWithValue("@V", selected ? 1 : 0);
                    // Written in the same yyyy-MM-dd HH:mm:ss local-time text form as every other
                    // write in this class, which MapInvoice later reads back with DateTime.Parse.
                    cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Max invoice number as integer sequence; parses plain numbers and B-prefixed numbers (B0001).
        /// </summary>
        public async Task<int> GetMaxInvoiceSequenceAsync()
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT InvoiceNumber FROM Invoices";
                    using (var r = await cmd.ExecuteReaderAsync())
                    {
                        // Scans every invoice number instead of using SQL MAX, because numbers are
                        // stored as text with an optional B prefix and must be compared as
                        // integers. For rows B0012, 7 and X5 the loop yields 12, since X5 fails to
                        // parse and is ignored. An empty table returns 0.
                        var max = 0;
                        while (await r.ReadAsync())
                        {
                            var s = r.GetString(0);
                            if (string.IsNullOrWhiteSpace(s)) continue;
                            // The length check sends a lone B to the plain branch, where it fails
                            // to parse and is skipped. The prefix match ignores case, so b0003
                            // counts as 3.
                            if (s.Length > 1 && s.StartsWith("B", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only the text after the prefix is parsed, so a value like B12A
                                // fails TryParse and leaves max unchanged.
                                if (int.TryParse(s.AsSpan(1), System.Globalization.NumberStyles.Integer, Inv, out var nb))
                                    max = Math.Max(max, nb);
                            }
                            else if (int.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out var n))
                                max = Math.Max(max, n);
                        }
                        return max;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one invoice header row and returns its new id. Line items are inserted separately
        /// through InsertInvoiceItemAsync and carry that id as their InvoiceId, so the header has
        /// to be inserted first.
        /// </summary>
        public async Task<int> InsertInvoiceAsync(Invoice invoice)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT INTO Invoices (InvoiceNumber, CustomerId, ParentBillNumber, SupersededByInvoiceNumber, EditRemarks, BillNotes, TotalAmount, DiscountAmount, FinalAmount, RoundOffAmount, ActualPaid, BalanceAmount, IsCredit, Status, CreatedDate, LastUpdated, PaymentModeId, PaymentFeePercent, PaymentFeeAmount, DeliveryVanSelected, PriorBalanceRepayment, CustomerBalanceAfterBill, GstCalculationMode, UseIgstOnBill, SystemName, BilledByUsername)
VALUES (@InvNo, @CustId, @Parent, @SupersededBy, @EditRemarks, @BillNotes, @Total, @Discount, @Final, @RoundOff, @Paid, @Balance, @IsCredit, @Status, @Created, @Updated, @PayModeId, @PayFeePct, @PayFeeAmt, @DeliveryVanSelected, @PriorRepay, @BalAfter, @GstMode, @UseIgst, @SystemName, @BilledBy)";
                    // One timestamp feeds both CreatedDate and LastUpdated, so a new invoice shows
                    // the same value in both columns.
                    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    cmd.Parameters.AddWithValue("@InvNo", invoice.InvoiceNumber);
                    // Null optional values are mapped to DBNull, so the column receives SQL NULL.
                    cmd.Parameters.AddWithValue("@CustId", invoice.CustomerId != null ? (object)invoice.CustomerId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Parent", (object?)invoice.ParentBillNumber ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@SupersededBy", (object?)invoice.SupersededByInvoiceNumber ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@EditRemarks", (object?)invoice.EditRemarks ?? DBNull.Value);
                    // Blank or whitespace-only notes are stored as NULL, and non-blank notes are
                    // trimmed first.
                    cmd.Parameters.AddWithValue("@BillNotes", !string.IsNullOrWhiteSpace(invoice.BillNotes) ? invoice.BillNotes.Trim() : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Total", invoice.TotalAmount);
                    cmd.Parameters.AddWithValue("@Discount", invoice.DiscountAmount);
                    cmd.Parameters.AddWithValue("@Final", invoice.FinalAmount);
                    cmd.Parameters.AddWithValue("@RoundOff", invoice.RoundOffAmount);
                    cmd.Parameters.AddWithValue("@Paid", invoice.ActualPaid);
                    cmd.Parameters.AddWithValue("@Balance", invoice.BalanceAmount);
                    cmd.Parameters.AddWithValue("@IsCredit", invoice.IsCredit ? 1 : 0);
                    cmd.Parameters.AddWithValue("@Status", invoice.Status);
                    cmd.Parameters.AddWithValue("@Created", now);
                    cmd.Parameters.AddWithValue("@Updated", now);
                    cmd.Parameters.AddWithValue("@PayModeId", invoice.PaymentModeId != null ? (object)invoice.PaymentModeId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@PayFeePct", (double)invoice.PaymentFeePercent);
                    cmd.Parameters.AddWithValue("@PayFeeAmt", (double)invoice.PaymentFeeAmount);
                    cmd.Parameters.AddWithValue("@DeliveryVanSelected", invoice.DeliveryVanSelected ? 1 : 0);
                    cmd.Parameters.AddWithValue("@PriorRepay", (double)invoice.PriorBalanceRepayment);
                    cmd.Parameters.AddWithValue("@BalAfter", invoice.CustomerBalanceAfterBill != null ? (object)(double)invoice.CustomerBalanceAfterBill.Value : DBNull.Value);
                    // A blank GST mode is stored as Inclusive. MapInvoice applies the same default
                    // when a row lacks the column or holds NULL there.
                    cmd.Parameters.AddWithValue("@GstMode", string.IsNullOrWhiteSpace(invoice.GstCalculationMode) ? "Inclusive" : invoice.GstCalculationMode);
                    cmd.Parameters.AddWithValue("@UseIgst", invoice.UseIgstOnBill ? 1 : 0);
                    // SystemName comes from SystemIdentity.Name, not from the invoice object
                    // passed in.
                    cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);
                    // A missing username is stored as an empty string rather than NULL.
                    cmd.Parameters.AddWithValue("@BilledBy", invoice.BilledByUsername ?? "");
                    await cmd.ExecuteNonQueryAsync();
                    // The id is read on this same open connection, straight after the INSERT and
                    // before the using block disposes it, which ties it to this insert.
                    return (int)DbConnectionFactory.GetLastInsertRowId(conn);
                }
            }
        }

        /// <summary>
        /// Inserts one line item for an existing invoice and returns its new id. A ProductId of
        /// zero or below marks an ad-hoc line: ProductId is stored as NULL, and the typed product
        /// name goes into AdhocProductName instead.
        /// </summary>
        public async Task<int> InsertInvoiceItemAsync(InvoiceItem item)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT INTO InvoiceItems (InvoiceId, ProductId, AdhocProductName, Quantity, MRP, SellingPrice, PurchasePrice, TotalAmount, ProductUnit,
    TaxableAmount, CgstPercent, SgstPercent, CgstAmount, SgstAmount, IgstPercent, IgstAmount, HsnCode, ExtraFields)
VALUES (@InvId, @ProdId, @AdhocName, @Qty, @MRP, @Selling, @Purchase, @Total, @ProdUnit, @Taxable, @CgstPct, @SgstPct, @CgstAmt, @SgstAmt, @IgstPct, @IgstAmt, @Hsn, @Extra)";
                    cmd.Parameters.AddWithValue("@InvId", item.InvoiceId);
                    cmd.Parameters.AddWithValue("@ProdId", item.ProductId > 0 ? (object)item.ProductId : DBNull.Value);
                    // Persist custom line name only for ad-hoc lines (ProductId <= 0). Product rows use
                    // Products.ProductName; writing adhoc text there would override the master name on list/PDF.
                    cmd.Parameters.AddWithValue(
                        "@AdhocName",
                        item.ProductId <= 0 && !string.IsNullOrWhiteSpace(item.ProductName)
                            ? item.ProductName.Trim()
                            : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Qty", item.Quantity);
                    cmd.Parameters.AddWithValue("@MRP", item.MRP);
                    cmd.Parameters.AddWithValue("@Selling", item.SellingPrice);
                    cmd.Parameters.AddWithValue("@Purchase", item.PurchasePrice);
                    cmd.Parameters.AddWithValue("@Total", item.TotalAmount);
                    // The unit is trimmed, and a blank unit is stored as NULL so that
                    // GetItemsByInvoiceIdAsync falls back to the product's own unit.
                    cmd.Parameters.AddWithValue(
                        "@ProdUnit",
                        !string.IsNullOrWhiteSpace(item.ProductUnit) ? item.ProductUnit.Trim() : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Taxable", item.TaxableAmount);
                    cmd.Parameters.AddWithValue("@CgstPct", item.CgstPercent);
                    cmd.Parameters.AddWithValue("@SgstPct", item.SgstPercent);
                    cmd.Parameters.AddWithValue("@CgstAmt", item.CgstAmount);
                    cmd.Parameters.AddWithValue("@SgstAmt", item.SgstAmount);
                    cmd.Parameters.AddWithValue("@IgstPct", item.IgstPercent);
                    cmd.Parameters.AddWithValue("@IgstAmt", item.IgstAmount);
                    // The HSN code is never NULL on insert, because a blank code becomes an empty
                    // string. The read query still treats that empty string as missing and
                    // replaces it with the product's code.
                    cmd.Parameters.AddWithValue("@Hsn", string.IsNullOrWhiteSpace(item.HsnCode) ? "" : item.HsnCode.Trim());
                    // ExtraFields is stored as given, without trimming, or as NULL when blank.
                    // Reads turn NULL back into an empty string.
                    cmd.Parameters.AddWithValue("@Extra", !string.IsNullOrWhiteSpace(item.ExtraFields) ? item.ExtraFields : (object)DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                    return (int)DbConnectionFactory.GetLastInsertRowId(conn);
                }
            }
        }

        /// <summary>
        /// Loads one invoice header with the customer's name, or null when no row has this id. The
        /// LEFT JOIN keeps invoices that have no customer or whose customer row is missing; Name is
        /// then NULL and CustomerName maps to null.
        /// </summary>
        public async Task<Invoice?> GetByIdAsync(int invoiceId)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    // HasSpecialPrice is true when any line on the invoice was sold at a price
                    // other than its MRP, and false for an invoice with no lines. This column list
                    // includes BillNotes, which the list queries below leave out.
                    cmd.CommandText = @"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.BillNotes, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill, i.GstCalculationMode, i.UseIgstOnBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId WHERE i.InvoiceId=@Id";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    using (var r = await cmd.ExecuteReaderAsync())
                    {
                        if (await r.ReadAsync())
                            return MapInvoice(r);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same projection as GetByIdAsync but matches the exact invoice-number text. No
        /// trimming is applied here, unlike in InvoiceNumberExistsAsync, and if several rows share
        /// a number only the first row returned is mapped.
        /// </summary>
        public async Task<Invoice?> GetByInvoiceNumberAsync(string invoiceNumber)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.BillNotes, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill, i.GstCalculationMode, i.UseIgstOnBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId WHERE i.InvoiceNumber=@No";
                    cmd.Parameters.AddWithValue("@No", invoiceNumber);
                    using (var r = await cmd.ExecuteReaderAsync())
                        return await r.ReadAsync() ? MapInvoice(r) : null;
                }
            }
        }

        /// <summary>
        /// Returns every invoice matching the optional filters, newest first, without paging. A
        /// filter that is null or blank is left out of both the WHERE text and the parameter list,
        /// so the two must stay in step: adding a clause without its parameter, or a parameter
        /// without its clause, breaks the command.
        /// </summary>
        public async Task<List<Invoice>> GetFilteredAsync(DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber, bool hideEditedOriginalBills = false)
        {
            var list = new List<Invoice>();
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                // Starting from 1=1 lets each optional clause be appended with AND, whichever of
                // them are present.
                var where = "WHERE 1=1";
                // The filters compare only the calendar day, so a toDate at any time of day still
                // includes every invoice created on that day.
                if (fromDate.HasValue) where += " AND date(i.CreatedDate) >= date(@From)";
                if (toDate.HasValue) where += " AND date(i.CreatedDate) <= date(@To)";
                if (customerId.HasValue) where += " AND i.CustomerId = @CustId";
                if (isCredit.HasValue) where += " AND i.IsCredit = @IsCredit";
                if (!string.IsNullOrWhiteSpace(invoiceNumber)) where += " AND i.InvoiceNumber LIKE @InvNo";
                // Hiding edited originals drops bills that a later edit superseded, while
                // cancelled and returned bills stay in the list.
                if (hideEditedOriginalBills)
                    where += " AND i.Status <> 'Edited'";
                where += " ORDER BY i.CreatedDate DESC";
                using (var cmd = conn.CreateCommand())
                {
                    // This projection leaves out BillNotes, BlockNumber and CustomerPhone.
                    // MapInvoice finds no such columns and leaves those properties null.
                    cmd.CommandText = $@"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill, i.GstCalculationMode, i.UseIgstOnBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId {where}";
                    if (fromDate.HasValue) cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
                    if (toDate.HasValue) cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
                    if (customerId.HasValue) cmd.Parameters.AddWithValue("@CustId", customerId.Value);
                    if (isCredit.HasValue) cmd.Parameters.AddWithValue("@IsCredit", isCredit.Value ? 1 : 0);
                    // The number filter is a substring match, so a search for 12 finds B0012, 120
                    // and 312.
                    if (!string.IsNullOrWhiteSpace(invoiceNumber)) cmd.Parameters.AddWithValue("@InvNo", "%" + invoiceNumber + "%");
                    using (var r = await cmd.ExecuteReaderAsync())
                        while (await r.ReadAsync()) list.Add(MapInvoice(r));
                }
            }
            return list;
        }

        /// <summary>Paged history: optional <paramref name="paymentModeId"/> (default null = all modes).</summary>
        public async Task<(List<Invoice> Items, int TotalCount, decimal TotalAmount)> GetFilteredPagedAsync(DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber, int pageIndex, int pageSize, bool hideEditedOriginalBills = false, int? paymentModeId = null)
        {
            // Runs two queries with the same filters on one connection. The first returns the
            // total match count and the sum of FinalAmount across all matches, and the second
            // fetches one page of rows. The totals therefore cover the whole filtered set, not
            // just the page returned.
            var items = new List<Invoice>();
            int total = 0;
            decimal totalAmt = 0;
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                // Unlike in GetFilteredAsync, ORDER BY is not appended here, because the same
                // WHERE text feeds both the count query and the page query.
                string where = "WHERE 1=1";
                if (fromDate.HasValue) where += " AND date(i.CreatedDate) >= date(@From)";
                if (toDate.HasValue) where += " AND date(i.CreatedDate) <= date(@To)";
                if (customerId.HasValue) where += " AND i.CustomerId = @CustId";
                if (isCredit.HasValue) where += " AND i.IsCredit = @IsCredit";
                if (!string.IsNullOrWhiteSpace(invoiceNumber)) where += " AND i.InvoiceNumber LIKE @InvNo";
                if (hideEditedOriginalBills)
                    where += " AND i.Status <> 'Edited'";
                if (paymentModeId.HasValue)
                    where += " AND i.PaymentModeId = @PayModeId";
                // The count query skips the Customers join because no filter touches customer
                // columns. COALESCE turns the sum over an empty set into 0, so a search with no
                // matches returns a count of 0 and a total of 0.
                var countSql = $"SELECT COUNT(1), COALESCE(SUM(i.FinalAmount), 0) FROM Invoices i {where}";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = countSql;
                    // Parameters are added to each command separately and must mirror the clauses
                    // appended to where, in both commands.
                    if (fromDate.HasValue) cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
                    if (toDate.HasValue) cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
                    if (customerId.HasValue) cmd.Parameters.AddWithValue("@CustId", customerId.Value);
                    if (isCredit.HasValue) cmd.Parameters.AddWithValue("@IsCredit", isCredit.Value ? 1 : 0);
                    if (!string.IsNullOrWhiteSpace(invoiceNumber)) cmd.Parameters.AddWithValue("@InvNo", "%" + invoiceNumber + "%");
                    if (paymentModeId.HasValue)
                        cmd.Parameters.AddWithValue("@PayModeId", paymentModeId.Value);
                    using (var r = await cmd.ExecuteReaderAsync())
                    {
                        if (await r.ReadAsync())
                        {
                            total = r.GetInt32(0);
                            // The sum is read as a double and cast to decimal, the same way every
                            // amount in this class is read.
                            totalAmt = r.IsDBNull(1) ? 0m : (decimal)r.GetDouble(1);
                        }
                        else
                            total = 0;
                    }
                }
                // The page query also selects BlockNumber and a contact phone: the trimmed Phone
                // when it is non-blank, otherwise the trimmed AlternateMobile, otherwise an empty
                // string.
                string sql = $@"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId,c.BlockNumber, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
COALESCE(NULLIF(TRIM(c.Phone), ''), NULLIF(TRIM(c.AlternateMobile), ''), '') AS CustomerPhone,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill, i.GstCalculationMode, i.UseIgstOnBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId {where}
ORDER BY i.CreatedDate DESC
LIMIT @Limit OFFSET @Offset";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (fromDate.HasValue) cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
                    if (toDate.HasValue) cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
                    if (customerId.HasValue) cmd.Parameters.AddWithValue("@CustId", customerId.Value);
                    if (isCredit.HasValue) cmd.Parameters.AddWithValue("@IsCredit", isCredit.Value ? 1 : 0);
                    if (!string.IsNullOrWhiteSpace(invoiceNumber)) cmd.Parameters.AddWithValue("@InvNo", "%" + invoiceNumber + "%");
                    if (paymentModeId.HasValue)
                        cmd.Parameters.AddWithValue("@PayModeId", paymentModeId.Value);
                    cmd.Parameters.AddWithValue("@Limit", pageSize);
                    // The offset is pageIndex times pageSize, so pageIndex is zero-based. With
                    // pageIndex 2 and pageSize 25, the query skips 50 rows and returns rows 51 to
                    // 75 in newest-first order.
                    cmd.Parameters.AddWithValue("@Offset", pageIndex * pageSize);
                    using (var r = await cmd.ExecuteReaderAsync())
                        while (await r.ReadAsync()) items.Add(MapInvoice(r));
                }
            }
            return (items, total, totalAmt);
        }

        /// <summary>
        /// Lists invoices for a set of customers within an inclusive range of days, newest first.
        /// Here the date range is required rather than optional.
        /// </summary>
        public async Task<List<Invoice>> GetFilteredForCustomerIdsAsync(IReadOnlyList<int> customerIds, DateTime fromDate, DateTime toDate, bool hideEditedOriginalBills = false)
        {
            var list = new List<Invoice>();
            // A null or empty id list returns an empty list without touching the database, which
            // also avoids building an IN clause with nothing inside it.
            if (customerIds == null || customerIds.Count == 0) return list;
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                // One named parameter per id keeps the values out of the SQL text. Ids 4, 9 and 12
                // produce @c0,@c1,@c2, which the loop below binds by the same index.
                var inList = string.Join(",", customerIds.Select((_, i) => "@c" + i));
                var sql = $@"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill, i.GstCalculationMode, i.UseIgstOnBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId
WHERE date(i.CreatedDate) >= date(@From) AND date(i.CreatedDate) <= date(@To)
AND i.CustomerId IN ({inList})";
                // The status filter and the ordering are appended after the IN list, so ORDER BY
                // stays last in the statement.
                if (hideEditedOriginalBills)
                    sql += " AND i.Status <> 'Edited'";
                sql += " ORDER BY i.CreatedDate DESC";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
                    for (int i = 0; i < customerIds.Count; i++)
                        cmd.Parameters.AddWithValue("@c" + i, customerIds[i]);
                    using (var r = await cmd.ExecuteReaderAsync())
                        while (await r.ReadAsync()) list.Add(MapInvoice(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Loads every line of one invoice, joined to Products for display values. Each display
        /// column takes either the line's own stored value or the product master's value, in a
        /// fixed order of preference. NULL amounts come back as zero and NULL text as an empty
        /// string, so most columns are read below without null checks.
        /// </summary>
        public async Task<List<InvoiceItem>> GetItemsByInvoiceIdAsync(int invoiceId)
        {
            var list = new List<InvoiceItem>();
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    // The product name prefers the master ProductName over AdhocProductName, in
                    // line with the insert rule that only ad-hoc lines store their own name. Unit
                    // and HSN code prefer the line's own value over the product's, and a blank
                    // string counts as missing. A row with no stored TaxableAmount falls back to
                    // Quantity times SellingPrice, so 3 units at 40 read as 120.
                    cmd.CommandText = @"SELECT ii.InvoiceItemId, ii.InvoiceId, ii.ProductId, ii.Quantity, ii.MRP, ii.SellingPrice, ii.PurchasePrice, ii.TotalAmount,
       COALESCE(NULLIF(TRIM(p.ProductName), ''), NULLIF(TRIM(ii.AdhocProductName), ''), '') AS ProductName,
       p.BarcodeId,
       COALESCE(NULLIF(TRIM(ii.ProductUnit), ''), NULLIF(TRIM(p.Unit), ''), '') AS UnitDisp,
       COALESCE(ii.TaxableAmount, ii.Quantity * ii.SellingPrice) AS TaxableAmount,
       COALESCE(NULLIF(TRIM(ii.HsnCode), ''), NULLIF(TRIM(p.HsnCode), ''), '') AS HsnCode,
       COALESCE(ii.CgstPercent, 0) AS CgstPercent,
       COALESCE(ii.SgstPercent, 0) AS SgstPercent,
       COALESCE(ii.CgstAmount, 0) AS CgstAmount,
       COALESCE(ii.SgstAmount, 0) AS SgstAmount,
       COALESCE(ii.IgstPercent, 0) AS IgstPercent,
       COALESCE(ii.IgstAmount, 0) AS IgstAmount,
       COALESCE(ii.ExtraFields, '') AS ExtraFields,
       COALESCE(ii.ReturnedQuantity, 0) AS ReturnedQuantity
FROM InvoiceItems ii LEFT JOIN Products p ON ii.ProductId = p.ProductId WHERE ii.InvoiceId=@Id";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    using (var r = await cmd.ExecuteReaderAsync())
                    {
                        while (await r.ReadAsync())
                        {
                            // Each amount column is read as a double and converted to decimal. A
                            // NULL ProductId maps back to 0, the value the insert treats as
                            // ad-hoc, and an empty unit maps to null.
                            list.Add(new InvoiceItem
                            {
                                InvoiceItemId = r.GetInt32(0),
                                InvoiceId = r.GetInt32(1),
                                ProductId = r.IsDBNull(2) ? 0 : r.GetInt32(2),
                                Quantity = (decimal)r.GetDouble(3),
                                MRP = (decimal)r.GetDouble(4),
                                SellingPrice = (decimal)r.GetDouble(5),
                                PurchasePrice = (decimal)r.GetDouble(6),
                                TotalAmount = (decimal)r.GetDouble(7),
                                ProductName = r.GetString(8),
                                BarcodeId = r.IsDBNull(9) ? "" : r.GetString(9),
                                ProductUnit = r.IsDBNull(10) || r.GetString(10).Length == 0 ? null : r.GetString(10),
                                TaxableAmount = (decimal)r.GetDouble(11),
                                HsnCode = r.IsDBNull(12) ? "" : r.GetString(12),
                                CgstPercent = (decimal)r.GetDouble(13),
                                SgstPercent = (decimal)r.GetDouble(14),
                                CgstAmount = (decimal)r.GetDouble(15),
                                SgstAmount = (decimal)r.GetDouble(16),
                                IgstPercent = (decimal)r.GetDouble(17),
                                IgstAmount = (decimal)r.GetDouble(18),
                                ExtraFields = r.IsDBNull(19) ? "" : r.GetString(19),
                                ReturnedQuantity = (decimal)r.GetDouble(20)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Marks an invoice as superseded by a newer bill, records that bill's number and the
        /// remarks, and clears the credit flag while leaving BalanceAmount as it is. Because of the
        /// status guard, an invoice that is already Cancelled, Edited or Returned is not touched.
        /// The result is 0 when the id is unknown or the invoice was already closed, so a caller
        /// can detect a repeated or conflicting action.
        /// </summary>
        public async Task<int> MarkInvoiceAsEditedAsync(int invoiceId, string supersededByInvoiceNumber, string? editRemarks)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"UPDATE Invoices
SET Status='Edited',
    IsCredit=0,
    SupersededByInvoiceNumber=@Child,
    EditRemarks=@Remarks,
    LastUpdated=@Updated
WHERE InvoiceId=@Id AND Status NOT IN ('Cancelled','Edited','Returned')";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    cmd.Parameters.AddWithValue("@Child", supersededByInvoiceNumber);
                    cmd.Parameters.AddWithValue("@Remarks", (object?)editRemarks ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Uses the same status guard and return meaning as MarkInvoiceAsEditedAsync, and also sets
        /// BalanceAmount to 0. SupersededByInvoiceNumber holds the cancel note number here, and
        /// EditRemarks holds the cancel remarks.
        /// </summary>
        public async Task<int> MarkInvoiceAsCancelledAsync(int invoiceId, string cancelNoteNumber, string? cancelRemarks)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"UPDATE Invoices
SET Status='Cancelled',
    IsCredit=0,
    BalanceAmount=0,
    SupersededByInvoiceNumber=@CancelNo,
    EditRemarks=@Remarks,
    LastUpdated=@Updated
WHERE InvoiceId=@Id AND Status NOT IN ('Cancelled','Edited','Returned')";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    cmd.Parameters.AddWithValue("@CancelNo", cancelNoteNumber);
                    cmd.Parameters.AddWithValue("@Remarks", (object?)cancelRemarks ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Uses the same status guard and return meaning as the other status changes, and sets
        /// BalanceAmount to 0. SupersededByInvoiceNumber holds the sales return number here.
        /// </summary>
        public async Task<int> MarkInvoiceAsReturnedAsync(int invoiceId, string salesReturnNumber, string? remarks)
        {
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"UPDATE Invoices
SET Status='Returned',
    IsCredit=0,
    BalanceAmount=0,
    SupersededByInvoiceNumber=@ReturnNo,
    EditRemarks=@Remarks,
    LastUpdated=@Updated
WHERE InvoiceId=@Id AND Status NOT IN ('Cancelled','Edited','Returned')";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    cmd.Parameters.AddWithValue("@ReturnNo", salesReturnNumber);
                    cmd.Parameters.AddWithValue("@Remarks", (object?)remarks ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Changes only the invoice number text, trimmed. There is no status guard, so closed
        /// invoices can be renamed as well. Duplicates are not checked here;
        /// InvoiceNumberExistsAsync can be called beforehand.
        /// </summary>
        public async Task<int> RenameInvoiceNumberAsync(int invoiceId, string newInvoiceNumber)
        {
            // A blank number is rejected with ArgumentException before any connection is opened.
            if (string.IsNullOrWhiteSpace(newInvoiceNumber))
                throw new ArgumentException("Invoice number is required.", nameof(newInvoiceNumber));
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"UPDATE Invoices
SET InvoiceNumber=@No, LastUpdated=@Updated
WHERE InvoiceId=@Id";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    cmd.Parameters.AddWithValue("@No", newInvoiceNumber.Trim());
                    cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Adds a returned quantity to one line item. An amount of zero or less returns 0 without
        /// running a query.
        /// </summary>
        public async Task<int> AddReturnedQuantityAsync(int invoiceItemId, decimal qtyReturned)
        {
            if (qtyReturned <= 0)
                return 0;

            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    // The WHERE clause refuses a return that would push the total past Quantity,
                    // with 0.0001 of slack for rounding because the amount travels as a double;
                    // LEAST then caps the stored value at Quantity. With Quantity 5 and 4.5
                    // already returned, a return of 0.5 succeeds and stores 5, while a return of 1
                    // matches no row and returns 0. A 0 result therefore means the return was
                    // refused or the line does not exist.
                    cmd.CommandText = @"UPDATE InvoiceItems
SET ReturnedQuantity = LEAST(Quantity, COALESCE(ReturnedQuantity, 0) + @Qty)
WHERE InvoiceItemId=@Id
  AND COALESCE(ReturnedQuantity, 0) + @Qty <= Quantity + 0.0001";
                    cmd.Parameters.AddWithValue("@Id", invoiceItemId);
                    cmd.Parameters.AddWithValue("@Qty", (double)qtyReturned);
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Applies a payment against an invoice's outstanding balance without letting the balance
        /// fall below zero, then recomputes the credit flag and status from the new balance. An
        /// amount of zero or less returns 0 without running a query.
        /// </summary>
        public async Task<int> ReduceBalanceAmountAsync(int invoiceId, decimal amount)
        {
            if (amount <= 0) return 0;
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    // IsCredit and Status compute the new balance themselves instead of reading
                    // the updated BalanceAmount, and the BalanceAmount assignment comes last.
                    // MySQL evaluates single-table UPDATE assignments from left to right, so
                    // moving that assignment earlier would subtract the amount twice. A remainder
                    // of 0.005 or less counts as settled: a balance of 100 with 99.996 paid leaves
                    // 0.004, IsCredit 0 and Status Paid. Cancelled, Edited and Returned invoices
                    // keep their status, but their balance and credit flag still change.
                    cmd.CommandText = @"UPDATE Invoices
SET IsCredit = CASE WHEN GREATEST(0, BalanceAmount - @Amt) > 0.005 THEN 1 ELSE 0 END,
    Status = CASE
        WHEN Status IN ('Cancelled','Edited','Returned') THEN Status
        WHEN GREATEST(0, BalanceAmount - @Amt) > 0.005 THEN 'Open'
        ELSE 'Paid'
    END,
    BalanceAmount = GREATEST(0, BalanceAmount - @Amt),
    LastUpdated=@Updated
WHERE InvoiceId=@Id";
                    cmd.Parameters.AddWithValue("@Id", invoiceId);
                    cmd.Parameters.AddWithValue("@Amt", (double)amount);
                    cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Checks for an exact match on the trimmed number, so ' B0005 ' finds B0005. A blank
        /// number returns false without a query, and the scalar comes back null when no row
        /// matches.
        /// </summary>
        public async Task<bool> InvoiceNumberExistsAsync(string invoiceNumber)
        {
            if (string.IsNullOrWhiteSpace(invoiceNumber)) return false;
            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT 1 FROM Invoices WHERE InvoiceNumber=@No LIMIT 1";
                    cmd.Parameters.AddWithValue("@No", invoiceNumber.Trim());
                    var x = await cmd.ExecuteScalarAsync();
                    return x != null && x != DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Builds an Invoice from the current reader row for every invoice query in this class,
        /// even though their column lists differ. Each column is located by name, and a column the
        /// query did not select gets ordinal -1 and a default value instead.
        /// </summary>
        private static Invoice MapInvoice(DbDataReader r)
        {
            int Ord(System.Data.Common.DbDataReader dr, string name)
            {
                // GetOrdinal throws when the name is absent. Catching that and returning -1 lets
                // one mapper serve projections both with and without BillNotes, BlockNumber or
                // CustomerPhone.
                try { return dr.GetOrdinal(name); } catch { return -1; }
            }
            var iId = Ord(r, "InvoiceId");
            var iNo = Ord(r, "InvoiceNumber");
            var iCust = Ord(r, "CustomerId");
            var iParent = Ord(r, "ParentBillNumber");
            var iSuperseded = Ord(r, "SupersededByInvoiceNumber");
            var iRemarks = Ord(r, "EditRemarks");
            var iBillNotes = Ord(r, "BillNotes");
            var iTotal = Ord(r, "TotalAmount");
            var iDisc = Ord(r, "DiscountAmount");
            var iFinal = Ord(r, "FinalAmount");
            var iPaid = Ord(r, "ActualPaid");
            var iBalance = Ord(r, "BalanceAmount");
            var iIsCredit = Ord(r, "IsCredit");
            var iStatus = Ord(r, "Status");
            var iDeliveryVan = Ord(r,"DeliveryVanSelected");

            var iCreated = Ord(r, "CreatedDate");
            var iUpdated = Ord(r, "LastUpdated");
            var iName = Ord(r, "Name");
            var iBlockNumber= Ord(r, "BlockNumber");
            var iPhone= Ord(r,"CustomerPhone");
            var iSpecialPrice = Ord(r, "HasSpecialPrice");
            var iRoundOff = Ord(r, "RoundOffAmount");
            var iPayModeInvoice = Ord(r, "PaymentModeId");
            var iPayFeePct = Ord(r, "PaymentFeePercent");
            var iPayFeeAmt = Ord(r, "PaymentFeeAmount");
            var iPriorRepay = Ord(r, "PriorBalanceRepayment");
            var iBalAfter = Ord(r, "CustomerBalanceAfterBill");
            var iGstMode = Ord(r, "GstCalculationMode");
            var iUseIgstBill = Ord(r, "UseIgstOnBill");

            // Absent or NULL columns get these defaults: 0 for ids and amounts, null for optional
            // text and optional ids, Open for Status and Inclusive for the GST mode, which matches
            // the insert default. CreatedDate and LastUpdated default to DateTime.MinValue;
            // otherwise they are parsed from the stored text.
            return new Invoice
            {
                InvoiceId = iId >= 0 ? r.GetInt32(iId) : 0,
                InvoiceNumber = iNo >= 0 ? r.GetString(iNo) : string.Empty,
                CustomerId = iCust >= 0 && !r.IsDBNull(iCust) ? r.GetInt32(iCust) : null,
                ParentBillNumber = iParent >= 0 && !r.IsDBNull(iParent) ? r.GetString(iParent) : null,
                SupersededByInvoiceNumber = iSuperseded >= 0 && !r.IsDBNull(iSuperseded) ? r.GetString(iSuperseded) : null,
                EditRemarks = iRemarks >= 0 && !r.IsDBNull(iRemarks) ? r.GetString(iRemarks) : null,
                BillNotes = iBillNotes >= 0 && !r.IsDBNull(iBillNotes) ? r.GetString(iBillNotes) : null,
                TotalAmount = iTotal >= 0 ? (decimal)r.GetDouble(iTotal) : 0,
                DiscountAmount = iDisc >= 0 ? (decimal)r.GetDouble(iDisc) : 0,
                FinalAmount = iFinal >= 0 ? (decimal)r.GetDouble(iFinal) : 0,
                ActualPaid = iPaid >= 0 ? (decimal)r.GetDouble(iPaid) : 0,
                BalanceAmount = iBalance >= 0 ? (decimal)r.GetDouble(iBalance) : 0,
                IsCredit = iIsCredit >= 0 && r.GetInt32(iIsCredit) != 0,
                Status = iStatus >= 0 && !r.IsDBNull(iStatus) ? r.GetString(iStatus) : "Open",
                DeliveryVanSelected = iDeliveryVan >= 0 && !r.IsDBNull(iDeliveryVan) && r.GetInt32(iDeliveryVan) != 0,
                CreatedDate = iCreated >= 0 && !r.IsDBNull(iCreated) ? DateTime.Parse(r.GetString(iCreated)) : DateTime.MinValue,
                LastUpdated = iUpdated >= 0 && !r.IsDBNull(iUpdated) ? DateTime.Parse(r.GetString(iUpdated)) : DateTime.MinValue,
                CustomerName = iName >= 0 && !r.IsDBNull(iName) ? r.GetString(iName) : null,
                CustomerBlockNumber =  iBlockNumber >= 0 && !r.IsDBNull(iBlockNumber) ? r.GetString(iBlockNumber) : null,
                CustomerPhone = iPhone >= 0 && !r.IsDBNull(iPhone) ? r.GetString(iPhone) : null,
                HasSpecialPrice = iSpecialPrice >= 0 && !r.IsDBNull(iSpecialPrice) && r.GetInt32(iSpecialPrice) != 0,
                RoundOffAmount = iRoundOff >= 0 && !r.IsDBNull(iRoundOff) ? (decimal)r.GetDouble(iRoundOff) : 0,
                PaymentModeId = iPayModeInvoice >= 0 && !r.IsDBNull(iPayModeInvoice) ? r.GetInt32(iPayModeInvoice) : null,
                PaymentFeePercent = iPayFeePct >= 0 && !r.IsDBNull(iPayFeePct) ? (decimal)r.GetDouble(iPayFeePct) : 0,
                PaymentFeeAmount = iPayFeeAmt >= 0 && !r.IsDBNull(iPayFeeAmt) ? (decimal)r.GetDouble(iPayFeeAmt) : 0,
                PriorBalanceRepayment = iPriorRepay >= 0 && !r.IsDBNull(iPriorRepay) ? (decimal)r.GetDouble(iPriorRepay) : 0,
                CustomerBalanceAfterBill = iBalAfter >= 0 && !r.IsDBNull(iBalAfter) ? (decimal?)r.GetDouble(iBalAfter) : null,
                GstCalculationMode = iGstMode >= 0 && !r.IsDBNull(iGstMode) ? r.GetString(iGstMode) : "Inclusive",
                UseIgstOnBill = iUseIgstBill >= 0 && !r.IsDBNull(iUseIgstBill) && r.GetInt32(iUseIgstBill) != 0,
            };
        }
    }
}
