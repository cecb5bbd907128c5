/*
 * Lists saved day closings from the day-closing service in a read-only grid and opens the closing
 * editor either for today or for the selected row's business date. Both paths go through
 * OpenClosingAsync, which shows the editor as a modal dialog and reloads the grid only when the
 * editor returns OK. The grid first loads on Load, after the write permission has been applied to
 * the close button, and loads again on Refresh. Columns bind by DayClosing property names, so the
 * rows the service returns must expose those properties.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Saved day closings, newest first; closes today or opens a selected day for editing.</summary>
public class DayClosingReportForm : Form
{
    private readonly User _user;
    private readonly DataGridView _dg;

    public DayClosingReportForm(User user)
    {
        _user = user;
        Text = "Day closing";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1180;
        Height = 720;
        UITheme.ApplyForm(this);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, WrapContents = false, Padding = new Padding(16, 10, 16, 6), BackColor = UITheme.PanelBackColor };
        var btnClose = new Button { Text = "Close day", Width = 140, Height = 36 };
        var btnEdit = new Button { Text = "Open selected", Width = 150, Height = 36 };
        var btnRefresh = new Button { Text = "Refresh", Width = 110, Height = 36 };
        UITheme.ApplySuccessButton(btnClose);
        UITheme.ApplyStandardButton(btnEdit);
        UITheme.ApplyStandardButton(btnRefresh);
        // Passes the local date with no time part; the editor gets the same arguments here as for
        // an older day picked from the grid, apart from the date.
        btnClose.Click += async (_, _) => await OpenClosingAsync(DateTime.Today);
        btnEdit.Click += async (_, _) =>
        {
            // CurrentRow is null on an empty grid, which falls to the warning. DataBoundItem is
            // the bound DayClosing itself, so the date comes from the data and not from the
            // formatted cell text.
            if (_dg.CurrentRow?.DataBoundItem is DayClosing row)
                await OpenClosingAsync(row.BusinessDate);
            else
                MessageBox.Show("Select a day closing.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        btnRefresh.Click += async (_, _) => await LoadGridAsync();
        bar.Controls.AddRange(new Control[] { btnClose, btnEdit, btnRefresh });

        // Turning off column generation means only the columns added below appear, in that order.
        // With full-row selection a double click anywhere on a row identifies one closing.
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
        // With Fill sizing, FillWeight is relative: the weights below add up to 1065, so Date gets
        // 80/1065, about 7.5% of the grid width.
        AddColumn(nameof(DayClosing.BusinessDate), "Date", 80, "dd-MM-yyyy");
        AddColumn(nameof(DayClosing.TotalBills), "Bills", 45, null);
        AddColumn(nameof(DayClosing.TotalSales), "Total sales", 80, "N2");
        AddColumn(nameof(DayClosing.CashSales), "Cash", 70, "N2");
        AddColumn(nameof(DayClosing.CardSales), "Card", 70, "N2");
        AddColumn(nameof(DayClosing.UpiSales), "UPI", 70, "N2");
        AddColumn(nameof(DayClosing.CreditSales), "Credit", 70, "N2");
        AddColumn(nameof(DayClosing.OpeningBalance), "Opening", 70, "N2");
        AddColumn(nameof(DayClosing.ExpectedCash), "Expected cash", 80, "N2");
        AddColumn(nameof(DayClosing.CashInHand), "Cash in hand", 80, "N2");
        AddColumn(nameof(DayClosing.CashDifference), "Difference", 75, "N2");
        AddColumn(nameof(DayClosing.ClosedByUsername), "Closed by", 70, null);
        AddColumn(nameof(DayClosing.ClosedAt), "Closed at", 95, "dd-MM-yyyy HH:mm");
        AddColumn(nameof(DayClosing.ClosingNotes), "Notes", 110, null);
        // Reuses the button's handler through PerformClick, so the selection check and its warning
        // are shared. RowIndex -1 is the header row and is ignored.
        _dg.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) btnEdit.PerformClick(); };

        // The bar is added last, so it docks first at the top and the Fill grid takes only the
        // space left.
        Controls.Add(_dg);
        Controls.Add(bar);

        Load += async (_, _) =>
        {
            // Only the Close day button is gated by the DayClosing write permission; Open selected
            // stays available.
            PermissionService.ApplyWriteUi("DayClosing", null, btnClose);
            await LoadGridAsync();
        };

        ManagementScreenTheme.Apply(this);
    }

    /// <summary>
    /// A null format leaves the cell style untouched. Only N2 columns are right-aligned, so amounts
    /// line up; the date columns keep the default alignment.
    /// </summary>
    private void AddColumn(string property, string header, int weight, string? format)
    {
        var col = new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = weight };
        if (format != null)
        {
            col.DefaultCellStyle.Format = format;
            if (format == "N2")
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        _dg.Columns.Add(col);
    }

    private async Task LoadGridAsync()
    {
        // Assigning a new DataSource rebinds the whole grid, and the header styling is applied
        // again after each load.
        _dg.DataSource = await AppServices.DayClosingService.GetReportRowsAsync();
        UITheme.ApplyDataGridViewBoldHeaders(_dg);
    }

    private async Task OpenClosingAsync(DateTime date)
    {
        // The using statement disposes the dialog once ShowDialog returns. A cancelled editor
        // triggers no reload query.
        using var form = new DayClosingForm(_user, false, date);
        if (form.ShowDialog(this) == DialogResult.OK)
            await LoadGridAsync();
    }
}
