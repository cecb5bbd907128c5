/*
 * Shows payment modes with their fee percentage, sort order and active flag in a grid. The modes
 * are loaded from the payment mode repository into an in-memory list, and the grid is rebuilt from
 * that list using a case-insensitive name filter. Each rebuild puts an "[Add new]" row first: its
 * edit cell opens the dialog in add mode, while other rows' edit and delete cells edit or
 * deactivate that mode. After each insert, update or deactivation, the list is reloaded from the
 * repository and the grid rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// InitializeComponent must run before SetupGridColumns and the TextChanged hookup, because both
/// use controls it creates.
/// </summary>
public class PaymentModeForm : Form
{
    /// <summary>
    /// Clicks are routed by column name, so these must match the names given to the two image
    /// columns.
    /// </summary>
    private const string ColEdit = "ColEdit";
    private const string ColDelete = "ColDelete";

    private Panel pnlTop = null!;
    private Label lblHint = null!;
    private Label lblSearch = null!;
    private TextBox txtSearch = null!;
    private DataGridView dgModes = null!;

    /// <summary>
    /// Cached copy of every mode; filtering and edit lookups read it, so it is replaced after each
    /// repository change.
    /// </summary>
    private List<PaymentMode> _all = new();

    public PaymentModeForm()
    {
        InitializeComponent();
        UITheme.ApplyForm(this);
        SetupGridColumns();
        // Each keystroke rebuilds the grid from the cached list without querying the repository.
        txtSearch.TextChanged += (_, _) => ApplyFilterAndBind();
        ManagementScreenTheme.Apply(this);
    }

    private void SetupGridColumns()
    {
        dgModes.Columns.Clear();
        dgModes.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // GetIdFromGridRow reads this hidden column, and the "[Add new]" row stores DBNull here,
        // which reads back as 0.
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "PaymentModeId", HeaderText = "Id", Visible = false });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Payment mode", ReadOnly = true, FillWeight = 160 });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "FeePercent", HeaderText = "Fee %", ReadOnly = true, FillWeight = 70 });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "SortOrder", HeaderText = "Order", ReadOnly = true, FillWeight = 50 });
        dgModes.Columns.Add(new DataGridViewTextBoxColumn { Name = "IsActive", HeaderText = "Active", ReadOnly = true, FillWeight = 50 });
        dgModes.Columns.Add(new DataGridViewImageColumn { Name = ColEdit, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
        dgModes.Columns.Add(new DataGridViewImageColumn { Name = ColDelete, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
    }

    private async void PaymentModeForm_Load(object? sender, EventArgs e)
    {
        // Write permissions are applied to the grid before any rows are loaded.
        PermissionService.ApplyWriteUi("PaymentModes", dgModes);
        _all = await AppServices.PaymentModeRepository.GetAllOrderedAsync();
        ApplyFilterAndBind();
    }

    private void ApplyFilterAndBind()
    {
        dgModes.Rows.Clear();
        var addIcon = GridIcons.GetAddIcon();
        var editIcon = GridIcons.GetEditIcon();
        var deleteIcon = GridIcons.GetDeleteIcon();
        var filter = txtSearch.Text?.Trim() ?? string.Empty;
        IEnumerable<PaymentMode> q = _all;
        if (!string.IsNullOrEmpty(filter))
        {
            var f = filter.ToLowerInvariant();
            // A null name becomes empty text, so it never matches a non-empty filter; for example
            // " Card " becomes "card" and matches "Credit card".
            q = q.Where(m => (m.Name ?? string.Empty).ToLowerInvariant().Contains(f));
        }

        // Values follow the column order, and the delete cell is null, so this row shows no delete
        // icon.
        dgModes.Rows.Add(DBNull.Value, "[Add new]", "", "", "", addIcon, null!);
        foreach (var m in q)
        {
            dgModes.Rows.Add(
                m.PaymentModeId,
                m.Name,
                m.FeePercent.ToString("N2"),
                m.SortOrder,
                m.IsActive ? "Yes" : "No",
                editIcon,
                deleteIcon);
        }
    }

    private async void dgModes_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks report row index -1.
        if (e.RowIndex < 0) return;

        var colName = dgModes.Columns[e.ColumnIndex].Name;
        // Only the icon columns check permission; clicks on text cells fall through both branches
        // and do nothing.
        if ((colName == ColEdit || colName == ColDelete) && !PermissionService.EnsureCanWrite("PaymentModes", this))
            return;
        if (colName == ColEdit)
        {
            if (GetIdFromGridRow(dgModes.Rows[e.RowIndex]) == 0)
            {
                // The new mode defaults to active, with sort order one past the cached count; for
                // example, 4 modes give 5.
                using var dlg = new AddPaymentModeForm("Add payment mode", "", 0m, _all.Count + 1, true);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    var pm = new PaymentMode
                    {
                        Name = dlg.ModeName,
                        FeePercent = dlg.FeePercent,
                        SortOrder = dlg.SortOrder,
                        IsActive = dlg.Active,
                        CreatedDate = DateTime.Now,
                        LastUpdated = DateTime.Now
                    };
                    await AppServices.PaymentModeRepository.InsertAsync(pm);
                    // Clearing non-empty search text fires TextChanged, which rebinds with the old
                    // list before this reload rebinds again.
                    txtSearch.Clear();
                    _all = await AppServices.PaymentModeRepository.GetAllOrderedAsync();
                    ApplyFilterAndBind();
                }
            }
            else
            {
                var id = GetIdFromGridRow(dgModes.Rows[e.RowIndex]);
                if (id == 0) return;
                // The cached object is changed only after OK, so a cancelled dialog leaves it
                // untouched.
                var pm = _all.FirstOrDefault(x => x.PaymentModeId == id);
                if (pm == null) return;
                using var dlg = new AddPaymentModeForm("Edit payment mode", pm.Name, pm.FeePercent, pm.SortOrder, pm.IsActive);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    pm.Name = dlg.ModeName;
                    pm.FeePercent = dlg.FeePercent;
                    pm.SortOrder = dlg.SortOrder;
                    pm.IsActive = dlg.Active;
                    await AppServices.PaymentModeRepository.UpdateAsync(pm);
                    _all = await AppServices.PaymentModeRepository.GetAllOrderedAsync();
                    ApplyFilterAndBind();
                }
            }
        }
        else if (colName == ColDelete)
        {
            var id = GetIdFromGridRow(dgModes.Rows[e.RowIndex]);
            // The delete cell on the "[Add new]" row yields id 0 and is ignored here.
            if (id == 0) return;
            if (MessageBox.Show("Deactivate this payment mode? (Existing bills are unchanged.)", "Confirm",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Only the active flag is cleared, so the mode stays listed, showing "No".
            await AppServices.PaymentModeRepository.SetActiveAsync(id, false);
            _all = await AppServices.PaymentModeRepository.GetAllOrderedAsync();
            ApplyFilterAndBind();
        }
    }

    private static int GetIdFromGridRow(DataGridViewRow row)
    {
        var v = row.Cells["PaymentModeId"].Value;
        if (v is int i) return i;
        // The long is narrowed unchecked; any other value, such as DBNull, gives 0.
        if (v is long l) return (int)l;
        return 0;
    }

    private void InitializeComponent()
    {
        this.pnlTop = new System.Windows.Forms.Panel();
        this.lblHint = new System.Windows.Forms.Label();
        this.lblSearch = new System.Windows.Forms.Label();
        this.txtSearch = new System.Windows.Forms.TextBox();
        this.dgModes = new System.Windows.Forms.DataGridView();

        this.pnlTop.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.dgModes).BeginInit();
        this.SuspendLayout();

        this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlTop.Height = 76;
        this.pnlTop.Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
        this.pnlTop.BackColor = Color.FromArgb(250, 251, 252);

        this.lblHint.AutoSize = true;
        this.lblHint.Location = new Point(12, 8);
        this.lblHint.Font = new Font("Segoe UI", 9.5F);
        this.lblHint.ForeColor = Color.FromArgb(70, 70, 70);
        this.lblHint.Text = "Configure payment methods and surcharge % (e.g. Cash 0%, Credit card 2%). Inactive modes are hidden from billing.";

        this.lblSearch.Text = "Search:";
        this.lblSearch.AutoSize = true;
        this.lblSearch.Location = new Point(12, 44);

        this.txtSearch.Location = new Point(120, 40);
        this.txtSearch.Size = new Size(280, 28);

        this.pnlTop.Controls.Add(this.lblHint);
        this.pnlTop.Controls.Add(this.lblSearch);
        this.pnlTop.Controls.Add(this.txtSearch);

        this.dgModes.Dock = System.Windows.Forms.DockStyle.Fill;
        this.dgModes.AllowUserToAddRows = false;
        this.dgModes.ReadOnly = true;
        this.dgModes.RowHeadersVisible = false;
        this.dgModes.BackgroundColor = Color.White;
        this.dgModes.ColumnHeadersHeight = 32;
        this.dgModes.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        this.dgModes.CellClick += dgModes_CellClick;

        this.ClientSize = new System.Drawing.Size(720, 420);
        this.Controls.Add(this.dgModes);
        this.Controls.Add(this.pnlTop);
        this.Text = "Payment modes";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Load += PaymentModeForm_Load;

        ((System.ComponentModel.ISupportInitialize)this.dgModes).EndInit();
        this.ResumeLayout(false);
    }
}
