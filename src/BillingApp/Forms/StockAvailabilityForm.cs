/*
 * Shows a read-only grid of products and their stock, filled by one repository query that takes
 * the search text, an optional expiry cutoff, a low-stock flag and a threshold. The constructor
 * builds a top filter bar and the grid. LoadGridAsync runs when the form loads and on each Search
 * click, and Enter also triggers it through AcceptButton. It clears the grid and refills it row by
 * row in the column order declared in the constructor.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Stock of each product, found by name, barcode, item code or product id; optionally only expiring or low stock items.</summary>
public class StockAvailabilityForm : Form
{
    private readonly TextBox _txtSearch;
    private readonly CheckBox _chkExpiry;
    private readonly DateTimePicker _dtExpiry;
    private readonly CheckBox _chkLow;
    private readonly NumericUpDown _numLow;
    private readonly Label _lblCount;
    private readonly DataGridView _dg;

    public StockAvailabilityForm()
    {
        Text = "Stock check";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1100;
        Height = 700;
        UITheme.ApplyForm(this);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, WrapContents = false, Padding = new Padding(16, 10, 16, 6), BackColor = UITheme.PanelBackColor };
        _txtSearch = new TextBox { Width = 280, Margin = new Padding(4, 6, 16, 4) };
        _chkExpiry = new CheckBox { Text = "Expiring by", AutoSize = true, Margin = new Padding(4, 9, 4, 4) };
        // The default cutoff is 30 days from today, and it is only sent to the query while the
        // "Expiring by" box is ticked.
        _dtExpiry = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(30), Margin = new Padding(0, 6, 16, 4) };
        _chkLow = new CheckBox { Text = "Low stock, up to", AutoSize = true, Margin = new Padding(4, 9, 4, 4) };
        // The threshold is a whole number from 0 to 100000, and it is passed on every search
        // together with the checkbox state, whether or not low-stock filtering is on.
        _numLow = new NumericUpDown { Width = 80, DecimalPlaces = 0, Maximum = 100000, Value = 5, Margin = new Padding(0, 6, 16, 4) };
        var btnSearch = new Button { Text = "Search", Width = 110, Height = 34 };
        UITheme.ApplyPrimaryButton(btnSearch);
        btnSearch.Click += async (_, _) => await LoadGridAsync();
        _lblCount = new Label { AutoSize = true, Margin = new Padding(12, 12, 4, 4) };
        bar.Controls.AddRange(new Control[]
        {
            new Label { Text = "Search:", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 10, 4, 4) },
            _txtSearch, _chkExpiry, _dtExpiry, _chkLow, _numLow, btnSearch, _lblCount
        });

        _dg = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            BackgroundColor = Color.White
        };
        // AutoGenerateColumns is false, so these eight columns are the only ones, and
        // LoadGridAsync adds cell values by position, so this order must match the argument order
        // of its Rows.Add call.
        _dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Product", HeaderText = "Product", FillWeight = 180 });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemCode", HeaderText = "Item code", FillWeight = 70 });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Barcode", FillWeight = 90 });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "Category", FillWeight = 90 });
        var stockCol = new DataGridViewTextBoxColumn { Name = "Stock", HeaderText = "Stock", FillWeight = 60 };
        stockCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _dg.Columns.Add(stockCol);
        _dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unit", FillWeight = 45 });
        var priceCol = new DataGridViewTextBoxColumn { Name = "SellingPrice", HeaderText = "Selling price", FillWeight = 65 };
        priceCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _dg.Columns.Add(priceCol);
        _dg.Columns.Add(new DataGridViewTextBoxColumn { Name = "Expiry", HeaderText = "Expiry", FillWeight = 65 });

        // Docking lays out later-added controls first, so the Top bar takes its strip and the Fill
        // grid, added earlier, gets the rest; swapping these two lines would put the grid under
        // the bar.
        Controls.Add(_dg);
        Controls.Add(bar);
        AcceptButton = btnSearch;

        Load += async (_, _) => await LoadGridAsync();
        ManagementScreenTheme.Apply(this);
    }

    private async Task LoadGridAsync()
    {
        // An unticked expiry box sends null, and .Date drops the picker's time part so the cutoff
        // is a whole day.
        var products = await AppServices.ProductRepository.SearchStockAvailabilityAsync(
            _txtSearch.Text,
            _chkExpiry.Checked ? _dtExpiry.Value.Date : null,
            _chkLow.Checked,
            _numLow.Value);

        // Clearing first stops repeated searches from stacking rows from earlier results.
        _dg.Rows.Clear();
        foreach (var p in products)
        {
            _dg.Rows.Add(
                p.ProductName,
                p.ItemCode,
                p.BarcodeId,
                p.CategoryName ?? "",
                p.StockQuantity < 0 ? "Unlimited" : p.StockQuantity.ToString("0.###"),
                p.Unit ?? "",
                p.SellingPrice.ToString("N2"),
                p.ExpiryDate?.ToString("dd-MM-yyyy") ?? "");
        }
        _lblCount.Text = $"{products.Count} products";
    }
}
