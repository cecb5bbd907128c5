/*
 * Stores one reward-points record per customer. GetByCustomerIdAsync returns the first row
 * matching the customer id. UpsertAsync uses that read to choose between updating the existing row
 * and inserting a new one. Point values are read back through GetDouble into decimal, and
 * LastUpdated is kept as 'yyyy-MM-dd HH:mm:ss' text.
 */
using System;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Repository for CustomerRewardPoints: get by customer,
    /// upsert (insert or update) to respect UNIQUE(CustomerId).
    /// </summary>
    public class RewardPointsRepository : IRewardPointsRepository
    {
        // GET BY CUSTOMER ID
        public async Task<CustomerRewardPoints> GetByCustomerIdAsync(int customerId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT RewardId, CustomerId, PointsEarned, PointsRedeemed, PointsBalance, LastUpdated
                FROM CustomerRewardPoints
                WHERE CustomerId=@Id";
            cmd.Parameters.AddWithValue("@Id", customerId);

            using var r = await cmd.ExecuteReaderAsync();
            // Only the first matching row is read. A null result means the customer has no record,
            // which is what UpsertAsync tests for.
            if (await r.ReadAsync())
            {
                // LastUpdated is parsed with DateTime.Parse from the stored text, so it must be in
                // a form the current culture accepts, such as the format UpsertAsync writes.
                return new CustomerRewardPoints
                {
                    RewardId = r.GetInt32(0),
                    CustomerId = r.GetInt32(1),
                    PointsEarned = (decimal)r.GetDouble(2),
                    PointsRedeemed = (decimal)r.GetDouble(3),
                    PointsBalance = (decimal)r.GetDouble(4),
                    LastUpdated = DateTime.Parse(r.GetString(5))
                };
            }

            return null;
        }

        // INSERT OR UPDATE (UPSERT)
        //
        // Returns the RewardId of the inserted or updated row.
        public async Task<int> UpsertAsync(CustomerRewardPoints reward)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // The stamp comes from the local clock and replaces whatever LastUpdated the caller
            // set on reward; both branches write it.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Check if exists
            var existing = await GetByCustomerIdAsync(reward.CustomerId);

            if (existing != null)
            {
                // UPDATE
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    UPDATE CustomerRewardPoints SET
                        PointsEarned=@Earned,
                        PointsRedeemed=@Redeemed,
                        PointsBalance=@Balance,
                        LastUpdated=@Updated
                    WHERE CustomerId=@CustId";

                cmd.Parameters.AddWithValue("@CustId", reward.CustomerId);
                cmd.Parameters.AddWithValue("@Earned", reward.PointsEarned);
                cmd.Parameters.AddWithValue("@Redeemed", reward.PointsRedeemed);
                cmd.Parameters.AddWithValue("@Balance", reward.PointsBalance);
                cmd.Parameters.AddWithValue("@Updated", now);

                await cmd.ExecuteNonQueryAsync();
                // The update branch returns the id already stored on the row, and any RewardId the
                // caller set on reward is not used.
                return existing.RewardId;
            }

            // INSERT
            using var insertCmd = conn.CreateCommand();
            insertCmd.CommandText = @"
                INSERT INTO CustomerRewardPoints
                    (CustomerId, PointsEarned, PointsRedeemed, PointsBalance, LastUpdated)
                VALUES
                    (@CustId, @Earned, @Redeemed, @Balance, @Updated);
            ";
            insertCmd.Parameters.AddWithValue("@CustId", reward.CustomerId);
            insertCmd.Parameters.AddWithValue("@Earned", reward.PointsEarned);
            insertCmd.Parameters.AddWithValue("@Redeemed", reward.PointsRedeemed);
            insertCmd.Parameters.AddWithValue("@Balance", reward.PointsBalance);
            insertCmd.Parameters.AddWithValue("@Updated", now);

            await insertCmd.ExecuteNonQueryAsync();
            // The last insert row id is tracked per connection, so it is read on conn, the same
            // connection that ran the insert.
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }
    }
}
