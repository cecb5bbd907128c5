/*
 * Appends rows to CustomerAmountDueHistory and reads them back per customer. InsertAsync stamps
 * each row with SystemIdentity.Name. GetByCustomerIdAsync joins Customers only to fetch a display
 * name and returns the newest entries first, up to a limit. Amounts are read as double and
 * converted to decimal.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Repositories
{
    public class CustomerAmountDueHistoryRepository : ICustomerAmountDueHistoryRepository
    {
        public async Task InsertAsync(CustomerAmountDueHistory record)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO CustomerAmountDueHistory
                (CustomerId, InvoiceId, InvoiceNumber, ChangeAmount, BalanceAfter, Note, CreatedDate, SystemName)
            VALUES
                (@cid, @iid, @inv, @chg, @bal, @note, @dt, @sys)";
            cmd.Parameters.AddWithValue("@cid", record.CustomerId);
            // A missing invoice is written as DBNull, so the column holds NULL rather than a
            // number.
            cmd.Parameters.AddWithValue("@iid", record.InvoiceId.HasValue ? record.InvoiceId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@inv", record.InvoiceNumber);
            cmd.Parameters.AddWithValue("@chg", record.ChangeAmount);
            cmd.Parameters.AddWithValue("@bal", record.BalanceAfter);
            cmd.Parameters.AddWithValue("@note", record.Note);
            // The fixed, year-first, zero-padded text format makes the text ORDER BY CreatedDate
            // in GetByCustomerIdAsync sort by time.
            cmd.Parameters.AddWithValue("@dt", record.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            // The name recorded is the one in SystemIdentity when the row is inserted, not
            // anything on the record.
            cmd.Parameters.AddWithValue("@sys", SystemIdentity.Name);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<CustomerAmountDueHistory>> GetByCustomerIdAsync(int customerId, int limit = 50)
        {
            var list = new List<CustomerAmountDueHistory>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The LEFT JOIN keeps history rows whose customer row is missing; CustomerName is then
            // null. Customers.IsActive is not checked, so entries for deactivated customers still
            // carry their name.
            cmd.CommandText = @"
            SELECT h.HistoryId, h.CustomerId, h.InvoiceId, h.InvoiceNumber,
                   h.ChangeAmount, h.BalanceAfter, h.Note, h.CreatedDate,
                   c.Name AS CustomerName
            FROM CustomerAmountDueHistory h
            LEFT JOIN Customers c ON c.CustomerId = h.CustomerId
            WHERE h.CustomerId = @cid
            ORDER BY h.CreatedDate DESC
            LIMIT @lim";
            cmd.Parameters.AddWithValue("@cid", customerId);
            // With the default of 50, only the 50 most recent entries come back, even if the
            // customer has more.
            cmd.Parameters.AddWithValue("@lim", limit);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // NULL InvoiceNumber and Note become empty strings, but a NULL InvoiceId stays
                // null.
                list.Add(new CustomerAmountDueHistory
                {
                    HistoryId = r.GetInt32(0),
                    CustomerId = r.GetInt32(1),
                    InvoiceId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    InvoiceNumber = r.IsDBNull(3) ? "" : r.GetString(3),
                    ChangeAmount = (decimal)r.GetDouble(4),
                    BalanceAfter = (decimal)r.GetDouble(5),
                    Note = r.IsDBNull(6) ? "" : r.GetString(6),
                    CreatedDate = DateTime.Parse(r.GetString(7)),
                    CustomerName = r.IsDBNull(8) ? null : r.GetString(8)
                });
            }
            return list;
        }
    }
}
