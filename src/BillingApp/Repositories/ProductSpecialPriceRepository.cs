/*
 * Reads and writes the special prices attached to products, one row per product and price type.
 * Reads skip rows flagged as soft-deleted. Writes never remove rows: they set is_deleted, mark
 * rows sync_status 'pending' and stamp last_updated with a UTC time. Both write methods call
 * CatalogSyncTrigger.AfterCatalogMutationAsync once their change is saved. ReplacePricesAsync and
 * UpsertPriceAsync share the same insert-or-revive statement, so a price type that was
 * soft-deleted comes back on its old row.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Repository for ProductSpecialPrices table.
    /// </summary>
    public class ProductSpecialPriceRepository : IProductSpecialPriceRepository
    {
        /// <summary>
        /// Returns all special prices for a given product.
        /// </summary>
        public async Task<List<ProductSpecialPrice>> GetByProductIdAsync(int productId)
        {
            var result = new List<ProductSpecialPrice>();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            // COALESCE treats a NULL is_deleted as 0, so rows that never had the flag set are
            // still returned. A product with no live rows yields an empty list, not null.
            cmd.CommandText = @"SELECT Id, ProductId, SpecialPriceTypeId, Price FROM ProductSpecialPrices WHERE ProductId=@Pid AND COALESCE(is_deleted, 0) = 0";
            cmd.Parameters.AddWithValue("@Pid", productId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Price is read through GetDouble and then cast to decimal.
                result.Add(new ProductSpecialPrice
                {
                    Id = r.GetInt32(0),
                    ProductId = r.GetInt32(1),
                    SpecialPriceTypeId = r.GetInt32(2),
                    Price = (decimal)r.GetDouble(3)
                });
            }

            return result;
        }

        /// <summary>
        /// Soft-deletes all existing prices for a product and inserts the new ones atomically.
        /// </summary>
        public async Task ReplacePricesAsync(int productId, IEnumerable<ProductSpecialPrice> prices)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // The soft-delete and all inserts are issued after the transaction begins, and the
            // sync trigger is called only after Commit returns.
            using var tx = conn.BeginTransaction();

            // Soft-delete all existing prices for this product
            using var del = conn.CreateCommand();
            // Every row of the product is flagged, including rows for types that are about to be
            // sent again; the insert below clears the flag on those.
            del.CommandText = "UPDATE ProductSpecialPrices SET is_deleted=1, sync_status='pending', last_updated=@SyncUpdated, UpdatedAt=strftime('%Y-%m-%d %H:%M:%S','now') WHERE ProductId=@Pid";
            del.Parameters.AddWithValue("@Pid", productId);
            del.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            await del.ExecuteNonQueryAsync();

            // Insert new prices
            foreach (var p in prices)
            {
                using var ins = conn.CreateCommand();
                // ON CONFLICT on (ProductId, SpecialPriceTypeId) turns an insert for a type that
                // still has a soft-deleted row into an update that sets the new price and
                // is_deleted back to 0. Example: product 7 has types 1 and 2, and prices holds
                // types 2 and 3. Both old rows are flagged, type 2's row is revived with the new
                // price, type 3 is inserted and type 1 stays deleted. If prices lists a type
                // twice, the later entry's price wins. An empty prices leaves every row of the
                // product deleted.
                ins.CommandText = @"INSERT INTO ProductSpecialPrices (ProductId, SpecialPriceTypeId, Price, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status)
VALUES (@Pid, @TypeId, @Price, strftime('%Y-%m-%d %H:%M:%S','now'), strftime('%Y-%m-%d %H:%M:%S','now'), @SyncUpdated, 0, 'pending')
ON CONFLICT(ProductId, SpecialPriceTypeId) DO UPDATE SET
Price=excluded.Price,
UpdatedAt=excluded.UpdatedAt,
last_updated=excluded.last_updated,
is_deleted=0,
sync_status='pending'";
                ins.Parameters.AddWithValue("@Pid", productId);
                ins.Parameters.AddWithValue("@TypeId", p.SpecialPriceTypeId);
                ins.Parameters.AddWithValue("@Price", p.Price);
                ins.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                await ins.ExecuteNonQueryAsync();
            }

            tx.Commit();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
        }

        /// <summary>
        /// Updates or inserts a single price for a product + type combination.
        /// </summary>
        public async Task UpsertPriceAsync(int productId, int specialPriceTypeId, decimal price)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            // This is the same insert-or-revive as in ReplacePricesAsync, run alone without a
            // transaction. Other types of the same product are left as they are.
            cmd.CommandText = @"INSERT INTO ProductSpecialPrices (ProductId, SpecialPriceTypeId, Price, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status)
VALUES (@Pid, @TypeId, @Price, strftime('%Y-%m-%d %H:%M:%S','now'), strftime('%Y-%m-%d %H:%M:%S','now'), @SyncUpdated, 0, 'pending')
ON CONFLICT(ProductId, SpecialPriceTypeId) DO UPDATE SET
Price=excluded.Price,
UpdatedAt=excluded.UpdatedAt,
last_updated=excluded.last_updated,
is_deleted=0,
sync_status='pending'";
            cmd.Parameters.AddWithValue("@Pid", productId);
            cmd.Parameters.AddWithValue("@TypeId", specialPriceTypeId);
            cmd.Parameters.AddWithValue("@Price", price);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));

            await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
        }
    }
}
