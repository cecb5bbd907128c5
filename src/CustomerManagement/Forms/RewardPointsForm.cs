/*
 * Builds a two-tab reward points screen: a Balance tab showing one chosen customer's point
 * balance, and an activity tab listing reward history entries filtered by date range, customer and
 * earn/redeem type, paged in memory. The constructor runs InitializeComponent first, which creates
 * a hidden earn-rule group and hooks the Load handler, then InitializeRewardPointsUi resizes the
 * form and builds the tabs. On Load the customer list is fetched once and feeds both customer
 * combos, then balance and history are refreshed. History is fetched whole into _historyRows, and
 * the paging controls only re-slice that list through BindHistoryPage. SaveEarnRuleAsync is a
 * static helper that turns one amount into three app settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public class RewardPointsForm : Form
    {
        private ComboBox _cmbCustomer;
        private Label _lblBalance;
        private TabControl _tabs;
        private DataGridView _dgvHistory;
        private DateTimePicker _dtpFrom;
        private DateTimePicker _dtpTo;
        private ComboBox _cmbHistCustomer;
        private ComboBox _cmbEntryFilter;
        private Button _btnRefreshHistory;
        private Panel _pnlHistoryPaging;
        private NumericUpDown _numHistoryPageSize;
        private Label _lblHistoryPageInfo;
        private Button _btnHistoryPrev;
        private Button _btnHistoryNext;
        /// <summary>
        /// Zero-based index of the history page on screen; BindHistoryPage clamps it into
        /// 0.._historyTotalPages - 1 before slicing.
        /// </summary>
        private int _historyPageIndex;
        private GroupBox grpRewards;
        private Label lblPoints;
        private NumericUpDown numPointsPerHundred;
        private Button btnSave;
        /// <summary>
        /// Rows per history page; starts at 10 and seeds _numHistoryPageSize, whose 5..100 range
        /// keeps it from ever being zero.
        /// </summary>
        private int _historyPageSize = 10;
        /// <summary>
        /// Recomputed by every BindHistoryPage call and read by the Next button guard, so it always
        /// matches the last bound _historyRows.
        /// </summary>
        private int _historyTotalPages = 1;
        /// <summary>
        /// Full filtered result of the last history query; paging slices this list in memory and
        /// never re-queries. Starts empty so BindHistoryPage can run before any fetch.
        /// </summary>
        private List<CustomerRewardHistory> _historyRows = new List<CustomerRewardHistory>();

        public RewardPointsForm()
        {
            // InitializeComponent must run first: it creates grpRewards and the controls hidden
            // below, sets the small 468x160 size that the next call overrides, and attaches the
            // Load handler.
            InitializeComponent();
            InitializeRewardPointsUi();
        }

        private void InitializeRewardPointsUi()
        {
            // The earn-rule group and its controls stay created and wired to btnSave_Click, but
            // hidden, so the tabs are the only visible UI.
            grpRewards.Visible = false;
            numPointsPerHundred.Visible = false;
            btnSave.Visible = false;

            // Replaces the 468x160 client size set in InitializeComponent, which is why this
            // method has to run after it.
            ClientSize = new Size(980, 600);
            MinimumSize = new Size(820, 500);

            _tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F),
                Padding = new Point(12, 10)
            };

            var tabBalance = new TabPage("Balance");
            var tabActivity = new TabPage("History & redemptions");

            _cmbCustomer = new ComboBox
            {
                Location = new Point(24, 36),
                Size = new Size(420, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F)
            };
            // Every selection change, including the programmatic one in the Load handler, re-reads
            // the balance for the newly selected customer.
            _cmbCustomer.SelectedIndexChanged += async (s, e) => await RefreshBalanceForSelectedCustomerAsync();

            var lblCustomer = new Label
            {
                Text = "Customer:",
                Location = new Point(24, 12),
                AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60)
            };

            _lblBalance = new Label
            {
                Text = "Available Points: 0",
                Location = new Point(24, 82),
                AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };

            var lblHint = new Label
            {
                Text = "Configure earn/redeem rules in Settings. Use the Activity tab for earned vs redeemed audit.",
                Location = new Point(24, 120),
                Size = new Size(800, 40),
                ForeColor = Color.FromArgb(90, 90, 90)
            };

            tabBalance.Controls.Add(lblCustomer);
            tabBalance.Controls.Add(_cmbCustomer);
            tabBalance.Controls.Add(_lblBalance);
            tabBalance.Controls.Add(lblHint);

            _dtpFrom = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short };
            _dtpTo = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short };
            // Default history range is the last month up to today; only the date parts are sent to
            // the repository.
            _dtpFrom.Value = DateTime.Today.AddMonths(-1);
            _dtpTo.Value = DateTime.Today;

            _cmbEntryFilter = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // Item order matters: GetHistoryEntryTypeFilter maps index 1 to "Earn", 2 to "Redeem"
            // and anything else to no type filter.
            _cmbEntryFilter.Items.AddRange(new object[] { "All activity", "Points earned only", "Points redeemed only" });
            _cmbEntryFilter.SelectedIndex = 0;

            _cmbHistCustomer = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbHistCustomer.FormattingEnabled = true;
            _cmbHistCustomer.IntegralHeight = false;
            // The combo mixes a placeholder string with Customer objects, so display text comes
            // from this Format handler rather than DisplayMember.
            _cmbHistCustomer.Format += CmbHistCustomer_FormatDisplayText;

            _btnRefreshHistory = new Button();
            _btnRefreshHistory.Text = "Refresh";
            _btnRefreshHistory.Size = new Size(104, 40);
            _btnRefreshHistory.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            _btnRefreshHistory.TextAlign = ContentAlignment.MiddleCenter;
            _btnRefreshHistory.UseVisualStyleBackColor = true;
            // Refresh re-queries the repository with the current filter values and returns to the
            // first page.
            _btnRefreshHistory.Click += async (s, e) => await RefreshHistoryGridAsync();

            _dgvHistory = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeight = 34,
                RowTemplate = { Height = 26 },
                Font = new Font("Segoe UI", 9.75F)
            };
            _dgvHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "CreatedDate", HeaderText = "Date / time", FillWeight = 90 });
            _dgvHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "CustomerName", HeaderText = "Customer", FillWeight = 80 });
            var typeCol = new DataGridViewTextBoxColumn { Name = "EntryType", HeaderText = "Type", FillWeight = 45 };
            typeCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            typeCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _dgvHistory.Columns.Add(typeCol);
            var deltaCol = new DataGridViewTextBoxColumn { Name = "PointsDelta", HeaderText = "Points ±", FillWeight = 55 };
            deltaCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            deltaCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            _dgvHistory.Columns.Add(deltaCol);
            var balanceCol = new DataGridViewTextBoxColumn { Name = "BalanceAfter", HeaderText = "Balance after", FillWeight = 55 };
            balanceCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            balanceCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            _dgvHistory.Columns.Add(balanceCol);
            var invCol = new DataGridViewTextBoxColumn { Name = "InvoiceNumber", HeaderText = "Bill #", FillWeight = 50 };
            invCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            invCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            _dgvHistory.Columns.Add(invCol);
            _dgvHistory.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "Note", FillWeight = 100 });

            var filtersPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 2,
                Padding = new Padding(12, 10, 12, 10),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            };
            // Five columns: two fixed 188 px date columns, two percentage columns sharing the
            // remaining width 26:44 for the filter and customer combos, and a fixed 118 px column
            // for the Refresh button. Row 0 holds labels (28 px), row 1 the inputs (54 px).
            filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188F));
            filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188F));
            filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
            filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            filtersPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            filtersPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));

            var filterLabelFont = new Font("Segoe UI", 9F, FontStyle.Bold);
            filtersPanel.Controls.Add(new Label { Text = "From date", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = filterLabelFont, ForeColor = Color.FromArgb(60, 60, 60), Padding = new Padding(0, 0, 0, 6) }, 0, 0);
            filtersPanel.Controls.Add(new Label { Text = "To date", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = filterLabelFont, ForeColor = Color.FromArgb(60, 60, 60), Padding = new Padding(0, 0, 0, 6) }, 1, 0);
            filtersPanel.Controls.Add(new Label { Text = "Activity filter", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = filterLabelFont, ForeColor = Color.FromArgb(60, 60, 60), Padding = new Padding(0, 0, 0, 6) }, 2, 0);
            filtersPanel.Controls.Add(new Label { Text = "Customer", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = filterLabelFont, ForeColor = Color.FromArgb(60, 60, 60), Padding = new Padding(0, 0, 0, 6) }, 3, 0);
            filtersPanel.Controls.Add(new Label { Text = "Search", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = filterLabelFont, ForeColor = Color.FromArgb(60, 60, 60), Padding = new Padding(0, 0, 0, 6) }, 4, 0);
            filtersPanel.Controls.Add(_dtpFrom, 0, 1);
            filtersPanel.Controls.Add(_dtpTo, 1, 1);
            filtersPanel.Controls.Add(_cmbEntryFilter, 2, 1);
            filtersPanel.Controls.Add(_cmbHistCustomer, 3, 1);

            var refreshHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            refreshHost.Controls.Add(_btnRefreshHistory);
            // Centers the fixed-size button in its host. Example: a 118x54 host and a 104x40
            // button give x = 7, y = 7; Math.Max keeps the button at 0 instead of going negative
            // when the host is smaller than the button.
            void CenterRefreshButton()
            {
                int x = Math.Max(0, (refreshHost.ClientSize.Width - _btnRefreshHistory.Width) / 2);
                int y = Math.Max(0, (refreshHost.ClientSize.Height - _btnRefreshHistory.Height) / 2);
                _btnRefreshHistory.Left = x;
                _btnRefreshHistory.Top = y;
            }
            refreshHost.Resize += (s, e) => CenterRefreshButton();
            refreshHost.Layout += (s, e) => CenterRefreshButton();
            filtersPanel.Controls.Add(refreshHost, 4, 1);
            // Hooked to the host's Resize and Layout and to the parent's Layout so the button is
            // re-centered whichever layout pass sets the final cell size.
            filtersPanel.Layout += (s, e) => CenterRefreshButton();

            var historyLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(4, 4, 4, 4)
            };
            // Filters row sizes to its content, the grid takes all remaining height, and the
            // paging bar is fixed at 52 px.
            historyLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            historyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            historyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            historyLayout.Controls.Add(filtersPanel, 0, 0);
            historyLayout.Controls.Add(_dgvHistory, 0, 1);
            _dgvHistory.Dock = DockStyle.Fill;
            _dgvHistory.Margin = new Padding(4, 0, 4, 4);

            _pnlHistoryPaging = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BillingScreenTheme.PaymentPanelBack,
                Margin = new Padding(4, 8, 4, 0)
            };
            var lblPerPage = new Label
            {
                Text = "Per page:",
                AutoSize = true,
                Location = new Point(14, 14),
                ForeColor = BillingScreenTheme.TextDark
            };
            // Minimum 5 keeps _historyPageSize above zero, which the page-count division in
            // BindHistoryPage relies on.
            _numHistoryPageSize = new NumericUpDown
            {
                Minimum = 5,
                Maximum = 100,
                Value = _historyPageSize,
                Size = new Size(78, 28),
                Location = new Point(118, 10),
                TextAlign = HorizontalAlignment.Center
            };
            // Changing page size re-slices the already loaded rows from the first page without
            // another repository call.
            _numHistoryPageSize.ValueChanged += (s, e) =>
            {
                _historyPageSize = (int)_numHistoryPageSize.Value;
                _historyPageIndex = 0;
                BindHistoryPage();
            };
            _lblHistoryPageInfo = new Label
            {
                Text = "Page 1 / 1",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = BillingScreenTheme.TextDark
            };
            _btnHistoryPrev = new Button { Text = "< Prev" };
            _btnHistoryNext = new Button { Text = "Next >" };
            ManagementScreenTheme.StyleSecondaryButton(_btnHistoryPrev);
            ManagementScreenTheme.StyleSecondaryButton(_btnHistoryNext);
            // Guard stops Prev at page 0; the button is also disabled there by BindHistoryPage.
            _btnHistoryPrev.Click += (s, e) =>
            {
                if (_historyPageIndex <= 0) return;
                _historyPageIndex--;
                BindHistoryPage();
            };
            // Guard stops Next on the last page, using the page count from the latest bind.
            _btnHistoryNext.Click += (s, e) =>
            {
                if (_historyPageIndex >= _historyTotalPages - 1) return;
                _historyPageIndex++;
                BindHistoryPage();
            };
            // Paging controls are placed from the right edge of the panel by hand. Example: at
            // width 900 the page label sits at x = 562, Prev at 704 and Next at 802; narrower than
            // about 338 px the label's x goes negative.
            _pnlHistoryPaging.Resize += (s, e) =>
            {
                lblPerPage.Location = new Point(18, 14);
                _lblHistoryPageInfo?.SetBounds(_pnlHistoryPaging.Width - 338, 12, 130, 24);
                _btnHistoryPrev?.SetBounds(_pnlHistoryPaging.Width - 196, 6, 88, 34);
                _btnHistoryNext?.SetBounds(_pnlHistoryPaging.Width - 98, 6, 88, 34);
            };
            _pnlHistoryPaging.Controls.Add(lblPerPage);
            _pnlHistoryPaging.Controls.Add(_numHistoryPageSize);
            _pnlHistoryPaging.Controls.Add(_lblHistoryPageInfo);
            _pnlHistoryPaging.Controls.Add(_btnHistoryPrev);
            _pnlHistoryPaging.Controls.Add(_btnHistoryNext);
            historyLayout.Controls.Add(_pnlHistoryPaging, 0, 2);

            tabActivity.Controls.Add(historyLayout);

            _tabs.TabPages.Add(tabBalance);
            _tabs.TabPages.Add(tabActivity);
            // Each switch to the activity tab reloads history with the current filters, so entries
            // added meanwhile appear without pressing Refresh.
            _tabs.SelectedIndexChanged += async (s, e) =>
            {
                if (_tabs.SelectedTab == tabActivity)
                    await RefreshHistoryGridAsync();
            };

            Controls.Add(_tabs);
            // Theme is applied last so it reaches every control added above, including the tab
            // contents.
            BillingApp.Helpers.ManagementScreenTheme.Apply(this);
        }

        /// <summary>
        /// Customers show their DisplayName; the "(All customers)" string and any other item fall
        /// back to ToString, and a null item shows as empty text.
        /// </summary>
        private static void CmbHistCustomer_FormatDisplayText(object sender, ListControlConvertEventArgs e)
        {
            e.Value = e.ListItem is Customer c ? c.DisplayName : e.ListItem?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Index 0 is always the "(All customers)" placeholder, followed by customers sorted by
        /// Name; selecting index 0 resets the customer filter to none.
        /// </summary>
        private void PopulateHistoryCustomerCombo(List<Customer> customers)
        {
            if (_cmbHistCustomer == null) return;
            _cmbHistCustomer.Items.Clear();
            _cmbHistCustomer.Items.Add("(All customers)");
            foreach (var c in customers.OrderBy(x => x.Name))
                _cmbHistCustomer.Items.Add(c);
            _cmbHistCustomer.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the entry type text passed to the repository; "All activity" and no selection
        /// both give null.
        /// </summary>
        private string? GetHistoryEntryTypeFilter()
        {
            if (_cmbEntryFilter == null) return null;
            return _cmbEntryFilter.SelectedIndex switch
            {
                1 => "Earn",
                2 => "Redeem",
                _ => null
            };
        }

        /// <summary>
        /// Null means no customer filter: index 0 is the placeholder and -1 is no selection, and a
        /// non-Customer item also yields null.
        /// </summary>
        private int? GetHistoryCustomerFilterId()
        {
            if (_cmbHistCustomer == null || _cmbHistCustomer.SelectedIndex <= 0)
                return null;
            return _cmbHistCustomer.SelectedItem is Customer c ? c.CustomerId : null;
        }

        /// <summary>
        /// Guards let this run safely from events that could fire before InitializeRewardPointsUi
        /// has built the controls.
        /// </summary>
        private async Task RefreshHistoryGridAsync()
        {
            if (_dgvHistory == null || _dtpFrom == null || _dtpTo == null) return;
            var from = _dtpFrom.Value.Date;
            var to = _dtpTo.Value.Date;
            // .Date strips the time of day from both pickers, so the range is passed as whole
            // days; the entire result list is kept in memory for paging.
            _historyRows = await AppServices.CustomerRewardHistoryRepository.GetFilteredAsync(
                from,
                to,
                GetHistoryCustomerFilterId(),
                GetHistoryEntryTypeFilter());
            // A new result set always starts at the first page, since the old index may point past
            // the new row count.
            _historyPageIndex = 0;
            BindHistoryPage();
        }

        private void BindHistoryPage()
        {
            if (_dgvHistory == null || _lblHistoryPageInfo == null || _btnHistoryPrev == null || _btnHistoryNext == null) return;
            _dgvHistory.Rows.Clear();
            // Page count is ceiling(rows / size) with a floor of 1. Example: 23 rows at 10 per
            // page give 3 pages; page index 2 skips 20 and takes the last 3. An empty list still
            // gives 1 page, so the label reads "Page 1 / 1".
            _historyTotalPages = Math.Max(1, (int)Math.Ceiling(_historyRows.Count / (double)_historyPageSize));
            // Clamps the index when a larger page size or a smaller result shrinks the page count,
            // e.g. index 2 with 23 rows becomes 0 after switching to 25 per page.
            if (_historyPageIndex >= _historyTotalPages) _historyPageIndex = _historyTotalPages - 1;
            if (_historyPageIndex < 0) _historyPageIndex = 0;

            var pageItems = _historyRows
                .Skip(_historyPageIndex * _historyPageSize)
                .Take(_historyPageSize)
                .ToList();

            foreach (var row in pageItems)
            {
                // Values go in the grid's column order; a missing customer name shows as "#" plus
                // the id, and points use N0 grouping with no decimals.
                _dgvHistory.Rows.Add(
                    row.CreatedDate.ToString("yyyy-MM-dd HH:mm"),
                    row.CustomerName ?? $"#{row.CustomerId}",
                    row.EntryType,
                    row.PointsDelta.ToString("N0"),
                    row.BalanceAfter.ToString("N0"),
                    row.InvoiceNumber,
                    row.Note);
            }

            _lblHistoryPageInfo.Text = $"Page {_historyPageIndex + 1} / {_historyTotalPages}";
            // Buttons are disabled at the ends, so both are off when there is only one page.
            _btnHistoryPrev.Enabled = _historyPageIndex > 0;
            _btnHistoryNext.Enabled = _historyPageIndex < _historyTotalPages - 1;
        }

        /// <summary>
        /// async void because it is an event handler; exceptions from the repository calls are not
        /// caught here.
        /// </summary>
        private async void RewardPointsForm_Load(object? sender, EventArgs e)
        {
            if (_cmbCustomer == null) return;

            var customers = await AppServices.CustomerRepository.GetAllAsync();
            // The customer list is copied into a new List before binding; the same fetched list
            // later fills the history customer combo.
            _cmbCustomer.DataSource = new List<Customer>(customers);
            _cmbCustomer.DisplayMember = nameof(Customer.DisplayName);
            _cmbCustomer.ValueMember = nameof(Customer.CustomerId);
            // Clears the selection the binding makes, so the Balance tab starts with no customer
            // and shows 0 points.
            _cmbCustomer.SelectedIndex = -1;
            PopulateHistoryCustomerCombo(customers);
            // Balance is refreshed before history; history is loaded here even though the Balance
            // tab is the one shown first.
            await RefreshBalanceForSelectedCustomerAsync();
            await RefreshHistoryGridAsync();
        }

        /// <summary>
        /// Shows 0 whenever no customer id can be read from the selection, and otherwise the stored
        /// balance for that id.
        /// </summary>
        private async Task RefreshBalanceForSelectedCustomerAsync()
        {
            if (_cmbCustomer == null || _lblBalance == null) return;
            if (_cmbCustomer.SelectedValue == null)
            {
                _lblBalance.Text = "Available Points: 0";
                return;
            }

            // SelectedValue is parsed from text because, while ValueMember is still empty during
            // binding, WinForms returns the selected Customer object itself, whose text does not
            // parse as an id.
            if (!int.TryParse(_cmbCustomer.SelectedValue.ToString(), out var customerId))
            {
                _lblBalance.Text = "Available Points: 0";
                return;
            }

            var reward = await AppServices.RewardPointsRepository.GetByCustomerIdAsync(customerId);
            // A customer with no reward record shows a balance of 0 rather than an error.
            var points = reward?.PointsBalance ?? 0;
            _lblBalance.Text = $"Available Points: {points:N0}";
        }

        private async void btnSave_Click(object? sender, EventArgs e)
        {
            // The hidden numeric control's value is passed straight in as the amount for 100
            // points.
            await SaveEarnRuleAsync(numPointsPerHundred.Value);
            MessageBox.Show("Reward points setting saved in Settings screen.", "Reward Points", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>The earn rule: the bill amount that earns 100 points, with the keys derived from it.</summary>
        public static async Task SaveEarnRuleAsync(decimal amountFor100Points)
        {
            // Example: 200 for 100 points gives 2 per point, saved as 50 for
            // RewardPointsPerHundred and 2 for RewardPointsRedeemPerRupee.
            var amountPerPoint = amountFor100Points / 100m;
            await AppServices.AppSettingsRepository.SetValueAsync("RewardAmountFor100Points", amountFor100Points.ToString());
            // A zero or negative amount saves 0 here instead of dividing by zero; 50 for 100
            // points gives 0.5 per point and saves 200.
            await AppServices.AppSettingsRepository.SetValueAsync("RewardPointsPerHundred", (amountPerPoint <= 0 ? 0 : 100m / amountPerPoint).ToString());
            // Floored at 1, so amounts under 100 for 100 points (e.g. 0.5 per point) and zero both
            // save 1.
            await AppServices.AppSettingsRepository.SetValueAsync("RewardPointsRedeemPerRupee", Math.Max(1m, amountPerPoint).ToString());
        }

        /// <summary>
        /// Creates the hidden earn-rule group with its Save wiring, the form's base colors, title
        /// and start position, and attaches RewardPointsForm_Load; its 468x160 size is overridden
        /// afterwards by InitializeRewardPointsUi.
        /// </summary>
        private void InitializeComponent()
        {
            grpRewards = new GroupBox();
            lblPoints = new Label();
            numPointsPerHundred = new NumericUpDown();
            btnSave = new Button();
            ((System.ComponentModel.ISupportInitialize)numPointsPerHundred).BeginInit();
            grpRewards.SuspendLayout();
            SuspendLayout();
            var labelFont = new Font("Segoe UI", 11F, FontStyle.Bold);
            var contentFont = new Font("Segoe UI", 10F, FontStyle.Regular);
            grpRewards.Text = "Reward points";
            grpRewards.Font = labelFont;
            grpRewards.ForeColor = Color.FromArgb(50, 50, 50);
            grpRewards.Location = new Point(24, 20);
            grpRewards.Size = new Size(420, 120);
            grpRewards.BackColor = BillingApp.Helpers.UITheme.PanelBackColor;
            grpRewards.Padding = new Padding(12, 16, 12, 12);
            lblPoints.Font = contentFont;
            lblPoints.Text = "Reward points earned per ₹100 purchase:";
            lblPoints.Location = new Point(24, 28);
            lblPoints.AutoSize = true;
            lblPoints.MaximumSize = new Size(360, 0);
            lblPoints.ForeColor = Color.FromArgb(60, 60, 60);
            numPointsPerHundred.Font = contentFont;
            numPointsPerHundred.Location = new Point(24, 58);
            numPointsPerHundred.Size = new Size(88, 25);
            numPointsPerHundred.Minimum = 0;
            numPointsPerHundred.Maximum = 100;
            numPointsPerHundred.Value = 1;
            btnSave.Text = "Save";
            btnSave.Location = new Point(24, 92);
            btnSave.Size = new Size(100, 36);
            btnSave.Font = contentFont;
            btnSave.Click += btnSave_Click;
            BillingApp.Helpers.UITheme.ApplySuccessButton(btnSave);
            grpRewards.Controls.Add(lblPoints);
            grpRewards.Controls.Add(numPointsPerHundred);
            grpRewards.Controls.Add(btnSave);

            BackColor = BillingApp.Helpers.UITheme.FormBackColor;
            AutoScaleDimensions = new SizeF(7F, 15F);
            ClientSize = new Size(468, 160);
            Controls.Add(grpRewards);
            Text = "Reward Points";
            StartPosition = FormStartPosition.CenterParent;
            Load += RewardPointsForm_Load;
            ((System.ComponentModel.ISupportInitialize)numPointsPerHundred).EndInit();
            grpRewards.ResumeLayout(false);
            grpRewards.PerformLayout();
            ResumeLayout(false);
        }
    }
}
