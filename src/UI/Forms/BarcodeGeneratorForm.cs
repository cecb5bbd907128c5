/*
 * Gives products that have no barcode a generated one and prints stickers for the generated ones.
 * On Load, the product combo is filled with products whose BarcodeId is blank, and the grid with
 * the repository's list kept in _generated. GenerateAsync writes "P" plus the product id onto the
 * product, records a BarcodeProduct row with shop and price details, and reloads both lists.
 * PrintSelectedAsync reads the grid's current row and finds the matching product in _generated.
 * After the preview dialog returns OK, it sends the product either to the chosen template or to
 * the plain barcode sticker printer.
 */
using System.Text.Json.Nodes;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Barcode stickers for products that have no barcode of their own: generates one ("P" + product id), keeps the
/// sticker details in BarcodeProducts, lists the generated barcodes and prints their stickers.
/// </summary>
public sealed class BarcodeGeneratorForm : Form
{
    private readonly ComboBox _cmbProduct = new();
    private readonly Button _btnGenerate = new();
    private readonly DataGridView _grid = new();
    private readonly Button _btnPrint = new();
    private readonly Button _btnClose = new();
    /// <summary>
    /// The products shown in the grid. Printing takes a row's full Product from here by its hidden
    /// id, and every reload replaces the list.
    /// </summary>
    private List<Product> _generated = new();

    public BarcodeGeneratorForm()
    {
        Text = "Barcode stickers";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = new Size(760, 520);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        var top = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
        top.Controls.Add(new Label
        {
            Text = "Products without a barcode get a generated one (P + product id) for printing on stickers.",
            AutoSize = true,
            ForeColor = BillingScreenTheme.TextDark,
            Location = new Point(12, 10),
        });
        top.Controls.Add(new Label { Text = "Product", AutoSize = true, Location = new Point(12, 46) });
        _cmbProduct.DropDownStyle = ComboBoxStyle.DropDownList;
        // The items are Product objects. The combo shows their ProductName, and GenerateAsync
        // takes the Product back from SelectedItem.
        _cmbProduct.DisplayMember = nameof(Product.ProductName);
        _cmbProduct.SetBounds(80, 42, 420, 28);
        _btnGenerate.Text = "Generate barcode";
        _btnGenerate.SetBounds(512, 38, 150, 34);
        _btnGenerate.Click += async (_, _) => await GenerateAsync();
        ManagementScreenTheme.StylePrimaryButton(_btnGenerate);
        top.Controls.Add(_cmbProduct);
        top.Controls.Add(_btnGenerate);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // A hidden column holding the product id as an int. Selecting the new row after generation
        // and printing both find rows by it.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Product", FillWeight = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BarcodeId", HeaderText = "Barcode", FillWeight = 100 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "MRP", HeaderText = "MRP", FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SellingPrice", HeaderText = "SP", FillWeight = 70 });
        ManagementScreenTheme.StyleGrid(_grid);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        _btnClose.Text = "Close";
        // Placed from the right edge (760 − 116 = 644) and anchored right, so it stays there when
        // the dialog is resized; the print button sits 150 px to its left.
        _btnClose.SetBounds(ClientSize.Width - 116, 11, 100, 38);
        _btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // With CancelButton set below, both Esc and this button close the dialog with Cancel.
        _btnClose.DialogResult = DialogResult.Cancel;
        _btnPrint.Text = "Print stickers…";
        _btnPrint.SetBounds(_btnClose.Left - 150, 11, 140, 38);
        _btnPrint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnPrint.Click += async (_, _) => await PrintSelectedAsync();
        ManagementScreenTheme.StyleSecondaryButton(_btnPrint);
        ManagementScreenTheme.StyleSecondaryButton(_btnClose);
        footer.Controls.Add(_btnPrint);
        footer.Controls.Add(_btnClose);

        // The Fill grid is added before the docked panels, so it comes later in the z-order and is
        // laid out last, taking only the space between the top and bottom panels.
        Controls.Add(_grid);
        Controls.Add(footer);
        Controls.Add(top);
        CancelButton = _btnClose;
        ManagementScreenTheme.Apply(this);

        Load += async (_, _) =>
        {
            // Write permission for Products is applied to the generate button before the lists
            // load; GenerateAsync checks it again on each click.
            PermissionService.ApplyWriteUi("Products", null, _btnGenerate);
            await LoadListsAsync();
        };
    }

    private async Task LoadListsAsync()
    {
        var all = await AppServices.ProductRepository.GetAllAsync();
        _cmbProduct.Items.Clear();
        // Only products with a null, empty or whitespace barcode are offered, so a product drops
        // out of the combo on the reload after its barcode is generated.
        foreach (var p in all.Where(p => string.IsNullOrWhiteSpace(p.BarcodeId)))
            _cmbProduct.Items.Add(p);
        // With no items nothing is selected, SelectedItem stays null, and GenerateAsync shows its
        // message instead of generating.
        if (_cmbProduct.Items.Count > 0)
            _cmbProduct.SelectedIndex = 0;

        _generated = await AppServices.ProductRepository.GetNonBrandedOrderedAsync();
        _grid.Rows.Clear();
        foreach (var p in _generated)
            _grid.Rows.Add(p.ProductId, p.ProductName, p.BarcodeId, p.MRP.ToString("N2"), p.SellingPrice.ToString("N2"));
    }

    private async Task GenerateAsync()
    {
        if (!PermissionService.EnsureCanWrite("Products", this))
            return;
        if (_cmbProduct.SelectedItem is not Product p)
        {
            MessageBox.Show("No product without a barcode is selected.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // For product id 42 the code is "P42".
        var code = "P" + p.ProductId;
        // If the repository returns a product, the code is already held, so the form warns and
        // writes nothing.
        var taken = await AppServices.ProductRepository.FindOtherByBarcodeAsync(code, p.ProductId);
        if (taken != null)
        {
            MessageBox.Show($"Barcode '{code}' is already used by \"{taken.ProductName}\".", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var now = DateTime.Now;
        // The product is updated before the BarcodeProduct row is inserted, and both carry the
        // same code.
        p.BarcodeId = code;
        p.IsBarcodeGenerated = true;
        p.LastUpdated = now;
        await AppServices.ProductRepository.UpdateAsync(p);

        var shop = await AppServices.ShopDetailRepository.GetOrCreateDefaultAsync();
        // The sticker record copies the shop name and address from the default shop detail. A
        // missing unit becomes an empty code, and missing packed or expiry dates become today.
        await AppServices.BarcodeProductRepository.InsertAsync(new BarcodeProduct
        {
            BarcodeId = code,
            ProductId = p.ProductId,
            ProductName = p.ProductName,
            ShopName = shop.ShopName,
            ShopAddress = shop.Address,
            UnitValue = "",
            MeasureUnitCode = p.Unit ?? "",
            MRP = p.MRP,
            SellingPrice = p.SellingPrice,
            PackedDate = p.PackedDate ?? DateTime.Today,
            ExpiryDate = p.ExpiryDate ?? DateTime.Today,
        });

        // Reloading removes the product from the combo and adds it to the grid. The loop then
        // moves the current cell to its row, so Print acts on it.
        await LoadListsAsync();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Cells["ProductId"].Value is int id && id == p.ProductId)
                _grid.CurrentCell = row.Cells["ProductName"];
        }
    }

    private async Task PrintSelectedAsync()
    {
        // Nothing happens when no row is current or its hidden id is not an int.
        if (_grid.CurrentRow?.Cells["ProductId"].Value is not int id) return;
        // The product comes from the loaded list rather than the grid cells, whose prices are
        // formatted text.
        var p = _generated.FirstOrDefault(x => x.ProductId == id);
        if (p == null) return;

        var shop = await AppServices.ShopDetailRepository.GetOrCreateDefaultAsync();
        // ShowUnitInBarcode is on only when the setting's value is exactly "1", and the code-type
        // setting is read through BarcodeStickerPrinter.IsQrCodeSetting. The payload repeats the
        // generation defaults: an empty unit value and today for missing dates.
        var payload = new BarcodeStickerPayload
        {
            ShowUnitInBarcode = await AppServices.AppSettingsRepository.GetValueAsync("ShowUnitInBarcodeSticker") == "1",
            UseQrCode = BarcodeStickerPrinter.IsQrCodeSetting(await AppServices.AppSettingsRepository.GetValueAsync(BarcodeStickerPrinter.CodeTypeSettingKey)),
            ShopName = shop.ShopName,
            ProductName = p.ProductName,
            UnitValue = "",
            MeasureUnitCode = p.Unit ?? "",
            BarcodeId = p.BarcodeId,
            MRP = p.MRP,
            SellingPrice = p.SellingPrice,
            PackedDate = p.PackedDate ?? DateTime.Today,
            ExpiryDate = p.ExpiryDate ?? DateTime.Today,
        };

        // The stored sticker print settings seed the preview dialog; the plain printer path later
        // uses dlg.Settings from the dialog.
        var settings = await StickerPrintSettings.LoadAsync(AppServices.AppSettingsRepository);
        using var dlg = new StickerPreviewForm(payload, includeCopiesUi: true, perRowCaption: "Rows to print", printSettings: settings);
        // Any result other than OK, including closing the dialog, cancels printing.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        var printer = await AppServices.AppSettingsRepository.GetValueAsync("BarcodePrinterName");
        // A blank printer setting becomes null and is passed that way to either printer.
        printer = string.IsNullOrWhiteSpace(printer) ? null : printer;
        try
        {
            if (dlg.SelectedTemplate is { } tpl)
            {
                JsonObject body;
                // Body JSON that is not an object, or that fails to parse, falls back to
                // StickerTemplatePrinter.CreateDefault().
                try { body = JsonNode.Parse(tpl.BodyJson) as JsonObject ?? StickerTemplatePrinter.CreateDefault(); }
                catch (System.Text.Json.JsonException) { body = StickerTemplatePrinter.CreateDefault(); }
                // The template printer gets the number of copies as it stands.
                StickerTemplatePrinter.Print(body, payload, dlg.Copies, printer);
            }
            else
            {
                // The plain printer gets a sticker count of copies times stickers per row, so 3
                // copies at 2 per row sends 6.
                BarcodeStickerPrinter.Print(payload, dlg.Copies * dlg.StickersPerRow, printer, dlg.Settings);
            }
        }
        catch (Exception ex)
        {
            // A failure from either printer is shown as a warning with its message, and the form
            // stays open.
            MessageBox.Show(this, ex.Message, "Sticker print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
