/*
 * Lets the user choose which product grid columns show and what their headers say. On Load, one
 * row is added for each spec in ProductMasterGridColumnSettings.Columns, filled from the saved
 * layout. SaveAsync builds a new ColumnLayout from the rows and saves it. The hidden Key cell ties
 * each row to its spec.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Super Admin: which Products / Stock availability grid columns show, and their header captions.</summary>
public sealed class ProductMasterColumnsForm : Form
{
    private readonly DataGridView _grid = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnCancel = new();

    public ProductMasterColumnsForm()
    {
        Text = "Product list columns";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 560);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        var lblHint = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(12, 8, 12, 4),
            Text = "Tick the columns to show and type the header text for each (Products and Stock availability).",
            ForeColor = BillingScreenTheme.TextDark,
        };

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Holds the spec key. SaveAsync uses it to key the Visible and Captions dictionaries, and
        // it skips rows where it is empty.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Key", Visible = false });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Show", HeaderText = "Show", FillWeight = 40 });
        // Shows the built-in caption for reference only. It is read-only and not saved.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Default", HeaderText = "Column", ReadOnly = true, FillWeight = 120 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Caption", HeaderText = "Header text", FillWeight = 160 });
        ManagementScreenTheme.StyleGrid(_grid);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        _btnCancel.Text = "Cancel";
        _btnCancel.Size = new Size(100, 38);
        // Positions come from ClientSize, so ClientSize must be set before this line. Save sits
        // 120 px to the left of Cancel.
        _btnCancel.Location = new Point(ClientSize.Width - 116, 11);
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnSave.Text = "Save";
        _btnSave.Size = new Size(110, 38);
        _btnSave.Location = new Point(_btnCancel.Left - 120, 11);
        // Save has no DialogResult, so the dialog stays open until SaveAsync finishes and sets OK
        // itself.
        _btnSave.Click += async (_, _) => await SaveAsync();
        ManagementScreenTheme.StylePrimaryButton(_btnSave);
        ManagementScreenTheme.StyleSecondaryButton(_btnCancel);
        footer.Controls.Add(_btnSave);
        footer.Controls.Add(_btnCancel);

        // Docked controls added last are laid out first, so the hint and footer claim their strips
        // and the Fill grid gets the space left over.
        Controls.Add(_grid);
        Controls.Add(footer);
        Controls.Add(lblHint);
        CancelButton = _btnCancel;

        Load += async (_, _) =>
        {
            // The grid stays empty until the saved layout has loaded.
            var layout = await ProductMasterGridColumnSettings.LoadAsync();
            foreach (var spec in ProductMasterGridColumnSettings.Columns)
            {
                _grid.Rows.Add(
                    spec.Key,
                    ProductMasterGridColumnSettings.IsVisible(layout, spec.Key),
                    spec.DefaultCaption,
                    ProductMasterGridColumnSettings.GetCaption(layout, spec.Key));
            }
        };
    }

    private async Task SaveAsync()
    {
        // Commits the cell being edited, so a checkbox just ticked or a caption just typed is
        // included in the save.
        _grid.EndEdit();
        var layout = new ProductMasterGridColumnSettings.ColumnLayout();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var key = row.Cells["Key"].Value as string;
            if (string.IsNullOrEmpty(key)) continue;
            // A cell whose value is null or unset counts as not shown.
            layout.Visible[key] = row.Cells["Show"].Value is true;
            // A blank or cleared caption is saved as an empty string after trimming.
            layout.Captions[key] = (row.Cells["Caption"].Value as string ?? "").Trim();
        }

        // Blocks a second click while the save runs. The finally block turns the button back on
        // even if the save throws, and in that case the code below does not run and the dialog
        // stays open.
        _btnSave.Enabled = false;
        try
        {
            await ProductMasterGridColumnSettings.SaveAsync(layout);
        }
        finally
        {
            _btnSave.Enabled = true;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
