/*
 * Stores parked bills in the HoldBills table and reads them back, with each method opening and
 * disposing its own connection. UpsertHeldAsync updates the row when the bill already has an id
 * and inserts a new one otherwise, and both paths set Status to 'Held'. GetHeldAsync lists only
 * 'Held' rows. MarkConvertedAsync switches a row to 'Converted', which drops it from that list
 * while GetByIdAsync can still load it, and DeleteAsync removes it. Timestamps are written as
 * local-time text and parsed back in Map.
 */
using System.Data.Common;
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Repositories
{
    public class HoldBillRepository : IHoldBillRepository
    {
        public async Task<int> UpsertHeldAsync(HoldBill holdBill)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // One timestamp string serves both CreatedDate and LastUpdated, so a new row gets
            // equal values. The zero-padded year-first format makes text order match time order
            // for ORDER BY CreatedDate.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // An id above zero takes the update path. HoldCode, CreatedDate and SystemName stay
            // untouched, and Status is forced back to 'Held'. If no row has that id, nothing is
            // written, but the id is still returned.
            if (holdBill.HoldBillId > 0)
            {
                using var u = conn.CreateCommand();
                u.CommandText = @"UPDATE HoldBills
SET CustomerId=@CustomerId, CustomerName=@CustomerName, FinalAmount=@FinalAmount, ItemCount=@ItemCount,
    Status='Held', SnapshotJson=@SnapshotJson, LastUpdated=@LastUpdated
WHERE HoldBillId=@HoldBillId";

                u.Parameters.AddWithValue("@HoldBillId", holdBill.HoldBillId);
                // A missing CustomerId is stored as NULL. The object cast lets both branches of
                // the conditional share a type with DBNull.Value.
                u.Parameters.AddWithValue("@CustomerId", holdBill.CustomerId.HasValue ? (object)holdBill.CustomerId.Value : DBNull.Value);
                // Blank or whitespace-only names are stored as NULL and other names are trimmed,
                // so "  Walk-in " is saved as "Walk-in".
                u.Parameters.AddWithValue("@CustomerName", string.IsNullOrWhiteSpace(holdBill.CustomerName) ? DBNull.Value : holdBill.CustomerName.Trim());
                u.Parameters.AddWithValue("@FinalAmount", holdBill.FinalAmount);
                u.Parameters.AddWithValue("@ItemCount", holdBill.ItemCount);
                // A null snapshot is stored as an empty string rather than NULL.
                u.Parameters.AddWithValue("@SnapshotJson", holdBill.SnapshotJson ?? "");
                u.Parameters.AddWithValue("@LastUpdated", now);
                await u.ExecuteNonQueryAsync();
                return holdBill.HoldBillId;
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO HoldBills
(HoldCode, CustomerId, CustomerName, FinalAmount, ItemCount, Status, SnapshotJson, CreatedDate, LastUpdated, SystemName)
VALUES (@HoldCode, @CustomerId, @CustomerName, @FinalAmount, @ItemCount, 'Held', @SnapshotJson, @CreatedDate, @LastUpdated, @SystemName)";

            // Without a supplied code, one is built as "HLD-" plus 14 digits running from the year
            // down to the second of the current local time.
            cmd.Parameters.AddWithValue("@HoldCode", string.IsNullOrWhiteSpace(holdBill.HoldCode) ? $"HLD-{DateTime.Now:yyyyMMddHHmmss}" : holdBill.HoldCode.Trim());
            cmd.Parameters.AddWithValue("@CustomerId", holdBill.CustomerId.HasValue ? (object)holdBill.CustomerId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@CustomerName", string.IsNullOrWhiteSpace(holdBill.CustomerName) ? DBNull.Value : holdBill.CustomerName.Trim());
            cmd.Parameters.AddWithValue("@FinalAmount", holdBill.FinalAmount);
            cmd.Parameters.AddWithValue("@ItemCount", holdBill.ItemCount);
            cmd.Parameters.AddWithValue("@SnapshotJson", holdBill.SnapshotJson ?? "");
            cmd.Parameters.AddWithValue("@CreatedDate", now);
            cmd.Parameters.AddWithValue("@LastUpdated", now);
            // SystemName is written only on insert.
            cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);
            await cmd.ExecuteNonQueryAsync();
            // The new row's id comes from GetLastInsertRowId on the same connection that ran the
            // insert, before that connection is disposed.
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        public async Task<List<HoldBill>> GetHeldAsync()
        {
            var list = new List<HoldBill>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Rows with any other status, such as 'Converted', are left out. The newest come
            // first, and the result is an empty list when none are held.
            cmd.CommandText = @"SELECT HoldBillId, HoldCode, CustomerId, CustomerName, FinalAmount, ItemCount, Status, SnapshotJson, CreatedDate, LastUpdated
FROM HoldBills WHERE Status='Held' ORDER BY CreatedDate DESC";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(Map(r));
            return list;
        }

        public async Task<HoldBill?> GetByIdAsync(int holdBillId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT HoldBillId, HoldCode, CustomerId, CustomerName, FinalAmount, ItemCount, Status, SnapshotJson, CreatedDate, LastUpdated
FROM HoldBills WHERE HoldBillId=@Id";
            cmd.Parameters.AddWithValue("@Id", holdBillId);
            using var r = await cmd.ExecuteReaderAsync();
            // Returns null when no row has that id. Any status is returned, including 'Converted'.
            if (!await r.ReadAsync())
                return null;
            return Map(r);
        }

        public async Task<int> DeleteAsync(int holdBillId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM HoldBills WHERE HoldBillId=@Id";
            cmd.Parameters.AddWithValue("@Id", holdBillId);
            // Returns the number of rows removed, which is 0 when the id does not exist.
            return await cmd.ExecuteNonQueryAsync();
        }

        public async Task<int> MarkConvertedAsync(int holdBillId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The row is kept but hidden from GetHeldAsync. The result is the affected row count.
            cmd.CommandText = "UPDATE HoldBills SET Status='Converted', LastUpdated=@U WHERE HoldBillId=@Id";
            cmd.Parameters.AddWithValue("@Id", holdBillId);
            cmd.Parameters.AddWithValue("@U", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Ordinals follow the column order of both SELECTs. NULLs fall back to "" for the code and
        /// snapshot, 0 for the amount and item count, "Held" for the status, and the current time
        /// for the dates. Dates are parsed with DateTime.Parse under the current culture.
        /// </summary>
        private static HoldBill Map(DbDataReader r) => new()
        {
            HoldBillId = r.GetInt32(0),
            HoldCode = r.IsDBNull(1) ? "" : r.GetString(1),
            CustomerId = r.IsDBNull(2) ? null : r.GetInt32(2),
            CustomerName = r.IsDBNull(3) ? null : r.GetString(3),
            FinalAmount = r.IsDBNull(4) ? 0m : r.GetDecimal(4),
            ItemCount = r.IsDBNull(5) ? 0 : r.GetInt32(5),
            Status = r.IsDBNull(6) ? "Held" : r.GetString(6),
            SnapshotJson = r.IsDBNull(7) ? "" : r.GetString(7),
            CreatedDate = r.IsDBNull(8) ? DateTime.Now : DateTime.Parse(r.GetString(8)),
            LastUpdated = r.IsDBNull(9) ? DateTime.Now : DateTime.Parse(r.GetString(9)),
        };
    }
}
