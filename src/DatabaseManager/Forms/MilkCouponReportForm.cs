/*
 * Shows a coupon impact report. A filter strip holds a date range and a coupon type, a grid below
 * lists per-customer summary rows from the report repository, and a second grid lists the selected
 * customer's bills. On Load and on Refresh, coupon types are reloaded into the combo behind an
 * "[All]" entry before the report is queried; Search queries without reloading types. Each report
 * load binds the summary grid, selects the first row and fetches that customer's bills, and any
 * later change of summary row fetches bills again. Both queries read the date pickers at call
 * time, so if the dates are edited without pressing Search, the bill grid can use a different
 * range than the summary it sits above.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Coupon impact report: per customer bill mix (coupon / invoice / other) and full bill history to drill down.
/// </summary>
public class MilkCouponReportForm : Form
{
    /// <summary>
    /// Both pickers start at today and only their date part is ever used; they are read again on
    /// every query rather than cached.
    /// </summary>
    private readonly DateTimePicker _dtFrom;
    private readonly DateTimePicker _dtTo;
    /// <summary>
    /// Bound to the coupon type list with a leading "[All]" entry whose id is 0, which
    /// SelectedCouponTypeId turns into a null filter.
    /// </summary>
    private readonly ComboBox _cmbCouponType;
    private readonly Button _btnSearch;
    private readonly Button _btnRefresh;
    /// <summary>
    /// Its current row decides which customer's bills are shown in _dgInvoices.
    /// </summary>
    private readonly DataGridView _dgSummaries;
    private readonly DataGridView _dgInvoices;

    public MilkCouponReportForm()
    {
        Text = "Coupons impact report";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1180;
        Height = 820;
        UITheme.ApplyForm(this);

        var panel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 124,
            Padding = new Padding(24, 10, 24, 8),
            BackColor = UITheme.PanelBackColor
        };

        var filters = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 2,
            Padding = new Padding(40, 0, 0, 0),
            AutoSize = false
        };
        // Row 0 holds From label, from picker, To label, to picker, coupon label and the combo,
        // which takes all remaining width; row 1 holds the button row.
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));

        var lblFrom = AlignLabel("From:");
        var lblTo = AlignLabel("To:");
        var lblCoupon = AlignLabel("Coupon type:");

        _dtFrom = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Margin = new Padding(4, 4, 16, 0) };
        _dtTo = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Value = DateTime.Today, Margin = new Padding(4, 4, 16, 0) };
        _cmbCouponType = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(4, 4, 0, 0)
        };

        filters.Controls.Add(lblFrom, 0, 0);
        filters.Controls.Add(_dtFrom, 1, 0);
        filters.Controls.Add(lblTo, 2, 0);
        filters.Controls.Add(_dtTo, 3, 0);
        filters.Controls.Add(lblCoupon, 4, 0);
        filters.Controls.Add(_cmbCouponType, 5, 0);

        var buttonRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 0),
            Margin = new Padding(0)
        };

        _btnSearch = new Button { Text = "Search", Width = 140, Height = 34 };
        UITheme.ApplyPrimaryButton(_btnSearch);
        // Search re-runs the report with the current filters and keeps the coupon type list and
        // its selection as they are.
        _btnSearch.Click += async (_, _) => await LoadReportAsync();

        _btnRefresh = new Button { Text = "Refresh", Width = 120, Height = 34 };
        UITheme.ApplyStandardButton(_btnRefresh);
        // Refresh fetches the coupon types again, which resets the combo to "[All]" before the
        // report reloads.
        _btnRefresh.Click += async (_, _) => await ReloadFiltersAndReportAsync();

        var btnCoupons = new Button { Text = "Coupon types", Width = 150, Height = 34 };
        UITheme.ApplyStandardButton(btnCoupons);
        // The dialog result is ignored and the report is not reloaded when these dialogs close;
        // Refresh is what picks up changes made in them.
        btnCoupons.Click += (_, _) => new MilkCouponTypeForm().ShowDialog(this);

        var btnIssue = new Button { Text = "Issue coupon", Width = 140, Height = 34 };
        UITheme.ApplyStandardButton(btnIssue);
        btnIssue.Click += (_, _) => new MilkCouponIssueForm().ShowDialog(this);

        var btnDeliveries = new Button { Text = "Deliveries", Width = 140, Height = 34 };
        UITheme.ApplyStandardButton(btnDeliveries);
        btnDeliveries.Click += (_, _) => new MilkCouponDeliveryForm().ShowDialog(this);

        var btnBills = new Button { Text = "Store bills", Width = 140, Height = 34 };
        UITheme.ApplyStandardButton(btnBills);
        btnBills.Click += (_, _) => new CouponCustomerBillsForm().ShowDialog(this);

        buttonRow.Controls.AddRange(new Control[] { _btnSearch, _btnRefresh, btnCoupons, btnIssue, btnDeliveries, btnBills });
        filters.Controls.Add(buttonRow, 0, 1);
        // Spanning all six columns gives the buttons the full width of the second row instead of
        // the 72 px first column.
        filters.SetColumnSpan(buttonRow, 6);

        panel.Controls.Add(filters);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Panel1MinSize = 100,
            Panel2MinSize = 100
        };

        _dgSummaries = new DataGridView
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
        SetupSummaryColumns();
        // Every change of the selected summary row triggers a new bill history query for that
        // row's customer.
        _dgSummaries.SelectionChanged += async (_, _) => await LoadInvoicesForSelectedAsync();

        _dgInvoices = new DataGridView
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
        SetupInvoiceColumns();

        // The bill history sits in the top pane and the customer summaries in the bottom pane.
        split.Panel1.Controls.Add(_dgInvoices);
        split.Panel2.Controls.Add(_dgSummaries);

        // WinForms docks controls in reverse order of addition, so the top panel, added last,
        // claims its 124 px strip first and the split fills what is left instead of sliding under
        // it.
        Controls.Add(split);
        Controls.Add(panel);
        // Gives the top pane, the bill history, about 320 px of the split's height; both panes
        // keep at least 100 px.
        split.SplitterDistance = 320;

        ManagementScreenTheme.Apply(this);
        // The first load runs when the form loads, filling the coupon combo and then the report.
        Load += async (_, _) => await ReloadFiltersAndReportAsync();
    }

    /// <summary>
    /// Builds a right-aligned bold label that fills its cell, so its text sits against the control
    /// in the next column.
    /// </summary>
    private static Label AlignLabel(string text) => new()
    {
        Text = text,
        TextAlign = ContentAlignment.MiddleRight,
        Dock = DockStyle.Fill,
        AutoSize = false,
        Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        ForeColor = Color.FromArgb(60, 60, 60),
        Margin = new Padding(0, 4, 10, 0)
    };

    /// <summary>
    /// Returns a new style on each call, so no two columns share one instance; "N2" shows two
    /// decimals with group separators, e.g. 1234.5 shows as 1,234.50 under a culture using comma
    /// grouping.
    /// </summary>
    private static DataGridViewCellStyle MoneyStyle() => new()
    {
        Alignment = DataGridViewContentAlignment.MiddleRight,
        Format = "N2"
    };

    /// <summary>
    /// With AutoGenerateColumns off, only these ten columns appear; each DataPropertyName has to
    /// match a property of the rows returned by GetCouponImpactAsync to get a value.
    /// </summary>
    private void SetupSummaryColumns()
    {
        _dgSummaries.Columns.Clear();
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Customer", DataPropertyName = "CustomerName", FillWeight = 120, MinimumWidth = 100 });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Active coupons", DataPropertyName = "ActiveCouponCount", FillWeight = 70, MinimumWidth = 60 });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Deliveries", DataPropertyName = "MilkPacketsDelivered", FillWeight = 70, MinimumWidth = 60 });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Coupon revenue", DataPropertyName = "MilkRevenue", FillWeight = 85, MinimumWidth = 70, DefaultCellStyle = MoneyStyle() });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Bills count", DataPropertyName = "TotalInvoicesCount", FillWeight = 65, MinimumWidth = 55 });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Bills final", DataPropertyName = "TotalInvoicesFinalAmount", FillWeight = 85, MinimumWidth = 70, DefaultCellStyle = MoneyStyle() });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Bills paid", DataPropertyName = "TotalInvoicesActualPaid", FillWeight = 85, MinimumWidth = 70, DefaultCellStyle = MoneyStyle() });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Other bills #", DataPropertyName = "OtherProductsInvoicesCount", FillWeight = 70, MinimumWidth = 60 });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Other sales", DataPropertyName = "OtherProductsSales", FillWeight = 85, MinimumWidth = 70, DefaultCellStyle = MoneyStyle() });
        _dgSummaries.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total earned", DataPropertyName = "TotalEarned", FillWeight = 90, MinimumWidth = 75, DefaultCellStyle = MoneyStyle() });
    }

    private void SetupInvoiceColumns()
    {
        _dgInvoices.Columns.Clear();
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Bill #", DataPropertyName = "InvoiceNumber", FillWeight = 80, MinimumWidth = 70 });
        // "g" shows the general date with short time, so the time of each bill stays visible.
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", DataPropertyName = "CreatedDate", FillWeight = 100, MinimumWidth = 90, DefaultCellStyle = new DataGridViewCellStyle { Format = "g" } });
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", DataPropertyName = "TotalAmount", FillWeight = 75, MinimumWidth = 65, DefaultCellStyle = MoneyStyle() });
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Discount", DataPropertyName = "DiscountAmount", FillWeight = 75, MinimumWidth = 65, DefaultCellStyle = MoneyStyle() });
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Final", DataPropertyName = "FinalAmount", FillWeight = 75, MinimumWidth = 65, DefaultCellStyle = MoneyStyle() });
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Paid", DataPropertyName = "ActualPaid", FillWeight = 75, MinimumWidth = 65, DefaultCellStyle = MoneyStyle() });
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Balance", DataPropertyName = "BalanceAmount", FillWeight = 75, MinimumWidth = 65, DefaultCellStyle = MoneyStyle() });
        // These check box columns display the boolean IsCredit and HasSpecialPrice values as
        // ticks.
        _dgInvoices.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Credit", DataPropertyName = "IsCredit", FillWeight = 55, MinimumWidth = 50 });
        _dgInvoices.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = "Status", FillWeight = 70, MinimumWidth = 60 });
        _dgInvoices.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Special price", DataPropertyName = "HasSpecialPrice", FillWeight = 65, MinimumWidth = 55 });
    }

    /// <summary>
    /// Rebuilds the coupon filter list from the repository and then runs the report, so the report
    /// always uses the freshly reset "[All]" filter.
    /// </summary>
    private async Task ReloadFiltersAndReportAsync()
    {
        var types = await AppServices.MilkCouponTypeRepository.GetAllAsync();
        // The id 0 entry stands for no coupon filter and is always placed first.
        var withAll = new List<MilkCouponType>
        {
            new() { CouponTypeId = 0, Name = "[All]" }
        };
        withAll.AddRange(types);
        // The members are set before SelectedValue, so the value 0 can be matched to the "[All]"
        // entry; any earlier coupon choice is dropped.
        _cmbCouponType.DataSource = withAll;
        _cmbCouponType.DisplayMember = "Name";
        _cmbCouponType.ValueMember = "CouponTypeId";
        _cmbCouponType.SelectedValue = 0;
        await LoadReportAsync();
    }

    /// <summary>
    /// Maps the combo to the repository filter. A type with id 3 gives 3, while "[All]" (0) or an
    /// empty combo gives null.
    /// </summary>
    private int? SelectedCouponTypeId()
    {
        if (_cmbCouponType.SelectedValue == null)
        {
            return null;
        }

        var id = Convert.ToInt32(_cmbCouponType.SelectedValue);
        return id > 0 ? id : null;
    }

    private async Task LoadReportAsync()
    {
        // The time of day is dropped from both ends; with the defaults, from and to are both
        // today's date.
        var from = _dtFrom.Value.Date;
        var to = _dtTo.Value.Date;
        int? couponTypeId = SelectedCouponTypeId();

        // A null couponTypeId means the repository is asked for all coupon types.
        var list = await AppServices.MilkCouponReportRepository.GetCouponImpactAsync(from, to, couponTypeId);
        _dgSummaries.DataSource = list;
        UITheme.ApplyDataGridViewBoldHeaders(_dgSummaries);

        // An empty result clears the bill grid, so no bills from a previously selected customer
        // remain.
        if (_dgSummaries.Rows.Count > 0)
        {
            _dgSummaries.ClearSelection();
            // The explicit call loads bills after binding; that method reads CurrentRow, not the
            // highlighted selection, so which customer it uses depends on the grid's current cell.
            _dgSummaries.Rows[0].Selected = true;
            await LoadInvoicesForSelectedAsync();
        }
        else
        {
            _dgInvoices.DataSource = null;
        }
    }

    private async Task LoadInvoicesForSelectedAsync()
    {
        // Leaves the bill grid unchanged when there is no current row or its bound item is not an
        // impact row.
        if (_dgSummaries.CurrentRow?.DataBoundItem is not MilkCouponImpactRow row)
        {
            return;
        }

        // The dates are read from the pickers again here, not taken from the last report run.
        var from = _dtFrom.Value.Date;
        var to = _dtTo.Value.Date;
        // Bills are fetched by the row's CustomerId over the same from/to dates, so switching rows
        // always issues a new repository query.
        var invoices = await AppServices.MilkCouponReportRepository.GetCustomerInvoiceHistoryAsync(row.CustomerId, from, to);
        _dgInvoices.DataSource = invoices;
        UITheme.ApplyDataGridViewBoldHeaders(_dgInvoices);
    }
}
