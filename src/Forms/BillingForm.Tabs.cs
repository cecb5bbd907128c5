using BillingApp.Forms.Controls;
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>Bill grid rows: the entry (search) row stands in for the grid's own new row.</summary>
    private static class BillingGridRows
    {
        /// <summary>
        /// False, so the grid never shows its own blank add-row.
        /// </summary>
        public const bool NewGridRow = false;
    }

    /// <summary>Next free top for a caption/value row of the payment panel.</summary>
    private struct BillLayoutState
    {
        public int y;
        public int contentW;
    }

    /// <summary>Panel and pen of the outline boxes drawn around the payment panel's inputs.</summary>
    private struct PanelOutlinePaintState
    {
        public Panel panel;
        public Pen pen;
    }

    private sealed partial class BillTabScope
    {
        internal PreviewKeyDownEventHandler? qtyEditorPreviewKeyDown;

        /// <summary>After a bill-only quantity: on to the next product entry.</summary>
        internal void FocusNextEntryAfterBillOnlyQty() => FocusNextEntry();

        /// <summary>The edited row is still a bill-only line that goes on the bill.</summary>
        private bool IsBillOnlyRowAt(int rowIndex) =>
            rowIndex >= 0 && rowIndex < dg.Rows.Count && IsBillOnlyRow(dg.Rows[rowIndex]);
    }

    /// <summary>Opens a fresh bill in a new tab: search box, suggestion list, bill grid and S.P editor.</summary>
    private void AddNewBillTab()
    {
        var state = new BillingTabState { TabRandomLabel = GenerateRandomTabName() };
        // The combined share modes switch on each part they name. For example, "Print_SMS" sets
        // print and SMS but not WhatsApp.
        state.SendPrint = _billShareMode is "Print" or "Print_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
        state.SendSms = _billShareMode is "SMS" or "SMS_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
        // WhatsApp needs both a WhatsApp share mode and the visible button. For example,
        // "Print_SMS_WhatsApp" with the button hidden sends print and SMS only.
        state.SendWhatsApp = (_billShareMode is "WhatsApp" or "SMS_WhatsApp" or "Print_WhatsApp" or "Print_SMS_WhatsApp") && _showWhatsAppButton;
        ApplyDefaultGstToTabState(state);

        // The page Tag holds its state; Enter handling finds the state again from the selected
        // tab's Tag.
        var page = new TabPage(state.TabRandomLabel) { Tag = state, BackColor = BillingScreenTheme.ContentBack };
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(8) };

        var searchPnl = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = BillingScreenTheme.PanelCard };
        var txtSearchHost = new Panel { Location = new Point(12, 14), Size = new Size(520, 44), BackColor = Color.White, Cursor = Cursors.IBeam };
        var txtSearch = new TextBox
        {
            Name = "txtSearch",
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 12f),
            Location = new Point(10, 10),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
        };
        // The box is inset 10 px on each side of its host: 520 - 20 = 500 wide. The right anchor
        // keeps that inset when the host is resized.
        txtSearch.Width = txtSearchHost.Width - 20;
        txtSearchHost.Controls.Add(txtSearch);
        var btnAddSearch = new Button { Name = "btnAddSearch", Text = "Add", Size = new Size(96, 44), Location = new Point(548, 14) };
        ManagementScreenTheme.StylePrimaryButton(btnAddSearch);
        searchPnl.Controls.Add(txtSearchHost);
        searchPnl.Controls.Add(btnAddSearch);

        var suggestionListFont = new Font("Segoe UI", 10.5f);
        var lstSuggestions = new ListBox
        {
            Name = "lstSuggestions",
            Visible = false,
            IntegralHeight = false,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = ProductSearchSuggestionRowHeight,
            Font = suggestionListFont,
            BorderStyle = BorderStyle.FixedSingle
        };

        // Only cell selection and a single cell at a time. Row headers and row resizing are off.
        var grid = new DataGridView
        {
            Name = "dgBilling",
            Dock = DockStyle.Fill,
            AllowUserToAddRows = BillingGridRows.NewGridRow,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 40,
            BackgroundColor = Color.White
        };
        ManagementScreenTheme.StyleGrid(grid);
        grid.RowTemplate.Height = 48;
        AddBillingGridColumns(grid);

        var spEditor = new BillingSpEditorOverlay();
        // Hosted inside the grid, the S.P editor is placed in grid client coordinates and clipped
        // to the grid.
        grid.Controls.Add(spEditor);

        // The Fill grid is added before the Top panel; docking then gives the panel its strip and
        // the grid the rest.
        body.Controls.Add(grid);
        body.Controls.Add(searchPnl);
        body.Controls.Add(lstSuggestions);
        page.Controls.Add(body);

        state.Grid = grid;
        state.SpEditor = spEditor;
        state.SearchTextBox = txtSearch;
        state.SuggestionList = lstSuggestions;
        state.SearchPanel = searchPnl;

        var w = new BillTabScope
        {
            form = this,
            dg = grid,
            state = state,
            tab = page,
            txtSearchHost = txtSearchHost,
            txtSearch = txtSearch,
            lstSuggestions = lstSuggestions,
            suggestionListFont = suggestionListFont,
            searchPnl = searchPnl,
            btnAddSearch = btnAddSearch
        };

        grid.CellBeginEdit += w.OnGridCellBeginEdit;
        grid.EditingControlShowing += w.OnGridEditingControlShowing;
        grid.CellEndEdit += w.OnGridCellEndEdit;
        grid.CellValueChanged += w.OnGridCellValueChanged;
        grid.CellPainting += w.OnCellPainting;
        grid.CellClick += w.OnCellClick;
        grid.KeyDown += w.OnGridKeyDown;
        grid.MouseDown += w.OnGridMouseDown;
        // Both MouseDown handlers run in the order they are subscribed: the tab scope's first,
        // then the form's.
        grid.MouseDown += BillingGrid_MouseDown;
        grid.MouseWheel += w.OnGridMouseWheel;
        grid.Scroll += w.OnGridScroll;
        grid.SizeChanged += w.OnGridLayoutChanged;
        grid.ColumnWidthChanged += w.OnColumnWidthChanged;
        spEditor.RequestQtyFocus += w.FocusAfterTab;

        txtSearchHost.Paint += w.OnSearchHostPaint;
        txtSearchHost.Click += w.OnSearchHostClick;
        txtSearch.KeyDown += w.SearchBox_KeyDown;
        txtSearch.TextChanged += w.OnSearchTextChanged;
        lstSuggestions.DrawItem += w.OnSuggestionDrawItem;
        lstSuggestions.MouseClick += w.Suggestions_MouseClick;
        lstSuggestions.KeyDown += w.Suggestions_KeyDown;
        btnAddSearch.Click += w.OnAddSearchClick;
        searchPnl.Resize += w.PositionSearchUi;

        // A name lookup returns null when the column is absent, so each visibility setting is
        // skipped rather than thrown on.
        if (grid.Columns["PurchasePrice"] is { } ppCol) ppCol.Visible = _showPurchasePriceInBilling;
        if (grid.Columns["GstCgstPct"] is { } cgstCol) cgstCol.Visible = _showGstOnBilling;
        if (grid.Columns["GstSgstPct"] is { } sgstCol) sgstCol.Visible = _showGstOnBilling;
        if (grid.Columns["HsnCode"] is { } hsnCol) hsnCol.Visible = _showHsnOnBilling;
        if (grid.Columns["Unit"] is { } unitCol) unitCol.Visible = _printUnitOnBillingGrid;
        EnsureCustomBillingColumns(grid);
        FinalizeBillingGridColumnMode(grid);

        _tabStates.Add(state);
        tabsBilling.TabPages.Add(page);
        tabsBilling.SelectedTab = page;
        _billingTabPrevPage = page;
        ApplyBillingSearchModeToOpenTabs();
        ApplyProductNameEntryMode();
        ApplyGstUiFromTabState(state);
        RefreshPaymentFromState(state);
        RefreshShareIconDots(state);
        UpdateBillingTabCaption();
        // BeginInvoke defers focusing until the new page is shown. Without a window handle
        // BeginInvoke would throw, so focusing is skipped then.
        if (IsHandleCreated)
            BeginInvoke(new Action(() => FocusBillingEntryPoint(state)));
    }

    /// <summary>
    /// Bill grid columns in the order the row builders fill them (product id … actions), then the S.P selector,
    /// rate, S.P cell and item code.
    /// </summary>
    private void AddBillingGridColumns(DataGridView grid)
    {
        // Every column is unsortable and takes its width from the saved settings by name. Columns
        // are read-only by default; only the product name, PP, MRP and Qty columns are editable.
        DataGridViewTextBoxColumn Col(string name, string header, bool visible = true, bool readOnly = true, bool right = false)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Visible = visible,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Width = BillingGridColumnSettings.GetWidth(_billingColWidths, name)
            };
            if (right)
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return col;
        }

        grid.Columns.Add(Col("ProductId", "Id", visible: false));
        grid.Columns.Add(Col("Barcode", "Barcode"));
        grid.Columns.Add(Col("ProductNameEnglish", "English name", visible: _showEnglishNameInBillingGrid));
        grid.Columns.Add(Col("ProductName", "Product", readOnly: false));
        grid.Columns.Add(Col("Stock", "Stock", visible: _showStockInBillingGrid, right: true));
        grid.Columns.Add(Col("BaseProductName", "Name", visible: false));
        grid.Columns.Add(Col("Unit", "Unit"));
        grid.Columns.Add(Col("PurchasePrice", "PP", readOnly: false, right: true));
        grid.Columns.Add(Col(SpSelectorMrp, "MRP", readOnly: false, right: true));
        grid.Columns.Add(Col("BaseListPrice", "Selling price", visible: false));
        grid.Columns.Add(Col("GstCgstPct", "CGST %", right: true));
        grid.Columns.Add(Col("GstSgstPct", "SGST %", right: true));
        grid.Columns.Add(Col("HsnCode", "HSN"));
        grid.Columns.Add(Col("TaxableValue", "Taxable", visible: false));
        grid.Columns.Add(Col("CgstAmount", "CGST", visible: false));
        grid.Columns.Add(Col("SgstAmount", "SGST", visible: false));
        grid.Columns.Add(Col("Qty", "Qty", readOnly: false, right: true));
        grid.Columns.Add(Col("Total", "Total", right: true));
        grid.Columns.Add(Col("Act", "Actions"));
        grid.Columns.Add(Col("SpSelector", "SP key", visible: false));
        grid.Columns.Add(Col("SpRate", "SP rate", visible: false));
        // The S.P column reads its choices, selected key and rate from the row through these
        // delegates.
        grid.Columns.Add(new BillingSpColumn
        {
            Name = "Sp",
            HeaderText = "SP",
            Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Sp"),
            GetItems = BuildSpItemsForRow,
            GetSelectedKey = GetRowSpKey,
            GetSelectedRate = GetLineSellingPriceForTotals
        });
        grid.Columns.Add(Col("ItemCode", "Item Code", visible: _showItemCodeInBillingGrid));
    }

    /// <summary>Grid entry mode: typing in the product cell of the entry row searches, with a suggestion list over the body.</summary>
    private void WireGridProductNameSearch(DataGridView grid, TabPage tab, BillingTabState state, Panel hostPanel)
    {
        // An existing suggestion list on the state is reused rather than a second one created.
        var lst = state.GridSuggestionList ??= new ListBox
        {
            Visible = false,
            IntegralHeight = false,
            DisplayMember = nameof(Product.ProductName),
            Font = new Font("Segoe UI", 10.5f),
            BorderStyle = BorderStyle.FixedSingle
        };
        var scope = new GridEventScope
        {
            dg = grid,
            form = this,
            state = state,
            tab = tab,
            lstSuggestions = lst,
            hostPanel = hostPanel
        };
        grid.CellBeginEdit += scope.Grid_CellBeginEdit;
        grid.EditingControlShowing += scope.Grid_EditingControlShowing;
        grid.CellEndEdit += scope.Grid_CellEndEdit;
        grid.UserDeletedRow += scope.Grid_UserDeletedRow;

        // A click on the list takes focus from the cell editor; the pick must not commit the typed text as well.
        lst.MouseDown += (_, _) => _gridSuggestionPicking = true;
        lst.MouseUp += (_, _) => _gridSuggestionPicking = false;
        lst.MouseClick += async (_, e) =>
        {
            // IndexFromPoint returns -1 for a click below the last item; such clicks, and items
            // that are not products, are ignored.
            var i = lst.IndexFromPoint(e.Location);
            if (i >= 0 && i < lst.Items.Count && lst.Items[i] is Product p)
                await ApplyGridSuggestionProductAsync(tab, state, p);
        };
    }

    private void HostGridSuggestionListOnBody(ListBox lst)
    {
        // Without a body panel the list is hosted on the form. Adding a control to a new parent
        // removes it from the old one; the check skips this when the list is already hosted there.
        Control host = pnlBillingBody ?? (Control)this;
        if (lst.Parent != host)
            host.Controls.Add(lst);
    }

    /// <summary>Adds the picked grid suggestion as a bill line and returns to the entry row.</summary>
    private async Task ApplyGridSuggestionProductAsync(TabPage tab, BillingTabState state, Product product)
    {
        HideGridProductSuggestions(state);
        if (state.Grid is { } grid)
        {
            // The editor text is cleared before EndEdit, so the commit sees an empty cell rather
            // than the half-typed search text.
            if (grid.EditingControl is TextBox editTb)
                editTb.Text = "";
            if (grid.IsCurrentCellInEditMode)
                grid.EndEdit();
        }

        // The product is added only after the edit has ended; focus then returns to the entry row.
        await AddProductToGridAsync(tab, state, product);
        ScheduleFocusBillingGridSearchCell(state);
    }

    private void AfterGridLayoutReady(DataGridView grid) => ApplyBillingGridColumnLayout(grid);

    /// <summary>Tab / Enter on a bill-only name, MRP or quantity cell: commit and go to the next step.</summary>
    private void FocusBillingGridAfterBillOnlyResponse() => TryHandleBillOnlyGridTab(repeat: false);

    /// <summary>Enter in the search box: adds the highlighted suggestion or the typed text; an empty box is ignored.</summary>
    private async Task<bool> TryEnterAndReturnIgnoreSearchBox()
    {
        // Returns false when the selected tab carries no state or its box or list is missing, the
        // same result as an empty box.
        if (tabsBilling.SelectedTab is not { Tag: BillingTabState state } tab ||
            state.SearchTextBox is not { } box ||
            state.SuggestionList is not { } list)
            return false;

        var text = box.Text.Trim();
        // Whitespace-only input trims to empty and is ignored like an empty box.
        if (text.Length == 0)
            return false;
        // With bill-only products allowed, a highlighted suggestion wins over the typed text;
        // otherwise the typed text is used as it stands.
        if (_allowBillOnlyProducts && TryAddSelectedSuggestion(tab, state, list, box))
            return true;

        // A new token value marks any product search begun before this entry as older than it; the
        // token is bumped before the box is cleared and the list hidden.
        _billingProductSearchToken++;
        box.Clear();
        list.Visible = false;
        // Bill-only products allowed: the text is searched and awaited. Not allowed: the text goes
        // straight on the bill as a typed custom product.
        if (_allowBillOnlyProducts)
            await AddProductBySearchAwaitable(tab, text, state);
        else
            AddTypedCustomProduct(tab, state, text);
        return true;
    }

    // The toolbar icons' art is not in the program (an Images folder beside it may give it): a blank placeholder each.
    private static Bitmap CreatePrinterIconBitmap() => new(32, 32);
    private static Bitmap CreateViewBillIconBitmap() => new(32, 32);
    private static Bitmap CreateWhatsAppIconBitmap() => new(32, 32);
}
