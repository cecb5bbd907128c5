using ClosedXML.Excel;
using MySqlConnector;
using BillingApp.Database;

namespace BillingApp.Services;

/// <summary>
/// Clears bill/product/category data and imports products from the
/// DatabaseProdcutlist.xlsx worksheet.
/// </summary>
public static class ProductExcelImportService
{
    public const string DefaultExcelPath = @"C:\Users\posuser\Downloads\DatabaseProdcutlist.xlsx";
    public const string FallbackExcelPath = @"C:\Users\posuser\BillingApp\DatabaseProdcutlist.xlsx";
    /// <summary>Export header order used by both the blank template and catalog exports.</summary>
    public static readonly string[] TemplateHeaders =
    {
        "Item Name", "Barcode", "Regional Name", "Cat Major",
        "Basic Cost", "Net Cost", "Selling", "MRP", "P.Tax%", "S.Tax%",
    };

    /// <summary>
    /// Also the first sheet name ReadExcelRows looks for.
    /// </summary>
    public const string TemplateSheetName = "DB";

    /// <summary>Prefer Downloads DatabaseProdcutlist.xlsx, else BillingApp copy.</summary>
    public static string ResolveDefaultExcelPath()
    {
        if (File.Exists(DefaultExcelPath))
            return DefaultExcelPath;
        if (File.Exists(FallbackExcelPath))
            return FallbackExcelPath;
        // When neither file exists, the Downloads path is returned anyway, so the import's
        // existence check reports that path.
        return DefaultExcelPath;
    }

    /// <summary>
    /// A row left out of the import. FirstExcelRow and FirstItemName are set only for duplicate
    /// barcodes and point to the row that kept the barcode.
    /// </summary>
    public sealed class SkippedItem
    {
        public int ExcelRow { get; set; }
        public string ItemName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Reason { get; set; } = "";
        public int? FirstExcelRow { get; set; }
        public string FirstItemName { get; set; } = "";
    }

    public sealed class ImportResult
    {
        public List<SkippedItem> SkippedItems { get; } = new();
        public int CategoriesCreated { get; set; }
        public int ProductsImported { get; set; }
        public int SpecialPricesSet { get; set; }
        /// <summary>
        /// Derived from the list, so it always matches the rows written to the Skipped sheet.
        /// </summary>
        public int Skipped => SkippedItems.Count;
        public string Message { get; set; } = "";
    }

    /// <summary>Write a workbook with an import summary and every skipped row with the reason.</summary>
    public static void SaveImportResultExcel(string path, ImportResult result)
    {
        using var wb = new XLWorkbook();

        var summary = wb.Worksheets.Add("Summary");
        summary.Cell(1, 1).Value = "Products imported";   summary.Cell(1, 2).Value = result.ProductsImported;
        summary.Cell(2, 1).Value = "Categories created";  summary.Cell(2, 2).Value = result.CategoriesCreated;
        summary.Cell(3, 1).Value = "SP1 prices set";      summary.Cell(3, 2).Value = result.SpecialPricesSet;
        summary.Cell(4, 1).Value = "Skipped";             summary.Cell(4, 2).Value = result.Skipped;
        summary.Cell(5, 1).Value = "Message";             summary.Cell(5, 2).Value = result.Message;
        summary.Columns().AdjustToContents();

        var sheet = wb.Worksheets.Add("Skipped");
        var headers = new[] { "Excel Row", "Item Name", "Barcode", "Reason", "First Excel Row", "First Item Name" };
        for (int c = 0; c < headers.Length; c++)
        {
            var hc = sheet.Cell(1, c + 1);
            hc.Value = headers[c];
            hc.Style.Font.Bold = true;
            hc.Style.Fill.BackgroundColor = XLColor.FromHtml("#1C3A70");
            hc.Style.Font.FontColor = XLColor.White;
        }

        int r = 2;
        foreach (var s in result.SkippedItems)
        {
            sheet.Cell(r, 1).Value = s.ExcelRow;
            sheet.Cell(r, 2).Value = s.ItemName;
            sheet.Cell(r, 3).Value = s.Barcode;
            sheet.Cell(r, 4).Value = s.Reason;
            // The First Excel Row cell stays blank for rows that are not duplicate-barcode skips.
            if (s.FirstExcelRow is int fr) sheet.Cell(r, 5).Value = fr;
            sheet.Cell(r, 6).Value = s.FirstItemName;
            r++;
        }
        sheet.SheetView.FreezeRows(1);
        sheet.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    public static void SaveImportTemplate(string path)
    {
        using var wb = new XLWorkbook();
        var sheet = wb.Worksheets.Add(TemplateSheetName);
        for (int c = 0; c < TemplateHeaders.Length; c++)
        {
            var cell = sheet.Cell(1, c + 1);
            cell.Value = TemplateHeaders[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1C3A70");
            cell.Style.Font.FontColor = XLColor.White;
        }
        // One sample row (delete before import if not needed)
        sheet.Cell(2, 1).Value = "Sample product";
        sheet.Cell(2, 2).Value = "";
        sheet.Cell(2, 3).Value = "";
        sheet.Cell(2, 4).Value = "FOOD ITEM";
        sheet.Cell(2, 5).Value = 10;
        sheet.Cell(2, 6).Value = 10.5;
        sheet.Cell(2, 7).Value = 15;
        sheet.Cell(2, 8).Value = 18;
        sheet.Cell(2, 9).Value = 2.5;
        sheet.Cell(2, 10).Value = 2.5;
        sheet.SheetView.FreezeRows(1);
        // Widths are sized from the header row only.
        sheet.Columns().AdjustToContents(1, 1);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Destructive: it deletes all invoices, held bills, barcodes, special prices, products and
    /// categories before importing. Reading the file and the row-count check come first, so a
    /// missing or empty sheet leaves the database untouched.
    /// </summary>
    public static async Task<ImportResult> ClearCatalogueAndImportAsync(
        string excelPath,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        if (!File.Exists(excelPath))
            throw new FileNotFoundException("Excel file not found.", excelPath);
        if (!DbProvider.IsMariaDb)
            throw new InvalidOperationException("Not connected to the shop database. Sign in first.");

        progress?.Report("Reading Excel…");
        var rows = ReadExcelRows(excelPath);
        if (rows.Count == 0)
            throw new InvalidOperationException(
                "No product rows found in the Excel file (need sheet DB or Sheet1 with an Item Name column).");

        progress?.Report($"Loaded {rows.Count:N0} rows. Clearing bills / products / categories / special prices…");

        await using var conn = DbProvider.OpenRawMariaDb(60);

        // ALTER TABLE commits implicitly in MariaDB, so the schema change runs before the
        // transaction opens. Inside it, the change would also commit the wipe and any partial
        // import.
        await EnsureCostColumnsAsync(conn, ct);

        // This runs outside the transaction, so an SP1 type it creates stays even when the import
        // rolls back.
        var sp1TypeId = await GetOrCreateSp1TypeIdAsync(conn, ct);

        // The wipe and every insert share this transaction, so a failure or cancellation anywhere
        // restores the previous bills and catalogue.
        using var tx = conn.BeginTransaction();

        // Wipe all catalogue + bill data
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandTimeout = 600;
            // Foreign key checks are off for the batch, so the delete order does not have to
            // follow the references between tables. They are switched back on before any insert.
            cmd.CommandText =
@"SET FOREIGN_KEY_CHECKS=0;
DELETE FROM InvoiceItems;
DELETE FROM Invoices;
DELETE FROM HoldBills;
DELETE FROM BarcodeProducts;
DELETE FROM ProductSpecialPrices;
DELETE FROM Products;
DELETE FROM Categories;
SET FOREIGN_KEY_CHECKS=1;";
            await cmd.ExecuteNonQueryAsync(ct);
        }

        var categoryIdByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var result = new ImportResult();
        // CreatedDate and LastUpdated use local time, while last_updated uses UTC. The whole run
        // shares one pair of stamps.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var syncUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

        progress?.Report("Importing products…");
        try
        {
            await using var insP = conn.CreateCommand();
            insP.Transaction = tx;
            insP.CommandTimeout = 600;
            insP.CommandText =
@"INSERT INTO Products (
  BarcodeId, ItemCode, ProductName, ProductNameEnglish, ProductNameTanglishUsed,
  CategoryId, IsBranded, IsBarcodeGenerated, IsQuickAdd, Unit,
  MRP, SellingPrice, PurchasePrice, BasicCost, NetCost, StockQuantity,
  CgstPercent, SgstPercent, HsnCode, CreatedDate, LastUpdated,
  last_updated, is_deleted, sync_status)
VALUES (
  @Barcode, @ItemCode, @Name, @NameEn, @Tanglish,
  @CatId, 1, 0, 0, @Unit,
  @MRP, @Selling, @Purchase, @BasicCost, @NetCost, -1,
  @Cgst, @Sgst, @Hsn, @Created, @Updated,
  @SyncUpdated, 0, 'pending')";
            insP.Parameters.Add("@Barcode", MySqlDbType.VarChar);
            insP.Parameters.Add("@ItemCode", MySqlDbType.VarChar);
            insP.Parameters.Add("@Name", MySqlDbType.VarChar);
            insP.Parameters.Add("@NameEn", MySqlDbType.VarChar);
            insP.Parameters.Add("@Tanglish", MySqlDbType.Int64);
            insP.Parameters.Add("@CatId", MySqlDbType.Int64);
            insP.Parameters.Add("@Unit", MySqlDbType.VarChar);
            insP.Parameters.Add("@MRP", MySqlDbType.Double);
            insP.Parameters.Add("@Selling", MySqlDbType.Double);
            insP.Parameters.Add("@Purchase", MySqlDbType.Double);
            insP.Parameters.Add("@BasicCost", MySqlDbType.Double);
            insP.Parameters.Add("@NetCost", MySqlDbType.Double);
            insP.Parameters.Add("@Cgst", MySqlDbType.Double);
            insP.Parameters.Add("@Sgst", MySqlDbType.Double);
            insP.Parameters.Add("@Hsn", MySqlDbType.VarChar);
            insP.Parameters.Add("@Created", MySqlDbType.VarChar);
            insP.Parameters.Add("@Updated", MySqlDbType.VarChar);
            insP.Parameters.Add("@SyncUpdated", MySqlDbType.VarChar);
            await insP.PrepareAsync(ct);

            await using var insSp = conn.CreateCommand();
            insSp.Transaction = tx;
            insSp.CommandTimeout = 600;
            insSp.CommandText =
@"INSERT INTO ProductSpecialPrices
  (ProductId, SpecialPriceTypeId, Price, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status)
VALUES
  (@Pid, @TypeId, @Price, @Created, @Updated, @SyncUpdated, 0, 'pending')";
            insSp.Parameters.Add("@Pid", MySqlDbType.Int64);
            insSp.Parameters.Add("@TypeId", MySqlDbType.Int64);
            insSp.Parameters.Add("@Price", MySqlDbType.Double);
            insSp.Parameters.Add("@Created", MySqlDbType.VarChar);
            insSp.Parameters.Add("@Updated", MySqlDbType.VarChar);
            insSp.Parameters.Add("@SyncUpdated", MySqlDbType.VarChar);
            await insSp.PrepareAsync(ct);

            // Track barcodes already inserted in this run so duplicate barcodes in the
            // Excel are caught up-front and recorded as skipped (with an explanation).
            var seenBarcodeRows = new Dictionary<string, (int ExcelRow, string Name)>(StringComparer.OrdinalIgnoreCase);
            int processed = 0;

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                var name = row.ItemName.Trim();
                if (name.Length == 0)
                {
                    result.SkippedItems.Add(new SkippedItem
                    {
                        ExcelRow = row.ExcelRow,
                        ItemName = "",
                        Barcode = NormalizeBarcode(row.Barcode),
                        Reason = "Empty Item Name",
                    });
                    continue;
                }

                // Look up barcode BEFORE inserting → catch duplicates within this run early
                var barcodeRaw = NormalizeBarcode(row.Barcode);
                if (barcodeRaw.Length > 0)
                {
                    if (seenBarcodeRows.TryGetValue(barcodeRaw, out var firstPair))
                    {
                        result.SkippedItems.Add(new SkippedItem
                        {
                            ExcelRow = row.ExcelRow,
                            ItemName = name,
                            Barcode = barcodeRaw,
                            Reason = $"Duplicate barcode — already used on Excel row {firstPair.ExcelRow}",
                            FirstExcelRow = firstPair.ExcelRow,
                            FirstItemName = firstPair.Name,
                        });
                        continue;
                    }
                    seenBarcodeRows[barcodeRaw] = (row.ExcelRow, name);
                }

                var regional = row.RegionalName.Trim();
                bool isTanglish = regional.Length > 0;
                // When a regional name is present it becomes ProductName, and the Excel item name
                // goes to ProductNameEnglish with the flag set to 1. Example: Item "X", Regional
                // "Y" gives Name "Y", NameEn "X", Tanglish 1.
                var nameEn  = isTanglish ? regional : name;
                var nameEng = name;

                var catName = NormalizeCategoryName(row.CatMajor);
                // The category cache ignores case, so "Food" and "FOOD" share one category stored
                // under whichever spelling came first.
                if (!categoryIdByName.TryGetValue(catName, out var catId))
                {
                    // Categories are created lazily on first use, inside the transaction, so a
                    // rollback removes them with the products.
                    catId = await InsertCategoryAsync(conn, tx, catName, now, syncUtc, ct);
                    categoryIdByName[catName] = catId;
                    result.CategoriesCreated++;
                }

                var barcode = barcodeRaw;
                // Barcode-less rows store NULL in BarcodeId but "" in ItemCode.
                insP.Parameters["@Barcode"].Value = barcode.Length > 0 ? (object)barcode : DBNull.Value;
                insP.Parameters["@ItemCode"].Value = barcode;
                insP.Parameters["@Name"].Value = Truncate(nameEn, 700);
                insP.Parameters["@NameEn"].Value = Truncate(nameEng, 700);
                insP.Parameters["@Tanglish"].Value = isTanglish ? 1 : 0;
                insP.Parameters["@CatId"].Value = catId;
                insP.Parameters["@Unit"].Value = string.IsNullOrWhiteSpace(row.Uom)
                    ? DBNull.Value : (object)row.Uom.Trim();
                insP.Parameters["@MRP"].Value = (double)row.Mrp;
                insP.Parameters["@Selling"].Value = (double)row.Selling;
                // PurchasePrice and BasicCost both take the Basic Cost column.
                insP.Parameters["@Purchase"].Value = (double)row.BasicCost;
                insP.Parameters["@BasicCost"].Value = (double)row.BasicCost;
                insP.Parameters["@NetCost"].Value = (double)row.NetCost;
                insP.Parameters["@Cgst"].Value = (double)row.PTax;
                insP.Parameters["@Sgst"].Value = (double)row.STax;
                // HSN is stored as "" rather than NULL when absent.
                insP.Parameters["@Hsn"].Value = row.HsnCode?.Trim() ?? "";
                insP.Parameters["@Created"].Value = now;
                insP.Parameters["@Updated"].Value = now;
                insP.Parameters["@SyncUpdated"].Value = syncUtc;
                await insP.ExecuteNonQueryAsync(ct);
                // LastInsertedId is read right after this execute, before insSp runs, so it is the
                // product's id.
                var productId = insP.LastInsertedId;

                // An SP1 price row is written only for a positive selling price and a resolved SP1
                // type, and the SP1 price is set equal to Selling.
                if (row.Selling > 0 && sp1TypeId > 0)
                {
                    insSp.Parameters["@Pid"].Value = productId;
                    insSp.Parameters["@TypeId"].Value = sp1TypeId;
                    insSp.Parameters["@Price"].Value = (double)row.Selling;
                    insSp.Parameters["@Created"].Value = now;
                    insSp.Parameters["@Updated"].Value = now;
                    insSp.Parameters["@SyncUpdated"].Value = syncUtc;
                    await insSp.ExecuteNonQueryAsync(ct);
                    result.SpecialPricesSet++;
                }

                result.ProductsImported++;
                processed++;
                // Progress is reported every 500 imported rows, not every row. Skipped rows do not
                // count toward it.
                if (processed % 500 == 0)
                    progress?.Report($"Imported {processed:N0} / {rows.Count:N0}…");
            }

            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        result.Message =
            $"Cleared catalogue & bills. Imported {result.ProductsImported:N0} products, " +
            $"{result.CategoriesCreated:N0} categories, {result.SpecialPricesSet:N0} SP1 prices" +
            (result.Skipped > 0 ? $", skipped {result.Skipped:N0}" : "") + ".";
        progress?.Report(result.Message);
        return result;
    }

    private static async Task EnsureCostColumnsAsync(MySqlConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
@"ALTER TABLE Products ADD COLUMN IF NOT EXISTS BasicCost double NOT NULL DEFAULT 0;
ALTER TABLE Products ADD COLUMN IF NOT EXISTS NetCost double NOT NULL DEFAULT 0;
ALTER TABLE Products MODIFY COLUMN BarcodeId varchar(700) NULL;";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<long> GetOrCreateSp1TypeIdAsync(MySqlConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
@"SELECT Id FROM SpecialPriceTypes
WHERE COALESCE(is_deleted,0)=0 AND (Code='SP1' OR Name='SP1' OR Id=1)
ORDER BY Id LIMIT 1";
        var found = await cmd.ExecuteScalarAsync(ct);
        if (found != null && found != DBNull.Value)
            return Convert.ToInt64(found);

        await using var ins = conn.CreateCommand();
        ins.CommandText =
@"INSERT INTO SpecialPriceTypes (Code, Name, Description, IsActive, last_updated, is_deleted, sync_status)
VALUES ('SP1', 'SP1', 'Special price 1', 1, @Sync, 0, 'pending')";
        ins.Parameters.AddWithValue("@Sync", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        await ins.ExecuteNonQueryAsync(ct);
        return ins.LastInsertedId;
    }

    private static async Task<long> InsertCategoryAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        string name,
        string now,
        string syncUtc,
        CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
@"INSERT INTO Categories (CategoryName, CreatedDate, last_updated, is_deleted, sync_status)
VALUES (@Name, @Created, @Sync, 0, 'pending')";
        cmd.Parameters.AddWithValue("@Name", Truncate(name, 700));
        cmd.Parameters.AddWithValue("@Created", now);
        cmd.Parameters.AddWithValue("@Sync", syncUtc);
        await cmd.ExecuteNonQueryAsync(ct);
        return cmd.LastInsertedId;
    }

    private static string NormalizeCategoryName(string raw)
    {
        var name = (raw ?? "").Trim();
        // Blank, "N/A" and "~N/A~" (any case) all fold into one "Uncategorized" category.
        if (name.Length == 0 ||
            name.Equals("~N/A~", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("N/A", StringComparison.OrdinalIgnoreCase))
            return "Uncategorized";
        return name;
    }

    /// <summary>
    /// Keeps the first max characters. Example: Truncate("abcdef", 4) gives "abcd".
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];

    /// <summary>Normalize an Excel barcode cell → trimmed string or "" if it's an N/A / none marker.</summary>
    private static string NormalizeBarcode(string raw)
    {
        // Null, blank and the listed markers (any case) all become "", which means no barcode.
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "";
        if (s.Equals("#N/A", StringComparison.OrdinalIgnoreCase)
         || s.Equals("N/A",  StringComparison.OrdinalIgnoreCase)
         || s.Equals("~N/A~", StringComparison.OrdinalIgnoreCase)
         || s.Equals("-",    StringComparison.OrdinalIgnoreCase)
         || s.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            return "";
        return s;
    }

    private static List<ExcelProductRow> ReadExcelRows(string path)
    {
        using var wb = new XLWorkbook(path);
        IXLWorksheet? sheet = null;
        // Sheet preference is DB, then Sheet1, then the first worksheet.
        if (wb.Worksheets.TryGetWorksheet(TemplateSheetName, out var templateSheet))
            sheet = templateSheet;
        else if (wb.Worksheets.TryGetWorksheet("Sheet1", out var sheet1))
            sheet = sheet1;
        else
            sheet = wb.Worksheets.First();

        int headerRowNum = 0;
        Dictionary<string, int> map = new(StringComparer.OrdinalIgnoreCase);

        // Only the first 15 used rows are searched for a header. A header further down causes the
        // "Item Name" exception below.
        foreach (var r in sheet.RowsUsed().Take(15))
        {
            var cells = r.CellsUsed().ToList();
            var rowMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cells)
            {
                var txt = (c.GetString() ?? "").Trim();
                if (txt.Length > 0)
                    rowMap[txt] = c.Address.ColumnNumber;
            }
            if (rowMap.ContainsKey("Item Name"))
            {
                headerRowNum = r.RowNumber();
                map = rowMap;
                break;
            }
        }

        if (headerRowNum == 0)
            throw new InvalidOperationException(
                "Could not find a header row with 'Item Name'.");

        // Aliases are tried in the order given, and the first one present wins. It returns -1 when
        // none is present, which makes the cell readers yield "" or 0 for that field.
        int Col(params string[] names)
        {
            foreach (var n in names)
                if (map.TryGetValue(n, out var c))
                    return c;
            return -1;
        }

        int ciItem     = Col("Item Name");
        int ciBarcode  = Col("Barcode");
        int ciRegional = Col("Regional Name", "RegionalName");
        int ciCatMajor = Col("Cat Major", "CatMajor", "Category");
        int ciBasic    = Col("Basic Cost", "BasicCost");
        int ciNet      = Col("Net Cost", "NetCost");
        int ciSelling  = Col("Selling", "Selling Price", "SellingPrice");
        int ciMrp      = Col("MRP");
        int ciPTax     = Col("P.Tax%", "P.Tax", "CGST%", "CGST");
        int ciSTax     = Col("S.Tax%", "S.Tax", "SGST%", "SGST");
        int ciHsn      = Col("HSN Code", "HSN", "HsnCode");
        int ciUom      = Col("UOM", "Unit");

        var list = new List<ExcelProductRow>();
        foreach (var row in sheet.RowsUsed().Where(r => r.RowNumber() > headerRowNum))
        {
            var itemName = GetCellString(row, ciItem);
            // Rows without an item name are dropped here, so they never show up in the skipped
            // list.
            if (string.IsNullOrWhiteSpace(itemName))
                continue;

            list.Add(new ExcelProductRow
            {
                ExcelRow = row.RowNumber(),
                ItemName = itemName,
                Barcode = GetCellString(row, ciBarcode),
                RegionalName = GetCellString(row, ciRegional),
                CatMajor = GetCellString(row, ciCatMajor),
                BasicCost = GetCellDecimal(row, ciBasic),
                NetCost = GetCellDecimal(row, ciNet),
                Selling = GetCellDecimal(row, ciSelling),
                Mrp = GetCellDecimal(row, ciMrp),
                PTax = GetCellDecimal(row, ciPTax),
                STax = GetCellDecimal(row, ciSTax),
                HsnCode = GetCellString(row, ciHsn),
                Uom = GetCellString(row, ciUom),
            });
        }

        return list;
    }

    private static string GetCellString(IXLRow row, int col)
    {
        if (col < 1) return "";
        var v = row.Cell(col).Value;
        if (v.IsBlank) return "";
        return v.ToString()?.Trim() ?? "";
    }

    private static decimal GetCellDecimal(IXLRow row, int col)
    {
        if (col < 1) return 0;
        var cell = row.Cell(col);
        // Numeric cells are converted directly from double.
        if (cell.TryGetValue(out double d))
            return (decimal)d;
        var s = (cell.GetString() ?? "").Trim();
        if (s.Length == 0) return 0;
        // Text is parsed with the invariant culture first and falls back to the current culture.
        // Unparseable text yields 0.
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var inv))
            return inv;
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out var cul))
            return cul;
        return 0;
    }

    private sealed class ExcelProductRow
    {
        public int ExcelRow { get; set; }
        public string ItemName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string RegionalName { get; set; } = "";
        public string CatMajor { get; set; } = "";
        public decimal BasicCost { get; set; }
        public decimal NetCost { get; set; }
        public decimal Selling { get; set; }
        public decimal Mrp { get; set; }
        public decimal PTax { get; set; }
        public decimal STax { get; set; }
        public string HsnCode { get; set; } = "";
        public string Uom { get; set; } = "";
    }
}
