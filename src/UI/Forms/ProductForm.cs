/*
 * Lists products in a paged, searchable grid and opens the add, edit, delete and sticker-print
 * flows for them. Data moves in stages: the repository fills _sourceList with either every product
 * or search results (with Tanglish fallbacks), ApplyUiFilters narrows that by category and by the
 * checked data filters into _list, and BindCurrentPage writes one page of _list under a fixed "Add
 * new product" row. Which columns exist depends on settings flags read in the Load handler, and
 * BuildProductRowValues must emit values in the same order SetupGridColumns adds columns.
 * Suppression flags stop the category combo's own events from re-filtering while code rebuilds its
 * items. ProcessCmdKey adds keyboard shortcuts, and a key-timing check tells scanner input in the
 * search box apart from typing.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;
using ZXing;
using ZXing.Common;
using Button = System.Windows.Forms.Button;
using DataGridViewCellEventArgs = System.Windows.Forms.DataGridViewCellEventArgs;
using DataGridViewCellEventHandler = System.Windows.Forms.DataGridViewCellEventHandler;
using DataGridViewTextBoxColumn = System.Windows.Forms.DataGridViewTextBoxColumn;
using Label = System.Windows.Forms.Label;
using TextBox = System.Windows.Forms.TextBox;

namespace BillingApp.Forms;

public class ProductForm : Form
{
    /// <summary>
    /// Column names used both when the columns are created and when clicks and row values are
    /// matched to them, so each name must match in both places.
    /// </summary>
    private const string ColEdit = "ColEdit";
    private const string ColDelete = "ColDelete";
    private const string ColBarcodePreview = "ColBarcodePreview";
    /// <summary>
    /// Products left after the category and data filters, across all pages; pages are sliced from
    /// it, and edit, delete and preview clicks look up their product here by id.
    /// </summary>
    private List<Product> _list = new();
    /// <summary>
    /// Zero-based page number. Reloads and filter changes set it to 0, and BindCurrentPage clamps
    /// it into range.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// Starting rows per page; 1000 is one of the values offered by the page-size combo, which is
    /// preselected from this field.
    /// </summary>
    private int _pageSize = 1000;
    /// <summary>
    /// Page count from the last bind, at least 1; the Next button handler stops at this bound.
    /// </summary>
    private int _totalPages = 1;
    /// <summary>
    /// Paging controls are created in InitializePagingUi, not in InitializeComponent, so they hold
    /// null! until the constructor reaches that call.
    /// </summary>
    private Panel _pnlPaging = null!;
    private Label _lblPerPage = null!;
    private ComboBox _cmbPageSize = null!;
    private Label _lblPageInfo = null!;
    private Button _btnPrevPage = null!;
    private Button _btnNextPage = null!;
    /// <summary>
    /// These four flags come from app settings in the Load handler before the columns are built.
    /// They decide which columns exist, so SetupGridColumns and BuildProductRowValues must both see
    /// the same values.
    /// </summary>
    private bool _showGstOnProducts;
    private bool _showHsnOnProducts;
    private bool _showBarcodeAsNumber;
    private bool _useQrCode;
    /// <summary>
    /// One shared preview picture per code type, built once from a fixed sample code, so every row
    /// shows an identical image; a product's real code is encoded only when its preview cell is
    /// clicked.
    /// </summary>
    private readonly Image _uniformBarcodePreviewImage = BuildBarcodePreviewImage("12345678");
    private readonly Image _uniformQrPreviewImage = BarcodeStickerPrinter.BuildQrBitmap("12345678", 84);
    /// <summary>
    /// Scanner-detection state: count of keys that arrived within 55 ms of the one before, a flag
    /// set once that count reaches 3, and the last key time, where MinValue means no key yet.
    /// </summary>
    private int _searchRapidCharCount;
    private bool _searchLooksLikeScannerInput;
    private DateTime _searchLastKeyUtc = DateTime.MinValue;
    /// <summary>
    /// Raw repository result before the UI filters; category and data-filter changes re-filter this
    /// list in memory without querying again.
    /// </summary>
    private List<Product> _sourceList = new();
    /// <summary>
    /// Every category item with "All categories" first; typing in the combo shows a subset of it,
    /// and the full list is restored from it.
    /// </summary>
    private List<CategoryFilterItem> _allCategoryFilterItems = new();
    /// <summary>
    /// Created on first use by EnsureDataFilterDropdown; null until then.
    /// </summary>
    private ToolStripDropDown? _dataFilterDropDown;
    private CheckedListBox? _clbDataFilters;
    /// <summary>
    /// Set while code rewrites the combo items or text, so the change events it raises return early
    /// instead of re-filtering or rebuilding again.
    /// </summary>
    private bool _suppressCategoryFilterEvent;
    private bool _suppressDataFilterEvent;
    private bool _categoryComboUpdating;

    /// <summary>
    /// Controls created in InitializeComponent.
    /// </summary>
    private Panel pnlTop = null!;
    private Label lblTitle = null!;
    private Label lblSubtitle = null!;
    private Label lblCount = null!;
    private Panel pnlSearch = null!;
    private FlowLayoutPanel flowShortcuts = null!;
    private Panel pnlGridHost = null!;
    private DataGridView dgProducts = null!;
    private TextBox txtSearch = null!;
    private Label lblSearch = null!;
    private Label lblDataFilter = null!;
    private Button btnDataFilter = null!;
    private Label lblCategoryFilter = null!;
    private ComboBox cmbCategoryFilter = null!;
    private Button btnAdd = null!;
    private Button btnRefresh = null!;
    private Button btnGenerateBarcode = null!;
    private Button btnColumns = null!;

    /// <summary>
    /// Control creation comes first because theming, paging setup and event wiring all use the
    /// controls it creates.
    /// </summary>
    public ProductForm()
    {
        InitializeComponent();
        UITheme.ApplyForm(this);
        // The shortcut row is filled only once the form is shown, the count label is then moved
        // into it, and the grid and paging bar are laid out again at that point.
        Shown += (_, _) =>
        {
            if (flowShortcuts != null)
            {
                UITheme.PopulateListScreenShortcuts(flowShortcuts);
                AttachProductCountToShortcutsRow();
            }

            LayoutGridAndPaging();
        };
        ManagementScreenTheme.Apply(this);
        ManagementScreenTheme.StylePrimaryButton(btnAdd);
        ManagementScreenTheme.StyleSecondaryButton(btnRefresh);
        ManagementScreenTheme.StyleSecondaryButton(btnGenerateBarcode);
        ManagementScreenTheme.StyleSecondaryButton(btnColumns);
        ManagementScreenTheme.StyleGrid(dgProducts);
        ApplyProductGridHeaderLayout();
        // Paging is set up after the grid is styled; the Resize handler below and the Shown
        // handler both use the paging controls it creates.
        InitializePagingUi();
        Resize += (_, _) => LayoutGridAndPaging();
        txtSearch.KeyDown += TxtSearch_KeyDownForScannerDetect;
        // LayoutChanged is a static event. The handler is removed on close so the static event
        // stops holding this form and stops calling into it after close.
        ProductMasterGridColumnSettings.LayoutChanged += ProductMasterColumns_LayoutChanged;
        FormClosed += (_, _) => ProductMasterGridColumnSettings.LayoutChanged -= ProductMasterColumns_LayoutChanged;
        // Turns off the combo's built-in autocomplete and wires the manual type-to-filter
        // handlers.
        ConfigureCategoryFilterSearch();
    }

    /// <summary>
    /// Builds the fixed controls with starting positions only; pnlTop_Resize and
    /// LayoutSearchFilterRow set the final positions. The top panel paints a bottom border and a
    /// short accent line under the title, the Barcode stickers and Columns buttons start hidden,
    /// and the Resize handler is attached after layout resumes and then called once so the buttons
    /// are placed at once.
    /// </summary>
    private void InitializeComponent()
    {
        pnlTop = new Panel();
        lblTitle = new Label();
        lblSubtitle = new Label();
        lblCount = new Label();
        flowShortcuts = new FlowLayoutPanel();
        pnlSearch = new Panel();
        lblSearch = new Label();
        txtSearch = new TextBox();
        btnAdd = new Button();
        btnRefresh = new Button();
        btnGenerateBarcode = new Button();
        btnColumns = new Button();
        pnlGridHost = new Panel();
        dgProducts = new DataGridView();
        ((System.ComponentModel.ISupportInitialize)dgProducts).BeginInit();
        SuspendLayout();
        BackColor = BillingScreenTheme.ContentBack;

        pnlTop.Dock = DockStyle.Top;
        pnlTop.Height = 126;
        pnlTop.BackColor = Color.White;
        pnlTop.Padding = new Padding(16, 12, 16, 12);
        pnlTop.Paint += (_, e) =>
        {
            using var border = new Pen(BillingScreenTheme.BorderSoft, 1f);
            e.Graphics.DrawLine(border, 0, pnlTop.Height - 1, pnlTop.Width, pnlTop.Height - 1);
            using var accent = new Pen(BillingScreenTheme.PrimaryBlue, 3f);
            e.Graphics.DrawLine(accent, 0, pnlTop.Height - 2, 120, pnlTop.Height - 2);
        };

        lblTitle.Text = "Products";
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
        lblTitle.ForeColor = BillingScreenTheme.HeaderBack;
        lblTitle.Location = new Point(16, 8);

        lblSubtitle.Visible = false;
        lblSubtitle.Text = "";
        lblSubtitle.AutoSize = true;
        lblSubtitle.Location = new Point(18, 40);

        lblCount.Text = "0 products";
        lblCount.AutoSize = true;
        lblCount.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        lblCount.ForeColor = BillingScreenTheme.PrimaryBlue;
        lblCount.BackColor = BillingScreenTheme.PrimaryBlueLight;
        lblCount.Padding = new Padding(10, 4, 10, 4);
        lblCount.Margin = new Padding(10, 0, 0, 0);

        flowShortcuts.AutoSize = true;
        flowShortcuts.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flowShortcuts.FlowDirection = FlowDirection.LeftToRight;
        flowShortcuts.Location = new Point(16, 44);
        flowShortcuts.WrapContents = false;
        flowShortcuts.BackColor = Color.Transparent;

        pnlSearch.BackColor = BillingScreenTheme.PrimaryBlueLight;
        pnlSearch.Location = new Point(16, 74);
        pnlSearch.Size = new Size(860, 42);
        pnlSearch.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        lblSearch.Text = "Search";
        lblSearch.AutoSize = true;
        lblSearch.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        lblSearch.ForeColor = BillingScreenTheme.PrimaryBlue;
        lblSearch.Location = new Point(12, 12);
        lblSearch.BackColor = Color.Transparent;

        txtSearch.Location = new Point(70, 8);
        txtSearch.Size = new Size(200, 26);
        txtSearch.BorderStyle = BorderStyle.FixedSingle;
        txtSearch.Font = new Font("Segoe UI", 10f);
        txtSearch.TextChanged += txtSearch_TextChanged;

        lblDataFilter = new Label
        {
            Text = "Find",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.PrimaryBlue,
            BackColor = Color.Transparent,
            Location = new Point(286, 12),
        };
        btnDataFilter = new Button
        {
            Text = "All products ▾",
            Size = new Size(200, 28),
            Location = new Point(322, 7),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = BillingScreenTheme.TextDark,
            Font = new Font("Segoe UI", 9f),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand,
            TabStop = true,
        };
        btnDataFilter.FlatAppearance.BorderColor = BillingScreenTheme.BorderSoft;
        btnDataFilter.FlatAppearance.BorderSize = 1;
        btnDataFilter.Click += btnDataFilter_Click;

        lblCategoryFilter = new Label
        {
            Text = "Category",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.PrimaryBlue,
            BackColor = Color.Transparent,
            Location = new Point(538, 12),
        };
        cmbCategoryFilter = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            Size = new Size(300, 28),
            Location = new Point(602, 7),
            Font = new Font("Segoe UI", 9.5f),
            FlatStyle = FlatStyle.Flat,
            IntegralHeight = false,
            MaxDropDownItems = 16,
        };
        cmbCategoryFilter.SelectedIndexChanged += cmbCategoryFilter_SelectedIndexChanged;

        pnlSearch.Controls.Add(lblSearch);
        pnlSearch.Controls.Add(txtSearch);
        pnlSearch.Controls.Add(lblDataFilter);
        pnlSearch.Controls.Add(btnDataFilter);
        pnlSearch.Controls.Add(lblCategoryFilter);
        pnlSearch.Controls.Add(cmbCategoryFilter);

        btnAdd.Text = "+ Add product";
        btnAdd.Size = new Size(128, 34);
        btnAdd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnAdd.TabIndex = 9;
        btnAdd.Click += async (_, _) => await OpenAddProductAsync();

        btnRefresh.Text = "Refresh";
        btnRefresh.Size = new Size(96, 34);
        btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnRefresh.UseVisualStyleBackColor = false;
        btnRefresh.TabIndex = 10;
        btnRefresh.Click += btnRefresh_Click;

        btnGenerateBarcode.Text = "Barcode stickers";
        btnGenerateBarcode.Size = new Size(132, 34);
        btnGenerateBarcode.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnGenerateBarcode.UseVisualStyleBackColor = false;
        btnGenerateBarcode.TabIndex = 11;
        btnGenerateBarcode.Visible = false;
        btnGenerateBarcode.Click += btnGenerateBarcode_Click;

        btnColumns.Text = "Columns…";
        btnColumns.Size = new Size(100, 34);
        btnColumns.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnColumns.UseVisualStyleBackColor = false;
        btnColumns.TabIndex = 12;
        btnColumns.Visible = false;
        btnColumns.Click += async (_, _) => await OpenColumnsSettingsAsync();

        pnlTop.Controls.Add(lblTitle);
        pnlTop.Controls.Add(lblSubtitle);
        pnlTop.Controls.Add(lblCount);
        pnlTop.Controls.Add(flowShortcuts);
        pnlTop.Controls.Add(pnlSearch);
        pnlTop.Controls.Add(btnColumns);
        pnlTop.Controls.Add(btnGenerateBarcode);
        pnlTop.Controls.Add(btnRefresh);
        pnlTop.Controls.Add(btnAdd);

        pnlGridHost.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        pnlGridHost.Location = new Point(12, 138);
        pnlGridHost.Size = new Size(760, 346);
        pnlGridHost.BackColor = Color.White;
        pnlGridHost.Padding = new Padding(8);
        pnlGridHost.Paint += (_, e) =>
        {
            using var pen = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawRectangle(pen, 0, 0, pnlGridHost.Width - 1, pnlGridHost.Height - 1);
        };

        dgProducts.Dock = DockStyle.Fill;
        dgProducts.AllowUserToAddRows = false;
        dgProducts.AllowUserToResizeRows = false;
        dgProducts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgProducts.MultiSelect = false;
        dgProducts.BackgroundColor = Color.White;
        dgProducts.BorderStyle = BorderStyle.None;
        dgProducts.RowHeadersVisible = false;
        dgProducts.CellClick += new DataGridViewCellEventHandler(dgProducts_CellClick);
        pnlGridHost.Controls.Add(dgProducts);

        AutoScaleDimensions = new SizeF(7f, 15f);
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(780, 480);
        Controls.Add(pnlGridHost);
        Controls.Add(pnlTop);
        Text = "Products";
        StartPosition = FormStartPosition.CenterParent;
        Load += ProductForm_Load;
        ((System.ComponentModel.ISupportInitialize)dgProducts).EndInit();
        ResumeLayout(false);
        PerformLayout();
        pnlTop.Resize += pnlTop_Resize;
        pnlTop_Resize(null, EventArgs.Empty);
    }

    /// <summary>
    /// Right-aligns the action buttons, each 8 px left of the next and Add 16 px from the edge.
    /// Example at width 900: Add.Left = 900 − 128 − 16 = 756, Refresh.Left = 756 − 96 − 8 = 652,
    /// and a visible Columns button with the barcode button hidden sits at 652 − 100 − 8 = 544.
    /// </summary>
    private void pnlTop_Resize(object? sender, EventArgs e)
    {
        // Returns early if called before these controls exist.
        if (btnRefresh == null || txtSearch == null || pnlSearch == null)
            return;

        btnAdd.Location = new Point(pnlTop.ClientSize.Width - btnAdd.Width - 16, 12);
        btnRefresh.Location = new Point(btnAdd.Left - btnRefresh.Width - 8, 12);
        var right = btnRefresh.Left;
        // A hidden button takes no space, so the next button is placed against whatever is to its
        // right.
        if (btnGenerateBarcode.Visible)
        {
            btnGenerateBarcode.Location = new Point(right - btnGenerateBarcode.Width - 8, 12);
            right = btnGenerateBarcode.Left;
        }
        if (btnColumns.Visible)
            btnColumns.Location = new Point(right - btnColumns.Width - 8, 12);

        lblCount.Visible = true;
        // The search strip spans the top panel less 16 px padding on each side and is never
        // narrower than 480. At width 900 it is 868.
        pnlSearch.Width = Math.Max(480, pnlTop.ClientSize.Width - 32);
        LayoutSearchFilterRow();
    }

    /// <summary>
    /// Places the filter row from the right: the category combo is 300 wide with a 12 px right
    /// margin, its label 10 px to its left, then the 180-wide Find button and its label. The search
    /// box takes the space from 10 px after the Search label up to there. Each control is centred
    /// vertically by (panel height − control height) / 2.
    /// </summary>
    private void LayoutSearchFilterRow()
    {
        if (pnlSearch == null || lblSearch == null || txtSearch == null)
            return;

        lblSearch.Location = new Point(12, (pnlSearch.Height - lblSearch.Height) / 2);
        var right = pnlSearch.ClientSize.Width - 12;
        if (cmbCategoryFilter != null && lblCategoryFilter != null)
        {
            cmbCategoryFilter.Width = 300;
            cmbCategoryFilter.Location = new Point(right - 300, (pnlSearch.Height - cmbCategoryFilter.Height) / 2);
            lblCategoryFilter.Location = new Point(cmbCategoryFilter.Left - 10 - lblCategoryFilter.Width, (pnlSearch.Height - lblCategoryFilter.Height) / 2);
            right = lblCategoryFilter.Left - 10;
        }
        if (btnDataFilter != null && lblDataFilter != null)
        {
            btnDataFilter.Width = 180;
            btnDataFilter.Location = new Point(right - 180, (pnlSearch.Height - btnDataFilter.Height) / 2);
            lblDataFilter.Location = new Point(btnDataFilter.Left - 10 - lblDataFilter.Width, (pnlSearch.Height - lblDataFilter.Height) / 2);
            right = lblDataFilter.Left - 10;
        }
        txtSearch.Location = new Point(lblSearch.Right + 10, (pnlSearch.Height - txtSearch.Height) / 2);
        // The search box is never narrower than 220 px, even when less room is left before the
        // Find label.
        txtSearch.Width = Math.Max(220, right - txtSearch.Left);
    }

    /// <summary>
    /// After this runs, TextUpdate narrows the list as the user types, Enter and Leave commit the
    /// typed text, Escape restores the full list, and SelectionChangeCommitted handles a pick from
    /// the list.
    /// </summary>
    private void ConfigureCategoryFilterSearch()
    {
        if (cmbCategoryFilter == null)
            return;

        cmbCategoryFilter.DropDownStyle = ComboBoxStyle.DropDown;
        cmbCategoryFilter.AutoCompleteMode = AutoCompleteMode.None; // we filter manually
        cmbCategoryFilter.AutoCompleteSource = AutoCompleteSource.ListItems;
        // The drop-down opens at least 360 px wide even though the combo itself is 300.
        cmbCategoryFilter.DropDownWidth = Math.Max(cmbCategoryFilter.Width, 360);
        cmbCategoryFilter.TextUpdate += CmbCategoryFilter_TextUpdate;
        cmbCategoryFilter.Leave += CmbCategoryFilter_Leave;
        cmbCategoryFilter.KeyDown += CmbCategoryFilter_KeyDown;
        cmbCategoryFilter.SelectionChangeCommitted += CmbCategoryFilter_SelectionChangeCommitted;
    }

    /// <summary>
    /// Raised through the static event when the saved column layout changes; the IsDisposed check
    /// keeps it from touching a form that is already gone.
    /// </summary>
    private async void ProductMasterColumns_LayoutChanged(object? sender, EventArgs e)
    {
        if (IsDisposed)
            return;
        await ReloadGridColumnsAsync();
    }

    /// <summary>
    /// Only a super admin can open column settings; the grid is rebuilt only when the dialog
    /// returns OK.
    /// </summary>
    private async Task OpenColumnsSettingsAsync()
    {
        if (!PermissionService.IsSuperAdmin)
            return;

        using var dlg = new ProductMasterColumnsForm();
        if (dlg.ShowDialog(this) == DialogResult.OK)
            await ReloadGridColumnsAsync();
    }

    /// <summary>
    /// Order matters: clearing and re-adding the columns also removes every row, saved captions and
    /// visibility are then laid over the new columns, and only after that are rows bound again and
    /// the layout redone.
    /// </summary>
    private async Task ReloadGridColumnsAsync()
    {
        SetupGridColumns();
        await ApplyProductMasterColumnLayoutAsync();
        await LoadGrid();
        LayoutGridAndPaging();
        pnlTop_Resize(null, EventArgs.Empty);
    }

    /// <summary>
    /// Settings are read before the columns are built because they decide which columns exist. The
    /// data-filter dropdown and the category list must exist before the first LoadGrid, since the
    /// filtering reads both.
    /// </summary>
    private async void ProductForm_Load(object? sender, EventArgs e)
    {
        var s = await AppServices.AppSettingsRepository.GetValueAsync("ShowGSTOnProductScreen");
        // Only the exact value "1" turns the option on; null or any other value leaves it off.
        _showGstOnProducts = s == "1";
        s = await AppServices.AppSettingsRepository.GetValueAsync("ShowHSNOnProductScreen");
        _showHsnOnProducts = s == "1";
        s = await AppServices.AppSettingsRepository.GetValueAsync("ProductListBarcodeDisplayMode");
        // "Number" is matched case-insensitively after trimming; anything else, null included,
        // shows preview images.
        _showBarcodeAsNumber = string.Equals(s?.Trim(), "Number", StringComparison.OrdinalIgnoreCase);
        s = await AppServices.AppSettingsRepository.GetValueAsync("StickerCodeType");
        // The same QR/barcode setting picks the preview column header and which shared preview
        // image rows use.
        _useQrCode = BarcodeStickerPrinter.IsQrCodeSetting(s);
        btnColumns.Visible = PermissionService.IsSuperAdmin;
        SetupGridColumns();
        await ApplyProductMasterColumnLayoutAsync();
        PermissionService.ApplyWriteUi("Products", dgProducts, btnAdd);
        EnsureDataFilterDropdown();
        await LoadCategoryFilterAsync();
        txtSearch.Focus();
        await LoadGrid();
        LayoutGridAndPaging();
        pnlTop_Resize(null, EventArgs.Empty);
        LayoutSearchFilterRow();
    }

    /// <summary>
    /// The order of these Add calls fixes the column indexes, and BuildProductRowValues fills cells
    /// by position in that same order, including the optional HSN column and the three GST columns.
    /// A column added or removed here needs the same change there.
    /// </summary>
    private void SetupGridColumns()
    {
        dgProducts.Columns.Clear();
        // In Fill mode the FillWeight values share the grid width between visible columns, and
        // MinimumWidth sets a floor for each.
        dgProducts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        // Hidden id column read by GetIdFromRow; the add-new row puts an empty string here, so its
        // id resolves to 0.
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", HeaderText = "Id", Visible = false });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductName", HeaderText = "Product Name", ReadOnly = true, FillWeight = 200, MinimumWidth = 160 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductNameEnglish", HeaderText = "English", ReadOnly = true, FillWeight = 140, MinimumWidth = 110 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "BarcodeNumber", HeaderText = "Barcode", ReadOnly = true, FillWeight = 100, MinimumWidth = 100 });
        // The preview column keeps one name whether it shows text or images, so click handling and
        // tooltips find it either way.
        var barcodePreviewHeader = _useQrCode ? "QR Code" : "Barcode preview";
        if (_showBarcodeAsNumber)
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = ColBarcodePreview, HeaderText = barcodePreviewHeader, ReadOnly = true, FillWeight = 90, MinimumWidth = 100 });
        else
            dgProducts.Columns.Add(new DataGridViewImageColumn { Name = ColBarcodePreview, HeaderText = barcodePreviewHeader, ReadOnly = true, FillWeight = 50, MinimumWidth = 60, ImageLayout = DataGridViewImageCellLayout.Zoom });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemCode", HeaderText = "Item Code", ReadOnly = true, FillWeight = 80, MinimumWidth = 80 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "QuickAddFlag", HeaderText = "Q", ReadOnly = true, FillWeight = 28, MinimumWidth = 28, ToolTipText = "Q = created via billing Quick Add" });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unit", ReadOnly = true, FillWeight = 62, MinimumWidth = 58 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "PackedDate", HeaderText = "Packed", ReadOnly = true, FillWeight = 94, MinimumWidth = 84 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "ExpiryDate", HeaderText = "Expiry", ReadOnly = true, FillWeight = 94, MinimumWidth = 84 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "MRP", HeaderText = "MRP", ReadOnly = true, FillWeight = 72, MinimumWidth = 66 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "SpecialPrice", HeaderText = "SP", ReadOnly = true, FillWeight = 72, MinimumWidth = 66 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "BasicCost", HeaderText = "Basic Cost", ReadOnly = true, FillWeight = 76, MinimumWidth = 70 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "NetCost", HeaderText = "Net Cost", ReadOnly = true, FillWeight = 76, MinimumWidth = 70 });
        if (_showHsnOnProducts)
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "HsnCode", HeaderText = "HSN", ReadOnly = true, FillWeight = 72, MinimumWidth = 64 });
        if (_showGstOnProducts)
        {
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "CgstPct", HeaderText = "CGST%", ReadOnly = true, FillWeight = 58, MinimumWidth = 52 });
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "SgstPct", HeaderText = "SGST%", ReadOnly = true, FillWeight = 58, MinimumWidth = 52 });
            dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "IgstPct", HeaderText = "IGST%", ReadOnly = true, FillWeight = 58, MinimumWidth = 52 });
        }
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "PurchasePrice", HeaderText = "Purchase", ReadOnly = true, FillWeight = 76, MinimumWidth = 70 });
        dgProducts.Columns.Add(new DataGridViewTextBoxColumn { Name = "StockQty", HeaderText = "Stock", ReadOnly = true, FillWeight = 62, MinimumWidth = 58 });
        // Edit and delete icon columns come last; on the add-new row the Edit cell shows the add
        // icon instead.
        dgProducts.Columns.Add(new DataGridViewImageColumn { Name = ColEdit, HeaderText = "", Width = 36, MinimumWidth = 32, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 28 });
        dgProducts.Columns.Add(new DataGridViewImageColumn { Name = ColDelete, HeaderText = "", Width = 36, MinimumWidth = 32, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom, FillWeight = 28 });
        // Numeric columns are right-aligned. The Contains check skips GST columns that were not
        // added.
        foreach (var name in new[] { "MRP", "SpecialPrice", "BasicCost", "NetCost", "PurchasePrice", "StockQty", "CgstPct", "SgstPct", "IgstPct" })
        {
            if (dgProducts.Columns.Contains(name))
                dgProducts.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        if (dgProducts.Columns.Contains("QuickAddFlag"))
            dgProducts.Columns["QuickAddFlag"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Styling is applied again because every column was just recreated; tooltips go last
        // because they append the info marker to the header text.
        ManagementScreenTheme.StyleGrid(dgProducts);
        UITheme.ApplyDataGridViewBoldHeaders(dgProducts);
        ApplyProductGridHeaderLayout();
        TanglishTextBoxBinder.TryApplyTamilFontToGrid(dgProducts);
        ApplyColumnHelpTooltips();
    }

    /// <summary>
    /// For each configured column present in the grid, takes the saved caption, falling back to the
    /// current header without its marker, and the saved visibility. Columns not in the grid, such
    /// as GST columns when they are off, are skipped.
    /// </summary>
    private async Task ApplyProductMasterColumnLayoutAsync()
    {
        var layout = await ProductMasterGridColumnSettings.LoadAsync();
        foreach (var spec in ProductMasterGridColumnSettings.Columns)
        {
            if (!dgProducts.Columns.Contains(spec.Key))
                continue;
            var col = dgProducts.Columns[spec.Key];
            var caption = ProductMasterGridColumnSettings.GetCaption(layout, spec.Key, col.HeaderText.Replace(" ⓘ", ""));
            // With QR codes on, a default barcode caption becomes "QR Code", while a caption the
            // user renamed to anything else is kept.
            if (spec.Key == ColBarcodePreview && _useQrCode &&
                (string.Equals(caption, "Barcode preview", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(caption, "Barcode", StringComparison.OrdinalIgnoreCase)))
            {
                caption = "QR Code";
            }

            col.HeaderText = caption;
            col.Visible = ProductMasterGridColumnSettings.IsVisible(layout, spec.Key);
        }
        // The saved captions replaced the headers, so the info markers are added back here.
        ApplyColumnHelpTooltips();
    }

    /// <summary>Multi-line headers with extra vertical space so names never clip ("Expiry", "Stock", etc.). Centered.</summary>
    private void ApplyProductGridHeaderLayout()
    {
        // A fixed 56 px header with resizing turned off leaves room for two wrapped lines, so
        // every header keeps the same height.
        var minHeaderH = 56;
        dgProducts.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgProducts.ColumnHeadersHeight = minHeaderH;
        dgProducts.RowTemplate.Height = 34;
        var hs = dgProducts.ColumnHeadersDefaultCellStyle;
        hs.WrapMode = DataGridViewTriState.True;
        hs.Alignment = DataGridViewContentAlignment.MiddleCenter;
        hs.Padding = new Padding(4, 8, 4, 8);
        // The changed style object is assigned back so the grid applies it.
        dgProducts.ColumnHeadersDefaultCellStyle = hs;
    }

    /// <summary>
    /// Gives each column with a help entry, keyed by column name, its tooltip and an info marker;
    /// the id, edit and delete columns have no entry and stay unchanged.
    /// </summary>
    private void ApplyColumnHelpTooltips()
    {
        var help = new Dictionary<string, string>
        {
            ["ProductName"] =
                "Tamil name: shown on the Billing screen, printed bill / WhatsApp bill,\n" +
                "stickers, bill reports and Stock availability. Searchable together with English name.",
            ["ProductNameEnglish"] =
                "English name: Roman / English spelling (editable).\n" +
                "Used for billing search alongside Tamil name. Fill this even when Tamil name is used\n" +
                "so cashiers can find the product by English letters.",
            ["BarcodeNumber"] =
                "Barcode: the number printed on the product's barcode.\n" +
                "Used in: Billing screen (scan or type to add the item), barcode / QR stickers,\n" +
                "Product list search, Stock availability, bill reports and saved bill lines.\n" +
                "Must be unique. Whether it can be typed / changed here is set in Settings >\n" +
                "\"Allow editing barcode on product add / edit screen\". When editing is off,\n" +
                "a new product's barcode is set to its item code.",
            [ColBarcodePreview] =
                "Barcode: the number printed on the product's barcode.\n" +
                "Used in: Billing screen (scan or type to add the item), barcode / QR stickers,\n" +
                "Product list search, Stock availability, bill reports and saved bill lines.\n" +
                "Must be unique. Whether it can be typed / changed here is set in Settings >\n" +
                "\"Allow editing barcode on product add / edit screen\". When editing is off,\n" +
                "a new product's barcode is set to its item code.\n" +
                "Click a product's code to preview and print stickers.",
            ["ItemCode"] =
                "Item code: your shop's own short code for the product (required).\n" +
                "Used in: Billing screen search (type the code and press Enter to add the item),\n" +
                "Product list search and Stock availability search.\n" +
                "Must be unique among active products.",
            ["QuickAddFlag"] = "Q = product was created from billing Quick Add (limited fields).",
            ["Unit"] =
                "Unit (e.g. PCS, KG): shown in the Billing grid and saved on each bill line.\n" +
                "Printed on bills / stickers only when the unit options are switched on in Settings.",
            ["PackedDate"] =
                "Packed date: printed as PKD on barcode / QR stickers.\n" +
                "Untick to leave it empty (stickers then use today's date).",
            ["ExpiryDate"] =
                "Expiry date: printed as EXP on barcode / QR stickers and used by the\n" +
                "Stock availability \"expires on or before\" filter. Untick to leave it empty.",
            ["MRP"] =
                "MRP: maximum retail price. Shown in the Billing grid and on the printed bill,\n" +
                "where Savings = MRP - selling price. Also printed on stickers.",
            ["SpecialPrice"] =
                "Selling price: the default rate when the item is added to a bill (SP column).\n" +
                "Printed as RATE on QR stickers and shown as SP in the Product list.",
            ["HsnCode"] =
                "HSN %: type to search codes from the HSN % master (Masters menu).\n" +
                "Suggestions show as \"code - description\" (or just the code). Selecting one fills\n" +
                "CGST / SGST / IGST on this product only — changing GST here does not change the master.",
            ["CgstPct"] =
                "CGST %: half of the total GST (set automatically).\n" +
                "Used for intra-state tax on bills, GST columns in billing / reports and the printed GST summary.",
            ["SgstPct"] =
                "SGST %: half of the total GST (set automatically).\n" +
                "Used for intra-state tax on bills, GST columns in billing / reports and the printed GST summary.",
            ["IgstPct"] =
                "IGST %: equals the total GST (read-only).\n" +
                "Used instead of CGST + SGST when \"IGST on this bill\" is ticked for an inter-state bill.",
            ["PurchasePrice"] =
                "Purchase price: your cost price. Saved with each bill line and shown in the\n" +
                "Billing grid when \"Show purchase price column in billing grid\" is on in Settings.",
            ["StockQty"] =
                "Stock qty: units on hand. -1 means unlimited (stock not checked).\n" +
                "When 0 or more, billing blocks selling more than this and reduces it after each bill.\n" +
                "Also shown in the Billing grid and Stock availability (low-stock filter).",
        };

        foreach (DataGridViewColumn col in dgProducts.Columns)
        {
            if (!help.TryGetValue(col.Name, out var tip))
                continue;
            col.ToolTipText = tip;
            // The old marker is removed before it is appended, so repeated calls do not stack it:
            // "MRP ⓘ" becomes "MRP", then "MRP ⓘ" again.
            var label = col.HeaderText.Replace(" ⓘ", "");
            col.HeaderText = label + " ⓘ";
        }

        // Column header tooltips only show while ShowCellToolTips is on.
        dgProducts.ShowCellToolTips = true;
    }

    /// <summary>
    /// With search text present, this goes through the search path so a reload after an edit keeps
    /// showing the search results. Otherwise it fetches every product and re-filters, keeping the
    /// current page (BindCurrentPage clamps it), where ReloadProductsDisplayAsync resets to page 0.
    /// </summary>
    private async Task LoadGrid()
    {
        if (!string.IsNullOrWhiteSpace(txtSearch.Text))
        {
            await ReloadProductsDisplayAsync();
            return;
        }
        _sourceList = await AppServices.ProductRepository.GetAllAsync();
        ApplyFiltersAndBind();
    }

    /// <summary>
    /// Write permission is checked only for the edit and delete columns; the preview column opens
    /// stickers without it. Clicks on the header row (index −1) are ignored.
    /// </summary>
    private async void dgProducts_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        var colName = dgProducts.Columns[e.ColumnIndex].Name;
        if ((colName == ColEdit || colName == ColDelete) &&
            !PermissionService.EnsureCanWrite("Products", this))
            return;
        if (colName == ColEdit)
        {
            // Add New Product row → open the add-product dialog
            if (GetIdFromRow(e.RowIndex) == 0)
            {
                await OpenAddProductAsync();
                return;
            }
            // Past the add-row check, an id of 0 means the row holds no product.
            var id = GetIdFromRow(e.RowIndex);
            if (id == 0) return;
            // The product is looked up in the filtered list; null means the rows no longer match
            // the list, so the click does nothing.
            var product = _list.FirstOrDefault(p => p.ProductId == id);
            if (product == null) return;
            using var f = new ProductEditForm(product, null, false);
            // The grid reloads only when the edit dialog returns OK.
            if (f.ShowDialog(this) == DialogResult.OK)
                await LoadGrid();
        }
        else if (colName == ColDelete)
        {
            var id = GetIdFromRow(e.RowIndex);
            if (id == 0) return;
            if (MessageBox.Show("Delete this product?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            // Deletion is by id only; the reload afterwards keeps the page and clamps it if the
            // last page emptied.
            await AppServices.ProductRepository.DeleteAsync(id);
            await LoadGrid();
        }
        else if (colName == ColBarcodePreview)
        {
            var id = GetIdFromRow(e.RowIndex);
            if (id == 0) return;
            var product = _list.FirstOrDefault(p => p.ProductId == id);
            if (product == null) return;
            // Uses the trimmed barcode when one is set, otherwise the product id as text.
            var code = GetBarcodeCodeForProduct(product);
            await ShowBarcodePreviewAndPrintAsync(product, code);
        }
    }

    /// <summary>
    /// ProductId values are accepted as int or long. Anything else, such as the empty string in the
    /// add-new row or a null cell, yields 0, which callers read as "no product".
    /// </summary>
    private int GetIdFromRow(int rowIndex)
    {
        var val = dgProducts.Rows[rowIndex].Cells["ProductId"].Value;
        if (val is int i) return i;
        if (val is long l) return (int)l;
        return 0;
    }

    /// <summary>
    /// Every text change queries products again through the search path.
    /// </summary>
    private async void txtSearch_TextChanged(object? sender, EventArgs e)
    {
        await ReloadProductsDisplayAsync();
    }

    /// <summary>
    /// Categories are reloaded first, keeping the chosen category if its id still exists, then
    /// products are queried again using the current search text.
    /// </summary>
    private async void btnRefresh_Click(object? sender, EventArgs e)
    {
        await LoadCategoryFilterAsync();
        await ReloadProductsDisplayAsync();
    }

    /// <summary>
    /// Ignored while code rebuilds the list or when nothing valid is selected (for example index
    /// −1). A real pick resets to page 0 and re-filters the loaded products in memory.
    /// </summary>
    private async void cmbCategoryFilter_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressCategoryFilterEvent || _categoryComboUpdating)
            return;
        if (cmbCategoryFilter.SelectedItem is not CategoryFilterItem)
            return;
        _pageIndex = 0;
        ApplyFiltersAndBind();
    }

    /// <summary>
    /// Narrows the drop-down to categories whose label contains the typed text, ignoring case;
    /// empty text shows every item. "All categories" stays only if its label contains the text.
    /// Both flags stay set until the finally block so Items.Clear and the Text assignment do not
    /// fire the selection handlers.
    /// </summary>
    private void CmbCategoryFilter_TextUpdate(object? sender, EventArgs e)
    {
        if (_categoryComboUpdating || _suppressCategoryFilterEvent)
            return;

        var text = cmbCategoryFilter.Text ?? "";
        var typed = text.Trim();

        _categoryComboUpdating = true;
        _suppressCategoryFilterEvent = true;
        try
        {
            // Filter the dropdown items as the user types.
            cmbCategoryFilter.BeginUpdate();
            cmbCategoryFilter.Items.Clear();
            // Example: typing "oil" keeps only labels containing "oil" in any case.
            var matches = typed.Length == 0
                ? _allCategoryFilterItems
                : _allCategoryFilterItems.Where(i =>
                    i.Label.Contains(typed, StringComparison.OrdinalIgnoreCase));
            foreach (var item in matches)
                cmbCategoryFilter.Items.Add(item);
            Cursor.Current = Cursors.Default;
            // Opens the list automatically while there is at least one match.
            if (!cmbCategoryFilter.DroppedDown && cmbCategoryFilter.Items.Count > 0)
                cmbCategoryFilter.DroppedDown = true;
            Cursor.Current = Cursors.Default;
            // keep what the user typed and place the caret at the end
            cmbCategoryFilter.Text = text;
            cmbCategoryFilter.SelectionStart = text.Length;
            cmbCategoryFilter.SelectionLength = 0;
        }
        finally
        {
            cmbCategoryFilter.EndUpdate();
            _suppressCategoryFilterEvent = false;
            _categoryComboUpdating = false;
        }
    }

    /// <summary>
    /// The form's ProcessCmdKey passes Enter through while the combo has focus, so it arrives here.
    /// Enter commits the typed text and SuppressKeyPress stops the key going further. Escape
    /// restores the full list and keeps the current selection.
    /// </summary>
    private void CmbCategoryFilter_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            CommitCategoryFilterFromText();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            RestoreCategoryFilterList();
        }
    }

    /// <summary>
    /// Leaving the combo always commits, so the box never keeps text that matches no selection.
    /// </summary>
    private void CmbCategoryFilter_Leave(object? sender, EventArgs e)
    {
        CommitCategoryFilterFromText();
    }

    /// <summary>
    /// A pick from the list restores the full item list with the picked category forced as the
    /// selection.
    /// </summary>
    private void CmbCategoryFilter_SelectionChangeCommitted(object? sender, EventArgs e)
    {
        if (_suppressCategoryFilterEvent || _categoryComboUpdating)
            return;

        if (cmbCategoryFilter.SelectedItem is CategoryFilterItem picked)
            RestoreCategoryFilterList(forceSelect: picked);
    }

    /// <summary>
    /// Turns typed text into a category in this order: the current selection if its label equals
    /// the text; "All categories" for empty text or that label; an exact label match; else the
    /// first real category whose label contains the text; else "All categories". Example with
    /// sorted items "Dry Fruits" and "Fruits": "fru" has no exact match, so "Dry Fruits" is chosen.
    /// </summary>
    private void CommitCategoryFilterFromText()
    {
        if (_categoryComboUpdating)
            return;

        var typed = (cmbCategoryFilter.Text ?? "").Trim();
        CategoryFilterItem? match = null;

        if (cmbCategoryFilter.SelectedItem is CategoryFilterItem selected &&
            string.Equals(selected.Label, typed, StringComparison.OrdinalIgnoreCase))
        {
            match = selected;
        }
        else if (typed.Length == 0 ||
                 typed.Equals("All categories", StringComparison.OrdinalIgnoreCase))
        {
            // A new "All categories" item is the fallback if the list has no such entry, for
            // instance before categories load.
            match = _allCategoryFilterItems.FirstOrDefault(i => i.CategoryId == null)
                    ?? new CategoryFilterItem { CategoryId = null, Label = "All categories" };
        }
        else
        {
            match = _allCategoryFilterItems.FirstOrDefault(i =>
                        string.Equals(i.Label, typed, StringComparison.OrdinalIgnoreCase))
                    ?? _allCategoryFilterItems.FirstOrDefault(i =>
                        i.CategoryId.HasValue &&
                        i.Label.Contains(typed, StringComparison.OrdinalIgnoreCase));
        }

        // Text that matches nothing falls back to showing all categories.
        if (match == null)
        {
            match = _allCategoryFilterItems.FirstOrDefault(i => i.CategoryId == null)
                    ?? new CategoryFilterItem { CategoryId = null, Label = "All categories" };
        }

        RestoreCategoryFilterList(forceSelect: match);
    }

    /// <summary>
    /// Refills the combo with every category and selects, in order: the forced item, the previous
    /// selection (when keepSelection is true), "All categories", or the first item. The grid is
    /// always re-filtered from page 0 afterwards, even if the selection did not change.
    /// </summary>
    private void RestoreCategoryFilterList(bool keepSelection = true, CategoryFilterItem? forceSelect = null)
    {
        // The selected id is read before the items are cleared, because clearing drops the
        // selection.
        var selectedId = forceSelect?.CategoryId
                         ?? (cmbCategoryFilter.SelectedItem as CategoryFilterItem)?.CategoryId;

        _categoryComboUpdating = true;
        _suppressCategoryFilterEvent = true;
        try
        {
            cmbCategoryFilter.BeginUpdate();
            cmbCategoryFilter.Items.Clear();
            foreach (var item in _allCategoryFilterItems)
                cmbCategoryFilter.Items.Add(item);

            CategoryFilterItem? pick = null;
            if (forceSelect != null)
            {
                // Matching by id selects the instance held in the list; the forced object itself
                // is used only when no item has its id.
                pick = _allCategoryFilterItems.FirstOrDefault(i =>
                           i.CategoryId == forceSelect.CategoryId) ?? forceSelect;
            }
            else if (keepSelection)
            {
                pick = _allCategoryFilterItems.FirstOrDefault(i => i.CategoryId == selectedId);
            }

            pick ??= _allCategoryFilterItems.FirstOrDefault(i => i.CategoryId == null)
                     ?? (cmbCategoryFilter.Items.Count > 0 ? (CategoryFilterItem)cmbCategoryFilter.Items[0]! : null);

            if (pick != null)
            {
                // A forced item that is not in the list is inserted at the top so it can be
                // selected.
                if (!cmbCategoryFilter.Items.Contains(pick))
                    cmbCategoryFilter.Items.Insert(0, pick);
                cmbCategoryFilter.SelectedItem = pick;
                cmbCategoryFilter.Text = pick.Label;
            }
        }
        finally
        {
            cmbCategoryFilter.EndUpdate();
            _suppressCategoryFilterEvent = false;
            _categoryComboUpdating = false;
        }

        // The selection events were suppressed during the rebuild, so filtering runs here
        // explicitly, once.
        _pageIndex = 0;
        ApplyFiltersAndBind();
    }

    /// <summary>
    /// Opens the checked-list popup just below the button's bottom-left corner, in screen
    /// coordinates.
    /// </summary>
    private void btnDataFilter_Click(object? sender, EventArgs e)
    {
        EnsureDataFilterDropdown();
        if (_dataFilterDropDown == null || btnDataFilter == null)
            return;
        var screen = btnDataFilter.PointToScreen(new Point(0, btnDataFilter.Height));
        _dataFilterDropDown.Show(screen);
    }

    /// <summary>
    /// The grid reloads after the dialog closes, whatever its result.
    /// </summary>
    private async void btnGenerateBarcode_Click(object? sender, EventArgs e)
    {
        using var f = new BarcodeGeneratorForm();
        f.ShowDialog(this);
        await LoadGrid();
    }

    /// <summary>
    /// Both flags are set before the await, so selection events raised during the whole reload are
    /// ignored. "All categories" comes first, then the categories sorted by name ignoring case. The
    /// previous category stays selected if its id still exists, otherwise "All categories" is
    /// selected. Products are not re-filtered here; callers load the grid afterwards.
    /// </summary>
    private async Task LoadCategoryFilterAsync()
    {
        if (cmbCategoryFilter == null) return;
        _suppressCategoryFilterEvent = true;
        _categoryComboUpdating = true;
        try
        {
            // Captured before the items are cleared, which would otherwise lose the selection.
            var previousId = (cmbCategoryFilter.SelectedItem as CategoryFilterItem)?.CategoryId;

            var cats = await AppServices.CategoryRepository.GetAllAsync();
            _allCategoryFilterItems = new List<CategoryFilterItem>
            {
                new() { CategoryId = null, Label = "All categories" }
            };
            foreach (var c in cats.OrderBy(x => x.CategoryName, StringComparer.OrdinalIgnoreCase))
            {
                _allCategoryFilterItems.Add(new CategoryFilterItem
                {
                    CategoryId = c.CategoryId,
                    Label = c.CategoryName
                });
            }

            cmbCategoryFilter.BeginUpdate();
            cmbCategoryFilter.Items.Clear();
            foreach (var item in _allCategoryFilterItems)
                cmbCategoryFilter.Items.Add(item);

            var selected = _allCategoryFilterItems.FirstOrDefault(i => i.CategoryId == previousId)
                           ?? _allCategoryFilterItems[0];
            cmbCategoryFilter.SelectedItem = selected;
            cmbCategoryFilter.Text = selected.Label;
            // The drop-down width is reset to at least 360 after the refill.
            cmbCategoryFilter.DropDownWidth = Math.Max(cmbCategoryFilter.Width, 360);
        }
        finally
        {
            cmbCategoryFilter.EndUpdate();
            _categoryComboUpdating = false;
            _suppressCategoryFilterEvent = false;
        }
    }

    /// <summary>
    /// Built once. The checked list sits in a ToolStripDropDown with AutoClose, so a click outside
    /// closes the popup while the checks are kept.
    /// </summary>
    private void EnsureDataFilterDropdown()
    {
        if (_dataFilterDropDown != null)
            return;

        _clbDataFilters = new CheckedListBox
        {
            CheckOnClick = true,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 9.25f),
            Width = 280,
            Height = 320,
            IntegralHeight = false,
        };
        // Every option starts unchecked, which means no data filter.
        foreach (var opt in BuildDataFilterOptions())
            _clbDataFilters.Items.Add(opt, false);
        _clbDataFilters.ItemCheck += (_, _) =>
        {
            if (_suppressDataFilterEvent)
                return;
            // ItemCheck fires before the new check state is stored, so the caption update and
            // filtering are queued with BeginInvoke to run after it; run directly, they would read
            // the old state.
            BeginInvoke(() =>
            {
                UpdateDataFilterButtonCaption();
                _pageIndex = 0;
                ApplyFiltersAndBind();
            });
        };

        // The host is sized to the fixed 280×320 list rather than auto-sized.
        var host = new ToolStripControlHost(_clbDataFilters)
        {
            AutoSize = false,
            Size = _clbDataFilters.Size,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        _dataFilterDropDown = new ToolStripDropDown
        {
            AutoClose = true,
            Padding = new Padding(4),
            DropShadowEnabled = true,
        };
        _dataFilterDropDown.Items.Add(host);
        UpdateDataFilterButtonCaption();
    }

    private static List<DataFilterOption> BuildDataFilterOptions() =>
    [
        new()
        {
            // Each option is a predicate on one product; checked options are combined with OR in
            // ApplyUiFilters. Numeric checks compare exactly (0, ≤ 0, < 0), so stock below 0
            // counts as untracked and exactly 0 as out of stock, matching the "∞" shown for
            // negative stock.
            Key = "quick_add",
            Label = "Quick Add products (Q)",
            Match = p => p.IsQuickAdd,
        },
        new()
        {
            Key = "empty_barcode",
            Label = "Empty barcode",
            Match = p => string.IsNullOrWhiteSpace(p.BarcodeId),
        },
        new()
        {
            Key = "empty_item_code",
            Label = "Empty item code",
            Match = p => string.IsNullOrWhiteSpace(p.ItemCode),
        },
        new()
        {
            Key = "empty_name",
            Label = "Empty product name",
            Match = p => string.IsNullOrWhiteSpace(p.ProductName),
        },
        new()
        {
            Key = "empty_english",
            Label = "Empty English name",
            Match = p => string.IsNullOrWhiteSpace(p.ProductNameEnglish),
        },
        new()
        {
            Key = "empty_unit",
            Label = "Empty unit",
            Match = p => string.IsNullOrWhiteSpace(p.Unit),
        },
        new()
        {
            Key = "no_packed",
            Label = "No packed date",
            Match = p => p.PackedDate == null,
        },
        new()
        {
            Key = "no_expiry",
            Label = "No expiry date",
            Match = p => p.ExpiryDate == null,
        },
        new()
        {
            Key = "mrp_le0",
            Label = "MRP zero or negative",
            Match = p => p.MRP <= 0,
        },
        new()
        {
            Key = "sp_le0",
            Label = "Selling price (SP) zero or negative",
            Match = p => p.SellingPrice <= 0,
        },
        new()
        {
            Key = "pp_le0",
            Label = "Purchase price zero or negative",
            Match = p => p.PurchasePrice <= 0,
        },
        new()
        {
            Key = "empty_hsn",
            Label = "Empty HSN",
            Match = p => string.IsNullOrWhiteSpace(p.HsnCode),
        },
        new()
        {
            Key = "cgst_zero",
            Label = "CGST% is zero",
            Match = p => p.CgstPercent == 0,
        },
        new()
        {
            Key = "sgst_zero",
            Label = "SGST% is zero",
            Match = p => p.SgstPercent == 0,
        },
        new()
        {
            Key = "stock_zero",
            Label = "Stock is zero (out of stock)",
            Match = p => p.StockQuantity == 0,
        },
        new()
        {
            Key = "stock_unlimited",
            Label = "Stock unlimited / not tracked (< 0)",
            Match = p => p.StockQuantity < 0,
        },
    ];

    /// <summary>
    /// Yields checked options in list order; before the dropdown exists it yields nothing, which
    /// means no data filter.
    /// </summary>
    private IEnumerable<DataFilterOption> GetCheckedDataFilters()
    {
        if (_clbDataFilters == null)
            yield break;
        for (var i = 0; i < _clbDataFilters.Items.Count; i++)
        {
            if (_clbDataFilters.GetItemChecked(i) && _clbDataFilters.Items[i] is DataFilterOption opt)
                yield return opt;
        }
    }

    /// <summary>
    /// No checks shows "All products"; one check shows its label, cut to 24 characters plus an
    /// ellipsis when longer than 26; more shows a count. Example: "Selling price (SP) zero or
    /// negative" (35 characters) becomes "Selling price (SP) zero …".
    /// </summary>
    private void UpdateDataFilterButtonCaption()
    {
        if (btnDataFilter == null)
            return;
        var checkedItems = GetCheckedDataFilters().ToList();
        if (checkedItems.Count == 0)
        {
            btnDataFilter.Text = "All products ▾";
            return;
        }
        if (checkedItems.Count == 1)
        {
            var label = checkedItems[0].Label;
            btnDataFilter.Text = (label.Length > 26 ? label[..24] + "…" : label) + " ▾";
            return;
        }
        btnDataFilter.Text = $"{checkedItems.Count} filters ▾";
    }

    /// <summary>Loads all products when search is empty; uses SearchAsync (with Tanglish fallbacks) when search has text.</summary>
    private async Task ReloadProductsDisplayAsync()
    {
        // Any new search starts from page 0.
        var q = txtSearch.Text?.Trim() ?? "";
        _pageIndex = 0;
        if (string.IsNullOrEmpty(q))
            _sourceList = await AppServices.ProductRepository.GetAllAsync();
        else
        {
            // Search tries each stage only when the one before found nothing: the raw text through
            // SearchAsync, then the Tanglish-converted text if it differs and is not blank, then
            // an in-memory match over name, barcode, item code and English name across all
            // products.
            var tamil = ProductTanglishSearch.ConvertTypedTextForNameSearch(q);
            _sourceList = await AppServices.ProductRepository.SearchAsync(q);
            if (_sourceList.Count == 0 && !string.Equals(tamil, q, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(tamil))
                _sourceList = await AppServices.ProductRepository.SearchAsync(tamil);
            if (_sourceList.Count == 0)
            {
                // Last resort: loads every product and matches in memory.
                var all = await AppServices.ProductRepository.GetAllAsync();
                _sourceList = all.Where(p => ProductTanglishSearch.Matches(
                        new ProductTanglishSearch.ProductLike(p.ProductId, p.ProductName, p.BarcodeId, p.ItemCode, p.ProductNameEnglish), q))
                    .ToList();
            }
        }

        ApplyFiltersAndBind();
    }

    /// <summary>
    /// The current page number is kept; BindCurrentPage clamps it if the filtered list is now
    /// shorter.
    /// </summary>
    private void ApplyFiltersAndBind()
    {
        _list = ApplyUiFilters(_sourceList);
        BindCurrentPage();
    }

    /// <summary>
    /// The category filter and the data filters combine with AND, while checked data filters
    /// combine with OR among themselves. Example: category "Oil" with "Empty HSN" and "No expiry
    /// date" checked keeps Oil products missing either one.
    /// </summary>
    private List<Product> ApplyUiFilters(IEnumerable<Product> source)
    {
        var filtered = source;
        var selectedCategoryId = (cmbCategoryFilter?.SelectedItem as CategoryFilterItem)?.CategoryId;
        if (selectedCategoryId.HasValue)
        {
            // The id is copied into a local so the deferred Where runs against a fixed value.
            var cid = selectedCategoryId.Value;
            filtered = filtered.Where(p => p.CategoryId == cid);
        }

        var checkedFilters = GetCheckedDataFilters().ToList();
        if (checkedFilters.Count > 0)
        {
            filtered = filtered.Where(p => checkedFilters.Any(f => f.Match(p)));
        }

        return filtered.ToList();
    }

    /// <summary>
    /// Rebuilds the grid for one page. Row 0 is always the add-new row, so grid row i + 1 holds the
    /// page's product i, and the count label counts products only.
    /// </summary>
    private void BindCurrentPage()
    {
        dgProducts.Rows.Clear();
        var addIcon = GridIcons.GetAddIcon();
        var editIcon = GridIcons.GetEditIcon();
        var deleteIcon = GridIcons.GetDeleteIcon();
        // Example: 2501 products at 1000 per page gives ceil(2.501) = 3 pages, the last holding
        // 501; an empty list still gives one page with only the add-new row.
        _totalPages = Math.Max(1, (int)Math.Ceiling(_list.Count / (double)_pageSize));
        // When the list shrank, the index is pulled back to the last page that exists.
        if (_pageIndex >= _totalPages)
            _pageIndex = _totalPages - 1;
        if (_pageIndex < 0)
            _pageIndex = 0;

        // Skips the earlier pages and takes at most one page of products.
        var pageItems = _list.Skip(_pageIndex * _pageSize).Take(_pageSize).ToList();

        // Add New Product row first
        dgProducts.Rows.Add(BuildAddNewRowValues(addIcon));
        if (dgProducts.Rows.Count > 0)
        {
            // Subtle highlight so the "+ Add new product" row stands out.
            var addRow = dgProducts.Rows[0];
            // These styles are set on row 0 only, so product rows keep the grid's normal look.
            addRow.DefaultCellStyle.BackColor       = Color.FromArgb(232, 246, 236);
            addRow.DefaultCellStyle.ForeColor       = BillingScreenTheme.AccentGreenDark;
            addRow.DefaultCellStyle.Font            = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
            addRow.DefaultCellStyle.SelectionBackColor = Color.FromArgb(200, 235, 210);
            addRow.DefaultCellStyle.SelectionForeColor = BillingScreenTheme.AccentGreenDark;
        }

        foreach (var p in pageItems)
            dgProducts.Rows.Add(BuildProductRowValues(p, editIcon, deleteIcon));

        UpdateCountLabel();
        // The page label is 1-based; Prev is enabled above the first page and Next below the last.
        _lblPageInfo.Text = $"Page {_pageIndex + 1} / {_totalPages}";
        _btnPrevPage.Enabled = _pageIndex > 0;
        _btnNextPage.Enabled = _pageIndex < _totalPages - 1;
    }

    /// <summary>
    /// Moves the count label from the top panel into the shortcut row, after a dot separator. The
    /// parent check turns a repeated call into a no-op, so the dot is added only once.
    /// </summary>
    private void AttachProductCountToShortcutsRow()
    {
        if (flowShortcuts == null || lblCount == null)
            return;
        if (lblCount.Parent == flowShortcuts)
            return;

        var dot = new Label
        {
            Text = "·",
            AutoSize = true,
            Margin = new Padding(4, 2, 4, 0),
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = UITheme.ShortcutSeparator,
            BackColor = Color.Transparent,
        };
        flowShortcuts.Controls.Add(dot);
        flowShortcuts.Controls.Add(lblCount);
        lblCount.Visible = true;
    }

    /// <summary>
    /// Says "matches" when search text, a real category or any data filter is active, otherwise
    /// "products", with the singular for 1. It counts the whole filtered list, not the page.
    /// Example: 1234 products and no filters gives "1,234 products" (group separator depends on
    /// culture).
    /// </summary>
    private void UpdateCountLabel()
    {
        if (lblCount == null)
            return;
        var n = _list.Count;
        var hasSearch = !string.IsNullOrWhiteSpace(txtSearch.Text);
        var hasCategory = cmbCategoryFilter?.SelectedItem is CategoryFilterItem { CategoryId: not null };
        var hasDataFilter = GetCheckedDataFilters().Any();
        var filtered = hasSearch || hasCategory || hasDataFilter;

        lblCount.Text = filtered
            ? (n == 1 ? "1 match" : $"{n:N0} matches")
            : (n == 1 ? "1 product" : $"{n:N0} products");
    }

    /// <summary>
    /// The paging bar is added to the form itself, not the grid host; LayoutGridAndPaging sets its
    /// position.
    /// </summary>
    private void InitializePagingUi()
    {
        _pnlPaging = new Panel
        {
            Height = 52,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = Color.White,
            Padding = new Padding(8, 6, 8, 6),
        };
        _pnlPaging.Paint += (_, e) =>
        {
            using var pen = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawRectangle(pen, 0, 0, _pnlPaging.Width - 1, _pnlPaging.Height - 1);
            using var accent = new Pen(BillingScreenTheme.PrimaryBlueLight, 2f);
            e.Graphics.DrawLine(accent, 1, 1, _pnlPaging.Width - 2, 1);
        };
        _lblPerPage = new Label
        {
            Text = "Rows per page",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark,
        };
        _cmbPageSize = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.5f),
        };
        // 10 / 50 / 100 / 1000 rows per page
        _cmbPageSize.Items.AddRange(new object[] { 10, 50, 100, 1000 });
        // The combo starts showing the current page size.
        _cmbPageSize.SelectedItem = _pageSize;
        _cmbPageSize.SelectedIndexChanged += (_, _) =>
        {
            // Choosing the size already in use does nothing; a new size goes back to page 0 and
            // rebinds from the filtered list without querying again.
            if (_cmbPageSize.SelectedItem == null) return;
            var selected = Convert.ToInt32(_cmbPageSize.SelectedItem);
            if (selected == _pageSize) return;
            _pageSize = selected;
            _pageIndex = 0;
            BindCurrentPage();
        };

        _lblPageInfo = new Label
        {
            Text = "Page 1 / 1",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.PrimaryBlue,
        };
        _btnPrevPage = new Button { Text = "‹ Prev" };
        _btnNextPage = new Button { Text = "Next ›" };
        ManagementScreenTheme.StyleSecondaryButton(_btnPrevPage);
        ManagementScreenTheme.StyleSecondaryButton(_btnNextPage);
        // Each handler checks its own bounds as well as relying on the Enabled state set by
        // BindCurrentPage.
        _btnPrevPage.Click += (_, _) =>
        {
            if (_pageIndex <= 0) return;
            _pageIndex--;
            BindCurrentPage();
        };
        _btnNextPage.Click += (_, _) =>
        {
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
        // Keeps the paging bar above the form's other controls in z-order.
        _pnlPaging.BringToFront();
    }

    /// <summary>
    /// Puts the 52 px paging bar 12 px above the bottom edge and fits the grid host between the top
    /// panel + 10 and 10 px above the bar, never under 140 tall. Example: client 900×560 with a 126
    /// px top panel gives the bar a top of 496 and the grid a top of 136, height 350, width 876.
    /// </summary>
    private void LayoutGridAndPaging()
    {
        if (_pnlPaging == null || pnlGridHost == null)
            return;

        _pnlPaging.SetBounds(12, ClientSize.Height - 64, ClientSize.Width - 24, 52);
        pnlGridHost.SetBounds(12, pnlTop.Bottom + 10, ClientSize.Width - 24, Math.Max(140, _pnlPaging.Top - pnlTop.Bottom - 20));

        _lblPerPage.AutoSize = true;
        _lblPerPage.Location = new Point(14, 16);
        var labelRight = _lblPerPage.Right + 12;
        _cmbPageSize.Location = new Point(labelRight, 12);
        // Page info and the buttons are placed from the bar's right edge; at bar width 876 the
        // label spans 526–666, Prev 670–762 and Next 772–864.
        _lblPageInfo.SetBounds(_pnlPaging.Width - 350, 14, 140, 24);
        _btnPrevPage.SetBounds(_pnlPaging.Width - 206, 8, 92, 36);
        _btnNextPage.SetBounds(_pnlPaging.Width - 104, 8, 92, 36);
    }

    /// <summary>
    /// Runs before the focused control sees the key, and returning true consumes it. The add, edit
    /// and delete methods are started without awaiting because this override must return at once.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Let paging controls handle their own keys
        if (_cmbPageSize?.ContainsFocus == true || _btnPrevPage?.ContainsFocus == true || _btnNextPage?.ContainsFocus == true)
            return base.ProcessCmdKey(ref msg, keyData);

        // Ctrl+F → focus search box
        if (keyData == (Keys.Control | Keys.F))
        {
            txtSearch.Focus();
            txtSearch.SelectAll();
            return true;
        }
        // Ctrl+N → Add new product
        if (keyData == (Keys.Control | Keys.N))
        {
            _ = OpenAddProductAsync();
            return true;
        }
        // Ctrl+E or F2 → Edit selected product
        if (keyData == (Keys.Control | Keys.E) || keyData == Keys.F2)
        {
            _ = OpenEditSelectedAsync();
            return true;
        }
        // Enter → scanner input selects the first matching row; otherwise edit the selected product
        if (keyData == Keys.Enter)
        {
            if (cmbCategoryFilter.ContainsFocus)
                return base.ProcessCmdKey(ref msg, keyData);
            // Enter in the search box right after scanner-speed input selects the first product
            // row instead of opening the editor, then clears the timing state for the next scan.
            if (txtSearch.Focused && IsLikelyBarcodeScannerEnter())
            {
                SelectFirstMatchingProductRow();
                ResetScannerDetectState();
                return true;
            }

            // In any other case Enter edits the current row; on the add-new row that opens the add
            // dialog.
            _ = OpenEditSelectedAsync();
            return true;
        }
        // Delete → delete selected product
        if (keyData == Keys.Delete)
        {
            // In the search box or category combo, Delete edits text and never deletes a product.
            if (txtSearch.Focused || cmbCategoryFilter.ContainsFocus)
                return base.ProcessCmdKey(ref msg, keyData);
            _ = DeleteSelectedAsync();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Counts keys that arrive within 55 ms of the one before; three or more in a row mark the
    /// input as scanner-like. Example: keys at 0, 20 and 40 ms give a count of 3, and a 150 ms
    /// pause resets the count to 1 and clears the flag. Enter and other non-character keys return
    /// early without touching the timestamp, so the Enter check measures from the last character.
    /// </summary>
    private void TxtSearch_KeyDownForScannerDetect(object? sender, KeyEventArgs e)
    {
        var k = e.KeyCode;
        // Ignore control keys so they don't reset the fast-type detection
        if (k is Keys.Back or Keys.Tab or Keys.Enter or Keys.Escape or
            Keys.Left or Keys.Right or Keys.Up or Keys.Down or
            Keys.Home or Keys.End or Keys.Delete or Keys.ShiftKey or
            Keys.ControlKey or Keys.Menu)
        {
            return;
        }

        var now = DateTime.UtcNow;
        if (_searchLastKeyUtc != DateTime.MinValue &&
            (now - _searchLastKeyUtc).TotalMilliseconds <= 55)
        {
            _searchRapidCharCount++;
        }
        else
        {
            _searchRapidCharCount = 1;
        }

        _searchLastKeyUtc = now;
        _searchLooksLikeScannerInput = _searchRapidCharCount >= 3;
    }

    /// <summary>
    /// True only after scanner-like input, with text in the box, and with Enter within 120 ms of
    /// the last character. Example: digits typed 5 ms apart with Enter 8 ms later gives true; a
    /// one-second pause before Enter gives false, so the editor opens instead.
    /// </summary>
    private bool IsLikelyBarcodeScannerEnter()
    {
        if (!_searchLooksLikeScannerInput && _searchRapidCharCount < 3)
            return false;

        if (string.IsNullOrWhiteSpace(txtSearch.Text))
            return false;

        var elapsedMs = (DateTime.UtcNow - _searchLastKeyUtc).TotalMilliseconds;
        return elapsedMs <= 120; // scanner Enter arrives within a few ms of last char
    }

    private void ResetScannerDetectState()
    {
        _searchLastKeyUtc = DateTime.MinValue;
        _searchRapidCharCount = 0;
        _searchLooksLikeScannerInput = false;
    }

    /// <summary>
    /// Row 0 is the add-new row, so the first product is row 1 and at least two rows are needed.
    /// Making it the current cell means a following Enter or F2 acts on that product.
    /// </summary>
    private void SelectFirstMatchingProductRow()
    {
        if (dgProducts.Rows.Count <= 1)
            return;

        dgProducts.ClearSelection();
        dgProducts.Rows[1].Selected = true;
        dgProducts.CurrentCell = dgProducts.Rows[1].Cells["ProductName"];
    }

    /// <summary>
    /// The grid reloads when the dialog returns OK, or when it reports products added even if it
    /// was closed without OK.
    /// </summary>
    private async Task OpenAddProductAsync()
    {
        if (!PermissionService.EnsureCanWrite("Products", this))
            return;

        using var f = new ProductEditForm(null, null, true);
        if (f.ShowDialog(this) == DialogResult.OK || f.ProductsAddedCount > 0)
            await LoadGrid();
    }

    /// <summary>
    /// Write permission is checked before the current row is looked at; on the add-new row this
    /// goes to the add dialog.
    /// </summary>
    private async Task OpenEditSelectedAsync()
    {
        if (!PermissionService.EnsureCanWrite("Products", this))
            return;

        if (dgProducts.CurrentRow == null) return;
        var rowIndex = dgProducts.CurrentRow.Index;
        // The "Add New Product" row → open Add Product instead.
        if (GetIdFromRow(rowIndex) == 0)
        {
            await OpenAddProductAsync();
            return;
        }
        var id = GetIdFromRow(rowIndex);
        if (id == 0) return;
        var product = _list.FirstOrDefault(p => p.ProductId == id);
        if (product == null) return;
        using var f = new ProductEditForm(product, null, false);
        if (f.ShowDialog(this) == DialogResult.OK)
            await LoadGrid();
    }

    /// <summary>
    /// Acts on the current row after permission and a Yes confirmation, then reloads.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (!PermissionService.EnsureCanWrite("Products", this))
            return;

        if (dgProducts.CurrentRow == null) return;
        var rowIndex = dgProducts.CurrentRow.Index;
        var id = GetIdFromRow(rowIndex);
        if (id == 0) return; // skip Add-product row
        if (MessageBox.Show("Delete this product?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;
        await AppServices.ProductRepository.DeleteAsync(id);
        await LoadGrid();
    }

    /// <summary>First data row is always the "Add new product" row: Product Name shows text, Edit column shows add icon.</summary>
    private object[] BuildAddNewRowValues(Image addIcon)
    {
        // Values are placed by column index and chosen by name, so the row fits whatever optional
        // columns exist. Image cells get null and text cells an empty string, which also leaves
        // ProductId resolving to 0.
        var values = new object[dgProducts.Columns.Count];
        foreach (DataGridViewColumn col in dgProducts.Columns)
        {
            values[col.Index] = col.Name switch
            {
                "ProductName" => "+  Add new product",
                ColEdit => addIcon,
                _ when col is DataGridViewImageColumn => null,
                _ => ""
            };
        }
        return values;
    }

    private object[] BuildProductRowValues(Product p, Image editIcon, Image deleteIcon)
    {
        // Values are added by position and must follow the column order in SetupGridColumns
        // exactly, including the optional HSN and GST values. A blank English name shows the main
        // product name instead.
        var values = new List<object>
        {
            p.ProductId,
            p.ProductName,
            string.IsNullOrWhiteSpace(p.ProductNameEnglish) ? p.ProductName : p.ProductNameEnglish!,
            GetBarcodeNumberForDisplay(p),
        };
        // The preview cell gets the sticker code as text in number mode, otherwise the shared QR
        // or barcode image.
        values.Add(_showBarcodeAsNumber ? GetBarcodeCodeForProduct(p) : _useQrCode ? _uniformQrPreviewImage : _uniformBarcodePreviewImage);
        values.Add(p.ItemCode ?? "");
        values.Add(p.IsQuickAdd ? "Q" : "");
        values.Add(p.Unit ?? "");
        // Dates show as dd-MM-yyyy, with missing dates left empty; money values use two decimals
        // with group separators.
        values.Add(p.PackedDate?.ToString("dd-MM-yyyy") ?? "");
        values.Add(p.ExpiryDate?.ToString("dd-MM-yyyy") ?? "");
        values.Add(p.MRP.ToString("N2"));
        values.Add(p.SellingPrice.ToString("N2"));
        values.Add(p.BasicCost.ToString("N2"));
        values.Add(p.NetCost.ToString("N2"));
        if (_showHsnOnProducts)
            values.Add(p.HsnCode ?? "");
        if (_showGstOnProducts)
        {
            values.Add(p.CgstPercent.ToString("N2"));
            values.Add(p.SgstPercent.ToString("N2"));
            // IGST is computed from the SGST and CGST values by GstCalculationHelper rather than
            // read from the product.
            values.Add(GstCalculationHelper.DeriveIgstPercent(p.SgstPercent, p.CgstPercent).ToString("N2"));
        }
        values.Add(p.PurchasePrice.ToString("N2"));
        // Negative stock shows "∞"; otherwise up to three decimals with trailing zeros dropped, so
        // 10 shows "10", 2.5 shows "2.5" and 12.3456 shows "12.346".
        values.Add(p.StockQuantity < 0 ? "∞" : p.StockQuantity.ToString("0.###"));
        values.Add(editIcon);
        values.Add(deleteIcon);
        return values.ToArray();
    }

    /// <summary>Saved BarcodeId, or empty when none is set.</summary>
    private static string GetBarcodeNumberForDisplay(Product p)
    {
        // Surrounding spaces are trimmed from the saved barcode before display.
        if (!string.IsNullOrWhiteSpace(p.BarcodeId))
            return p.BarcodeId.Trim();
        return "";
    }

    /// <summary>Code encoded for the sticker: barcode number when set, otherwise product id.</summary>
    private static string GetBarcodeCodeForProduct(Product p) =>
        !string.IsNullOrWhiteSpace(p.BarcodeId) ? p.BarcodeId.Trim() : p.ProductId.ToString();

    /// <summary>Builds one bitmap with fixed size so all preview cells have the same height; all bars same size.</summary>
    private static Bitmap BuildBarcodePreviewImage(string code)
    {
        // PureBarcode draws only the bars (no text); the 4px margin keeps both edges of the barcode visible.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions
            {
                Width = 132,
                Height = 28,
                Margin = 4,
                PureBarcode = true
            }
        };
        // The writer returns raw pixels at 4 bytes each, which are copied into a 32-bit bitmap of
        // the same size.
        var pixelData = writer.Write(code);
        var bitmap = new Bitmap(pixelData.Width, pixelData.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        // LockBits exposes the bitmap's pixel buffer so the whole array can be copied in one
        // block.
        var bitmapData = bitmap.LockBits(
            new Rectangle(0, 0, pixelData.Width, pixelData.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            // A 32 bpp row is always width × 4 bytes, so the stride matches the writer's packed
            // rows and one straight copy fills the image.
            Marshal.Copy(pixelData.Pixels, 0, bitmapData.Scan0, pixelData.Pixels.Length);
        }
        finally
        {
            // Unlocking in finally leaves the bitmap usable even if the copy throws.
            bitmap.UnlockBits(bitmapData);
        }

        return bitmap;
    }

    /// <summary>
    /// Splits a unit at its last space into value and unit code: "500 G" gives "500" and "G", "1.5
    /// Litre pack" gives "1.5 Litre" and "pack", "PCS" gives "PCS" and "", and blank or null gives
    /// two empty strings.
    /// </summary>
    private static string[] SplitUnit(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
            return ["", ""];
        var s = unit.Trim();
        var i = s.LastIndexOf(' ');
        // After Trim there is no leading or trailing space, so this catches text with no space at
        // all.
        if (i <= 0 || i >= s.Length - 1)
            return [s, ""];
        return [s[..i].Trim(), s[(i + 1)..].Trim()];
    }

    /// <summary>Shows the sticker preview, then prints Copies × per-row stickers, or the selected template.</summary>
    private async Task ShowBarcodePreviewAndPrintAsync(Product p, string barcodeId)
    {
        var shop = await AppServices.ShopDetailRepository.GetOrCreateDefaultAsync();
        var parts = SplitUnit(p.Unit);
        // Sticker settings are read again on every click, so changes apply without reopening the
        // form; the column flags read in Load do not.
        var unitOnBarcodeSetting = await AppServices.AppSettingsRepository.GetValueAsync("ShowUnitInBarcodeSticker");
        var showUnitInBc = unitOnBarcodeSetting == "1";
        var sc = await AppServices.AppSettingsRepository.GetValueAsync("StickerCodeType");
        var useQrSticker = BarcodeStickerPrinter.IsQrCodeSetting(sc);
        var payload = new BarcodeStickerPayload
        {
            ShowUnitInBarcode = showUnitInBc,
            UseQrCode = useQrSticker,
            ShopName = shop.ShopName,
            ProductName = p.ProductName,
            UnitValue = parts[0],
            MeasureUnitCode = parts[1],
            BarcodeId = barcodeId,
            MRP = p.MRP,
            SellingPrice = p.SellingPrice,
            PackedDate = p.PackedDate ?? DateTime.Today,
            ExpiryDate = p.ExpiryDate ?? DateTime.Today,
        };

        var settings = await StickerPrintSettings.LoadAsync(AppServices.AppSettingsRepository);
        using var dlg = new StickerPreviewForm(
            payload,
            includeCopiesUi: true,
            perRowCaption: "Rows to print",
            printSettings: settings);
        // Cancelling the preview prints nothing.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        var savedBc = await AppServices.AppSettingsRepository.GetValueAsync("BarcodePrinterName");
        // Total stickers = copies × stickers per row, with copies below 1 counted as 1. Example: 3
        // copies at 2 per row gives 6.
        var totalPhysical = Math.Max(1, dlg.Copies) * dlg.StickersPerRow;
        try
        {
            // A chosen template prints from its JSON body with only the copy count; JSON that
            // fails to parse or is not an object falls back to the default template.
            if (dlg.SelectedTemplate is { } tpl)
            {
                JsonObject body;
                try
                {
                    body = JsonNode.Parse(tpl.BodyJson) as JsonObject ?? StickerTemplatePrinter.CreateDefault();
                }
                catch (System.Text.Json.JsonException)
                {
                    body = StickerTemplatePrinter.CreateDefault();
                }
                // A blank saved printer name is passed as null.
                StickerTemplatePrinter.Print(body, payload, Math.Max(1, dlg.Copies), string.IsNullOrWhiteSpace(savedBc) ? null : savedBc);
            }
            else
            {
                // Without a template, the built-in sticker layout prints the full physical count
                // with the dialog's settings.
                BarcodeStickerPrinter.Print(payload, totalPhysical,
                    string.IsNullOrWhiteSpace(savedBc) ? null : savedBc,
                    dlg.Settings);
            }
        }
        catch (Exception ex)
        {
            // Print errors are shown as a warning and not rethrown, so the form stays open.
            MessageBox.Show(this, ex.Message, "Sticker print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Category dropdown row.</summary>
    private sealed class CategoryFilterItem
    {
        /// <summary>Null = show all categories.</summary>
        public int? CategoryId { get; init; }
        /// <summary>
        /// Text shown in the combo and compared against typed text when committing.
        /// </summary>
        public string Label { get; init; } = "";

        /// <summary>
        /// The combo displays items through ToString, which is why the text comparisons use Label.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Multi-select filter for the toolbar dropdown.</summary>
    private sealed class DataFilterOption
    {
        /// <summary>
        /// Option identifier; the checked list shows Label through ToString.
        /// </summary>
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        /// <summary>
        /// Predicate applied to each product; the default matches nothing.
        /// </summary>
        public Func<Product, bool> Match { get; init; } = _ => false;

        /// <summary>
        /// The checked list shows this text for each option.
        /// </summary>
        public override string ToString() => Label;
    }
}
