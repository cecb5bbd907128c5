/*
 * Writes and reads loyalty-point ledger rows. InsertAsync stores one row stamped with
 * SystemIdentity.Name. GetFilteredAsync builds its query from whichever filters are supplied,
 * joins the customer name, and returns at most 5000 rows, newest first. Point amounts are double
 * in the database and decimal in the model. Timestamps are stored as text in the fixed yyyy-MM-dd
 * HH:mm:ss form, which the reader parses back.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Repositories;

public class CustomerRewardHistoryRepository : ICustomerRewardHistoryRepository
{
    public async Task InsertAsync(CustomerRewardHistory row)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO CustomerRewardHistory (CustomerId, InvoiceId, InvoiceNumber, EntryType, PointsDelta, BalanceAfter, Note, CreatedDate, SystemName)
VALUES (@Cid, @InvId, @InvNo, @Type, @Delta, @Bal, @Note, @Created, @SystemName)";
        cmd.Parameters.AddWithValue("@Cid", row.CustomerId);
        // A null InvoiceId is stored as a database NULL, and the reader maps that back to null.
        cmd.Parameters.AddWithValue("@InvId", (object?)row.InvoiceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@InvNo", row.InvoiceNumber);
        cmd.Parameters.AddWithValue("@Type", row.EntryType);
        cmd.Parameters.AddWithValue("@Delta", (double)row.PointsDelta);
        cmd.Parameters.AddWithValue("@Bal", (double)row.BalanceAfter);
        cmd.Parameters.AddWithValue("@Note", row.Note);
        // This fixed-width text form sorts in time order, which the ORDER BY and the date()
        // comparisons in GetFilteredAsync depend on.
        cmd.Parameters.AddWithValue("@Created", row.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<CustomerRewardHistory>> GetFilteredAsync(DateTime? fromDate, DateTime? toDate, int? customerId, string? entryType)
    {
        var list = new List<CustomerRewardHistory>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        string sql = @"SELECT h.HistoryId, h.CustomerId, h.InvoiceId, h.InvoiceNumber, h.EntryType, h.PointsDelta, h.BalanceAfter, h.Note, h.CreatedDate, c.Name
FROM CustomerRewardHistory h
LEFT JOIN Customers c ON c.CustomerId = h.CustomerId
WHERE 1=1";
        // WHERE 1=1 lets each optional filter be appended with AND. The date filters compare date
        // parts only and include both ends, so a toDate at 18:00 still admits rows from later that
        // same day.
        if (fromDate.HasValue) sql += " AND date(h.CreatedDate) >= date(@From)";
        if (toDate.HasValue) sql += " AND date(h.CreatedDate) <= date(@To)";
        if (customerId.HasValue) sql += " AND h.CustomerId = @CustId";
        if (!string.IsNullOrEmpty(entryType)) sql += " AND h.EntryType = @EntryType";
        // HistoryId breaks ties between rows with the same timestamp. The 5000 cap applies after
        // filtering, so older matches beyond it are not returned.
        sql += " ORDER BY h.CreatedDate DESC, h.HistoryId DESC LIMIT 5000";

        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Each parameter is added under the same condition as its SQL clause, so the command never
        // has a placeholder without a value.
        if (fromDate.HasValue) cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
        if (toDate.HasValue) cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
        if (customerId.HasValue) cmd.Parameters.AddWithValue("@CustId", customerId.Value);
        if (!string.IsNullOrEmpty(entryType)) cmd.Parameters.AddWithValue("@EntryType", entryType);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // CustomerName stays null when the LEFT JOIN finds no customer for the row.
            list.Add(new CustomerRewardHistory
            {
                HistoryId = r.GetInt32(0),
                CustomerId = r.GetInt32(1),
                InvoiceId = r.IsDBNull(2) ? null : r.GetInt32(2),
                InvoiceNumber = r.GetString(3),
                EntryType = r.GetString(4),
                PointsDelta = (decimal)r.GetDouble(5),
                BalanceAfter = (decimal)r.GetDouble(6),
                Note = r.GetString(7),
                CreatedDate = DateTime.Parse(r.GetString(8)),
                CustomerName = r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetString(9) : null
            });
        }
        return list;
    }
}
