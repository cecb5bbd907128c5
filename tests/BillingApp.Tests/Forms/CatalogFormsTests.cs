using System.Reflection;
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;
using ClosedXML.Excel;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class CatalogFormsTests
{
    [Fact]
    public void A_category_is_added_and_renamed_from_the_category_list()
    {
        Ui.Run(async () =>
        {
            using var form = new CategoryForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgCategories");
            var search = Get<TextBox>(form, "txtNewCategory");
            await Ui.Until(() => grid.Rows.Count > 0);

            search.Text = "Pulses"; // the search text is the new category's name
            Ui.OnOpen<AddCategoryForm>(f => Get<Button>(f, "_btnOk").PerformClick());
            ClickCell(grid, "ColEdit", 0);
            await Ui.Until(() => search.Text == "");

            search.Text = "Pulses";
            await Ui.Until(() => RowOf(grid, "CategoryName", "Pulses") > 0);
            Ui.OnOpen<AddCategoryForm>(f =>
            {
                Get<TextBox>(f, "_txtName").Text = "Pulses and dals";
                Get<Button>(f, "_btnOk").PerformClick();
            });
            ClickCell(grid, "ColEdit", RowOf(grid, "CategoryName", "Pulses"));
            await Ui.Until(() => RowOf(grid, "CategoryName", "Pulses and dals") > 0);

            var names = (await AppServices.CategoryRepository.GetAllAsync()).Select(c => c.CategoryName).ToList();
            Assert.Contains("Pulses and dals", names);
            Assert.DoesNotContain("Pulses", names);
        });
    }

    [Fact]
    public void The_category_dialog_refuses_an_empty_or_taken_name()
    {
        Ui.Run(async () =>
        {
            await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Spices", CreatedDate = DateTime.Now });
            using var dialog = new AddCategoryForm("Add Category");
            dialog.Show();
            Get<Button>(dialog, "_btnOk").PerformClick();
            Get<TextBox>(dialog, "_txtName").Text = " spices ";
            Get<Button>(dialog, "_btnOk").PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 2);

            Assert.Equal(new[] { "Enter a category name.", "Category 'spices' already exists." }, Ui.Messages);
            Assert.Equal(DialogResult.None, dialog.DialogResult);
        });
    }

    [Fact]
    public void A_product_is_added_found_by_its_barcode_and_edited_from_the_product_list()
    {
        Ui.Run(async () =>
        {
            var oils = await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Oils", CreatedDate = DateTime.Now });
            using var form = new ProductForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgProducts");
            await Ui.Until(() => grid.Rows.Count > 0);

            Ui.OnOpen<ProductEditForm>(async f =>
            {
                await Ui.Until(() => Get<TextBox>(f, "txtIgst").Text != ""); // loaded
                Get<TextBox>(f, "txtItemCode").Text = "OIL-1";
                Get<TextBox>(f, "txtBarcode").Text = "8901030012345";
                Get<TextBox>(f, "txtProductName").Text = "Groundnut oil 1L";
                Get<ComboBox>(f, "cmbCategory").SelectedValue = oils;
                Get<NumericUpDown>(f, "numMRP").Value = 210;
                Get<NumericUpDown>(f, "numSelling").Value = 199;
                Get<Button>(f, "btnSave").PerformClick();
            });
            Get<Button>(form, "btnAdd").PerformClick();
            await Ui.Until(() => RowOf(grid, "BarcodeNumber", "8901030012345") > 0);

            Get<TextBox>(form, "txtSearch").Text = "8901030012345";
            await Ui.Until(() => grid.Rows.Count == 2 && RowOf(grid, "BarcodeNumber", "8901030012345") == 1);

            Ui.OnOpen<ProductEditForm>(async f =>
            {
                await Ui.Until(() => Get<TextBox>(f, "txtIgst").Text != ""); // loaded
                Get<NumericUpDown>(f, "numMRP").Value = 220;
                Get<Button>(f, "btnSave").PerformClick();
            });
            ClickCell(grid, "ColEdit", 1);
            await Ui.Until(() => (string)grid.Rows[1].Cells["MRP"].Value == 220m.ToString("N2"));

            var saved = await AppServices.ProductRepository.GetByBarcodeAsync("8901030012345");
            Assert.Equal(("OIL-1", "Groundnut oil 1L", oils, 220m, 199m),
                (saved!.ItemCode, saved.ProductName, saved.CategoryId, saved.MRP, saved.SellingPrice));
        });
    }

    [Fact]
    public void The_product_dialog_refuses_a_product_without_item_code_or_name()
    {
        Ui.Run(async () =>
        {
            using var dialog = new ProductEditForm(null);
            dialog.Show();
            await Ui.Until(() => Get<TextBox>(dialog, "txtIgst").Text != "");
            var save = Get<Button>(dialog, "btnSave");
            save.PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 1);
            Get<TextBox>(dialog, "txtItemCode").Text = "NONAME-1";
            save.PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 2);

            Assert.Equal(new[] { "Item code is required.", "Barcode and Product name are required." }, Ui.Messages);
            Assert.Null(await AppServices.ProductRepository.GetByItemCodeAsync("NONAME-1"));
        });
    }

    [Fact]
    public void Quick_add_refuses_a_nameless_product_then_saves_the_name_typed_in_tanglish_in_the_quick_add_category()
    {
        Ui.Run(async () =>
        {
            using var dialog = new QuickAddProductForm("8900000000017");
            dialog.Show();
            await Ui.Until(() => Get<ComboBox>(dialog, "_cmbCategory").Items.Count > 1);
            Get<TextBox>(dialog, "_txtItemCode").Text = "QA-1";
            Get<NumericUpDown>(dialog, "_numMrp").Value = 40;
            Get<NumericUpDown>(dialog, "_numSelling").Value = 38;
            var save = Get<Button>(dialog, "_btnSave");
            save.PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 1);
            // The name typed in Tanglish (a word the embedded engine spells) shows in Tamil, End before the space keeps the word.
            var name = Get<TextBox>(dialog, "_txtProductName");
            var tanglish = Get<CheckBox>(dialog, "_chkTanglish");
            void Type(string keys)
            {
                foreach (var key in keys)
                    typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(name, [new KeyPressEventArgs(key)]);
            }
            tanglish.Checked = true;
            Type("maram");
            Press(name, Keys.End);
            Type(" ");
            Assert.Equal("மரம் ", name.Text);
            // A word typed with the caret at the start goes in before the name and keeps it; taken back, the name stands.
            name.SelectionStart = 0;
            Type("maram");
            Assert.Equal(("மரம்மரம் ", 4), (name.Text, name.SelectionStart));
            Type("\b\b\b\b\b");
            Assert.Equal("மரம் ", name.Text);
            string? engine = null;
            Ui.OnOpen<TanglishLetterMappingForm>(help =>
            {
                engine = All<Label>(help).Single(l => l.Text.StartsWith("Engine")).Text;
                help.Close();
            });
            Click(Get<LinkLabel>(dialog, "_lnkLetterMapping"));
            Assert.StartsWith("Engine ready", engine);
            save.PerformClick();
            await Ui.Until(() => dialog.SavedProductId != null);
            tanglish.Checked = false;

            Assert.Equal(new[] { "Product name is required." }, Ui.Messages);
            var saved = await AppServices.ProductRepository.GetByBarcodeAsync("8900000000017");
            var category = await AppServices.CategoryRepository.GetByIdAsync(saved!.CategoryId);
            Assert.Equal(("மரம்", true, QuickAddProductForm.QuickAddCategoryName), (saved.ProductName, saved.IsQuickAdd, category!.CategoryName));
        });
    }

    [Fact]
    public void A_product_without_barcode_gets_a_generated_one_for_its_stickers()
    {
        Ui.Run(async () =>
        {
            var cat = await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Loose", CreatedDate = DateTime.Now });
            Task<int> LooseAsync(string code, string name) => AppServices.ProductRepository.InsertAsync(new Product
            {
                ItemCode = code, ProductName = name, CategoryId = cat, MRP = 60, SellingPrice = 55,
                StockQuantity = -1, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now,
            });
            var cardamom = await LooseAsync("LOOSE-0", "Loose cardamom");
            var id = await LooseAsync("LOOSE-1", "Loose jaggery");
            using var form = new BarcodeGeneratorForm();
            form.Show();
            var products = Get<ComboBox>(form, "_cmbProduct");
            var grid = Get<DataGridView>(form, "_grid");
            await Ui.Until(() => products.Items.Count > 0);
            foreach (var product in new[] { cardamom, id }) // the jaggery's barcode is made last; it is listed below the cardamom's
            {
                products.SelectedItem = products.Items.Cast<Product>().Single(p => p.ProductId == product);
                Get<Button>(form, "_btnGenerate").PerformClick();
                await Ui.Until(() => RowOf(grid, "BarcodeId", "P" + product) >= 0);
            }
            Assert.Equal("P" + id, grid.CurrentRow?.Cells["BarcodeId"].Value); // the row Print takes
            string? previewed = null;
            Ui.OnOpen<StickerPreviewForm>(preview => { previewed = Get<BarcodeStickerPayload>(preview, "_payload").BarcodeId; preview.Close(); });
            Get<Button>(form, "_btnPrint").PerformClick();
            await Ui.Until(() => previewed != null);
            Assert.Equal("P" + id, previewed);

            var saved = await AppServices.ProductRepository.GetByIdAsync(id);
            Assert.Equal(("P" + id, true), (saved!.BarcodeId, saved.IsBarcodeGenerated));
            Assert.Equal(id, (await AppServices.BarcodeProductRepository.GetByBarcodeIdAsync("P" + id))!.ProductId);
        });
    }

    [Fact]
    public void The_product_list_columns_are_hidden_and_renamed_in_the_columns_dialog()
    {
        Ui.Run(async () =>
        {
            using var dialog = new ProductMasterColumnsForm();
            dialog.Show();
            var grid = Get<DataGridView>(dialog, "_grid");
            await Ui.Until(() => grid.Rows.Count == ProductMasterGridColumnSettings.Columns.Length);
            grid.Rows[RowOf(grid, "Key", "MRP")].Cells["Show"].Value = false;
            grid.Rows[RowOf(grid, "Key", "SpecialPrice")].Cells["Caption"].Value = "Rate";
            Get<Button>(dialog, "_btnSave").PerformClick();
            await Ui.Until(() => dialog.DialogResult == DialogResult.OK);

            var layout = await ProductMasterGridColumnSettings.LoadAsync();
            Assert.False(ProductMasterGridColumnSettings.IsVisible(layout, "MRP"));
            Assert.Equal("Rate", ProductMasterGridColumnSettings.GetCaption(layout, "SpecialPrice"));
            Assert.True(ProductMasterGridColumnSettings.IsVisible(layout, "ItemCode"));
        });
    }

    [Fact]
    public void Products_are_imported_from_an_excel_sheet_after_the_catalogue_is_cleared()
    {
        var path = Path.Combine(Path.GetTempPath(), "masters-import-" + Shop.Tag() + ".xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet(ProductExcelImportService.TemplateSheetName);
            for (var c = 0; c < ProductExcelImportService.TemplateHeaders.Length; c++)
                ws.Cell(1, c + 1).Value = ProductExcelImportService.TemplateHeaders[c];
            object[][] rows =
            {
                new object[] { "Toor dal 1kg", "8901000000011", "", "Dals", 120, 126, 140, 150, 2.5, 2.5 },
                new object[] { "Sugar 1kg", "8901000000028", "சர்க்கரை", "Staples", 40, 42, 45, 48, 0, 0 },
            };
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            wb.SaveAs(path);
        }

        Ui.Run(async () =>
        {
            var resultShown = false;
            using var form = new ProductImportForm();
            form.Show();
            Get<TextBox>(form, "_txtPath").Text = path;
            Ui.OnOpen<ProductImportResultForm>(f => { resultShown = true; f.Close(); });
            Get<Button>(form, "_btnImport").PerformClick();
            await Ui.Until(() => resultShown);

            var dal = await AppServices.ProductRepository.GetByBarcodeAsync("8901000000011");
            var sugar = await AppServices.ProductRepository.GetByBarcodeAsync("8901000000028");
            Assert.Equal(("Toor dal 1kg", 150m, 140m), (dal!.ProductName, dal.MRP, dal.SellingPrice));
            Assert.Equal(("சர்க்கரை", "Sugar 1kg"), (sugar!.ProductName, sugar.ProductNameEnglish));
            Assert.Equal(new[] { "Dals", "Staples" },
                (await AppServices.CategoryRepository.GetAllAsync()).Select(c => c.CategoryName).OrderBy(n => n));
        });
        File.Delete(path);
    }

    [Fact]
    public void An_unknown_barcode_offers_quick_add_by_button_and_the_full_product_form_by_its_key()
    {
        Ui.Run(() =>
        {
            using var quick = new BarcodeNotFoundForm(" 8909999999999 ");
            quick.Show();
            Get<Button>(quick, "_btnQuickAdd").PerformClick();

            using var full = new BarcodeNotFoundForm("8909999999999");
            full.Show();
            Press(full, Keys.F);

            Assert.Equal(("8909999999999", true, false, DialogResult.OK), (quick.SearchedCode, quick.OpenQuickAdd, quick.OpenAddProduct, quick.DialogResult));
            Assert.Equal((false, true, DialogResult.OK), (full.OpenQuickAdd, full.OpenAddProduct, full.DialogResult));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void A_products_barcode_in_the_list_opens_its_sticker_preview()
    {
        Ui.Run(async () =>
        {
            var cat = await AppServices.CategoryRepository.InsertAsync(new Category { CategoryName = "Snacks", CreatedDate = DateTime.Now });
            await AppServices.ProductRepository.InsertAsync(new Product
            {
                BarcodeId = "8901725133979", ItemCode = "SN-1", ProductName = "Murukku 200g", CategoryId = cat, MRP = 50, SellingPrice = 45,
                StockQuantity = -1, CreatedDate = DateTime.Now, LastUpdated = DateTime.Now,
            });
            using var form = new ProductForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgProducts");
            await Ui.Until(() => RowOf(grid, "BarcodeNumber", "8901725133979") > 0);

            StickerPreviewForm? preview = null;
            Image? shown = null;
            Ui.OnOpen<StickerPreviewForm>(f =>
            {
                preview = f;
                shown = Get<PictureBox>(f, "_pic").Image;
                f.Close();
            });
            ClickCell(grid, "ColBarcodePreview", RowOf(grid, "BarcodeNumber", "8901725133979"));
            await Ui.Until(() => preview != null);

            Assert.NotNull(shown);
            Assert.Null(preview!.SelectedTemplate); // no designs from the portal here: the built-in sticker
            Assert.Equal((1, 3), (preview.Copies, preview.StickersPerRow));
        });
    }
}
