/*
 * Shows the candidate products in a read-only grid, one row per product with the Product object
 * stored in the row's Tag, and exposes the cashier's choice through SelectedProduct. Enter, a
 * double click and the Select button all call Choose, which sets SelectedProduct and closes with
 * OK. Cancel or Escape closes with Cancel and leaves SelectedProduct null, so the caller should
 * read it only after an OK result.
 */
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Forms;

/// <summary>More than one product matches the billing search: the cashier picks one.</summary>
public sealed class ProductPickForm : Form
{
    private readonly DataGridView _grid;
    /// <summary>
    /// Used only to bound the row index in Choose. Rows are added in list order, so row i holds
    /// products[i].
    /// </summary>
    private readonly List<Product> _products;

    /// <summary>
    /// Stays null until Choose succeeds.
    /// </summary>
    public Product? SelectedProduct { get; private set; }

    public ProductPickForm(List<Product> products, string searchCaption)
    {
        _products = products;
        Text = "Select product — " + searchCaption;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(760, 420);
        Font = new Font("Segoe UI", 9.5f);
        // Lets the form's KeyDown see Enter before the grid does; otherwise the grid would move to
        // the next row.
        KeyPreview = true;

        _grid = new DataGridView
        {
            Name = "dgProducts",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Product", FillWeight = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductNameEnglish", HeaderText = "English name", FillWeight = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Barcode", FillWeight = 100 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "MRP", HeaderText = "MRP", FillWeight = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SellingPrice", HeaderText = "SP", FillWeight = 60 });
        // Rows.Add returns the new row's index, which is used at once to attach the product as
        // Tag. Prices are shown as text with two decimals, so 45.5 appears as "45.50".
        foreach (var p in products)
            _grid.Rows[_grid.Rows.Add(p.ProductName, p.ProductNameEnglish, p.BarcodeId, p.MRP.ToString("N2"), p.SellingPrice.ToString("N2"))].Tag = p;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Choose(); };

        // With right-to-left flow, Cancel, added first, sits at the right edge and Select sits to
        // its left.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 10)
        };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(100, 36), DialogResult = DialogResult.Cancel };
        var btnSelect = new Button { Name = "btnSelect", Text = "Select", Size = new Size(100, 36) };
        btnSelect.Click += (_, _) => Choose();
        bar.Controls.Add(btnCancel);
        bar.Controls.Add(btnSelect);
        ManagementScreenTheme.StyleSecondaryButton(btnCancel);
        ManagementScreenTheme.StylePrimaryButton(btnSelect);

        Controls.Add(_grid);
        Controls.Add(bar);
        // Escape clicks Cancel, and its Cancel DialogResult ends the dialog.
        CancelButton = btnCancel;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key press keeps the Enter from reaching the grid, so the current row
            // does not move down before Choose reads it.
            e.SuppressKeyPress = true;
            Choose();
        };
        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
    }

    private void Choose()
    {
        // An empty grid has no CurrentRow, which gives -1, and nothing happens.
        var index = _grid.CurrentRow?.Index ?? -1;
        if (index < 0 || index >= _products.Count)
            return;
        SelectedProduct = (Product)_grid.Rows[index].Tag;
        // OK is the value ShowDialog hands back to the caller, which then reads SelectedProduct.
        DialogResult = DialogResult.OK;
        Close();
    }
}
