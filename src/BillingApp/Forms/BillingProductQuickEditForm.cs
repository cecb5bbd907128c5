/*
 * A dialog that changes a product's name and category from the billing screen, with the barcode
 * shown read-only. Categories are loaded once the dialog is shown, and the product's current
 * category is preselected. Save validates the input, writes the new values into the Product
 * instance passed in, stores it through the product repository, and closes with OK.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Models;
using BillingApp.Services;
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Edit product name + category from billing. Barcode is not editable.</summary>
public sealed class BillingProductQuickEditForm : Form
{
    /// <summary>
    /// This is the caller's instance, not a copy. Save changes its properties in place before the
    /// repository update.
    /// </summary>
    private readonly Product _product;
    private readonly TextBox _txtBarcode = new();
    private readonly TextBox _txtName = new();
    private readonly ComboBox _cmbCategory = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnCancel = new();

    public BillingProductQuickEditForm(Product product)
    {
        _product = product;
        Text = "Edit product";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 10f);
        const int formWidth = 664;
        ClientSize = new Size(formWidth, 268);

        Label MakeLabel(string text, int top) =>
            new() { Text = text, AutoSize = false, Bounds = new Rectangle(20, top, 132, 32), TextAlign = ContentAlignment.MiddleLeft };

        // Rows are 48 px apart, so the text rows sit at y 24, 72 and 120, and the buttons at 120 +
        // 48 + 8 = 176.
        int y = 24;
        var lblBarcode = MakeLabel("Barcode:", y);
        _txtBarcode.Bounds = new Rectangle(164, y, 480, 32);
        _txtBarcode.ReadOnly = true;
        _txtBarcode.BackColor = Color.FromArgb(245, 247, 250);
        _txtBarcode.Text = product.BarcodeId;
        _txtBarcode.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        y += 48;

        var lblName = MakeLabel("Product name:", y);
        _txtName.Bounds = new Rectangle(164, y, 480, 32);
        _txtName.Text = product.ProductName;
        _txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        y += 48;

        var lblCategory = MakeLabel("Category:", y);
        _cmbCategory.Bounds = new Rectangle(164, y, 480, 32);
        _cmbCategory.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbCategory.DisplayMember = nameof(Category.CategoryName);
        _cmbCategory.ValueMember = nameof(Category.CategoryId);
        _cmbCategory.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        const int cancelWidth = 96;
        const int saveWidth = 96;
        const int buttonGap = 10;
        const int rightMargin = 20;
        int buttonsTop = y + 48 + 8;

        // The buttons are right-aligned: Cancel at 664 - 20 - 96 = 548 and Save at 548 - 10 - 96 =
        // 442.
        var cancelBounds = new Rectangle(
            formWidth - rightMargin - cancelWidth,
            buttonsTop,
            cancelWidth,
            36);
        var saveBounds = new Rectangle(
            cancelBounds.Left - buttonGap - saveWidth,
            buttonsTop,
            saveWidth,
            36);

        _btnSave.Text = "Save";
        _btnSave.Bounds = saveBounds;
        _btnSave.Click += async (_, _) => await SaveAsync();
        _btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        _btnCancel.Text = "Cancel";
        _btnCancel.Bounds = cancelBounds;
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        UITheme.ApplyPrimaryButton(_btnSave);
        UITheme.ApplyStandardButton(_btnCancel);

        Controls.AddRange(new Control[] { lblBarcode, _txtBarcode, lblName, _txtName, lblCategory, _cmbCategory, _btnSave, _btnCancel });

        AcceptButton = _btnSave;
        CancelButton = _btnCancel;
        // Categories load after the dialog appears, so the combo box stays empty until the
        // repository call returns.
        Shown += async (_, _) => await LoadCategoriesAsync();
    }

    private async Task LoadCategoriesAsync()
    {
        var categories = await AppServices.CategoryRepository.GetAllAsync();
        _cmbCategory.DataSource = categories;
        try
        {
            // If selecting the product's category throws, the first category is selected instead,
            // provided any exist.
            _cmbCategory.SelectedValue = _product.CategoryId;
        }
        catch
        {
            if (categories.Count > 0) _cmbCategory.SelectedIndex = 0;
        }

        _txtName.Focus();
        _txtName.SelectAll();
    }

    private async Task SaveAsync()
    {
        var name = _txtName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Product name is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtName.Focus();
            return;
        }

        // The selected value must be an int CategoryId greater than zero. It is null when no
        // categories are loaded, which prompts the user.
        if (_cmbCategory.SelectedValue is not int categoryId || categoryId <= 0)
        {
            MessageBox.Show("Select a category.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _cmbCategory.Focus();
            return;
        }

        // The same trimmed name is stored as both the product name and the English name, and the
        // Tanglish flag is cleared.
        _product.ProductName = name;
        _product.ProductNameEnglish = name;
        _product.ProductNameTanglishUsed = false;
        _product.CategoryId = categoryId;

        await AppServices.ProductRepository.UpdateAsync(_product);
        // OK is returned only after the update has completed. Validation failures return early and
        // leave the dialog open.
        DialogResult = DialogResult.OK;
        Close();
    }
}
