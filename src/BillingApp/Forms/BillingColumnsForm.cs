/*
 * Lets the user add, rename and remove the shared list of extra bill columns, shown in a read-only
 * grid. Each write button first passes a permission check, then calls the column store and hands
 * any error text to ApplyAsync. ApplyAsync either shows that error or reloads the store and
 * rebinds the grid. Clicking a row copies its label into the name box, so Rename acts on the
 * selected row with the edited text. When the form opens, the grid is filled only after the store
 * has been loaded.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Super Admin keeps the extra column names a bill can use (<see cref="BillingCustomColumns"/>). The billing
/// screen's Add column lists them; invoice design can print them.
/// </summary>
public sealed class BillingColumnsForm : Form
{
    private readonly TextBox _txtName = new() { Width = 280, MaxLength = 40 };
    private readonly Button _btnAdd = new() { Text = "Add", Width = 90, Height = 32 };
    private readonly Button _btnRename = new() { Text = "Rename", Width = 100, Height = 32 };
    private readonly Button _btnRemove = new() { Text = "Remove", Width = 100, Height = 32 };
    private readonly DataGridView _grid = new();

    public BillingColumnsForm()
    {
        Text = "Billing columns";
        Width = 820;
        Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        var top = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(12, 10, 12, 6), BackColor = BillingScreenTheme.PanelCard };
        top.Controls.Add(new Label
        {
            Text = "Extra columns for the billing grid. The billing screen's Add column shows this list; each bill keeps the values typed in them.",
            AutoSize = false,
            Location = new Point(12, 10),
            Size = new Size(760, 40)
        });
        var row = new FlowLayoutPanel { Location = new Point(12, 56), Size = new Size(760, 44), WrapContents = false };
        row.Controls.Add(new Label { Text = "Column name:", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        row.Controls.Add(_txtName);
        row.Controls.Add(_btnAdd);
        row.Controls.Add(_btnRename);
        row.Controls.Add(_btnRemove);
        top.Controls.Add(row);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Label", HeaderText = "Column" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shown", HeaderText = "On the billing grid", FillWeight = 40 });

        Controls.Add(_grid);
        // The Fill grid is added before the Top panel because docking lays out the last-added
        // control first. The panel claims its 110 pixels and the grid fills the rest.
        Controls.Add(top);

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
        ManagementScreenTheme.StylePrimaryButton(_btnAdd);
        ManagementScreenTheme.StyleSecondaryButton(_btnRename);
        ManagementScreenTheme.StyleDangerButton(_btnRemove);
        ManagementScreenTheme.StyleGrid(_grid);

        // Copies the clicked row's label into the box so the user can edit it and press Rename.
        // Add also reads this same box.
        _grid.CellClick += (_, _) =>
        {
            if (SelectedColumn() is { } c)
                _txtName.Text = c.Label;
        };
        _btnAdd.Click += async (_, _) =>
        {
            if (!PermissionService.EnsureCanWrite("BillingColumns", this)) return;
            // ApplyAsync treats a null result as success and any other text as a warning to show.
            await ApplyAsync(await BillingCustomColumns.AddAsync(_txtName.Text));
        };
        _btnRename.Click += async (_, _) =>
        {
            // Stops when the user may not write or when no row is selected, so a rename never runs
            // without a known column id.
            if (!PermissionService.EnsureCanWrite("BillingColumns", this) || SelectedColumn() is not { } c) return;
            await ApplyAsync(await BillingCustomColumns.RenameAsync(c.Id, _txtName.Text));
        };
        _btnRemove.Click += async (_, _) =>
        {
            if (!PermissionService.EnsureCanWrite("BillingColumns", this) || SelectedColumn() is not { } c) return;
            // Any answer other than Yes leaves the column in place.
            if (MessageBox.Show(this, $"Remove the column \"{c.Label}\"? Saved bills keep the values typed in it.", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            await BillingCustomColumns.RemoveAsync(c.Id);
            // RemoveAsync gives no error text here, so null is passed to take ApplyAsync's refresh
            // path.
            await ApplyAsync(null);
        };

        Load += async (_, _) =>
        {
            // The write buttons are handed to the permission service before the store loads and
            // the grid fills.
            PermissionService.ApplyWriteUi("BillingColumns", null, _btnAdd, _btnRename, _btnRemove);
            await BillingCustomColumns.EnsureLoadedAsync();
            Bind();
        };
    }

    private BillingCustomColumn? SelectedColumn()
    {
        // The hidden Id column holds each column's id, and that id is looked up again in the live
        // store. A null result means there is no current row or no column with that id.
        var id = _grid.CurrentRow?.Cells["Id"].Value as string;
        return BillingCustomColumns.All.FirstOrDefault(c => c.Id == id);
    }

    private async Task ApplyAsync(string? error)
    {
        if (error != null)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Reloads the store before rebinding so the grid shows what the write produced.
        await BillingCustomColumns.EnsureLoadedAsync();
        _txtName.Clear();
        Bind();
    }

    private void Bind()
    {
        // Rows are rebuilt from scratch each time. The third cell shows Yes or No from IsShown for
        // that id.
        _grid.Rows.Clear();
        foreach (var c in BillingCustomColumns.All)
            _grid.Rows.Add(c.Id, c.Label, BillingCustomColumns.IsShown(c.Id) ? "Yes" : "No");
    }
}
