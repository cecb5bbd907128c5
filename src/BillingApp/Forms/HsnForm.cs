/*
 * Maintains HSN codes with their CGST, SGST and IGST percentages in one grid. All rows are loaded
 * into _all, filtered in memory by the search box, and shown under a fixed "[Add new]" row. Clicks
 * in the edit column open the add/edit dialog, and clicks in the delete column delete after a
 * confirm. After each insert, update or delete, the full list is read again and the grid rebuilt,
 * so the grid then matches the repository.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System.Drawing;
using System.Windows.Forms;

namespace BillingApp.Forms;

public class HsnForm : Form
{
    private const string ColEdit = "ColEdit";
    private const string ColDelete = "ColDelete";

    private Panel pnlTop = null!;
    private Label lblHint = null!;
    private Label lblSearch = null!;
    private TextBox txtSearch = null!;
    private DataGridView dgHsn = null!;

    /// <summary>
    /// In-memory copy of every code from the repository. The search filter reads from this copy,
    /// not the database.
    /// </summary>
    private List<HsnCode> _all = [];

    public HsnForm()
    {
        // InitializeComponent must run first, because it creates the grid and search box that the
        // next lines configure and subscribe to.
        InitializeComponent();
        UITheme.ApplyForm(this);
        SetupGridColumns();
        txtSearch.TextChanged += (_, _) => ApplyFilterAndBind();
        ManagementScreenTheme.Apply(this);
    }

    private void SetupGridColumns()
    {
        dgHsn.Columns.Clear();
        dgHsn.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgHsn.Columns.Add(new DataGridViewTextBoxColumn { Name = "HsnId", HeaderText = "Id", Visible = false });
        dgHsn.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "HSN code", ReadOnly = true, FillWeight = 80 });
        dgHsn.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Description", ReadOnly = true, FillWeight = 160 });
        dgHsn.Columns.Add(new DataGridViewTextBoxColumn { Name = "CgstPercent", HeaderText = "CGST %", ReadOnly = true, FillWeight = 50 });
        dgHsn.Columns.Add(new DataGridViewTextBoxColumn { Name = "SgstPercent", HeaderText = "SGST %", ReadOnly = true, FillWeight = 50 });
        dgHsn.Columns.Add(new DataGridViewTextBoxColumn { Name = "IgstPercent", HeaderText = "IGST %", ReadOnly = true, FillWeight = 50 });
        dgHsn.Columns.Add(new DataGridViewImageColumn { Name = ColEdit, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
        dgHsn.Columns.Add(new DataGridViewImageColumn { Name = ColDelete, HeaderText = "", Width = 40, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
    }

    private async void HsnForm_Load(object? sender, EventArgs e)
    {
        // Write permission is applied to the grid before the rows are loaded.
        PermissionService.ApplyWriteUi("Hsn", dgHsn);
        _all = await AppServices.HsnCodeRepository.GetAllOrderedAsync();
        ApplyFilterAndBind();
    }

    private void ApplyFilterAndBind()
    {
        dgHsn.Rows.Clear();
        var add = GridIcons.GetAddIcon();
        var edit = GridIcons.GetEditIcon();
        var del = GridIcons.GetDeleteIcon();

        // Search is case-insensitive and matches anywhere in the code or description: "ab" finds
        // code "12AB".
        string search = (txtSearch.Text?.Trim() ?? "");
        IEnumerable<HsnCode> filtered = _all;
        if (!string.IsNullOrEmpty(search))
        {
            string s = search.ToUpperInvariant();
            filtered = filtered.Where(h =>
                h.Code.ToUpperInvariant().Contains(s) ||
                (h.Description ?? "").ToUpperInvariant().Contains(s));
        }

        // The add row stays first whatever the search. Its id cell is DBNull, its edit cell holds
        // the add icon, and its delete cell is empty.
        dgHsn.Rows.Add(DBNull.Value, "[Add new]", "", "", "", "", add, null);
        foreach (var h in filtered)
        {
            dgHsn.Rows.Add(
                h.HsnId,
                h.Code,
                h.Description ?? "",
                h.CgstPercent.ToString("0.##"),
                h.SgstPercent.ToString("0.##"),
                h.IgstPercent.ToString("0.##"),
                edit,
                del);
        }
    }

    private async void dgHsn_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks arrive with row index -1 and are ignored.
        if (e.RowIndex < 0) return;
        var colName = dgHsn.Columns[e.ColumnIndex].Name;
        // Permission is checked only for the icon columns. Clicks elsewhere just select the row.
        if ((colName == ColEdit || colName == ColDelete) && !PermissionService.EnsureCanWrite("Hsn", this))
            return;
        if (colName == ColEdit)
        {
            HsnCode? current = null;
            // The add row has no numeric id, so it yields 0 and leaves current null, which opens
            // the dialog in Add mode.
            if (GetIdFromGridRow(dgHsn.Rows[e.RowIndex]) > 0)
            {
                int id = GetIdFromGridRow(dgHsn.Rows[e.RowIndex]);
                current = _all.FirstOrDefault(x => x.HsnId == id);
                // A row whose id is no longer in _all is ignored.
                if (current == null) return;
            }
            using var dlg = current == null
                ? new AddHsnForm("Add HSN")
                : new AddHsnForm("Edit HSN", current.Code, current.Description, current.CgstPercent, current.SgstPercent, current.IgstPercent);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // The duplicate check gets the new code and the edited row's id, or 0 when adding. Any
            // match it returns stops the save.
            var taken = await AppServices.HsnCodeRepository.FindByCodeAsync(dlg.HsnCodeValue, current?.HsnId ?? 0);
            if (taken != null)
            {
                MessageBox.Show($"HSN code '{dlg.HsnCodeValue}' already exists.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A new code starts active with its creation time. An existing one is changed in place
            // on the cached object before the update call.
            var row = current ?? new HsnCode { IsActive = true, CreatedDate = DateTime.Now };
            row.Code = dlg.HsnCodeValue;
            row.Description = dlg.Description;
            row.CgstPercent = dlg.CgstPercent;
            row.SgstPercent = dlg.SgstPercent;
            row.IgstPercent = dlg.IgstPercent;
            row.LastUpdated = DateTime.Now;
            if (current == null)
            {
                await AppServices.HsnCodeRepository.InsertAsync(row);
                // Clearing the search keeps the new code from being hidden by the filter. The text
                // change rebinds with the old list, and the reload below rebinds again.
                txtSearch.Clear();
            }
            else
                await AppServices.HsnCodeRepository.UpdateAsync(row);
            _all = await AppServices.HsnCodeRepository.GetAllOrderedAsync();
            ApplyFilterAndBind();
        }
        else if (colName == ColDelete)
        {
            int id = GetIdFromGridRow(dgHsn.Rows[e.RowIndex]);
            // The add row gives id 0 and has no delete icon, so a click there does nothing.
            if (id == 0) return;
            if (MessageBox.Show(
                    "Delete this HSN code? (Existing products keep their stored HSN code and GST %.)",
                    "Confirm",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            await AppServices.HsnCodeRepository.DeleteAsync(id);
            _all = await AppServices.HsnCodeRepository.GetAllOrderedAsync();
            ApplyFilterAndBind();
        }
    }

    private static int GetIdFromGridRow(DataGridViewRow row)
    {
        object? v = row.Cells["HsnId"].Value;
        // The id may arrive as int or long. DBNull or any other value gives 0, which callers treat
        // as the add row.
        if (v is int intValue)
            return intValue;
        if (v is long longValue)
            return (int)longValue;
        return 0;
    }

    /// <summary>
    /// Builds the search panel and grid in code and wires the grid's CellClick and the form's Load.
    /// The grid is docked Fill and added before the Top panel, so it fills the space below the
    /// panel.
    /// </summary>
    private void InitializeComponent()
    {
        pnlTop = new Panel();
        lblHint = new Label();
        lblSearch = new Label();
        txtSearch = new TextBox();
        dgHsn = new DataGridView();
        pnlTop.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgHsn).BeginInit();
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
        lblHint.Text = "Maintain HSN codes with CGST / SGST / IGST %. Product master suggests these; choosing one fills the product's GST.";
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
        // dgHsn
        // 
        dgHsn.Dock = DockStyle.Fill;
        dgHsn.AllowUserToAddRows = false;
        dgHsn.ReadOnly = true;
        dgHsn.RowHeadersVisible = false;
        dgHsn.BackgroundColor = Color.White;
        dgHsn.ColumnHeadersHeight = 32;
        dgHsn.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgHsn.CellClick += dgHsn_CellClick;
        // 
        // HsnForm
        // 
        ClientSize = new Size(820, 440);
        Controls.Add(dgHsn);
        Controls.Add(pnlTop);
        Text = "HSN %";
        StartPosition = FormStartPosition.CenterParent;
        Load += HsnForm_Load;
        ((System.ComponentModel.ISupportInitialize)dgHsn).EndInit();
        ResumeLayout(false);
    }
}
