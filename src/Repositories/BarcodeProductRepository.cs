/*
 * Stores and updates barcode label data in BarcodeProducts and keeps each product's barcode
 * identifier in step with the Products table. Lookups and inserts work on a single row keyed by
 * the trimmed barcode identifier, and an insert returns the new row id read on the same
 * connection. UpdateBarcodeIdsAsync changes a product's barcode in both tables inside one
 * transaction, after checking that no other product already uses it. UpdateByProductIdAsync
 * rewrites the label fields of the rows linked to a product. On insert and full update, text is
 * trimmed, the unit code is upper-cased, dates are stored as yyyy-MM-dd text and timestamps as
 * local-time text.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Each method opens its own connection, and only UpdateBarcodeIdsAsync wraps its work in a
    /// transaction.
    /// </summary>
    public class BarcodeProductRepository : IBarcodeProductRepository
    {
        public async Task<BarcodeProduct?> GetByBarcodeIdAsync(string barcodeId)
        {
            // A null, empty or whitespace id returns null without touching the database; any other
            // id is trimmed before matching, which fits the trimmed ids that InsertAsync stores.
            if (string.IsNullOrWhiteSpace(barcodeId)) return null;

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT BarcodeProductId, BarcodeId, ShopName, ShopAddress, ProductName, UnitValue, MeasureUnitCode,\r\n" +
                              "       MRP, SellingPrice, PackedDate, ExpiryDate, ProductId, CreatedDate, LastUpdated\r\n" +
                              "FROM BarcodeProducts\r\n" +
                              "WHERE BarcodeId=@B";
            cmd.Parameters.AddWithValue("@B", barcodeId.Trim());

            using var r = await cmd.ExecuteReaderAsync();
            // Only the first matching row is read.
            if (!await r.ReadAsync()) return null;

            // Prices are read as double and converted to decimal, dates are parsed with
            // DateTime.Parse from the stored text, and a NULL ProductId maps to null.
            return new BarcodeProduct
            {
                BarcodeProductId = r.GetInt32(0),
                BarcodeId = r.GetString(1),
                ShopName = r.GetString(2),
                ShopAddress = r.GetString(3),
                ProductName = r.GetString(4),
                UnitValue = r.GetString(5),
                MeasureUnitCode = r.GetString(6),
                MRP = Convert.ToDecimal(r.GetDouble(7)),
                SellingPrice = Convert.ToDecimal(r.GetDouble(8)),
                PackedDate = DateTime.Parse(r.GetString(9)),
                ExpiryDate = DateTime.Parse(r.GetString(10)),
                ProductId = r.IsDBNull(11) ? null : r.GetInt32(11),
                CreatedDate = DateTime.Parse(r.GetString(12)),
                LastUpdated = DateTime.Parse(r.GetString(13))
            };
        }

        public async Task<int> InsertAsync(BarcodeProduct item)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // CreatedDate and LastUpdated share this one local timestamp, so a new row starts with
            // equal values.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO BarcodeProducts\r\n" +
                              "(BarcodeId, ShopName, ShopAddress, ProductName, UnitValue, MeasureUnitCode, MRP, SellingPrice, PackedDate, ExpiryDate, ProductId, CreatedDate, LastUpdated)\r\n" +
                              "VALUES\r\n" +
                              "(@BarcodeId, @ShopName, @ShopAddress, @ProductName, @UnitValue, @MeasureUnitCode, @MRP, @SellingPrice, @PackedDate, @ExpiryDate, @ProductId, @CreatedDate, @LastUpdated)";

            // These text fields are trimmed without null checks, so a null BarcodeId, ShopName,
            // ShopAddress, ProductName, UnitValue or MeasureUnitCode throws before anything is
            // written; UpdateByProductIdAsync instead maps null to an empty string.
            cmd.Parameters.AddWithValue("@BarcodeId", item.BarcodeId.Trim());
            cmd.Parameters.AddWithValue("@ShopName", item.ShopName.Trim());
            cmd.Parameters.AddWithValue("@ShopAddress", item.ShopAddress.Trim());
            cmd.Parameters.AddWithValue("@ProductName", item.ProductName.Trim());
            cmd.Parameters.AddWithValue("@UnitValue", item.UnitValue.Trim());
            // The unit code is normalised to upper case; for example " kg " is stored as "KG".
            cmd.Parameters.AddWithValue("@MeasureUnitCode", item.MeasureUnitCode.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@MRP", item.MRP);
            cmd.Parameters.AddWithValue("@SellingPrice", item.SellingPrice);
            // Only the date part is stored, so any time of day on PackedDate or ExpiryDate is
            // dropped.
            cmd.Parameters.AddWithValue("@PackedDate", item.PackedDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ExpiryDate", item.ExpiryDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ProductId", (object)item.ProductId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@CreatedDate", now);
            cmd.Parameters.AddWithValue("@LastUpdated", now);

            await cmd.ExecuteNonQueryAsync();
            // The row id is read on the same connection that ran the insert, so the last-insert
            // lookup sees this insert.
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        public async Task<bool> UpdateBarcodeIdsAsync(int productId, string newBarcodeId)
        {
            // A blank id is rejected before any connection opens; any other id is trimmed so that
            // the duplicate check and both updates use the same value.
            if (string.IsNullOrWhiteSpace(newBarcodeId))
                return false;

            newBarcodeId = newBarcodeId.Trim();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // The duplicate check and both updates run inside this one transaction, so either both
            // tables change or neither does.
            using var tx = conn.BeginTransaction();

            try
            {
                // Check uniqueness in Products
                using (var dupCmd = conn.CreateCommand())
                {
                    dupCmd.Transaction = tx;
                    dupCmd.CommandText = "\r\nSELECT 1\r\nFROM Products\r\nWHERE BarcodeId=@B AND ProductId<>@Id\r\nLIMIT 1;";
                    dupCmd.Parameters.AddWithValue("@B", newBarcodeId);
                    dupCmd.Parameters.AddWithValue("@Id", productId);

                    var exists = await dupCmd.ExecuteScalarAsync();
                    // Any Products row for a different product with this id makes the method
                    // return false; the transaction is then disposed without a commit, before any
                    // update has run.
                    if (exists != null)
                        return false;
                }

                // Then perform updates
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Both tables receive the same LastUpdated timestamp.
                int updatedProducts, updatedBP;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "\r\nUPDATE Products\r\nSET BarcodeId=@B, LastUpdated=@U\r\nWHERE ProductId=@Id;";
                    cmd.Parameters.AddWithValue("@B", newBarcodeId);
                    cmd.Parameters.AddWithValue("@U", now);
                    cmd.Parameters.AddWithValue("@Id", productId);

                    updatedProducts = await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd2 = conn.CreateCommand())
                {
                    cmd2.Transaction = tx;
                    cmd2.CommandText = "\r\nUPDATE BarcodeProducts\r\nSET BarcodeId=@B, LastUpdated=@U\r\nWHERE ProductId=@Id;";
                    cmd2.Parameters.AddWithValue("@B", newBarcodeId);
                    cmd2.Parameters.AddWithValue("@U", now);
                    cmd2.Parameters.AddWithValue("@Id", productId);

                    updatedBP = await cmd2.ExecuteNonQueryAsync();
                }

                // Both tables must change at least one row. For example, a product with no
                // BarcodeProducts row gives updatedBP 0, so the method returns false and the
                // uncommitted transaction is disposed, which also discards the Products update.
                if (updatedProducts <= 0 || updatedBP <= 0)
                    return false;

                tx.Commit();
                return true;
            }
            catch
            {
                // Any exception during the check or the updates rolls back and is reported only as
                // false, the same result a duplicate barcode gives.
                tx.Rollback();
                return false;
            }
        }

        public async Task<bool> UpdateByProductIdAsync(BarcodeProduct item)
        {
            // Rows are matched by ProductId, so an item without one, or with a blank barcode, is
            // rejected before a connection opens.
            if (!item.ProductId.HasValue) return false;
            if (string.IsNullOrWhiteSpace(item.BarcodeId)) return false;

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE BarcodeProducts\r\n" +
                              "SET BarcodeId=@BarcodeId,\r\n" +
                              "    ShopName=@ShopName,\r\n" +
                              "    ShopAddress=@ShopAddress,\r\n" +
                              "    ProductName=@ProductName,\r\n" +
                              "    UnitValue=@UnitValue,\r\n" +
                              "    MeasureUnitCode=@MeasureUnitCode,\r\n" +
                              "    MRP=@MRP,\r\n" +
                              "    SellingPrice=@SellingPrice,\r\n" +
                              "    PackedDate=@PackedDate,\r\n" +
                              "    ExpiryDate=@ExpiryDate,\r\n" +
                              "    LastUpdated=@U\r\n" +
                              "WHERE ProductId=@ProductId";

            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Null text fields become empty strings instead of throwing, and the null-conditional
            // chain also covers the upper-casing of the unit code.
            cmd.Parameters.AddWithValue("@BarcodeId", item.BarcodeId.Trim());
            cmd.Parameters.AddWithValue("@ShopName", item.ShopName?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@ShopAddress", item.ShopAddress?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@ProductName", item.ProductName?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@UnitValue", item.UnitValue?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@MeasureUnitCode", item.MeasureUnitCode?.Trim().ToUpperInvariant() ?? "");
            cmd.Parameters.AddWithValue("@MRP", item.MRP);
            cmd.Parameters.AddWithValue("@SellingPrice", item.SellingPrice);
            cmd.Parameters.AddWithValue("@PackedDate", item.PackedDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ExpiryDate", item.ExpiryDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@U", now);
            // ProductId and CreatedDate are not in the SET list, so they keep their stored values,
            // and every row with this ProductId is rewritten.
            cmd.Parameters.AddWithValue("@ProductId", item.ProductId.Value);

            var rows = await cmd.ExecuteNonQueryAsync();
            // The result is true when at least one row matched, and false when the product has no
            // BarcodeProducts row.
            return rows > 0;
        }
    }
}
