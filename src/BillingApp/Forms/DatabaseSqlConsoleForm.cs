/*
 * Runs the whole query box as a single command against the shop database. It shows the returned
 * rows in a grid, or the affected-row count when the command returns none. Execution happens off
 * the UI thread. The button and F5 both go through RunAsync, which disables the button while a run
 * is in progress and shows any exception as a message.
 */
using System.Data;
using BillingApp.Database;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Super Admin: runs one SQL statement on the shop database and shows the rows it returns, or its error.</summary>
public sealed class DatabaseSqlConsoleForm : Form
{
    private readonly TextBox _txtSql;
    private readonly Button _btnRun;
    private readonly DataGridView _grid;
    private readonly Label _lblStatus;

    public DatabaseSqlConsoleForm()
    {
        Text = "SQL Console";
        Width = 1100;
        Height = 700;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = BillingScreenTheme.PanelCard };
        header.Controls.Add(new Label
        {
            Text = "SQL console — runs on the shop database (F5 runs)",
            AutoSize = true,
            Location = new Point(16, 16),
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark
        });

        _txtSql = new TextBox
        {
            Dock = DockStyle.Top,
            Height = 150,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsTab = true,
            Font = new Font("Consolas", 10.5f)
        };

        _btnRun = new Button { Text = "Run (F5)", Width = 120, Height = 36 };
        _lblStatus = new Label { AutoSize = true, Padding = new Padding(12, 10, 0, 0), ForeColor = Color.FromArgb(70, 90, 120) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 6, 8, 4), WrapContents = false };
        bar.Controls.Add(_btnRun);
        bar.Controls.Add(_lblStatus);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells
        };

        Controls.Add(_grid);
        Controls.Add(bar);
        Controls.Add(_txtSql);
        // Controls are added Fill first and header last. The last added docks first, so from the
        // top the screen shows header, SQL box, button bar, then grid.
        Controls.Add(header);

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
        ManagementScreenTheme.StylePrimaryButton(_btnRun);
        ManagementScreenTheme.StyleGrid(_grid);

        _btnRun.Click += async (_, _) => await RunAsync();
        // KeyPreview lets the form see F5 even while the SQL box has focus.
        KeyPreview = true;
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.F5) return;
            e.Handled = true;
            // A disabled button marks a run in progress, so F5 does nothing until that run ends.
            if (!_btnRun.Enabled) return;
            await RunAsync();
        };
    }

    private async Task RunAsync()
    {
        var sql = _txtSql.Text.Trim();
        // Blank or whitespace-only text does nothing, not even the permission check.
        if (sql.Length == 0)
            return;
        if (!PermissionService.EnsureCanWrite("DatabaseSqlConsole", this))
            return;

        _btnRun.Enabled = false;
        _lblStatus.Text = "Running…";
        try
        {
            // Execute runs on a thread-pool thread. Binding and status updates happen after the
            // await, back on the UI thread.
            var (table, affected) = await Task.Run(() => Execute(sql));
            _grid.DataSource = table;
            // A returned table means the command produced columns, so its row count is shown.
            // Otherwise the affected count is shown, for example "3 row(s) affected".
            _lblStatus.Text = table != null ? $"{table.Rows.Count} row(s)" : $"{affected} row(s) affected";
        }
        catch (Exception ex)
        {
            // The previous result is cleared so the grid never shows old rows beside an error.
            _grid.DataSource = null;
            _lblStatus.Text = "Error";
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _btnRun.Enabled = true;
        }
    }

    private static (DataTable? Table, int Affected) Execute(string sql)
    {
        // The connection, command and reader are disposed when the method returns, after the table
        // has loaded every row.
        using var conn = DbProvider.OpenRawMariaDb();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        // A reader with no columns comes from a statement with no result set, such as an UPDATE.
        // Its RecordsAffected is the count reported.
        if (reader.FieldCount == 0)
            return (null, reader.RecordsAffected);
        var table = new DataTable();
        // DataTable.Load reads the first result set into memory.
        table.Load(reader);
        return (table, 0);
    }
}
