/*
 * Shows the category list as a searchable, paged grid that lets the user add, edit and delete
 * categories. The full list is loaded from the category repository into _all. ApplyFilterAndBind
 * narrows it by the search text and hands it to BindCurrentPage, which fills one page of rows
 * behind a fixed "[Add new]" row. Grid clicks and keyboard shortcuts both go through
 * dgCategories_CellClick, which opens AddCategoryForm or asks for delete confirmation. After each
 * write it reloads _all and rebinds. The paging bar is built in code, not the designer, and
 * LayoutGridAndPaging positions it and the grid.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public partial class CategoryForm : Form
    {
        /// <summary>
        /// These column names are used three ways: to create the image columns, to tell which
        /// column was clicked, and to aim synthetic clicks from the shortcut keys.
        /// </summary>
        private const string ColEdit = "ColEdit";
        private const string ColDelete = "ColDelete";

        /// <summary>
        /// Holds the unfiltered list; filtering and paging only read it, and every reload replaces
        /// it.
        /// </summary>
        private List<Category> _all = new();
        /// <summary>
        /// Zero-based page index; BindCurrentPage clamps it into 0.._totalPages-1 on every bind.
        /// </summary>
        private int _pageIndex;
        private int _pageSize = 10;
        private int _totalPages = 1;

        /// <summary>
        /// These controls are created by InitializePagingUi, so LayoutGridAndPaging checks
        /// _pnlPaging for null in case it runs first.
        /// </summary>
        private Panel _pnlPaging = null!;
        private Label _lblPerPage = null!;
        private NumericUpDown _numPageSize = null!;
        private Label _lblPageInfo = null!;
        private Button _btnPrevPage = null!;
        private Button _btnNextPage = null!;

        public CategoryForm()
        {
            // InitializePagingUi must run before any bind, because BindCurrentPage writes to
            // _lblPageInfo and the paging buttons.
            InitializeComponent();
            UITheme.ApplyForm(this);
            SetupGridColumns();
            txtNewCategory.TextChanged += txtNewCategory_TextChanged;
            Shown += (_, _) => { if (flowShortcuts != null) UITheme.PopulateListScreenShortcuts(flowShortcuts); };
            UITheme.ApplyStandardButton(btnRefresh);
            ManagementScreenTheme.Apply(this);
            InitializePagingUi();
            Resize += (_, _) => LayoutGridAndPaging();
        }

        private void SetupGridColumns()
        {
            // Cell order here must match the object arrays passed to Rows.Add in BindCurrentPage;
            // the hidden CategoryId cell is what GetIdFromRow reads.
            dgCategories.Columns.Clear();
            dgCategories.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgCategories.Columns.Add(new DataGridViewTextBoxColumn { Name = "CategoryId", HeaderText = "Id", Visible = false });
            dgCategories.Columns.Add(new DataGridViewTextBoxColumn { Name = "CategoryName", HeaderText = "Category Name", ReadOnly = true, FillWeight = 260, MinimumWidth = 220 });
            dgCategories.Columns.Add(new DataGridViewTextBoxColumn { Name = "CreatedDate", HeaderText = "Created", ReadOnly = true, FillWeight = 150, MinimumWidth = 130 });
            dgCategories.Columns.Add(new DataGridViewImageColumn { Name = ColEdit, HeaderText = "", Width = 30, MinimumWidth = 26, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 24 });
            dgCategories.Columns.Add(new DataGridViewImageColumn { Name = ColDelete, HeaderText = "", Width = 30, MinimumWidth = 26, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 24 });
            UITheme.ApplyDataGridViewBoldHeaders(dgCategories);
        }

        /// <summary>
        /// The permission UI is applied before the data loads.
        /// </summary>
        private async void CategoryForm_Load(object? sender, EventArgs e)
        {
            PermissionService.ApplyWriteUi("Categories", dgCategories);
            await CategoryForm_LoadCore();
        }

        private async Task CategoryForm_LoadCore()
        {
            txtNewCategory.Focus();
            _all = await AppServices.CategoryRepository.GetAllAsync();
            ApplyFilterAndBind();
            // The grid and paging bar are laid out once after the first bind; later layouts run
            // only on form Resize.
            LayoutGridAndPaging();
        }

        private void txtNewCategory_TextChanged(object? sender, EventArgs e)
        {
            // A new filter changes the item count, so paging restarts at the first page.
            _pageIndex = 0;
            ApplyFilterAndBind();
        }

        /// <summary>
        /// Keeps the current page; if the reloaded list is shorter, BindCurrentPage clamps the
        /// index.
        /// </summary>
        private async void btnRefresh_Click(object? sender, EventArgs e)
        {
            _all = await AppServices.CategoryRepository.GetAllAsync();
            ApplyFilterAndBind();
        }

        private void ApplyFilterAndBind()
        {
            // A blank or whitespace-only query shows everything. Matching is a case-insensitive
            // substring test: "  Fru " becomes "fru" and matches "Fresh Fruit". A null name is
            // treated as empty, so it never matches a non-empty query.
            var q = txtNewCategory.Text?.Trim() ?? string.Empty;
            IEnumerable<Category> filtered = _all;
            if (!string.IsNullOrEmpty(q))
            {
                var ql = q.ToLowerInvariant();
                filtered = filtered.Where(c =>
                    (c.CategoryName ?? string.Empty).ToLowerInvariant().Contains(ql));
            }

            BindCurrentPage(filtered.ToList());
        }

        private void BindCurrentPage(List<Category> filtered)
        {
            dgCategories.Rows.Clear();
            var addIcon = GridIcons.GetAddIcon();
            var editIcon = GridIcons.GetEditIcon();
            var deleteIcon = GridIcons.GetDeleteIcon();

            // For example, 23 items with a page size of 10 gives ceil(2.3) = 3 pages, and 0 items
            // still gives 1 page. A stale index of 4 is then clamped to 2, and Skip(20).Take(10)
            // yields the last 3 items.
            _totalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)_pageSize));
            if (_pageIndex >= _totalPages) _pageIndex = _totalPages - 1;
            if (_pageIndex < 0) _pageIndex = 0;

            var pageItems = filtered.Skip(_pageIndex * _pageSize).Take(_pageSize).ToList();

            // Every page starts with this row and does not count it toward _pageSize. Its DBNull
            // Id makes GetIdFromRow return 0, which marks it as the Add row; its edit cell shows
            // the add icon and its delete cell is empty.
            dgCategories.Rows.Add(new object[] { DBNull.Value, "[Add new]", "", addIcon, null });
            foreach (var c in pageItems)
                dgCategories.Rows.Add(new object[] { c.CategoryId, c.CategoryName!, c.CreatedDate.ToString("g"), editIcon, deleteIcon });

            // The label shows a one-based page number, while _pageIndex stays zero-based.
            _lblPageInfo.Text = $"Page {_pageIndex + 1} / {_totalPages}";
            _btnPrevPage.Enabled = _pageIndex > 0;
            _btnNextPage.Enabled = _pageIndex < _totalPages - 1;
        }

        private void InitializePagingUi()
        {
            _pnlPaging = new Panel
            {
                Height = 46,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = BillingScreenTheme.PaymentPanelBack
            };

            _lblPerPage = new Label
            {
                Text = "Per page:",
                AutoSize = true,
                ForeColor = BillingScreenTheme.TextDark
            };
            // Value is set before ValueChanged is attached, so building the control does not
            // trigger a rebind.
            _numPageSize = new NumericUpDown
            {
                Minimum = 5,
                Maximum = 100,
                Value = _pageSize,
                Size = new Size(78, 28),
                TextAlign = HorizontalAlignment.Center
            };
            _numPageSize.ValueChanged += (_, _) =>
            {
                // A new page size changes the page boundaries, so the view jumps back to page 1.
                _pageSize = (int)_numPageSize.Value;
                _pageIndex = 0;
                ApplyFilterAndBind();
            };

            _lblPageInfo = new Label
            {
                Text = "Page 1 / 1",
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                ForeColor = BillingScreenTheme.TextDark
            };
            _btnPrevPage = new Button { Text = "< Prev" };
            _btnNextPage = new Button { Text = "Next >" };
            ManagementScreenTheme.StyleSecondaryButton(_btnPrevPage);
            ManagementScreenTheme.StyleSecondaryButton(_btnNextPage);

            _btnPrevPage.Click += (_, _) =>
            {
                // This guard repeats the button's Enabled state, so a click past the first page
                // cannot push the index below 0.
                if (_pageIndex <= 0) return;
                _pageIndex--;
                ApplyFilterAndBind();
            };
            _btnNextPage.Click += (_, _) =>
            {
                if (_pageIndex >= _totalPages - 1) return;
                _pageIndex++;
                ApplyFilterAndBind();
            };

            _pnlPaging.Controls.Add(_lblPerPage);
            _pnlPaging.Controls.Add(_numPageSize);
            _pnlPaging.Controls.Add(_lblPageInfo);
            _pnlPaging.Controls.Add(_btnPrevPage);
            _pnlPaging.Controls.Add(_btnNextPage);
            Controls.Add(_pnlPaging);
            // The panel is added after the designer controls, so it is brought to the front to
            // draw above the grid.
            _pnlPaging.BringToFront();
        }

        private void LayoutGridAndPaging()
        {
            if (_pnlPaging == null) return;
            // For a client area of 546x380, the panel sits at (12, 322) and is 522x46. The grid
            // starts at pnlTop.Bottom + 10 = 86 and is max(140, 322 - 76 - 20) = 226 high, leaving
            // a 10-pixel gap above the panel.
            _pnlPaging.SetBounds(12, ClientSize.Height - 58, ClientSize.Width - 24, 46);
            dgCategories.SetBounds(12, pnlTop.Bottom + 10, ClientSize.Width - 24, Math.Max(140, _pnlPaging.Top - pnlTop.Bottom - 20));
            _lblPerPage.Location = new Point(18, 14);
            _numPageSize.Location = new Point(118, 10);
            // These controls are placed from the panel's right edge. With a width of 522, the
            // label lands at x 184, Prev at 326 and Next at 424.
            _lblPageInfo.SetBounds(_pnlPaging.Width - 338, 12, 130, 22);
            _btnPrevPage.SetBounds(_pnlPaging.Width - 196, 6, 88, 34);
            _btnNextPage.SetBounds(_pnlPaging.Width - 98, 6, 88, 34);
        }

        private async void dgCategories_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A negative row index means the header row was clicked, which does nothing.
            if (e.RowIndex < 0) return;
            var colName = dgCategories.Columns[e.ColumnIndex].Name;
            // Only the edit and delete columns need write permission; clicks on other columns pass
            // this check and then match no branch.
            if ((colName == ColEdit || colName == ColDelete) && !PermissionService.EnsureCanWrite("Categories", this))
                return;
            if (colName == ColEdit)
            {
                // An Id of 0 means the Add row. The dialog is pre-filled with the current search
                // text.
                if (GetIdFromRow(e.RowIndex) == 0)
                {
                    using var edit = new AddCategoryForm("Add Category", txtNewCategory.Text?.Trim() ?? "");
                    if (edit.ShowDialog(this) != DialogResult.OK) return;
                    var cat = new Category { CategoryName = edit.CategoryName, CreatedDate = DateTime.Now };
                    await AppServices.CategoryRepository.InsertAsync(cat);
                    // Clearing the search fires TextChanged, which rebinds with the old _all; the
                    // reload below then rebinds again with the new category included.
                    txtNewCategory.Clear();
                    _all = await AppServices.CategoryRepository.GetAllAsync();
                    ApplyFilterAndBind();
                }
                else
                {
                    int id = GetIdFromRow(e.RowIndex);
                    if (id == 0) return;
                    // The category is looked up in _all rather than fetched again, so a row
                    // missing from the list is ignored. The name is changed on that same object
                    // before UpdateAsync.
                    var cat = _all.FirstOrDefault(c => c.CategoryId == id);
                    if (cat == null) return;
                    using var edit = new AddCategoryForm("Edit Category", cat.CategoryName, cat.CategoryId);
                    if (edit.ShowDialog(this) != DialogResult.OK) return;
                    cat.CategoryName = edit.CategoryName;
                    await AppServices.CategoryRepository.UpdateAsync(cat);
                    _all = await AppServices.CategoryRepository.GetAllAsync();
                    ApplyFilterAndBind();
                }
            }
            else if (colName == ColDelete)
            {
                int id = GetIdFromRow(e.RowIndex);
                // Skips the Add row, whose delete cell is empty.
                if (id == 0) return;
                if (MessageBox.Show("Delete this category?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                await AppServices.CategoryRepository.DeleteAsync(id);
                _all = await AppServices.CategoryRepository.GetAllAsync();
                ApplyFilterAndBind();
            }
        }

        private int GetIdFromRow(int rowIndex)
        {
            // Ids may arrive as int or long; anything else, such as the Add row's DBNull, maps to
            // 0.
            var val = dgCategories.Rows[rowIndex].Cells["CategoryId"].Value;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            return 0;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While the paging controls have focus, keys get their default handling, so Enter and
            // Delete act on those controls instead of the grid.
            if ((_numPageSize?.ContainsFocus ?? false) ||
                (_btnPrevPage?.ContainsFocus ?? false) ||
                (_btnNextPage?.ContainsFocus ?? false))
                return base.ProcessCmdKey(ref msg, keyData);
            if (keyData == (Keys.Control | Keys.F))
            {
                txtNewCategory.Focus();
                txtNewCategory.SelectAll();
                return true;
            }
            if (keyData == (Keys.Control | Keys.N))
            {
                // Ctrl+N finds the current page's Add row by its 0 Id and fakes an edit click on
                // it. First succeeds because every bind adds that row.
                dgCategories_CellClick(dgCategories, new DataGridViewCellEventArgs(dgCategories.Columns[ColEdit]!.Index,
                    dgCategories.Rows.Cast<DataGridViewRow>().First(r => GetIdFromRow(r.Index) == 0).Index));
                return true;
            }
            // If the current row is the Add row, these keys open the Add dialog rather than the
            // Edit dialog.
            if (keyData == (Keys.Control | Keys.E) || keyData == Keys.F2 || keyData == Keys.Enter)
            {
                if (dgCategories.CurrentRow != null)
                    dgCategories_CellClick(dgCategories, new DataGridViewCellEventArgs(dgCategories.Columns[ColEdit]!.Index, dgCategories.CurrentRow.Index));
                return true;
            }
            // Delete is passed through while the search box has focus, so it still deletes text
            // there.
            if (keyData == Keys.Delete && !txtNewCategory.ContainsFocus)
            {
                if (dgCategories.CurrentRow != null)
                    dgCategories_CellClick(dgCategories, new DataGridViewCellEventArgs(dgCategories.Columns[ColDelete]!.Index, dgCategories.CurrentRow.Index));
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void pnlTop_Paint(object? sender, PaintEventArgs e)
        {
        }
    }
}
