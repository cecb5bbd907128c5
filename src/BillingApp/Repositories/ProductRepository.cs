/*
 * Reads and writes Product rows for the billing app, opening a fresh connection from
 * DbConnectionFactory in each method and disposing it before returning. Every query that builds a
 * Product selects the shared SelectBase column list and passes each row to MapProduct, which finds
 * columns by name and tolerates the optional ones. Most reads skip soft-deleted rows (is_deleted =
 * 1, with NULL counted as 0). DeleteAsync only sets that flag, and UpdateAsync clears it again.
 * Every write marks the row sync_status 'pending', stamps a UTC last_updated and awaits
 * CatalogSyncTrigger.AfterCatalogMutationAsync, except that AdjustStockAsync does so only when a
 * row actually changed.
 */
using System.Data.Common;
using BillingApp.Database;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Repositories;

public class ProductRepository : IProductRepository
{
    /// <summary>
    /// Every <c>SELECT</c> that hydrates a <see cref="Product"/> uses this exact column list.
    /// <see cref="MapProduct"/> looks each column up by name. Columns added later (<c>NetCost</c>,
    /// the GST % columns, <c>ProductNameEnglish</c>/<c>ProductNameTanglishUsed</c>, the legacy-db
    /// <c>ItemCode</c>) are appended at the END and are mapped leniently, so a column that is
    /// missing from the result keeps the model's default.
    /// </summary>
    private const string SelectBase =
        "p.ProductId, p.BarcodeId, p.ProductName, p.ProductNameEnglish, p.ProductNameTanglishUsed, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.IsQuickAdd, p.Unit, p.PackedDate, p.ExpiryDate,\r\n" +
        "p.MRP, p.SellingPrice, p.PurchasePrice, p.BasicCost, p.NetCost, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,\r\n" +
        "p.CgstPercent, p.SgstPercent, p.HsnCode, p.ItemCode";

    /// <summary>
    /// Settings key (<c>"PurchaseAddsStockForUnlimited"</c>): when enabled, a positive inbound
    /// <see cref="AdjustStockAsync"/> call on an unlimited (<c>StockQuantity &lt; 0</c>) product
    /// converts it to a finite stock equal to the inbound quantity.
    /// </summary>
    public const string PurchaseAddsStockForUnlimitedKey = "PurchaseAddsStockForUnlimited";

    /// <summary>
    /// Finds the first active (non-deleted) product whose Item Code matches exactly (trimmed,
    /// case-insensitive), or <c>null</c> when none does.
    /// </summary>
    public async Task<Product?> GetByItemCodeAsync(string itemCode)
    {
        // Blank or whitespace-only input returns null before any connection is opened.
        if (string.IsNullOrWhiteSpace(itemCode)) return null;

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // COLLATE NOCASE on the comparison makes the match case-insensitive. When several live
        // rows share the code, ORDER BY ProductId with LIMIT 1 returns the oldest one, the lowest
        // id.
        cmd.CommandText = @$"SELECT {SelectBase}, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE p.ItemCode = @Code COLLATE NOCASE AND COALESCE(p.is_deleted, 0) = 0
ORDER BY p.ProductId
LIMIT 1";
        // The parameter is trimmed so that " AB12 " matches a stored "AB12". The stored column
        // itself is compared as it is.
        cmd.Parameters.AddWithValue("@Code", itemCode.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapProduct(r) : null;
    }

    /// <summary>
    /// Finds another product holding the given barcode — used to reject a barcode that is already
    /// assigned to a different row (barcodes must be unique).
    /// </summary>
    public async Task<Product?> FindOtherByBarcodeAsync(string barcode, int excludeProductId)
    {
        // Empty barcodes are never treated as a clash, so products without a barcode never block
        // each other.
        if (string.IsNullOrWhiteSpace(barcode)) return null;

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Unlike the item-code variant, this query has no is_deleted filter, so a barcode held by
        // a soft-deleted row is also reported. There is no Categories join, so CategoryName on the
        // result keeps the model default.
        cmd.CommandText = @$"SELECT {SelectBase}
FROM Products p
WHERE p.BarcodeId = @Barcode AND p.ProductId <> @Id
LIMIT 1";
        cmd.Parameters.AddWithValue("@Barcode", barcode.Trim());
        cmd.Parameters.AddWithValue("@Id", excludeProductId);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapProduct(r) : null;
    }

    /// <summary>
    /// Like <see cref="FindOtherByBarcodeAsync"/> but for the legacy-db Item Code column.
    /// </summary>
    public async Task<Product?> FindOtherByItemCodeAsync(string itemCode, int excludeProductId)
    {
        // Empty item codes never count as a clash, which matters because InsertAsync and
        // UpdateAsync store a missing code as an empty string.
        if (string.IsNullOrWhiteSpace(itemCode)) return null;

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Only live rows count here, and the match is case-insensitive, so "ab12" on another
        // active product is reported as a clash for "AB12".
        cmd.CommandText = @$"SELECT {SelectBase}
FROM Products p
WHERE p.ItemCode = @Code COLLATE NOCASE AND p.ProductId <> @Id AND COALESCE(p.is_deleted, 0) = 0
LIMIT 1";
        cmd.Parameters.AddWithValue("@Code", itemCode.Trim());
        cmd.Parameters.AddWithValue("@Id", excludeProductId);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapProduct(r) : null;
    }

    /// <summary>
    /// Returns the live product with this exact barcode (trimmed, case as given), or null. If
    /// several rows match, only the first row the reader returns is mapped.
    /// </summary>
    public async Task<Product?> GetByBarcodeAsync(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return null;

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps products whose CategoryId has no Categories row; for those,
        // CategoryName comes back NULL and MapProduct leaves the model default.
        cmd.CommandText = @$"SELECT {SelectBase}, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE p.BarcodeId=@Barcode AND COALESCE(p.is_deleted, 0) = 0";
        cmd.Parameters.AddWithValue("@Barcode", barcode.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapProduct(r) : null;
    }

    /// <summary>
    /// Finds a <b>deleted</b> (hidden) product by barcode — used when adding a new product whose
    /// barcode may already exist under a removed row.
    /// </summary>
    public async Task<Product?> GetDeletedByBarcodeAsync(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return null;

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Only rows with is_deleted = 1 match, so a live product with the same barcode is never
        // returned here; GetByBarcodeAsync covers that case.
        cmd.CommandText = @$"SELECT {SelectBase}, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE p.BarcodeId=@Barcode AND COALESCE(p.is_deleted, 0) = 1
LIMIT 1";
        cmd.Parameters.AddWithValue("@Barcode", barcode.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapProduct(r) : null;
    }

    /// <summary>
    /// Brings a deleted product back to life: clears <c>is_deleted</c> and applies the supplied
    /// field values (used when re-adding an existing barcode).
    /// </summary>
    public Task<int> ReviveAsync(Product product) => UpdateAsync(product);

    /// <summary>
    /// Returns the live product with this id, or null when it is missing or soft-deleted.
    /// </summary>
    public async Task<Product?> GetByIdAsync(int id)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // This query has no Categories join, so the returned product's CategoryName is never
        // filled in.
        cmd.CommandText = @$"SELECT {SelectBase} FROM Products p WHERE p.ProductId=@Id AND COALESCE(p.is_deleted, 0) = 0";
        cmd.Parameters.AddWithValue("@Id", id);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapProduct(r) : null;
    }

    /// <summary>
    /// Returns every live product with its category name, sorted by ProductName in the database's
    /// collation. An empty table gives an empty list, not null.
    /// </summary>
    public async Task<List<Product>> GetAllAsync()
    {
        var list = new List<Product>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @$"SELECT {SelectBase}, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0
ORDER BY p.ProductName";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(MapProduct(r));
        return list;
    }

    /// <summary>
    /// Blank text returns the full catalogue via GetAllAsync. Otherwise the trimmed text is
    /// searched as typed, and also in its Tamil form when it contains Roman letters.
    /// </summary>
    public async Task<List<Product>> SearchAsync(string? searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return await GetAllAsync();

        var typed = searchText.Trim();
        // The first pass keeps the SQL order: exact item-code hits first, then by name.
        var list = await SearchBySingleTermAsync(typed);
        // Tanglish input ("marapelagai", "kumkum") also searches the converted Tamil form; the
        // extra hits are merged in without duplicates.
        if (ProductTanglishSearch.ContainsRomanLetter(typed))
        {
            var tamilSearch = ProductTanglishSearch.ConvertTypedTextForNameSearch(typed);
            // The second pass runs only when conversion produced something different. For example,
            // "kumkum" becomes a Tamil string and is searched again, while input the converter
            // returns unchanged is not searched twice.
            if (!string.IsNullOrWhiteSpace(tamilSearch) && !string.Equals(tamilSearch, typed, StringComparison.Ordinal))
            {
                var extra = await SearchBySingleTermAsync(tamilSearch);
                if (extra.Count > 0)
                {
                    // Deduplication is by ProductId: a row found by both passes keeps its place
                    // from the first pass, and only new ids are appended.
                    var seen = new HashSet<int>(list.Select(p => p.ProductId));
                    foreach (var p in extra)
                    {
                        if (seen.Add(p.ProductId)) list.Add(p);
                    }
                    // The merged list is re-sorted in memory so the exact item-code match leads
                    // again. Names are then compared ordinally, which can order some names
                    // differently from SQL. If the second pass found nothing, this sort is
                    // skipped.
                    list = list
                        .OrderBy(p => string.Equals(p.ItemCode, typed, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                        .ThenBy(p => p.ProductName, StringComparer.Ordinal)
                        .ToList();
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Runs one substring search over name, English name, barcode and item code. The term is used
    /// as given, so callers pass it already trimmed.
    /// </summary>
    private async Task<List<Product>> SearchBySingleTermAsync(string term)
    {
        var list = new List<Product>();
        // Wrapping in % makes LIKE a contains-match. For example, "kum" finds "Kumkum Red" and
        // barcode "890kum1".
        var q = "%" + term + "%";
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The CASE puts a row whose item code equals the term, ignoring case, before every other
        // hit; ties and all other rows follow by ProductName.
        cmd.CommandText = @$"SELECT {SelectBase}, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0
  AND (p.ProductName LIKE @Q OR p.ProductNameEnglish LIKE @Q OR p.BarcodeId LIKE @Q OR p.ItemCode LIKE @Q)
ORDER BY CASE WHEN p.ItemCode = @Exact COLLATE NOCASE THEN 0 ELSE 1 END, p.ProductName";
        cmd.Parameters.AddWithValue("@Q", q);
        // @Exact is bound separately from @Q because the exact item-code test must not carry the %
        // wildcards.
        cmd.Parameters.AddWithValue("@Exact", term.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(MapProduct(r));
        return list;
    }

    /// <summary>
    /// Products with <c>StockQuantity &lt; 0</c> are treated as <b>non-stock / unlimited</b> (e.g.
    /// No-Stock items): the billing flow must not check, decrement, or report stock for them.
    /// </summary>
    public async Task<List<Product>> SearchStockAvailabilityAsync(string? searchText, DateTime? expiresOnOrBefore, bool lowStockOnly, decimal maxQuantityForLowStock)
    {
        var list = new List<Product>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        // A null or blank search text drops the text filter entirely, leaving only the expiry and
        // low-stock filters.
        var hasText = !string.IsNullOrWhiteSpace(searchText);
        var typed = hasText ? searchText!.Trim() : "";
        var pid = 0;
        // pid is declared first because TryParse writes it through out. When the text is a whole
        // number such as "123", the product with id 123 is also matched, in addition to the LIKE
        // hits.
        var isProdId = hasText && int.TryParse(typed, out pid);
        // The typed text may be Tanglish ("marapelagai", "kumkum") — products are stored in
        // Tamil, so also match against the converted form whenever it differs from the raw text.
        string? tamilSearch = null;
        if (hasText && ProductTanglishSearch.ContainsRomanLetter(typed))
        {
            tamilSearch = ProductTanglishSearch.ConvertTypedTextForNameSearch(typed);
            // A conversion that returns the input unchanged is discarded, so no redundant @QTamil
            // clause or parameter is added.
            if (string.Equals(tamilSearch, typed, StringComparison.Ordinal)) tamilSearch = null;
        }
        // Join Categories by CategoryId for the category name.
        var sql = @$"SELECT {SelectBase}, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0";
        if (hasText)
        {
            // All text alternatives sit inside one parenthesised OR group, so they combine with
            // the later expiry and low-stock filters by AND. The converted Tamil text is only
            // tried against the two name columns.
            sql += " AND (p.ProductName LIKE @Q OR p.ProductNameEnglish LIKE @Q OR p.BarcodeId LIKE @Q OR p.ItemCode LIKE @Q"
                   + (tamilSearch != null ? " OR p.ProductName LIKE @QTamil OR p.ProductNameEnglish LIKE @QTamil" : "")
                   + (isProdId ? " OR p.ProductId = @Pid" : "") + ")";
        }
        // Rows with NULL or blank ExpiryDate are excluded before date() is applied. The cutoff is
        // inclusive: with 2024-05-31 as the bound, an item expiring that day is listed.
        if (expiresOnOrBefore.HasValue)
            sql += " AND p.ExpiryDate IS NOT NULL AND TRIM(COALESCE(p.ExpiryDate,'')) <> '' AND date(p.ExpiryDate) <= date(@ExpBefore)";
        // StockQuantity >= 0 keeps unlimited items out of the low-stock view. With a limit of 5,
        // stocks 0 through 5 are listed, while 6 and -1 are not.
        if (lowStockOnly)
            sql += " AND p.StockQuantity >= 0 AND p.StockQuantity <= @LowMax";
        // Sorting by ExpiryDate first brings the earliest-expiring items to the top; ties are
        // broken by name.
        sql += " ORDER BY p.ExpiryDate, p.ProductName";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (hasText)
        {
            // The parameters are added under the same conditions that added their placeholders to
            // the SQL, so each placeholder in the text has a value bound.
            cmd.Parameters.AddWithValue("@Q", "%" + typed + "%");
            if (tamilSearch != null)
                cmd.Parameters.AddWithValue("@QTamil", "%" + tamilSearch + "%");
            if (isProdId)
                cmd.Parameters.AddWithValue("@Pid", pid);
        }
        if (expiresOnOrBefore.HasValue)
            cmd.Parameters.AddWithValue("@ExpBefore", expiresOnOrBefore.Value.ToString("yyyy-MM-dd"));
        if (lowStockOnly)
            cmd.Parameters.AddWithValue("@LowMax", (double)maxQuantityForLowStock);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(MapProduct(r));
        return list;
    }

    /// <summary>
    /// Lists live unbranded products whose barcode was generated and which have a BarcodeProducts
    /// row, sorted by name.
    /// </summary>
    public async Task<List<Product>> GetNonBrandedOrderedAsync()
    {
        var list = new List<Product>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The INNER JOIN drops products with no BarcodeProducts row. A product with several such
        // rows appears once per row.
        cmd.CommandText = @$"SELECT {SelectBase}, c.CategoryName AS CategoryName
FROM Products p
INNER JOIN BarcodeProducts bp ON bp.ProductId = p.ProductId
LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE p.IsBranded = 0 AND p.IsBarcodeGenerated = 1 AND COALESCE(p.is_deleted, 0) = 0
ORDER BY p.ProductName";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(MapProduct(r));
        return list;
    }

    /// <summary>
    /// Inserts the product as a live, pending-sync row and returns the new ProductId read from the
    /// same connection. ProductId on the passed object is ignored.
    /// </summary>
    public async Task<int> InsertAsync(Product product)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Products (BarcodeId, ItemCode, ProductName, ProductNameEnglish, ProductNameTanglishUsed, CategoryId, IsBranded, IsBarcodeGenerated, IsQuickAdd, Unit, PackedDate, ExpiryDate, MRP, SellingPrice, PurchasePrice, BasicCost, NetCost, StockQuantity, CgstPercent, SgstPercent, HsnCode, CreatedDate, LastUpdated, last_updated, is_deleted, sync_status)
VALUES (@Barcode, @ItemCode, @Name, @NameEn, @Tanglish, @CatId, @IsBranded, @IsBarcodeGenerated, @IsQuickAdd, @Unit, @Packed, @Expiry, @MRP, @Selling, @Purchase, @BasicCost, @NetCost, @Stock, @Cgst, @Sgst, @Hsn, @Created, @Updated, @SyncUpdated, 0, 'pending')";
        // CreatedDate and LastUpdated use local time, while the sync column last_updated uses UTC,
        // so the two stamps differ by the machine's UTC offset.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // A blank barcode is stored as NULL rather than an empty string, which keeps "no barcode"
        // out of the equality checks in the barcode lookups.
        cmd.Parameters.AddWithValue("@Barcode", string.IsNullOrWhiteSpace(product.BarcodeId) ? DBNull.Value : product.BarcodeId.Trim());
        // A missing item code is stored as an empty string, not NULL. The item-code lookups reject
        // blank input, so these rows never match each other.
        cmd.Parameters.AddWithValue("@ItemCode", (product.ItemCode ?? "").Trim());
        cmd.Parameters.AddWithValue("@Name", product.ProductName);
        // The English name is never stored blank: ResolveEnglishName falls back to the product
        // name.
        cmd.Parameters.AddWithValue("@NameEn", ResolveEnglishName(product));
        cmd.Parameters.AddWithValue("@Tanglish", product.ProductNameTanglishUsed == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@CatId", product.CategoryId);
        cmd.Parameters.AddWithValue("@IsBranded", product.IsBranded == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@IsBarcodeGenerated", product.IsBarcodeGenerated == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@IsQuickAdd", product.IsQuickAdd == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@Unit", product.Unit ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Packed", product.PackedDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Expiry", product.ExpiryDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@MRP", product.MRP);
        cmd.Parameters.AddWithValue("@Selling", product.SellingPrice);
        cmd.Parameters.AddWithValue("@Purchase", product.PurchasePrice);
        cmd.Parameters.AddWithValue("@BasicCost", product.BasicCost);
        cmd.Parameters.AddWithValue("@NetCost", product.NetCost);
        cmd.Parameters.AddWithValue("@Stock", product.StockQuantity);
        cmd.Parameters.AddWithValue("@Cgst", product.CgstPercent);
        cmd.Parameters.AddWithValue("@Sgst", product.SgstPercent);
        // A blank HSN code is stored as an empty string.
        cmd.Parameters.AddWithValue("@Hsn", string.IsNullOrWhiteSpace(product.HsnCode) ? "" : product.HsnCode.Trim());
        cmd.Parameters.AddWithValue("@Created", now);
        cmd.Parameters.AddWithValue("@Updated", now);
        cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
        // The last insert row id is read from the connection that ran the INSERT. It must happen
        // here, before that connection is disposed, or the id is lost.
        var id = DbConnectionFactory.GetLastInsertRowId(conn);
        // The sync trigger runs after the insert has completed and before the id is returned.
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
        return id;
    }

    /// <summary>
    /// Overwrites every editable column of the row with this ProductId and returns the number of
    /// rows changed (0 when the id does not exist). CreatedDate is left as it was.
    /// </summary>
    public async Task<int> UpdateAsync(Product product)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // is_deleted=0 is part of every update, so saving a soft-deleted product also makes it
        // live again; ReviveAsync relies on this.
        cmd.CommandText = @"UPDATE Products SET BarcodeId=@Barcode, ItemCode=@ItemCode, ProductName=@Name, ProductNameEnglish=@NameEn, ProductNameTanglishUsed=@Tanglish, CategoryId=@CatId, IsBranded=@IsBranded, IsBarcodeGenerated=@IsBarcodeGenerated, IsQuickAdd=@IsQuickAdd, Unit=@Unit, PackedDate=@Packed, ExpiryDate=@Expiry,
MRP=@MRP, SellingPrice=@Selling, PurchasePrice=@Purchase, BasicCost=@BasicCost, NetCost=@NetCost, StockQuantity=@Stock, CgstPercent=@Cgst, SgstPercent=@Sgst, HsnCode=@Hsn, LastUpdated=@Updated,
last_updated=@SyncUpdated, is_deleted=0, sync_status='pending' WHERE ProductId=@Id";
        cmd.Parameters.AddWithValue("@Id", product.ProductId);
        cmd.Parameters.AddWithValue("@Barcode", string.IsNullOrWhiteSpace(product.BarcodeId) ? DBNull.Value : product.BarcodeId.Trim());
        cmd.Parameters.AddWithValue("@ItemCode", (product.ItemCode ?? "").Trim());
        cmd.Parameters.AddWithValue("@Name", product.ProductName);
        cmd.Parameters.AddWithValue("@NameEn", ResolveEnglishName(product));
        cmd.Parameters.AddWithValue("@Tanglish", product.ProductNameTanglishUsed == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@CatId", product.CategoryId);
        cmd.Parameters.AddWithValue("@IsBranded", product.IsBranded == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@IsBarcodeGenerated", product.IsBarcodeGenerated == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@IsQuickAdd", product.IsQuickAdd == true ? 1 : 0);
        cmd.Parameters.AddWithValue("@Unit", product.Unit ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Packed", product.PackedDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Expiry", product.ExpiryDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@MRP", product.MRP);
        cmd.Parameters.AddWithValue("@Selling", product.SellingPrice);
        cmd.Parameters.AddWithValue("@Purchase", product.PurchasePrice);
        cmd.Parameters.AddWithValue("@BasicCost", product.BasicCost);
        cmd.Parameters.AddWithValue("@NetCost", product.NetCost);
        cmd.Parameters.AddWithValue("@Stock", product.StockQuantity);
        cmd.Parameters.AddWithValue("@Cgst", product.CgstPercent);
        cmd.Parameters.AddWithValue("@Sgst", product.SgstPercent);
        cmd.Parameters.AddWithValue("@Hsn", string.IsNullOrWhiteSpace(product.HsnCode) ? "" : product.HsnCode.Trim());
        // Unlike the other writers, LastUpdated here comes from the caller's product.LastUpdated
        // rather than the clock. Only the UTC sync stamp is always "now".
        cmd.Parameters.AddWithValue("@Updated", product.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        // The sync trigger is awaited even when no row matched.
        var rows = await cmd.ExecuteNonQueryAsync();
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
        return rows;
    }

    /// <summary>
    /// Updates only the MRP of a product without touching any cost / GST field. Used when a
    /// purchase-invoice line carries an MRP AND the "MRP in bill should be updated" setting is on —
    /// at that point the invoice's MRP becomes the new catalog source of truth.
    /// </summary>
    public async Task<int> UpdateMRPAsync(int productId, decimal mrp)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // No is_deleted filter is applied, so a soft-deleted product's MRP can also change. The
        // return value is 0 when the id is unknown.
        cmd.CommandText = "UPDATE Products SET MRP=@MRP, LastUpdated=@Updated, last_updated=@SyncUpdated, sync_status='pending' WHERE ProductId=@Id";
        cmd.Parameters.AddWithValue("@Id", productId);
        cmd.Parameters.AddWithValue("@MRP", mrp);
        cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        var rows = await cmd.ExecuteNonQueryAsync();
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
        return rows;
    }

    /// <summary>
    /// Updates only the selling price of a product without touching any other field. Used when the
    /// user changes the rate (and possibly qty) inline on a POS bill row — the edited rate becomes
    /// the product's selling price so the next sale starts from it.
    /// </summary>
    public async Task<int> UpdateSellingPriceAsync(int productId, decimal sellingPrice)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Only SellingPrice and the stamps change. A missing id returns 0, but the sync trigger
        // still runs.
        cmd.CommandText = "UPDATE Products SET SellingPrice=@Price, LastUpdated=@Updated, last_updated=@SyncUpdated, sync_status='pending' WHERE ProductId=@Id";
        cmd.Parameters.AddWithValue("@Id", productId);
        cmd.Parameters.AddWithValue("@Price", sellingPrice);
        cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        var rows = await cmd.ExecuteNonQueryAsync();
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
        return rows;
    }

    /// <summary>
    /// Updates only the purchase (rate) price of a product without touching any other field — the
    /// inline counterpart to <see cref="UpdateSellingPriceAsync"/> for bill rows.
    /// </summary>
    public async Task<int> UpdatePurchasePriceAsync(int productId, decimal purchasePrice)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Same pattern as UpdateSellingPriceAsync: one column and the stamps, returning the
        // affected row count.
        cmd.CommandText = "UPDATE Products SET PurchasePrice=@Price, LastUpdated=@Updated, last_updated=@SyncUpdated, sync_status='pending' WHERE ProductId=@Id";
        cmd.Parameters.AddWithValue("@Id", productId);
        cmd.Parameters.AddWithValue("@Price", purchasePrice);
        cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        var rows = await cmd.ExecuteNonQueryAsync();
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
        return rows;
    }

    /// <summary>Soft-deletes the product (sets <c>is_deleted</c>) so it no longer appears in lists
    /// or search; the catalogue data is preserved.</summary>
    public async Task<int> DeleteAsync(int id)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The row is kept and only flagged, so reads that filter on is_deleted stop returning it,
        // while FindOtherByBarcodeAsync and GetDeletedByBarcodeAsync still see it.
        cmd.CommandText = "UPDATE Products SET is_deleted=1, sync_status='pending', last_updated=@SyncUpdated, LastUpdated=@Updated WHERE ProductId=@Id";
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        var rows = await cmd.ExecuteNonQueryAsync();
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
        return rows;
    }

    /// <summary>
    /// Adds delta to a product's stock and returns true when the outcome is acceptable. A sale
    /// passes a negative delta, a purchase a positive one. Returns false for an unknown or deleted
    /// product and for a decrease that would go below zero.
    /// </summary>
    public async Task<bool> AdjustStockAsync(int productId, decimal delta, bool convertUnlimitedOnInbound = false)
    {
        // A zero delta is a no-op that reports success without touching the database, even for an
        // unknown id.
        if (delta == 0) return true;
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var utc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

        // Negative stock = unlimited (non-stock) product: leave it untouched (no check, no decrement).
        using (var cmdUpd = conn.CreateCommand())
        {
            // The guard runs inside the UPDATE, so the check and the change happen as one
            // statement. With stock 5, a delta of -3 leaves 2; with stock 2, the same delta
            // matches no row and stock stays 2.
            cmdUpd.CommandText = @"UPDATE Products SET StockQuantity = StockQuantity + @Delta, LastUpdated = @U, last_updated=@SU, sync_status='pending'
WHERE ProductId = @Id AND COALESCE(is_deleted,0)=0 AND StockQuantity >= 0 AND StockQuantity + @Delta >= 0";
            cmdUpd.Parameters.AddWithValue("@Id", productId);
            cmdUpd.Parameters.AddWithValue("@Delta", (double)delta);
            cmdUpd.Parameters.AddWithValue("@U", now);
            cmdUpd.Parameters.AddWithValue("@SU", utc);
            // n is the number of rows changed; any positive count means the stock moved, so sync
            // is triggered and true is returned.
            var n = await cmdUpd.ExecuteNonQueryAsync();
            if (n > 0)
            {
                await CatalogSyncTrigger.AfterCatalogMutationAsync();
                return true;
            }
        }
        // 0 rows: something blocked the UPDATE. Intended blocks are insufficient stock or a
        // purchase (inbound) delta on an unlimited product; anything else is a real anomaly.
        using (var cmdChk = conn.CreateCommand())
        {
            // This read tells the blocked cases apart: a missing or deleted row, an unlimited
            // product, or insufficient stock.
            cmdChk.CommandText = "SELECT StockQuantity FROM Products WHERE ProductId=@Id AND COALESCE(is_deleted,0)=0";
            cmdChk.Parameters.AddWithValue("@Id", productId);
            var v = await cmdChk.ExecuteScalarAsync();
            // A missing or deleted product gives no value and returns false.
            if (v == null || v == DBNull.Value) return false;

            // Finite stock reaching this point means the decrease would have gone negative, so the
            // method falls through and returns false. A negative value means an unlimited product.
            if (Convert.ToDecimal(v) < 0)
            {
                // Negative stock = unlimited product. Billing-side reservations never convert;
                // an inbound delta does, when the caller asked for it.
                if (delta <= 0 || !convertUnlimitedOnInbound) return true;
                // Reached only for a positive delta with conversion requested. A product at -1
                // receiving 10 ends with stock 10, not 9, because the quantity replaces the stored
                // value instead of adding to it.
                using (var cmdConvert = conn.CreateCommand())
                {
                    // Repeating StockQuantity < 0 in the WHERE means that if another write already
                    // made the stock finite after the check, this update changes nothing and the
                    // method returns false.
                    cmdConvert.CommandText = @"UPDATE Products SET StockQuantity = @Qty, LastUpdated = @U, last_updated=@SU, sync_status='pending'
WHERE ProductId = @Id AND COALESCE(is_deleted,0)=0 AND StockQuantity < 0";
                    cmdConvert.Parameters.AddWithValue("@Id", productId);
                    cmdConvert.Parameters.AddWithValue("@Qty", (double)delta);
                    cmdConvert.Parameters.AddWithValue("@U", now);
                    cmdConvert.Parameters.AddWithValue("@SU", utc);
                    var converted = await cmdConvert.ExecuteNonQueryAsync();
                    if (converted > 0)
                    {
                        await CatalogSyncTrigger.AfterCatalogMutationAsync();
                        return true;
                    }
                    return false;
                }
            }

            // Finite stock that could not take the delta, for example a sale of 3 against stock 2,
            // ends here.
            return false;
        }
    }

    /// <summary>
    /// The English name to persist: the explicit English field when filled, otherwise the
    /// product name.
    /// </summary>
    private static string ResolveEnglishName(Product product)
    {
        // A null or whitespace-only English name counts as empty, so the trimmed ProductName is
        // used. For example, "  " with name "Rice" stores "Rice".
        var en = (product.ProductNameEnglish ?? "").Trim();
        return en.Length > 0 ? en : (product.ProductName ?? "").Trim();
    }

    /// <summary>
    /// Builds a Product from the current reader row. ProductId, ProductName, CategoryId, Unit,
    /// PackedDate, ExpiryDate, MRP, SellingPrice, PurchasePrice, CreatedDate and LastUpdated are
    /// read without a missing-column guard, so every query passed here must select them.
    /// </summary>
    private static Product MapProduct(DbDataReader r)
    {
        // Prices come back as doubles and are cast to decimal. Dates are stored as text and parsed
        // with DateTime.Parse, with NULL packed and expiry dates becoming null.
        var p = new Product
        {
            ProductId = r.GetInt32(n("ProductId")),
            BarcodeId = n("BarcodeId") < 0 || r.IsDBNull(n("BarcodeId")) ? "" : (r.GetString(n("BarcodeId")) ?? ""),
            ProductName = r.GetString(n("ProductName")),
            CategoryId = r.GetInt32(n("CategoryId")),
            IsBranded = n("IsBranded") >= 0 && !r.IsDBNull(n("IsBranded")) && r.GetInt32(n("IsBranded")) != 0,
            IsBarcodeGenerated = n("IsBarcodeGenerated") >= 0 && !r.IsDBNull(n("IsBarcodeGenerated")) && r.GetInt32(n("IsBarcodeGenerated")) != 0,
            IsQuickAdd = n("IsQuickAdd") >= 0 && !r.IsDBNull(n("IsQuickAdd")) && r.GetInt32(n("IsQuickAdd")) != 0,
            Unit = r.IsDBNull(n("Unit")) ? null : r.GetString(n("Unit")),
            PackedDate = r.IsDBNull(n("PackedDate")) ? null : DateTime.Parse(r.GetString(n("PackedDate"))),
            ExpiryDate = r.IsDBNull(n("ExpiryDate")) ? null : DateTime.Parse(r.GetString(n("ExpiryDate"))),
            MRP = (decimal)r.GetDouble(n("MRP")),
            SellingPrice = (decimal)r.GetDouble(n("SellingPrice")),
            PurchasePrice = (decimal)r.GetDouble(n("PurchasePrice")),
            CreatedDate = DateTime.Parse(r.GetString(n("CreatedDate"))),
            LastUpdated = DateTime.Parse(r.GetString(n("LastUpdated")))
        };
        // The columns from here on are optional: when a column is absent (ordinal -1) or NULL, the
        // property keeps whatever the Product constructor set.
        var i = n("BasicCost");
        if (i >= 0 && !r.IsDBNull(i)) p.BasicCost = (decimal)r.GetDouble(i);
        i = n("NetCost");
        if (i >= 0 && !r.IsDBNull(i)) p.NetCost = (decimal)r.GetDouble(i);
        i = n("ProductNameEnglish");
        if (i >= 0 && !r.IsDBNull(i)) p.ProductNameEnglish = r.GetString(i) ?? "";
        // An empty English name is replaced by ProductName when read, matching what
        // ResolveEnglishName stores on write.
        if (string.IsNullOrWhiteSpace(p.ProductNameEnglish)) p.ProductNameEnglish = p.ProductName;
        i = n("ProductNameTanglishUsed");
        if (i >= 0 && !r.IsDBNull(i)) p.ProductNameTanglishUsed = r.GetInt32(i) != 0;
        // A missing or NULL stock column maps to -1, which the rest of this class treats as
        // unlimited stock.
        i = n("StockQuantity");
        if (i >= 0 && !r.IsDBNull(i)) p.StockQuantity = (decimal)r.GetDouble(i);
        else p.StockQuantity = -1m;
        i = n("CategoryName");
        if (i >= 0 && !r.IsDBNull(i)) p.CategoryName = r.GetString(i);
        i = n("CgstPercent");
        if (i >= 0 && !r.IsDBNull(i)) p.CgstPercent = (decimal)r.GetDouble(i);
        i = n("SgstPercent");
        if (i >= 0 && !r.IsDBNull(i)) p.SgstPercent = (decimal)r.GetDouble(i);
        i = n("HsnCode");
        if (i >= 0 && !r.IsDBNull(i)) p.HsnCode = r.GetString(i) ?? "";
        i = n("ItemCode");
        if (i >= 0 && !r.IsDBNull(i)) p.ItemCode = r.GetString(i) ?? "";
        return p;

        // This is a local helper, so each call does a fresh name lookup; it is called several
        // times per column for the guarded fields.
        int n(string name)
        {
            return TrySafeOrdinal(r, name);
        }
    }

    /// <summary>
    /// Ordinal lookup that never throws — returns -1 for a missing column.
    /// </summary>
    internal static int TrySafeOrdinal(DbDataReader dr, string name)
    {
        // Any exception from GetOrdinal, such as a column absent from the result, is turned into
        // -1, which every guarded read above checks before touching the reader.
        try { return dr.GetOrdinal(name); }
        catch { return -1; }
    }
}
