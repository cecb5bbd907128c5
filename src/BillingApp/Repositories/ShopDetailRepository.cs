/*
 * Keeps the shop's name and address in ShopDetails, treating the row with the lowest ShopId as the
 * shop. GetOrCreateDefaultAsync reads that row or, when the table is empty, inserts a default row
 * and returns it. UpdateAsync writes edited values back by ShopId.
 */
using System;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Repository for ShopDetails.
    /// Designed for single-row usage.
    /// </summary>
    public class ShopDetailRepository : IShopDetailRepository
    {
        // 1) GET SHOP DETAILS (FIRST ROW or CREATE DEFAULT)
        public async Task<ShopDetail> GetOrCreateDefaultAsync()
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // Try selecting first row
            using var selectCmd = conn.CreateCommand();
            selectCmd.CommandText = @"
                SELECT ShopId, ShopName, Address, CreatedDate, LastUpdated
                FROM ShopDetails
                ORDER BY ShopId
                LIMIT 1";

            using var r = await selectCmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // The two date columns are read as text and parsed with DateTime.Parse.
                return new ShopDetail
                {
                    ShopId = r.GetInt32(0),
                    ShopName = r.GetString(1),
                    Address = r.GetString(2),
                    CreatedDate = DateTime.Parse(r.GetString(3)),
                    LastUpdated = DateTime.Parse(r.GetString(4))
                };
            }
            // Closes the select's reader before the same connection runs the insert.
            r.Close();

            // If no shop exists, create a default row
            using var insertCmd = conn.CreateCommand();
            insertCmd.CommandText = @"
                INSERT INTO ShopDetails (ShopName, Address, CreatedDate, LastUpdated)
                VALUES (@Name, @Address, datetime('now'), datetime('now'))";

            insertCmd.Parameters.AddWithValue("@Name", "Sample Store");
            insertCmd.Parameters.AddWithValue("@Address", "1 Example Street, Sampleville");

            await insertCmd.ExecuteNonQueryAsync();

            // The returned dates come from the local clock, not from the stored row, whose dates
            // were set by SQLite's datetime('now'). ShopId is read from the insert on this same
            // connection.
            return new ShopDetail
            {
                ShopId = DbConnectionFactory.GetLastInsertRowId(conn),
                ShopName = "Sample Store",
                Address = "1 Example Street, Sampleville",
                CreatedDate = DateTime.Now,
                LastUpdated = DateTime.Now
            };
        }

        // 2) UPDATE SHOP DETAILS
        public async Task UpdateAsync(ShopDetail detail)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                UPDATE ShopDetails
                SET ShopName = @Name, Address = @Address, LastUpdated = @Updated
                WHERE ShopId = @Id";

            cmd.Parameters.AddWithValue("@Name", detail.ShopName);
            cmd.Parameters.AddWithValue("@Address", detail.Address);
            // LastUpdated is taken from detail rather than the clock, so the stored value is
            // whatever the caller set. If ShopId matches no row, nothing changes and no error is
            // raised.
            cmd.Parameters.AddWithValue("@Updated", detail.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@Id", detail.ShopId);

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
