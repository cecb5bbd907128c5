/*
 * Lists customers in a paged grid with search, add, edit and deactivate actions. The repository
 * result is held in _list: every customer, or the search matches when the search box has text.
 * BindCurrentPage copies one page of it into the grid, and each page starts with an "[Add new]"
 * row whose id cell is DBNull. Grid clicks and keyboard shortcuts both turn a row into an id
 * through GetIdFromRow, open CustomerEditForm or confirm a delete, and then reload through
 * LoadGrid. The paging strip is built in code after InitializeComponent, and LayoutGridAndPaging
 * places it and the grid on every resize.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public partial class CustomerForm : Form
    {
        public CustomerForm()
        {
            InitializeComponent();
            UITheme.ApplyForm(this);
            SetupGridColumns();
            // Shortcut buttons are filled in and the layout is redone once the form is displayed.
            Shown += (_, _) =>
            {
                if (flowShortcuts != null)
                    UITheme.PopulateListScreenShortcuts(flowShortcuts);
                LayoutGridAndPaging();
            };
            UITheme.ApplyStandardButton(btnRefresh);
            ManagementScreenTheme.Apply(this);
            // This must run before the Resize and Shown layout can do anything, because
            // LayoutGridAndPaging returns early while _pnlPaging is null.
            InitializePagingUi();
            Resize += (_, _) => LayoutGridAndPaging();
        }

        private void SetupGridColumns()
        {
            dgCustomers.Columns.Clear();
            dgCustomers.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // The hidden CustomerId column holds the key that GetIdFromRow reads; the [Add new]
            // row leaves it DBNull.
            dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "CustomerId", HeaderText = "Id", Visible = false });
            dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Name", ReadOnly = true, FillWeight = 220, MinimumWidth = 180 });
            dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Phone", HeaderText = "Phone", ReadOnly = true, FillWeight = 115, MinimumWidth = 100 });
            dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "BlockNumber", HeaderText = "Block", ReadOnly = true, FillWeight = 72, MinimumWidth = 66 });
            dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "AlternateMobile", HeaderText = "Alt Mobile", ReadOnly = true, FillWeight = 125, MinimumWidth = 110 });
            dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "AmountDue", HeaderText = "Amount Due", ReadOnly = true, FillWeight = 95, MinimumWidth = 88, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            dgCustomers.Columns.Add(new DataGridViewTextBoxColumn { Name = "CreatedDate", HeaderText = "Created", ReadOnly = true, FillWeight = 120, MinimumWidth = 110 });
            // The two image columns act as buttons, and dgCustomers_CellClick matches clicks to
            // them by these column names rather than by position.
            dgCustomers.Columns.Add(new DataGridViewImageColumn { Name = ColEdit, HeaderText = "", Width = 30, MinimumWidth = 26, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 24 });
            dgCustomers.Columns.Add(new DataGridViewImageColumn { Name = ColDelete, HeaderText = "", Width = 30, MinimumWidth = 26, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 24 });
            dgCustomers.ColumnHeadersHeight = 38;
            dgCustomers.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgCustomers.EnableHeadersVisualStyles = false;
            UITheme.ApplyDataGridViewBoldHeaders(dgCustomers);
        }

        private async void CustomerForm_Load(object sender, EventArgs e)
        {
            PermissionService.ApplyWriteUi("Customers", dgCustomers);
            txtSearch.Focus();
            await LoadGrid();
            LayoutGridAndPaging();
        }

        private List<Customer> _list = new List<Customer>();

        /// <summary>
        /// When the search box has text, loading goes through the search path, so a reload after
        /// add, edit or delete keeps the filter but returns to page 1. When the box is empty, all
        /// customers are fetched and the current page index is kept, clamped by BindCurrentPage.
        /// Whitespace-only text counts as empty here, matching the Trim in
        /// ReloadCustomersDisplayAsync, so the two methods never call each other in a loop.
        /// </summary>
        private async Task LoadGrid()
        {
            if (!string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                await ReloadCustomersDisplayAsync();
                return;
            }
            _list = await AppServices.CustomerRepository.GetAllAsync();
            BindCurrentPage();
        }

        private const string ColEdit = "ColEdit";
        private const string ColDelete = "ColDelete";

        private async void dgCustomers_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Row index -1 is the column header.
            if (e.RowIndex < 0) return;
            string? colName = dgCustomers.Columns[e.ColumnIndex].Name;
            // Only the two action columns need write permission; clicks on other cells just select
            // the row.
            if ((colName == ColEdit || colName == ColDelete) && !PermissionService.EnsureCanWrite("Customers", this))
                return;
            if (colName == ColEdit)
            {
                // Id 0 marks the [Add new] row, so its icon opens an empty CustomerEditForm.
                if (GetIdFromRow(e.RowIndex) == 0)
                {
                    using var f = new CustomerEditForm(null);
                    if (f.ShowDialog() == DialogResult.OK)
                        await LoadGrid();
                    return;
                }
                int id = GetIdFromRow(e.RowIndex);
                if (id == 0) return;
                // The customer is looked up in the whole loaded _list, not only the visible page,
                // and the click is ignored if it is not found.
                var customer = _list.FirstOrDefault(c => c.CustomerId == id);
                if (customer == null) return;
                using var form = new CustomerEditForm(customer);
                if (form.ShowDialog() == DialogResult.OK)
                    await LoadGrid();
            }
            else if (colName == ColDelete)
            {
                int id = GetIdFromRow(e.RowIndex);
                // The [Add new] row has id 0 and no delete icon, so a click there does nothing.
                if (id == 0) return;
                if (MessageBox.Show("Deactivate this customer? They will be hidden from all screens.", "Confirm",
                    MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return;
                // The grid is rebuilt from the repository afterwards instead of removing the row
                // locally.
                await AppServices.CustomerRepository.DeleteAsync(id);
                await LoadGrid();
            }
        }

        /// <summary>
        /// Accepts an int or long cell value. Anything else, including the DBNull of the [Add new]
        /// row, gives 0, which every caller treats as "no existing customer".
        /// </summary>
        private int GetIdFromRow(int rowIndex)
        {
            var val = dgCustomers.Rows[rowIndex].Cells["CustomerId"].Value;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            return 0;
        }

        /// <summary>
        /// Each text change runs a new search and goes back to the first page.
        /// </summary>
        private async void txtSearch_TextChanged(object sender, EventArgs e)
        {
            await ReloadCustomersDisplayAsync();
        }

        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            await ReloadCustomersDisplayAsync();
        }

        /// <summary>
        /// Resets to the first page, then searches with the trimmed text. If the trimmed text is
        /// empty it falls back to LoadGrid, which sees the blank box and fetches everything.
        /// </summary>
        private async Task ReloadCustomersDisplayAsync()
        {
            var q = txtSearch.Text?.Trim() ?? "";
            _pageIndex = 0;
            if (string.IsNullOrEmpty(q))
            {
                await LoadGrid();
                return;
            }
            _list = await AppServices.CustomerRepository.SearchAsync(q);
            BindCurrentPage();
        }

        private static readonly int[] PageSizeOptions = { 5, 20, 100, 500, 1000 };
        /// <summary>
        /// The default of 1000 is one of PageSizeOptions, so the combo box can show it as selected.
        /// </summary>
        private int _pageSize = 1000;
        /// <summary>
        /// Zero-based; BindCurrentPage clamps it to the range 0 to _totalPages - 1.
        /// </summary>
        private int _pageIndex;
        private int _totalPages = 1;
        private Panel _pnlPaging = null!;
        private Label _lblPerPage = null!;
        private ComboBox _cmbPageSize = null!;
        private Label _lblPageInfo = null!;
        private Button _btnPrevPage = null!;
        private Button _btnNextPage = null!;

        /// <summary>
        /// Rebuilds the grid for the current page. Example: 1234 customers at 500 per page gives
        /// ceil(2.468) = 3 pages. If _pageIndex was 4 it is pulled back to 2, customers 1000–1233
        /// are shown, and the label reads "Page 3 / 3  (1234 total)". An empty list still counts as
        /// one page, so the label and buttons stay consistent.
        /// </summary>
        private void BindCurrentPage()
        {
            dgCustomers.Rows.Clear();
            var addIcon = GridIcons.GetAddIcon();
            var editIcon = GridIcons.GetEditIcon();
            var deleteIcon = GridIcons.GetDeleteIcon();
            _totalPages = Math.Max(1, (int)Math.Ceiling(_list.Count / (double)_pageSize));
            if (_pageIndex >= _totalPages) _pageIndex = _totalPages - 1;
            if (_pageIndex < 0) _pageIndex = 0;
            var pageItems = _list.Skip(_pageIndex * _pageSize).Take(_pageSize).ToList();
            // The [Add new] row is added on every page on top of the _pageSize customers, with the
            // add icon in the edit column and nothing in the delete column.
            dgCustomers.Rows.Add(new object[] { DBNull.Value, "[Add new]", "", "", "", "", "", addIcon, null });
            foreach (var c in pageItems)
                dgCustomers.Rows.Add(new object[] {
                    c.CustomerId, c.DisplayName, c.Phone ?? "", c.BlockNumber ?? "", c.AlternateMobile ?? "",
                    c.AmountDue.ToString("N2"), c.CreatedDate.ToString("g"), editIcon, deleteIcon });
            _lblPageInfo.Text = $"Page {_pageIndex + 1} / {_totalPages}  ({_list.Count} total)";
            _btnPrevPage.Enabled = _pageIndex > 0;
            _btnNextPage.Enabled = _pageIndex < _totalPages - 1;
        }

        private void InitializePagingUi()
        {
            _pnlPaging = new Panel
            {
                Height = 48,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                BackColor = BillingScreenTheme.PaymentPanelBack,
            };
            _lblPerPage = new Label { Text = "Rows per page:", AutoSize = true, ForeColor = BillingScreenTheme.TextDark };
            _cmbPageSize = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Size = new Size(88, 28),
                FlatStyle = FlatStyle.Flat,
            };
            foreach (int n in PageSizeOptions)
                _cmbPageSize.Items.Add(n);
            // The first selection is set before the change handler is attached, so it does not
            // call BindCurrentPage while _lblPageInfo and the buttons are still null.
            _cmbPageSize.SelectedItem = _pageSize;
            _cmbPageSize.SelectedIndexChanged += (_, _) =>
            {
                // Ignores non-int selections and reselecting the current size. A real change
                // returns to page 1, since the old index may not exist at the new size.
                if (_cmbPageSize.SelectedItem is not int sel1 || sel1 == _pageSize) return;
                _pageSize = sel1;
                _pageIndex = 0;
                BindCurrentPage();
            };

            _lblPageInfo = new Label
            {
                Text = "Page 1 / 1",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = BillingScreenTheme.TextDark,
            };

            _btnPrevPage = new Button { Text = "< Prev", Size = new Size(88, 34) };
            _btnNextPage = new Button { Text = "Next >", Size = new Size(88, 34) };
            ManagementScreenTheme.StyleSecondaryButton(_btnPrevPage);
            ManagementScreenTheme.StyleSecondaryButton(_btnNextPage);
            _btnPrevPage.Click += (_, _) =>
            {
                // Matches the Enabled state that BindCurrentPage sets on the button.
                if (_pageIndex <= 0) return;
                _pageIndex--;
                BindCurrentPage();
            };
            _btnNextPage.Click += (_, _) =>
            {
                // Matches the Enabled state that BindCurrentPage sets on the button.
                if (_pageIndex >= _totalPages - 1) return;
                _pageIndex++;
                BindCurrentPage();
            };

            _pnlPaging.Controls.Add(_lblPerPage);
            _pnlPaging.Controls.Add(_cmbPageSize);
            _pnlPaging.Controls.Add(_lblPageInfo);
            _pnlPaging.Controls.Add(_btnPrevPage);
            _pnlPaging.Controls.Add(_btnNextPage);
            Controls.Add(_pnlPaging);
            // Keeps the paging strip above the grid in z-order wherever their bounds overlap.
            _pnlPaging.BringToFront();

            LayoutGridAndPaging();
        }

        /// <summary>
        /// Lays out from the bottom up. The paging strip sits 10 px above the bottom edge, and the
        /// grid fills the gap between the top panel and the strip, 10 px from each, with a minimum
        /// height of 140 px. Example: a 688×460 client area with an 88 px top panel puts the strip
        /// at y=402 and gives the grid 664×294 at y=98.
        /// </summary>
        private void LayoutGridAndPaging()
        {
            if (_pnlPaging is null) return;
            _pnlPaging.SetBounds(12, ClientSize.Height - 58, ClientSize.Width - 24, 48);
            dgCustomers.SetBounds(12, pnlTop.Bottom + 10, ClientSize.Width - 24, Math.Max(140, _pnlPaging.Top - pnlTop.Bottom - 20));
            _lblPerPage.Location = new Point(18, 15);
            // The combo box is placed after the label's measured text width, so the two do not
            // overlap at any font size.
            var pw = TextRenderer.MeasureText(_lblPerPage.Text, _lblPerPage.Font).Width;
            _cmbPageSize.Location = new Point(18 + pw + 10, 10);
            int rightMargin = 18;
            // Next is right-aligned with an 18 px margin and Prev sits 8 px to its left. The page
            // label takes the space between the combo box and Prev, and is never narrower than 140
            // px.
            _btnNextPage.Location = new Point(_pnlPaging.Width - rightMargin - _btnNextPage.Width, 7);
            _btnPrevPage.Location = new Point(_btnNextPage.Left - 8 - _btnPrevPage.Width, 7);
            int leftCenterStart = _cmbPageSize.Right + 24;
            int centerW = Math.Max(140, _btnPrevPage.Left - leftCenterStart - 16);
            _lblPageInfo.SetBounds(leftCenterStart, 12, centerW, 24);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While a paging control has focus, keys get default handling, so Enter and the arrow
            // keys act on that control instead of opening an editor.
            if (_cmbPageSize?.ContainsFocus == true || _btnPrevPage?.ContainsFocus == true || _btnNextPage?.ContainsFocus == true)
                return base.ProcessCmdKey(ref msg, keyData);
            if (keyData == (Keys.Control | Keys.F))
            {
                txtSearch.Focus();
                txtSearch.SelectAll();
                return true;
            }
            if (keyData == (Keys.Control | Keys.N))
            {
                // The returned task is started without awaiting, and the key is reported as
                // handled at once.
                OpenAddCustomerAsync();
                return true;
            }
            if (keyData == (Keys.Control | Keys.E) || keyData == Keys.F2)
            {
                OpenEditSelectedAsync();
                return true;
            }
            // Enter edits the current row, or opens the add dialog when that row is [Add new].
            if (keyData == Keys.Enter)
            {
                OpenEditSelectedAsync();
                return true;
            }
            // Delete is left to the search box while it has focus, so text can still be erased
            // there.
            if (keyData == Keys.Delete && !txtSearch.Focused)
            {
                DeleteSelectedAsync();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private async Task OpenAddCustomerAsync()
        {
            // Permission is checked before the dialog opens; a refusal leaves the grid unchanged.
            if (!PermissionService.EnsureCanWrite("Customers", this))
                return;
            using var f = new CustomerEditForm(null);
            if (f.ShowDialog() == DialogResult.OK)
                await LoadGrid();
        }

        private async Task OpenEditSelectedAsync()
        {
            if (dgCustomers.CurrentRow is null) return;
            int row = dgCustomers.CurrentRow.Index;
            // The [Add new] row redirects to the add flow, which does its own permission check.
            if (GetIdFromRow(row) == 0) { await OpenAddCustomerAsync(); return; }
            int id = GetIdFromRow(row);
            if (id == 0) return;
            var customer = _list.FirstOrDefault(c => c.CustomerId == id);
            if (customer == null) return;
            // Permission is checked only after the row resolves to a loaded customer.
            if (!PermissionService.EnsureCanWrite("Customers", this))
                return;
            using var form = new CustomerEditForm(customer);
            if (form.ShowDialog() == DialogResult.OK)
                await LoadGrid();
        }

        private async Task DeleteSelectedAsync()
        {
            if (dgCustomers.CurrentRow is null) return;
            int row = dgCustomers.CurrentRow.Index;
            if (row < 0) return;
            int id = GetIdFromRow(row);
            // Only existing customers can be deleted, and permission is checked before the
            // confirmation prompt is shown.
            if (id == 0) return;
            if (!PermissionService.EnsureCanWrite("Customers", this))
                return;
            if (MessageBox.Show("Deactivate this customer? They will be hidden from all screens.", "Confirm",
                MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            await AppServices.CustomerRepository.DeleteAsync(id);
            await LoadGrid();
        }
    }
}
