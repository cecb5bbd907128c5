/*
 * Tests ProductExcelImportService.ClearCatalogueAndImportAsync on a workbook written to a temp
 * file. Its header row is the service's template headers plus UOM and HSN Code, and each data row
 * is one product. The test checks the import counts, the report for a skipped repeated barcode,
 * the category given to a row without one, and that a product saved earlier is gone.
 */
using BillingApp.Services;
using ClosedXML.Excel;

namespace BillingApp.Tests.Services;

/// <summary>The import rules the import screen's test does not show: a repeated barcode, a row without category, the old catalogue gone.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class ProductExcelImportTests : IDisposable
{
    /// <summary>
    /// A tagged temp path for this test instance, deleted in Dispose.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "billingapp-import-" + Shop.Tag() + ".xlsx");

    public void Dispose() => File.Delete(_file);

    private void WriteWorkbook(params object[][] rows)
    {
        using var wb = new XLWorkbook();
        var sheet = wb.Worksheets.Add(ProductExcelImportService.TemplateSheetName);
        string[] headers = [.. ProductExcelImportService.TemplateHeaders, "UOM", "HSN Code"];
        // Headers fill row 1 and data starts at row 2, so data row index r sits on Excel row r +
        // 2, the row numbers the skip report uses.
        for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        wb.SaveAs(_file);
    }

    [Fact]
    public async Task A_repeated_barcode_is_reported_not_imported_a_row_without_category_is_uncategorized_and_the_old_catalogue_is_gone()
    {
        var old = await Shop.ProductAsync("Before import", 10m, stock: 1m);
        WriteWorkbook(
            ["Ponni Rice", "IMP-8901", "அரிசி", "GRAINS", 40, 42, 55, 60, 2.5, 2.5, "Kg", "1006"],
            ["Toor Dal", "IMP-8902", "", "", 90, 95, 110, 120, 0, 0, "", ""],
            ["Rice again", "IMP-8901", "", "GRAINS", 1, 1, 1, 1, 0, 0, "", ""]);

        var result = await ProductExcelImportService.ClearCatalogueAndImportAsync(_file);

        // Traced: of three rows, the one on Excel row 4 repeats the barcode first used on row 2
        // and is skipped, so 2 products are imported and 1 is skipped.
        Assert.Equal((2, 2, 2, 1), (result.ProductsImported, result.CategoriesCreated, result.SpecialPricesSet, result.Skipped));
        var skipped = Assert.Single(result.SkippedItems);
        Assert.Equal((4, "Rice again", "IMP-8901", "Duplicate barcode — already used on Excel row 2", 2, "Ponni Rice"),
            (skipped.ExcelRow, skipped.ItemName, skipped.Barcode, skipped.Reason, skipped.FirstExcelRow, skipped.FirstItemName));

        // The dal row had a blank category and is filed under Uncategorized.
        Assert.Equal("Uncategorized", (await AppServices.ProductRepository.GetByBarcodeAsync("IMP-8902"))!.CategoryName);

        // The import replaces the catalogue: products from before are gone.
        Assert.Null(await AppServices.ProductRepository.GetByIdAsync(old.ProductId));
    }
}
