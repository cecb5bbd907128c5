/*
 * Lists units of measure in a grid that can be searched, added to, edited and deactivated. The
 * constructor builds the controls and columns and hooks the search box. Load applies write
 * permissions, fetches every unit into _all and binds. ApplyFilterAndBind rebuilds all rows from
 * _all, with an "[Add new]" row first. After each insert, update or deactivation, _all is reloaded
 * from the repository before rebinding, so the grid shows stored state rather than local edits.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System.Drawing;
using System.Windows.Forms;

namespace BillingApp.Forms;

public class UnitsForm : Form
{
    private const string ColEdit = "ColEdit";
    private const string ColDelete = "ColDelete";

    private Panel pnlTop = null!;
    private Label lblHint = null!;
    private Label lblSearch = null!;
    private TextBox txtSearch = null!;
    private DataGridView dgUnits = null!;

    /// <summary>
    /// Full unit list as last loaded; searching filters this in memory and never calls the
    /// repository.
    /// </summary>
    private List<MeasureUnit> _all = [];

    public UnitsForm()
    {
        InitializeComponent();
        UITheme.ApplyForm(this);
        SetupGridColumns();
        // Every keystroke rebuilds the whole grid from _all.
        txtSearch.TextChanged += (_, _) => ApplyFilterAndBind();
        ManagementScreenTheme.Apply(this);
    }

    private void SetupGridColumns()
    {
        dgUnits.Columns.Clear();
        dgUnits.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "UnitId", HeaderText = "Id", Visible = false });
        dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "Code", ReadOnly = true, FillWeight = 80 });
        dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Description", ReadOnly = true, FillWeight = 150 });
        dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "SortOrder", HeaderText = "Order", ReadOnly = true, FillWeight = 50 });
        dgUnits.Columns.Add(new DataGridViewTextBoxColumn { Name = "IsActive", HeaderText = "Active", ReadOnly = true, FillWeight = 50 });
        // The click handler tells the actions apart by these column names; on the add row the Edit
        // cell holds the add icon instead.
        dgUnits.Columns.Add(new DataGridViewImageColumn { Name = ColEdit, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
        dgUnits.Columns.Add(new DataGridViewImageColumn { Name = ColDelete, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
    }

    private async void UnitsForm_Load(object? sender, EventArgs e)
    {
        PermissionService.ApplyWriteUi("Units", dgUnits);
        _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
        ApplyFilterAndBind();
    }

    private void ApplyFilterAndBind()
    {
        dgUnits.Rows.Clear();
        var add = GridIcons.GetAddIcon();
        var edit = GridIcons.GetEditIcon();
        var del = GridIcons.GetDeleteIcon();

        // Matching upper-cases both sides, so it ignores case, and a null Name counts as empty;
        // for example "kg" matches code "KG" and "ilo" matches a name such as "Kilogram".
        string search = (txtSearch.Text?.Trim() ?? "");
        IEnumerable<MeasureUnit> filtered = _all;
        if (!string.IsNullOrEmpty(search))
        {
            string s = search.ToUpperInvariant();
            filtered = filtered.Where(u =>
                u.Code.ToUpperInvariant().Contains(s) ||
                (u.Name ?? "").ToUpperInvariant().Contains(s));
        }

        // The add row sits above the filtered rows and is never filtered out; its DBNull Id makes
        // GetIdFromGridRow return 0, which is how the click handler recognizes it.
        dgUnits.Rows.Add(DBNull.Value, "[Add new]", "", "", "", add, null);
        foreach (var u in filtered)
        {
            dgUnits.Rows.Add(
                u.UnitId,
                u.Code,
                u.Name,
                u.SortOrder,
                u.IsActive ? "Yes" : "No",
                edit,
                del);
        }
    }

    private async void dgUnits_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Column-header clicks arrive with row index -1.
        if (e.RowIndex < 0) return;
        var colName = dgUnits.Columns[e.ColumnIndex].Name;
        // Only the two action columns need write permission; clicks on any other column end here
        // with nothing done.
        if ((colName == ColEdit || colName == ColDelete) && !PermissionService.EnsureCanWrite("Units", this))
            return;
        if (colName == ColEdit)
        {
            // Id 0 means the add row, whose Edit cell opens the add dialog.
            if (GetIdFromGridRow(dgUnits.Rows[e.RowIndex]) == 0)
            {
                // Proposes a sort order one past the current count: with 5 units loaded, the
                // dialog starts at 6.
                using var dlg = new AddMeasureUnitForm("Add unit", "", "", _all.Count + 1, true);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    var row = new MeasureUnit
                    {
                        Code = dlg.UnitCode,
                        Name = dlg.UnitName,
                        SortOrder = dlg.SortOrder,
                        IsActive = dlg.Active,
                        CreatedDate = DateTime.Now,
                        LastUpdated = DateTime.Now
                    };
                    await AppServices.MeasureUnitRepository.InsertAsync(row);
                    // Clearing the search makes the new unit visible; if text was present, this
                    // also fires TextChanged and rebinds the old list once before the reload
                    // rebinds again.
                    txtSearch.Clear();
                    _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
                    ApplyFilterAndBind();
                }
            }
            else
            {
                int id = GetIdFromGridRow(dgUnits.Rows[e.RowIndex]);
                if (id == 0) return;
                MeasureUnit? current = _all.FirstOrDefault(x => x.UnitId == id);
                // A unit missing from _all leaves the click with no effect.
                if (current == null) return;
                using var dlg = new AddMeasureUnitForm("Edit unit", current.Code, current.Name, current.SortOrder, current.IsActive);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    current.Code = dlg.UnitCode;
                    current.Name = dlg.UnitName;
                    current.SortOrder = dlg.SortOrder;
                    current.IsActive = dlg.Active;
                    await AppServices.MeasureUnitRepository.UpdateAsync(current);
                    _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
                    ApplyFilterAndBind();
                }
            }
        }
        else if (colName == ColDelete)
        {
            int id = GetIdFromGridRow(dgUnits.Rows[e.RowIndex]);
            if (id == 0) return;
            // Deleting does not remove the unit; it only marks it inactive once the user confirms.
            if (MessageBox.Show(
                    "Deactivate this unit? (Existing products keep their stored unit code.)",
                    "Confirm",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            await AppServices.MeasureUnitRepository.SetActiveAsync(id, false);
            _all = await AppServices.MeasureUnitRepository.GetAllOrderedAsync();
            ApplyFilterAndBind();
        }
    }

    private static int GetIdFromGridRow(DataGridViewRow row)
    {
        object? v = row.Cells["UnitId"].Value;
        // Ids boxed as int or long are read; anything else, including DBNull on the add row, gives
        // 0.
        if (v is int intValue)
            return intValue;
        if (v is long longValue)
            return (int)longValue;
        return 0;
    }

    private void InitializeComponent()
    {
        pnlTop = new Panel();
        lblHint = new Label();
        lblSearch = new Label();
        txtSearch = new TextBox();
        dgUnits = new DataGridView();
        pnlTop.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgUnits).BeginInit();
        SuspendLayout();
        // 
        // pnlTop
        // 
        pnlTop.Dock = DockStyle.Top;
        pnlTop.Height = 76;
        pnlTop.Padding = new Padding(12, 10, 12, 10);
        pnlTop.BackColor = Color.FromArgb(250, 251, 252);
        // 
        // lblHint
        // 
        lblHint.AutoSize = true;
        lblHint.Location = new Point(12, 8);
        lblHint.Font = new Font("Segoe UI", 9.5F);
        lblHint.ForeColor = Color.FromArgb(70, 70, 70);
        lblHint.Text = "Maintain units of measure (KG, GMS, PCS, …). Product master uses these as a dropdown; Product.Unit stores the code.";
        // 
        // lblSearch
        // 
        lblSearch.Text = "Search:";
        lblSearch.AutoSize = true;
        lblSearch.Location = new Point(12, 44);
        // 
        // txtSearch
        // 
        txtSearch.Location = new Point(120, 40);
        txtSearch.Size = new Size(280, 28);
        pnlTop.Controls.Add(lblHint);
        pnlTop.Controls.Add(lblSearch);
        pnlTop.Controls.Add(txtSearch);
        // 
        // dgUnits
        // 
        dgUnits.Dock = DockStyle.Fill;
        dgUnits.AllowUserToAddRows = false;
        dgUnits.ReadOnly = true;
        dgUnits.RowHeadersVisible = false;
        dgUnits.BackgroundColor = Color.White;
        dgUnits.ColumnHeadersHeight = 32;
        dgUnits.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgUnits.CellClick += dgUnits_CellClick;
        // 
        // UnitsForm
        // 
        ClientSize = new Size(720, 420);
        Controls.Add(dgUnits);
        Controls.Add(pnlTop);
        Text = "Units of measure";
        StartPosition = FormStartPosition.CenterParent;
        Load += UnitsForm_Load;
        ((System.ComponentModel.ISupportInitialize)dgUnits).EndInit();
        ResumeLayout(false);
    }
}
