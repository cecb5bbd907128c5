/*
 * Maintains milk coupon types in a four-column entry panel above a read-only grid that lists every
 * type from the repository. Double-clicking a row loads it into the entry fields, and Save then
 * either inserts a new type or updates the loaded one. The nullable _editingTypeId is the shared
 * state that decides which, and ClearEntry resets it along with the fields after every save or
 * delete. On load the form applies the Coupons write permission to the save and delete buttons,
 * then fills the product list and the grid. Save and delete check the permission again before
 * touching the repository.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Coupon schemes: milk product, price per packet, delivery frequency and duration.</summary>
public class MilkCouponTypeForm : Form
{
    private readonly TextBox _txtCode;
    private readonly TextBox _txtName;
    private readonly TextBox _txtDescription;
    private readonly ComboBox _cmbProduct;
    private readonly NumericUpDown _numPrice;
    private readonly NumericUpDown _numFrequency;
    private readonly NumericUpDown _numDuration;
    private readonly CheckBox _chkActive;
    private readonly Button _btnSave;
    private readonly DataGridView _dg;

    /// <summary>
    /// Null while entering a new type; otherwise it holds the CouponTypeId loaded by EditSelected,
    /// so SaveAsync updates that row instead of inserting.
    /// </summary>
    private int? _editingTypeId;

    public MilkCouponTypeForm()
    {
        Text = "Coupon types";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1000;
        Height = 680;
        UITheme.ApplyForm(this);

        // Label and field pairs sit side by side: columns 0 and 2 hold fixed-width labels, columns
        // 1 and 3 share the remaining width equally, and each of the five rows is 42 pixels high.
        var entry = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 230,
            ColumnCount = 4,
            RowCount = 5,
            Padding = new Padding(14, 10, 14, 8),
            BackColor = UITheme.PanelBackColor
        };
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        for (var i = 0; i < 5; i++)
            entry.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));

        _txtCode = new TextBox { Dock = DockStyle.Fill, MaxLength = 50, Margin = new Padding(4, 4, 12, 4) };
        _txtName = new TextBox { Dock = DockStyle.Fill, MaxLength = 191, Margin = new Padding(4, 4, 8, 4) };
        _txtDescription = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(4, 4, 8, 4) };
        _cmbProduct = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(4, 4, 12, 4) };
        // These limits also bound what EditSelected can display, which is why it clamps stored
        // values before assigning them.
        _numPrice = new NumericUpDown { Dock = DockStyle.Left, Width = 140, DecimalPlaces = 2, Maximum = 999999, Margin = new Padding(4, 4, 8, 4) };
        _numFrequency = new NumericUpDown { Dock = DockStyle.Left, Width = 100, Minimum = 1, Maximum = 365, Value = 1, Margin = new Padding(4, 4, 8, 4) };
        _numDuration = new NumericUpDown { Dock = DockStyle.Left, Width = 100, Minimum = 1, Maximum = 3650, Value = 30, Margin = new Padding(4, 4, 8, 4) };
        _chkActive = new CheckBox { Text = "Active", Checked = true, AutoSize = true, Margin = new Padding(4, 10, 8, 4) };

        entry.Controls.Add(Lbl("Code:"), 0, 0);
        entry.Controls.Add(_txtCode, 1, 0);
        entry.Controls.Add(Lbl("Name:"), 2, 0);
        entry.Controls.Add(_txtName, 3, 0);
        entry.Controls.Add(Lbl("Milk product:"), 0, 1);
        entry.Controls.Add(_cmbProduct, 1, 1);
        entry.Controls.Add(Lbl("Price / packet:"), 2, 1);
        entry.Controls.Add(_numPrice, 3, 1);
        entry.Controls.Add(Lbl("Every (days):"), 0, 2);
        entry.Controls.Add(_numFrequency, 1, 2);
        entry.Controls.Add(Lbl("Duration (days):"), 2, 2);
        entry.Controls.Add(_numDuration, 3, 2);
        entry.Controls.Add(Lbl("Description:"), 0, 3);
        entry.Controls.Add(_txtDescription, 1, 3);
        entry.Controls.Add(_chkActive, 3, 3);

        var btnRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
        _btnSave = new Button { Text = "Save type", Width = 150, Height = 36 };
        var btnClear = new Button { Text = "Clear", Width = 110, Height = 36 };
        var btnDelete = new Button { Text = "Delete selected", Width = 150, Height = 36 };
        UITheme.ApplyPrimaryButton(_btnSave);
        UITheme.ApplyStandardButton(btnClear);
        UITheme.ApplyDangerButton(btnDelete);
        _btnSave.Click += async (_, _) => await SaveAsync();
        btnClear.Click += (_, _) => ClearEntry();
        btnDelete.Click += async (_, _) => await DeleteSelectedAsync();
        btnRow.Controls.AddRange(new Control[] { _btnSave, btnClear, btnDelete });
        entry.Controls.Add(btnRow, 0, 4);
        entry.SetColumnSpan(btnRow, 4);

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
        _dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Code", DataPropertyName = nameof(MilkCouponType.Code), FillWeight = 60 });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", DataPropertyName = nameof(MilkCouponType.Name), FillWeight = 120 });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Product ID", DataPropertyName = nameof(MilkCouponType.MilkProductId), FillWeight = 60 });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Price / packet", DataPropertyName = nameof(MilkCouponType.MilkPricePerPacket), FillWeight = 70, DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Every (days)", DataPropertyName = nameof(MilkCouponType.FrequencyDays), FillWeight = 60 });
        _dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Duration (days)", DataPropertyName = nameof(MilkCouponType.DurationDays), FillWeight = 60 });
        _dg.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Active", DataPropertyName = nameof(MilkCouponType.IsActive), FillWeight = 45 });
        // RowIndex is -1 for a header double-click, which is ignored.
        _dg.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditSelected(); };

        // The grid is added before the entry panel, so the panel, which comes later in the
        // collection, is docked first and takes the top; the grid then fills the space that
        // remains below.
        Controls.Add(_dg);
        Controls.Add(entry);

        Load += async (_, _) =>
        {
            PermissionService.ApplyWriteUi("Coupons", null, _btnSave, btnDelete);
            var products = await AppServices.ProductRepository.GetAllAsync();
            _cmbProduct.DataSource = products;
            _cmbProduct.DisplayMember = nameof(Product.ProductName);
            _cmbProduct.ValueMember = nameof(Product.ProductId);
            // Starts with no product chosen, so SaveAsync's product check forces an explicit
            // choice for a new type.
            _cmbProduct.SelectedIndex = -1;
            await LoadGridAsync();
        };

        ManagementScreenTheme.Apply(this);
    }

    private static Label Lbl(string text) => new()
    {
        Text = text,
        TextAlign = ContentAlignment.MiddleRight,
        Dock = DockStyle.Fill,
        AutoSize = false,
        Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        ForeColor = Color.FromArgb(55, 55, 55),
        Margin = new Padding(0, 6, 8, 0)
    };

    private async Task LoadGridAsync()
    {
        _dg.DataSource = await AppServices.MilkCouponTypeRepository.GetAllAsync();
        // Header styling is reapplied after each rebind, since this runs on load and after every
        // save and delete.
        UITheme.ApplyDataGridViewBoldHeaders(_dg);
    }

    private void EditSelected()
    {
        // Reads the bound MilkCouponType behind the current row; with no current row it leaves the
        // form unchanged.
        if (_dg.CurrentRow?.DataBoundItem is not MilkCouponType t)
            return;
        _editingTypeId = t.CouponTypeId;
        _txtCode.Text = t.Code;
        _txtName.Text = t.Name;
        _txtDescription.Text = t.Description ?? "";
        _cmbProduct.SelectedValue = t.MilkProductId;
        // NumericUpDown rejects values outside its Minimum and Maximum, so stored values are
        // clamped first. A type with DurationDays 5000 shows 3650, and saving it then writes 3650.
        // Price is capped only at the top.
        _numPrice.Value = Math.Min(_numPrice.Maximum, t.MilkPricePerPacket);
        _numFrequency.Value = Math.Max(_numFrequency.Minimum, Math.Min(_numFrequency.Maximum, t.FrequencyDays));
        _numDuration.Value = Math.Max(_numDuration.Minimum, Math.Min(_numDuration.Maximum, t.DurationDays));
        _chkActive.Checked = t.IsActive;
        // The caption change is the visible sign that Save will update rather than insert.
        _btnSave.Text = "Update type";
    }

    private void ClearEntry()
    {
        // Clearing the id switches Save back to insert mode; the defaults match those set in the
        // constructor.
        _editingTypeId = null;
        _txtCode.Clear();
        _txtName.Clear();
        _txtDescription.Clear();
        _cmbProduct.SelectedIndex = -1;
        _numPrice.Value = 0;
        _numFrequency.Value = 1;
        _numDuration.Value = 30;
        _chkActive.Checked = true;
        _btnSave.Text = "Save type";
    }

    private async Task SaveAsync()
    {
        // Permission is checked again here, independent of the button state set on load.
        if (!PermissionService.EnsureCanWrite("Coupons", this))
            return;
        if (string.IsNullOrWhiteSpace(_txtName.Text))
        {
            MessageBox.Show("Enter the coupon type name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // SelectedValue is not an int when nothing is selected, which rejects the save; Code has
        // no such check and may be saved empty.
        if (_cmbProduct.SelectedValue is not int productId)
        {
            MessageBox.Show("Select the milk product.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var type = new MilkCouponType
        {
            CouponTypeId = _editingTypeId ?? 0,
            Code = _txtCode.Text.Trim(),
            Name = _txtName.Text.Trim(),
            Description = string.IsNullOrWhiteSpace(_txtDescription.Text) ? null : _txtDescription.Text.Trim(),
            MilkProductId = productId,
            MilkPricePerPacket = _numPrice.Value,
            FrequencyDays = (int)_numFrequency.Value,
            DurationDays = (int)_numDuration.Value,
            IsActive = _chkActive.Checked
        };

        if (_editingTypeId == null)
        {
            await AppServices.MilkCouponTypeRepository.InsertAsync(type);
            MessageBox.Show("Coupon type saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            await AppServices.MilkCouponTypeRepository.UpdateAsync(type);
            MessageBox.Show("Coupon type updated.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // The form is reset and the grid reloaded, so the new or changed row appears and the next
        // save starts as an insert.
        ClearEntry();
        await LoadGridAsync();
    }

    private async Task DeleteSelectedAsync()
    {
        if (!PermissionService.EnsureCanWrite("Coupons", this))
            return;
        // Acts on the current row, not the loaded entry, so the row deleted need not be the one
        // being edited.
        if (_dg.CurrentRow?.DataBoundItem is not MilkCouponType t)
        {
            MessageBox.Show("Select a coupon type.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show($"Delete coupon type \"{t.Name}\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        await AppServices.MilkCouponTypeRepository.DeleteAsync(t.CouponTypeId);
        // Clearing after a delete drops any id still loaded, so a later save cannot target the
        // removed type.
        ClearEntry();
        await LoadGridAsync();
    }
}
