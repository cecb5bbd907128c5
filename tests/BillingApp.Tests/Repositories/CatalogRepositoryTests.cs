/*
 * Checks the catalog repositories directly against the shared shop database, without forms. The
 * product tests cover lookups, soft delete and revive, and the stock adjustment rules. Other tests
 * cover categories, HSN codes, measure units and per-type special prices. Each test suffixes its
 * names and codes with Tag() or Unique(), so that searches, name filters and code lookups see only
 * that test's rows. ProductAsync and StockAsync come from Shop through the static using.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;
using static BillingApp.Tests.Shop;

namespace BillingApp.Tests.Repositories;

/// <summary>Products, stock, categories, HSN codes, units and special prices.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class CatalogRepositoryTests
{
    private static readonly IProductRepository Products = AppServices.ProductRepository;

    [Fact]
    public async Task A_product_saves_and_reads_back_by_id_barcode_and_item_code()
    {
        var tag = Tag();
        var categoryId = await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Dairy " + tag, CreatedDate = DateTime.Now });
        // The barcode is stored with surrounding spaces and the product name is non-Latin, to
        // check trimming and Unicode round-trip.
        var id = await Products.InsertAsync(new Product
        {
            BarcodeId = " 890" + tag + " ", ItemCode = "IC" + tag, ProductName = "பால் " + tag, CategoryId = categoryId,
            Unit = "ltr", ExpiryDate = new DateTime(2030, 5, 31), MRP = 30m, SellingPrice = 28.5m, PurchasePrice = 25.25m,
            StockQuantity = 12.5m, CgstPercent = 2.5m, SgstPercent = 2.5m, HsnCode = "0401", IsBranded = true,
        });

        // The lookup uses the trimmed barcode, and the assertions expect the stored barcode to
        // come back trimmed.
        var byBarcode = await Products.GetByBarcodeAsync("890" + tag);
        Assert.NotNull(byBarcode);
        Assert.Equal((id, "890" + tag, "IC" + tag, "பால் " + tag, "Dairy " + tag), (byBarcode!.ProductId, byBarcode.BarcodeId, byBarcode.ItemCode, byBarcode.ProductName, byBarcode.CategoryName));
        Assert.Equal((30m, 28.5m, 25.25m, 12.5m, 2.5m, 2.5m, "0401"), (byBarcode.MRP, byBarcode.SellingPrice, byBarcode.PurchasePrice, byBarcode.StockQuantity, byBarcode.CgstPercent, byBarcode.SgstPercent, byBarcode.HsnCode));
        // With no English name given, ProductNameEnglish is expected to equal the product name.
        Assert.Equal((new DateTime(2030, 5, 31), "ltr", true, "பால் " + tag), (byBarcode.ExpiryDate, byBarcode.Unit, byBarcode.IsBranded, byBarcode.ProductNameEnglish));
        Assert.Equal(id, (await Products.GetByIdAsync(id))!.ProductId);
        // A padded lower-case " ic…" still finds "IC…", so item-code lookup trims and ignores
        // case.
        Assert.Equal(id, (await Products.GetByItemCodeAsync(" ic" + tag))!.ProductId);
        Assert.Equal(id, Assert.Single(await Products.SearchAsync(tag)).ProductId);
        Assert.Null(await Products.GetByBarcodeAsync("no-such-" + tag));
    }

    [Fact]
    public async Task A_deleted_product_hides_from_lookups_keeps_its_barcode_and_comes_back_when_revived()
    {
        var barcode = "DEL" + Tag();
        var product = await ProductAsync(Unique("Item"), 20m, 4, barcode);

        // Excluding id 0 finds the product; excluding its own id returns null, so an edited
        // product is not flagged as its own duplicate.
        Assert.Equal(product.ProductId, (await Products.FindOtherByBarcodeAsync(barcode, 0))!.ProductId);
        Assert.Null(await Products.FindOtherByBarcodeAsync(barcode, product.ProductId));
        // A second product with the same barcode fails with a database constraint violation.
        var duplicate = await Assert.ThrowsAnyAsync<Exception>(() => ProductAsync(Unique("Item"), 20m, 1, barcode));
        Assert.True(DbErrors.IsConstraintViolation(duplicate));

        await Products.DeleteAsync(product.ProductId);
        // After the delete, normal lookups return null, but GetDeletedByBarcodeAsync still finds
        // the row by its barcode.
        Assert.Null(await Products.GetByBarcodeAsync(barcode));
        Assert.Null(await Products.GetByIdAsync(product.ProductId));
        var deleted = await Products.GetDeletedByBarcodeAsync(barcode);
        Assert.Equal(product.ProductId, deleted!.ProductId);

        // Reviving writes the changed fields, so the revived product sells at 99.
        deleted.SellingPrice = 99m;
        await Products.ReviveAsync(deleted);
        Assert.Equal(99m, (await Products.GetByBarcodeAsync(barcode))!.SellingPrice);
    }

    [Fact]
    public async Task Stock_adjustment_refuses_to_go_below_zero_and_refuses_missing_or_deleted_products()
    {
        var product = await ProductAsync(Unique("Item"), 20m, 5);

        // Worked case: 5 − 3 leaves 2; −2.5 would go below zero and is refused, leaving 2; −2
        // reaches exactly 0; +0.75 gives 0.75.
        Assert.True(await Products.AdjustStockAsync(product.ProductId, -3m));
        Assert.False(await Products.AdjustStockAsync(product.ProductId, -2.5m));
        Assert.Equal(2m, await StockAsync(product.ProductId));
        Assert.True(await Products.AdjustStockAsync(product.ProductId, -2m));
        Assert.True(await Products.AdjustStockAsync(product.ProductId, 0.75m));
        Assert.Equal(0.75m, await StockAsync(product.ProductId));

        // An id with no product returns false.
        Assert.False(await Products.AdjustStockAsync(int.MaxValue, 1m));
        await Products.DeleteAsync(product.ProductId);
        // A deleted product also refuses adjustment.
        Assert.False(await Products.AdjustStockAsync(product.ProductId, 1m));
    }

    [Fact]
    public async Task Unlimited_stock_is_left_untouched_unless_an_inbound_asks_to_convert_it()
    {
        // A stock of −1 is the unlimited marker the test name refers to.
        var product = await ProductAsync(Unique("Item"), 20m, -1);

        // Ordinary in and out adjustments, and an outbound one with the flag, all leave −1 in
        // place.
        Assert.True(await Products.AdjustStockAsync(product.ProductId, -40m));
        Assert.True(await Products.AdjustStockAsync(product.ProductId, 6m));
        Assert.True(await Products.AdjustStockAsync(product.ProductId, -2m, convertUnlimitedOnInbound: true));
        Assert.Equal(-1m, await StockAsync(product.ProductId));

        // An inbound of 6 with the flag sets stock to 6 (not −1 + 6 = 5); from then on it adds
        // normally, 6 + 4 = 10.
        Assert.True(await Products.AdjustStockAsync(product.ProductId, 6m, convertUnlimitedOnInbound: true));
        Assert.Equal(6m, await StockAsync(product.ProductId));
        Assert.True(await Products.AdjustStockAsync(product.ProductId, 4m, convertUnlimitedOnInbound: true));
        Assert.Equal(10m, await StockAsync(product.ProductId));
    }

    [Fact]
    public async Task A_category_saves_renames_and_soft_deletes()
    {
        var repo = AppServices.CategoryRepository;
        var tag = Tag();
        // An explicit CreatedDate is used so its round trip can be compared exactly.
        var id = await repo.InsertAsync(new Category { CategoryName = "Snacks " + tag, CreatedDate = new DateTime(2024, 3, 5, 9, 0, 0) });

        var saved = await repo.GetByIdAsync(id);
        Assert.Equal(("Snacks " + tag, new DateTime(2024, 3, 5, 9, 0, 0)), (saved!.CategoryName, saved.CreatedDate));
        // The update carries only the id and the new name.
        await repo.UpdateAsync(new Category { CategoryId = id, CategoryName = "Savouries " + tag });
        Assert.Contains(await repo.GetAllAsync(), c => c.CategoryId == id && c.CategoryName == "Savouries " + tag);

        // DeleteAsync reports one affected row, after which GetById and GetAll no longer return
        // the category.
        Assert.Equal(1, await repo.DeleteAsync(id));
        Assert.Null(await repo.GetByIdAsync(id));
        Assert.DoesNotContain(await repo.GetAllAsync(), c => c.CategoryId == id);
    }

    [Fact]
    public async Task An_hsn_code_saves_with_its_rates_and_is_found_by_code_except_under_its_own_id()
    {
        var repo = AppServices.HsnCodeRepository;
        var code = "H" + Tag();
        // The padded code is stored trimmed, and IsActive, left unset, reads back true.
        var id = await repo.InsertAsync(new HsnCode { Code = " " + code + " ", Description = "Milk", CgstPercent = 2.5m, SgstPercent = 2.5m, IgstPercent = 5m });

        var saved = await repo.GetByIdAsync(id);
        Assert.Equal((code, "Milk", 2.5m, 2.5m, 5m, true), (saved!.Code, saved.Description, saved.CgstPercent, saved.SgstPercent, saved.IgstPercent, saved.IsActive));
        Assert.Equal(id, (await repo.FindByCodeAsync(code))!.HsnId);
        // excludeId hides the row's own id, so a code check during an edit does not match itself.
        Assert.Null(await repo.FindByCodeAsync(code, excludeId: id));

        saved.IsActive = false;
        saved.CgstPercent = 6m;
        await repo.UpdateAsync(saved);
        // Deactivating removes the code from the active list only; GetAllOrderedAsync still
        // returns it with the updated 6% CGST.
        Assert.DoesNotContain(await repo.GetActiveOrderedAsync(), h => h.HsnId == id);
        Assert.Equal(6m, Assert.Single(await repo.GetAllOrderedAsync(), h => h.HsnId == id).CgstPercent);

        await repo.DeleteAsync(id);
        Assert.Null(await repo.GetByIdAsync(id));
    }

    [Fact]
    public async Task A_measure_unit_saves_with_an_upper_case_code_and_leaves_the_active_list_when_disabled()
    {
        var repo = AppServices.MeasureUnitRepository;
        var code = "u" + Tag();
        // The code is lower case and both code and name are padded; they read back trimmed, with
        // the code upper-cased.
        var id = await repo.InsertAsync(new MeasureUnit { Code = " " + code + " ", Name = " Bundle ", SortOrder = 7 });

        var saved = await repo.GetByIdAsync(id);
        Assert.Equal((code.ToUpperInvariant(), "Bundle", 7, true), (saved!.Code, saved.Name, saved.SortOrder, saved.IsActive));

        await repo.SetActiveAsync(id, false);
        Assert.DoesNotContain(await repo.GetActiveOrderedAsync(), u => u.UnitId == id);
        Assert.Contains(await repo.GetAllOrderedAsync(), u => u.UnitId == id && !u.IsActive);

        saved.Name = "Bundle of 10";
        saved.IsActive = true;
        // UpdateAsync also writes IsActive, so this brings the unit back into the active list.
        await repo.UpdateAsync(saved);
        Assert.Contains(await repo.GetActiveOrderedAsync(), u => u.UnitId == id && u.Name == "Bundle of 10");
    }

    [Fact]
    public async Task Special_prices_upsert_per_type_and_a_replace_keeps_only_the_new_set()
    {
        var tag = Tag();
        // The price types are inserted with raw SQL; the names ending in the tag let the filter
        // below pick out just these two.
        ShopDatabase.Exec($"INSERT INTO SpecialPriceTypes (Code, Name) VALUES ('W{tag}', 'Wholesale {tag}'), ('H{tag}', 'Hotel {tag}')");
        var types = (await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync()).Where(t => t.Name.EndsWith(tag)).ToList();
        var wholesale = types.Single(t => t.Code == "W" + tag).Id;
        var hotel = types.Single(t => t.Code == "H" + tag).Id;
        var product = await ProductAsync(Unique("Item"), 50m, 10);
        var repo = AppServices.ProductSpecialPriceRepository;

        // Two upserts for wholesale keep one row at 44, and hotel adds a second row at 48;
        // ordering by price gives (wholesale, 44), (hotel, 48).
        await repo.UpsertPriceAsync(product.ProductId, wholesale, 45m);
        await repo.UpsertPriceAsync(product.ProductId, wholesale, 44m);
        await repo.UpsertPriceAsync(product.ProductId, hotel, 48m);
        var prices = await repo.GetByProductIdAsync(product.ProductId);
        Assert.Equal(new[] { (wholesale, 44m), (hotel, 48m) }, prices.Select(p => (p.SpecialPriceTypeId, p.Price)).OrderBy(p => p.Item2));

        // Replacing with only a hotel price at 47 drops the wholesale price entirely.
        await repo.ReplacePricesAsync(product.ProductId, new[] { new ProductSpecialPrice { SpecialPriceTypeId = hotel, Price = 47m } });
        var replaced = Assert.Single(await repo.GetByProductIdAsync(product.ProductId));
        Assert.Equal((hotel, 47m), (replaced.SpecialPriceTypeId, replaced.Price));

        await repo.UpsertPriceAsync(product.ProductId, wholesale, 43m); // a removed type comes back
        // Hotel at 47 plus the re-added wholesale price makes two.
        Assert.Equal(2, (await repo.GetByProductIdAsync(product.ProductId)).Count);
    }
}
