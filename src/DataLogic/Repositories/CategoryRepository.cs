/*
 * Reads and writes the Categories table, with each method opening and disposing its own connection
 * from DbConnectionFactory. Reads skip rows marked deleted. Every write stores the current UTC
 * time in last_updated as "yyyy-MM-dd HH:mm:ss" text and sets sync_status to 'pending'. After its
 * statement runs, each write awaits CatalogSyncTrigger.AfterCatalogMutationAsync.
 */
using System.Data.Common;
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Repositories
{
    public class CategoryRepository : ICategoryRepository
    {
        public async Task<List<Category>> GetAllAsync()
        {
            var list = new List<Category>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // COALESCE makes a NULL is_deleted count as 0, so rows written before the flag was set
            // still show as live.
            cmd.CommandText = "SELECT CategoryId, CategoryName, CreatedDate FROM Categories WHERE COALESCE(is_deleted, 0) = 0 ORDER BY CategoryName";
            using var r = await cmd.ExecuteReaderAsync();
            // CreatedDate is kept as text, so each row's value is turned back into a DateTime with
            // DateTime.Parse.
            while (await r.ReadAsync())
                list.Add(new Category
                {
                    CategoryId = r.GetInt32(0),
                    CategoryName = r.GetString(1),
                    CreatedDate = DateTime.Parse(r.GetString(2))
                });
            return list;
        }

        public async Task<Category?> GetByIdAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT CategoryId, CategoryName, CreatedDate FROM Categories WHERE CategoryId=@Id AND COALESCE(is_deleted, 0) = 0";
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            // Returns null both when the id does not exist and when the row is soft-deleted.
            if (!await r.ReadAsync()) return null;
            return new Category
            {
                CategoryId = r.GetInt32(0),
                CategoryName = r.GetString(1),
                CreatedDate = DateTime.Parse(r.GetString(2))
            };
        }

        public async Task<int> InsertAsync(Category category)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // New rows start live (is_deleted 0) and 'pending', so they are picked up like any
            // other change.
            cmd.CommandText = "INSERT INTO Categories (CategoryName, CreatedDate, last_updated, is_deleted, sync_status) VALUES (@Name, @Created, @SyncUpdated, 0, 'pending')";
            cmd.Parameters.AddWithValue("@Name", category.CategoryName);
            cmd.Parameters.AddWithValue("@Created", category.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
            // The new id is read on the same connection, before the sync call, so it belongs to
            // this insert.
            var id = DbConnectionFactory.GetLastInsertRowId(conn);
            // The row is already written when this runs, so an exception here reaches the caller
            // even though the insert took effect.
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return id;
        }

        public async Task<int> UpdateAsync(Category category)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Setting is_deleted=0 means updating a soft-deleted category also restores it to the
            // live list.
            cmd.CommandText = "UPDATE Categories SET CategoryName=@Name, last_updated=@SyncUpdated, is_deleted=0, sync_status='pending' WHERE CategoryId=@Id";
            cmd.Parameters.AddWithValue("@Id", category.CategoryId);
            cmd.Parameters.AddWithValue("@Name", category.CategoryName);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            // n is the number of rows changed: 0 when no category has this id, yet the sync call
            // below still runs.
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }

        public async Task<int> DeleteAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Soft-delete: keep records but mark as deleted
            cmd.CommandText = "UPDATE Categories SET is_deleted=1, sync_status='pending', last_updated=@SyncUpdated WHERE CategoryId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            // n is 0 when the id matches no row; the row stays in the table with is_deleted 1, so
            // GetAllAsync and GetByIdAsync stop returning it.
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }
    }
}
