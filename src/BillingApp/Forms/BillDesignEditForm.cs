/*
 * Provides a dialog for editing one invoice design record, whose settings live in a JSON body with
 * print, colors, typography and sections parts. The constructor builds the controls with built-in
 * defaults. Once the form is shown, InitAsync starts the WebView2 preview, then LoadRecord copies
 * the stored JSON into the controls. While loading, _suppress stops control events from triggering
 * preview rebuilds. After that, any edit restarts a 350 ms timer, and when it fires the whole body
 * is rebuilt with BuildBody and rendered as sample HTML. Save runs the same BuildBody and writes
 * the result back to the record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Reports;
using BillingApp.Services;
using Microsoft.Web.WebView2.WinForms;

namespace BillingApp.Forms;

public sealed class BillDesignEditForm : Form
{
    /// <summary>
    /// The record is edited in place. Only Save writes to it, replacing Name, Description, Active
    /// and the whole Body; cancelling leaves it untouched.
    /// </summary>
    private readonly BillDesignRecord _record;
    private readonly TextBox _name = Box();
    private readonly TextBox _desc = Box();
    private readonly ComboBox _paper = Combo();
    private readonly ComboBox _orient = Combo();
    private readonly ComboBox _layout = Combo();
    private readonly CheckBox _active = new() { Text = "Active", Checked = true, AutoSize = true };
    private readonly NumericUpDown _top = Num(0, 40, 8);
    private readonly NumericUpDown _bottom = Num(0, 40, 8);
    private readonly NumericUpDown _left = Num(0, 40, 8);
    private readonly NumericUpDown _right = Num(0, 40, 8);
    private readonly NumericUpDown _radius = Num(0, 40, 0);
    private readonly CheckBox _logo = new() { Text = "Show company logo", Checked = true, AutoSize = true };
    private readonly ComboBox _logoPos = Combo();
    private readonly NumericUpDown _logoW = Num(24, 200, 72);
    private readonly TextBox _tagline = Box();
    private readonly TextBox _title = Box();
    private readonly CheckBox _showTitle = new() { Text = "Show invoice title", Checked = true, AutoSize = true };
    private readonly TextBox _typeLabel = Box();
    private readonly CheckBox _showType = new() { Text = "Show type label (e.g. Original for Recipient)", Checked = true, AutoSize = true };
    private readonly TextBox _watermark = Box();
    private readonly ComboBox _font = Combo();
    private readonly NumericUpDown _baseFont = Num(7, 24, 11);
    private readonly NumericUpDown _titleFont = Num(8, 36, 16);
    private readonly ColorRow _clrHeader = new("#0D1E4D");
    private readonly ColorRow _clrTitle = new("#0D1E4D");
    private readonly ColorRow _clrTableBg = new("#0D1E4D");
    private readonly ColorRow _clrTableFg = new("#FFFFFF");
    private readonly ColorRow _clrBorder = new("#333333");
    private readonly ColorRow _clrGrand = new("#F5F7FA");
    private readonly ColorRow _clrLine = new("#1F6B4A");
    private readonly CheckBox _qr = new() { Text = "Show payment QR", Checked = true, AutoSize = true };
    private readonly CheckBox _bank = new() { Text = "Show bank details", Checked = true, AutoSize = true };
    private readonly CheckBox _sign = new() { Text = "Show signature section", Checked = true, AutoSize = true };
    private readonly CheckBox _delivery = new() { Text = "Show Mode of Delivery on invoice", AutoSize = true };
    private readonly CheckBox _cashier = new() { Text = "Show cashier name", Checked = true, AutoSize = true };
    private readonly ComboBox _cashierName = Combo();
    private readonly CheckBox _ship = new() { Text = "Show Ship to / Ship from", AutoSize = true };
    private readonly TextBox _shipTo = Box();
    private readonly TextBox _shipFrom = Box();
    private readonly CheckBox _terms = new() { Text = "Show terms (legacy footer field)", AutoSize = true };
    private readonly TextBox _termsText = new() { Width = 420, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly CheckBox _header = new() { Text = "Company header", Checked = true, AutoSize = true };
    private readonly CheckBox _info = new() { Text = "Invoice info", Checked = true, AutoSize = true };
    private readonly CheckBox _table = new() { Text = "Product table", Checked = true, AutoSize = true };
    private readonly CheckBox _words = new() { Text = "Amount in words", Checked = true, AutoSize = true };
    private readonly CheckBox _tax = new() { Text = "Tax summary", Checked = true, AutoSize = true };
    private readonly CheckBox _footer = new() { Text = "Footer", Checked = true, AutoSize = true };
    private readonly DataGridView _cols = Grid(360);
    private readonly DataGridView _taxGrid = Grid(220);
    private readonly ListBox _blocks = new() { Width = 420, Height = 120, IntegralHeight = false };
    /// <summary>
    /// Working copy of the rich text blocks. Index i here is always item i in the _blocks list box,
    /// because RefreshBlocks rebuilds the list from this array after every change.
    /// </summary>
    private readonly JsonArray _blockData = new();
    /// <summary>
    /// Stays hidden until InitAsync confirms that a CoreWebView2 exists, so a failed runtime start
    /// leaves just the header label in the preview pane.
    /// </summary>
    private readonly WebView2 _preview = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly SplitContainer _split;
    /// <summary>
    /// Set only when WebView2 initialisation succeeded. RefreshPreviewAsync returns at once while
    /// this is false.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while LoadRecord is filling controls, so the many change events it fires do not each
    /// schedule a preview.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Makes the initial splitter distance apply once only. Later resizes update the minimum sizes
    /// but keep the user's splitter position.
    /// </summary>
    private bool _splitApplied;
    /// <summary>
    /// Created on the first SchedulePreview call and reused after that.
    /// </summary>
    private System.Windows.Forms.Timer _debounce;

    /// <summary>
    /// Built-in product table columns, in their default print order. Visible is the default Print
    /// tick. Default widths come from elsewhere: 200 for product and 52 for every other column.
    /// </summary>
    private static readonly (string Id, string Label, bool Visible)[] Columns =
    {
        ("sno", "S.No", true),
        ("product", "Product", true),
        ("hsn", "HSN", true),
        ("batch", "Batch", false),
        ("expiry", "Expiry", false),
        ("qty", "Qty", true),
        ("freeQty", "Free Qty", false),
        ("unit", "UoM", true),
        ("mrp", "MRP", true),
        ("rate", "Selling Price", true),
        ("discount", "Discount", false),
        ("tax", "Tax", false),
        ("sgstPct", "SGST %", false),
        ("cgstPct", "CGST %", false),
        ("igstPct", "IGST %", false),
        ("sgstAmt", "SGST amount", false),
        ("cgstAmt", "CGST amount", false),
        ("igstAmt", "IGST amount", false),
        ("amount", "Amount", true),
    };

    /// <summary>
    /// Each Id is also the key written under sections.taxSummary by BuildBody and read back by
    /// LoadRecord.
    /// </summary>
    private static readonly (string Id, string Label)[] TaxRows =
    {
        ("showSubTotal", "Sub Total"),
        ("showDiscount", "Discount"),
        ("showTaxable", "Taxable Amount"),
        ("showCgst", "CGST"),
        ("showSgst", "SGST"),
        ("showIgst", "IGST"),
        ("showTotalGst", "Total GST"),
        ("showRoundOff", "Round Off"),
        ("showShippingCharges", "Shipping / Courier charges"),
        ("showRemarks", "Remarks"),
        ("showGrandTotal", "Grand Total"),
        ("showPreviousBalance", "Previous balance"),
        ("showTotalToPay", "Total to pay"),
    };

    /// <summary>
    /// Builds the whole layout with default values. Record data is loaded later in InitAsync,
    /// because custom columns and WebView2 need asynchronous setup first.
    /// </summary>
    public BillDesignEditForm(BillDesignRecord record)
    {
        _record = record;
        Text = "Invoice design";
        Width = 1480;
        Height = 920;
        StartPosition = FormStartPosition.CenterParent;

        _paper.Items.AddRange(new object[] { "A4", "A5", "80mm", "58mm" });
        _orient.Items.AddRange(new object[] { "Portrait", "Landscape" });
        _layout.Items.AddRange(new object[] { "classic", "modern", "receipt" });
        _logoPos.Items.AddRange(new object[] { "left", "right" });
        _cashierName.Items.AddRange(new object[] { "Display name", "Login name" });
        foreach (var family in new[] { "Nirmala UI", "Arial", "Calibri", "Verdana", "Tahoma", "Times New Roman", "Georgia", "Segoe UI" })
        {
            _font.Items.Add(family);
        }
        // Index 1 is "A5", which matches the A5 fallback that LoadRecord and BuildBody use for
        // paper size.
        _paper.SelectedIndex = 1;
        _orient.SelectedIndex = 0;
        _layout.SelectedIndex = 0;
        _logoPos.SelectedIndex = 0;
        _cashierName.SelectedIndex = 0;
        _font.SelectedIndex = 0;
        // Fills both grids with catalogue defaults now. LoadColumns and the tax-summary loop in
        // LoadRecord later overwrite them from the saved body.
        InitGrids();

        // The 50-pixel minimums are placeholders. ApplySplit raises them once the real client
        // width is known.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            Panel1MinSize = 50,
            Panel2MinSize = 50,
        };

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8) };
        var form = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top, Padding = new Padding(4) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // Appends one labelled row. RowCount++ returns the old count, so the new row's index is
        // also the index of its new RowStyle; for example, the first call uses row 0 and leaves
        // RowCount at 1.
        void AddRow(string label, Control control, int height = 48)
        {
            int row = form.RowCount++;
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            form.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Padding = new Padding(0, 10, 8, 6),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = BillingScreenTheme.TextDark,
            }, 0, row);
            form.Controls.Add(control, 1, row);
        }

        AddRow("Design name", _name);
        AddRow("Description (optional)", _desc);
        AddRow("Page size", _paper);
        AddRow("Orientation", _orient);
        AddRow("Layout style", _layout);
        AddRow("Active", _active);
        AddRow("Margin top (mm)", _top);
        AddRow("Margin bottom (mm)", _bottom);
        AddRow("Margin left (mm)", _left);
        AddRow("Margin right (mm)", _right);
        AddRow("Border radius", _radius);
        AddRow("Logo", _logo);
        AddRow("Logo position", _logoPos);
        AddRow("Logo width", _logoW);
        AddRow("Tagline text", _tagline);
        AddRow("Invoice title", _title);
        AddRow("Show invoice title", _showTitle);
        AddRow("Type label text", _typeLabel);
        AddRow("Show type label", _showType);
        AddRow("Watermark", _watermark);
        AddRow("Font", _font);
        AddRow("Base font size", _baseFont);
        AddRow("Title font size", _titleFont);
        AddRow("Header color", _clrHeader);
        AddRow("Title color", _clrTitle);
        AddRow("Table header bg", _clrTableBg);
        AddRow("Table header fg", _clrTableFg);
        AddRow("Border color", _clrBorder);
        AddRow("Grand total bg", _clrGrand);
        AddRow("Section line color", _clrLine);
        AddRow("Show payment QR", _qr);
        AddRow("Show bank details", _bank);
        AddRow("Show signature section", _sign);
        AddRow("Show Mode of Delivery", _delivery);
        AddRow("Show cashier name", _cashier);
        AddRow("Cashier shows", _cashierName);
        AddRow("Show Ship to / Ship from", _ship);
        AddRow("Ship to label", _shipTo);
        AddRow("Ship from label", _shipFrom);
        AddRow("Show terms (footer)", _terms);
        AddRow("Terms text", _termsText, 72);

        var sections = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        foreach (var box in new[] { _header, _info, _table, _words, _tax, _footer })
        {
            sections.Controls.Add(box);
        }
        // Taller fixed heights are given to the composite editors below, so the grids and the
        // block list fit without row clipping.
        AddRow("Sections", sections, 188);
        AddRow("Product columns", ColumnHost(), 480);
        AddRow("Bill totals (below table)", _taxGrid, 240);
        AddRow("Rich text blocks", TextHost(), 190);

        scroll.Controls.Add(form);
        _split.Panel1.Controls.Add(scroll);

        var previewPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        previewPanel.Controls.Add(_preview);
        previewPanel.Controls.Add(new Label
        {
            Text = "Live preview",
            Dock = DockStyle.Top,
            Height = 36,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark,
            BackColor = BillingScreenTheme.PanelCard,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
        });
        _split.Panel2.Controls.Add(previewPanel);

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 10),
            BackColor = BillingScreenTheme.PanelCard,
        };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 110 };
        var save = new Button { Text = "Save invoice design", Width = 190, BackColor = UITheme.SuccessButtonBack };
        // Save closes the form only after validation passes. Cancel works through its DialogResult
        // and the CancelButton assignment.
        save.Click += (_, _) => Save();
        TradeChrome.AddButton(bar, cancel, false);
        TradeChrome.AddButton(bar, save, true);

        Controls.Add(bar);
        Controls.Add(_split);
        CancelButton = cancel;
        // Both Load and SizeChanged call ApplySplit, because the split width is unknown until
        // layout has run. Calls made while the width is under 200 do nothing.
        Load += (_, _) => ApplySplit();
        SizeChanged += (_, _) => ApplySplit();

        // Attaches preview-triggering handlers before any data is loaded. That is why LoadRecord
        // relies on _suppress instead of detaching them.
        WirePreview();
        BackColor = BillingScreenTheme.ContentBack;
        AutoScaleMode = AutoScaleMode.Dpi;
        ManagementScreenTheme.StyleGrid(_cols);
        ManagementScreenTheme.StyleGrid(_taxGrid);
        ManagementScreenTheme.Apply(this);
        // Re-applies each colour row from its current hex text after the theme calls, so each
        // swatch's BackColor matches its text at this point.
        foreach (var row in new[] { _clrHeader, _clrTitle, _clrTableBg, _clrTableFg, _clrBorder, _clrGrand, _clrLine })
        {
            row.SetHex(row.Hex);
        }
        UITheme.ApplyForm(this);
        // Defers the async setup until the form is on screen, so WebView2 gets a created window
        // handle and the dialog appears before loading finishes.
        Shown += (_, _) => BeginInvoke(new Action(async () => await InitAsync()));
    }

    /// <summary>
    /// Stacks three rows: an auto-sized help label, the column grid taking all the remaining
    /// height, and a fixed 44-pixel strip of move buttons.
    /// </summary>
    private Control ColumnHost()
    {
        var host = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 0, 4),
            ColumnCount = 1,
            RowCount = 3,
        };
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        host.Controls.Add(new Label
        {
            Text = "Print order is the row order. Use Move up / Move down. Width is in pixels. Custom columns from the billing grid are included.",
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 4),
        }, 0, 0);

        _cols.Dock = DockStyle.Fill;
        _cols.ScrollBars = ScrollBars.Vertical;
        _cols.Margin = new Padding(0);
        EnableGridScroll(_cols);
        host.Controls.Add(_cols, 0, 1);

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        var up = new Button { Text = "Move up", AutoSize = true };
        var down = new Button { Text = "Move down", AutoSize = true };
        // The move buttons act on the current cell's row, not on a multi-row selection. The grid
        // is created with MultiSelect off.
        up.Click += (_, _) => MoveRow(_cols, -1);
        down.Click += (_, _) => MoveRow(_cols, 1);
        buttons.Controls.Add(up);
        buttons.Controls.Add(down);
        host.Controls.Add(buttons, 0, 2);
        return host;
    }

    /// <summary>
    /// Makes the mouse wheel scroll this grid rather than the outer AutoScroll panel that holds the
    /// whole form.
    /// </summary>
    private static void EnableGridScroll(DataGridView grid)
    {
        // Moving the pointer over the grid focuses it, so wheel messages reach the grid without a
        // click first.
        grid.MouseEnter += (_, _) =>
        {
            if (!grid.Focused)
            {
                grid.Focus();
            }
        };
        // Scrolls by the system's wheel line count. For example, with 3 lines per notch and row 10
        // at the top, one notch away from the user sets the first row to 7, and near the end the
        // index is clamped to RowCount - 1.
        grid.MouseWheel += (_, e) =>
        {
            // An empty grid has no valid scrolling index to set, so the wheel event is ignored.
            if (grid.RowCount == 0)
            {
                return;
            }
            // The index can be -1 when no row is shown yet; 0 is used instead so the clamp below
            // works.
            int first = grid.FirstDisplayedScrollingRowIndex;
            if (first < 0)
            {
                first = 0;
            }
            // The value is floored at 1, so a system setting of 0 still moves one row per notch.
            int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
            int step = e.Delta > 0 ? -lines : lines;
            int last = Math.Max(0, grid.RowCount - 1);
            grid.FirstDisplayedScrollingRowIndex = Math.Clamp(first + step, 0, last);
            // Marking the event handled stops the default wheel handling from also scrolling the
            // parent panel.
            if (e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
        };
    }

    /// <summary>
    /// Holds the text-block list and its buttons. Every button changes _blockData first and then
    /// rebuilds the list from it.
    /// </summary>
    private Control TextHost()
    {
        var host = new TableLayoutPanel
        {
            Width = 460,
            Height = 170,
            ColumnCount = 1,
            Controls = { { _blocks, 0, 0 } },
        };
        var buttons = new FlowLayoutPanel { AutoSize = true };

        void AddButton(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => action();
            buttons.Controls.Add(button);
        }

        // An index of -1 tells EditBlock to open an empty dialog and append the result.
        AddButton("Add text section", () => EditBlock(-1));
        AddButton("Edit", () =>
        {
            if (_blocks.SelectedIndex >= 0)
            {
                EditBlock(_blocks.SelectedIndex);
            }
        });
        // Removes the block at the list's selected index. This is correct because list and array
        // indexes match, and nothing happens when there is no selection.
        AddButton("Remove", () =>
        {
            if (_blocks.SelectedIndex >= 0)
            {
                _blockData.RemoveAt(_blocks.SelectedIndex);
                RefreshBlocks();
                SchedulePreview();
            }
        });
        AddButton("▲", () => MoveBlock(-1));
        AddButton("▼", () => MoveBlock(1));
        host.Controls.Add(buttons, 0, 1);
        return host;
    }

    /// <summary>
    /// Both grids carry a hidden Id column. Id is what BuildBody writes and what LoadRecord and
    /// LoadColumns match on, so headings can be renamed freely.
    /// </summary>
    private void InitGrids()
    {
        _cols.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Visible", HeaderText = "Print", Width = 50 });
        _cols.Columns.Add("Label", "Heading");
        _cols.Columns.Add("Width", "Width");
        _cols.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        // Custom billing columns come after the built-ins and default to visible. They are read
        // from BillingCustomColumns.All at this point.
        foreach (var column in ColumnCatalog())
        {
            int index = _cols.Rows.Add(column.Visible, column.Label, column.Id == "product" ? 200 : 52, column.Id);
            _cols.Rows[index].Tag = column.Id;
        }

        _taxGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Visible", HeaderText = "Print", Width = 50 });
        _taxGrid.Columns.Add("Label", "Total");
        _taxGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        foreach (var row in TaxRows)
        {
            // Shipping charges and remarks start unticked. Every other totals row starts ticked
            // unless the saved body says otherwise.
            bool visible = !(row.Id == "showShippingCharges" || row.Id == "showRemarks");
            _taxGrid.Rows.Add(visible, row.Label, row.Id);
        }
    }

    /// <summary>
    /// The order matters here. Custom columns must be loaded before LoadRecord so that LoadColumns
    /// can place them. The preview must be set up before the final refresh, or that refresh returns
    /// without rendering.
    /// </summary>
    private async Task InitAsync()
    {
        ApplySplit();
        await BillingCustomColumns.EnsureLoadedAsync();
        try
        {
            // Any failure to start the runtime is caught, and the editor keeps working without a
            // live preview.
            await _preview.EnsureCoreWebView2Async(null, null);
            _ready = _preview.CoreWebView2 != null;
            _preview.Visible = _ready;
        }
        catch
        {
            _ready = false;
        }
        try
        {
            // LoadRecord sets _suppress to true first, so an InvalidOperationException part way
            // through would leave it set. The handler clears it so later edits schedule previews
            // again, then retries only the product columns.
            LoadRecord();
        }
        catch (InvalidOperationException)
        {
            _suppress = false;
            LoadColumns(_record.Body["sections"]?["productTable"]?["columns"] as JsonArray);
        }
        // Renders once directly, bypassing the debounce, so the preview shows as soon as loading
        // completes.
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// Reads each setting from the body with a default for every missing or wrong-typed node. A
    /// body with missing parts still loads, and the missing settings show their defaults.
    /// </summary>
    private void LoadRecord()
    {
        _suppress = true;
        _name.Text = _record.Name;
        _desc.Text = _record.Description;
        _active.Checked = _record.Active;
        var body = _record.Body;

        var print = body["print"] as JsonObject;
        // Pick falls back to the given default when the stored text is not one of the combo items.
        // For example, a stored "Letter" selects A5.
        Pick(_paper, print?["paperSize"]?.ToString(), "A5");
        Pick(_orient, print?["orientation"]?.ToString(), "Portrait");
        Pick(_layout, print?["layoutStyle"]?.ToString(), "classic");
        // SetNum uses the control's current value as the fallback and clamps to its range. For
        // example, a stored marginTopMm of 55 shows as 40.
        SetNum(_top, print, "marginTopMm");
        SetNum(_bottom, print, "marginBottomMm");
        SetNum(_left, print, "marginLeftMm");
        SetNum(_right, print, "marginRightMm");
        SetNum(_radius, print, "borderRadiusPx");
        _logo.Checked = JsonBool(print?["showCompanyLogo"], true);
        Pick(_logoPos, print?["logoPosition"]?.ToString(), "left");
        SetNum(_logoW, print, "logoWidthPx");
        _watermark.Text = print?["watermarkText"]?.ToString() ?? "";

        var colors = body["colors"] as JsonObject;
        _clrHeader.SetHex(colors?["header"]?.ToString() ?? "#0D1E4D");
        _clrTitle.SetHex(colors?["invoiceTitle"]?.ToString() ?? "#0D1E4D");
        _clrTableBg.SetHex(colors?["tableHeaderBg"]?.ToString() ?? "#0D1E4D");
        _clrTableFg.SetHex(colors?["tableHeaderFg"]?.ToString() ?? "#FFFFFF");
        _clrBorder.SetHex(colors?["border"]?.ToString() ?? "#333333");
        _clrGrand.SetHex(colors?["grandTotalBg"]?.ToString() ?? "#F5F7FA");
        _clrLine.SetHex(colors?["sectionLine"]?.ToString() ?? "#1F6B4A");

        var typography = body["typography"] as JsonObject;
        Pick(_font, typography?["fontFamily"]?.ToString(), "Segoe UI");
        SetNum(_baseFont, typography, "baseFontSizePx");
        SetNum(_titleFont, typography, "titleFontSizePx");

        var sections = body["sections"] as JsonObject;
        // Vis treats a missing section or a missing visible flag as visible.
        _header.Checked = Vis(sections, "companyHeader");
        _showTitle.Checked = Vis(sections, "invoiceTitle");
        _showType.Checked = Vis(sections, "invoiceTypeLabel");
        _info.Checked = Vis(sections, "invoiceInfo");
        _table.Checked = Vis(sections, "productTable");
        _words.Checked = Vis(sections, "amountInWords");
        _tax.Checked = Vis(sections, "taxSummary");
        _footer.Checked = Vis(sections, "footer");
        _tagline.Text = (sections?["companyHeader"] as JsonObject)?["taglineText"]?.ToString() ?? "";
        _title.Text = (sections?["invoiceTitle"] as JsonObject)?["text"]?.ToString() ?? "TAX INVOICE";
        _typeLabel.Text = (sections?["invoiceTypeLabel"] as JsonObject)?["text"]?.ToString() ?? "ORIGINAL FOR RECIPIENT";

        var info = sections?["invoiceInfo"] as JsonObject;
        _delivery.Checked = JsonBool(info?["showModeOfDelivery"], false);
        _cashier.Checked = JsonBool(info?["showCashier"], true);
        // Only "login", compared without case, selects Login name. Any other value, or no value,
        // selects Display name, which matches the "display" and "login" strings written by
        // BuildBody.
        _cashierName.SelectedIndex = string.Equals(info?["cashierNameSource"]?.ToString(), "login", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        var ship = sections?["shipToFrom"] as JsonObject;
        _ship.Checked = JsonBool(ship?["visible"], false);
        _shipTo.Text = ship?["shipToLabel"]?.ToString() ?? "Ship to";
        _shipFrom.Text = ship?["shipFromLabel"]?.ToString() ?? "Ship from";

        var footer = sections?["footer"] as JsonObject;
        _qr.Checked = JsonBool(footer?["showUpiQr"], true);
        _bank.Checked = JsonBool(footer?["showBankDetails"], true);
        _sign.Checked = JsonBool(footer?["showSignatureSection"], true);
        _terms.Checked = JsonBool(footer?["showTerms"], false);
        _termsText.Text = footer?["termsText"]?.ToString() ?? "";

        LoadColumns(sections?["productTable"]?["columns"] as JsonArray);

        // Only keys present in the saved summary overwrite a row. Rows whose key is missing keep
        // the ticks set by InitGrids.
        var taxSummary = sections?["taxSummary"] as JsonObject;
        if (taxSummary != null)
        {
            foreach (DataGridViewRow row in _taxGrid.Rows)
            {
                string id = row.Cells["Id"].Value?.ToString() ?? "";
                if (taxSummary[id] != null)
                {
                    row.Cells["Visible"].Value = JsonBool(taxSummary[id], true);
                }
            }
        }

        // Blocks are deep-cloned because these nodes already belong to the record's body. A
        // JsonNode can have only one parent, and the clone also keeps dialog edits away from the
        // record until Save.
        _blockData.Clear();
        if (sections?["textBlocks"] is JsonArray blocks)
        {
            foreach (var node in blocks)
            {
                if (node is JsonObject block)
                {
                    // Entries in textBlocks that are not objects are skipped.
                    _blockData.Add(block.DeepClone());
                }
            }
        }
        RefreshBlocks();
        // Cleared only on success. The caller's handler covers the exception path.
        _suppress = false;
    }

    /// <summary>
    /// A blank or whitespace-only name stops the save with a warning and keeps the dialog open.
    /// Otherwise the trimmed fields and a freshly built body replace the record's values.
    /// </summary>
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            MessageBox.Show(this, "Enter a name for this invoice design.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _record.Name = _name.Text.Trim();
        _record.Description = _desc.Text.Trim();
        _record.Active = _active.Checked;
        _record.Body = BuildBody();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Builds a new body from the controls on every call. Both Save and every preview refresh use
    /// it, so nothing it returns is shared with the form's own state.
    /// </summary>
    private JsonObject BuildBody()
    {
        var columns = new JsonArray();
        int order = 1;
        // Columns are written in current grid row order. printOrder counts up from 1, so three
        // rows become printOrder 1, 2 and 3 whatever order they were loaded in.
        foreach (DataGridViewRow row in _cols.Rows)
        {
            var column = new JsonObject
            {
                ["id"] = row.Cells["Id"].Value?.ToString() ?? "",
                ["label"] = row.Cells["Label"].Value?.ToString() ?? "",
            };
            // Unticked or null check cells are written as false.
            column["visible"] = row.Cells["Visible"].Value is bool visible && visible;
            // A width cell that does not parse as an integer is saved as 52, even for the product
            // column.
            column["width"] = int.TryParse(row.Cells["Width"].Value?.ToString(), out var width) ? width : 52;
            column["printOrder"] = order++;
            columns.Add(column);
        }

        // The section-level visible flag comes from the Tax summary checkbox in Sections. The
        // per-row flags below come from the totals grid.
        var taxSummary = new JsonObject { ["visible"] = _tax.Checked };
        foreach (DataGridViewRow row in _taxGrid.Rows)
        {
            string id = row.Cells["Id"].Value?.ToString() ?? "";
            taxSummary[id] = row.Cells["Visible"].Value is bool visible && visible;
        }

        return new JsonObject
        {
            ["version"] = 1,
            ["print"] = new JsonObject
            {
                ["paperSize"] = _paper.SelectedItem?.ToString() ?? "A5",
                ["orientation"] = _orient.SelectedItem?.ToString() ?? "Portrait",
                ["layoutStyle"] = _layout.SelectedItem?.ToString() ?? "classic",
                ["marginTopMm"] = (int)_top.Value,
                ["marginBottomMm"] = (int)_bottom.Value,
                ["marginLeftMm"] = (int)_left.Value,
                ["marginRightMm"] = (int)_right.Value,
                ["borderRadiusPx"] = (int)_radius.Value,
                ["showCompanyLogo"] = _logo.Checked,
                ["logoPosition"] = _logoPos.SelectedItem?.ToString() ?? "left",
                ["logoWidthPx"] = (int)_logoW.Value,
                ["watermarkText"] = _watermark.Text.Trim(),
            },
            ["colors"] = new JsonObject
            {
                ["header"] = _clrHeader.Hex,
                ["invoiceTitle"] = _clrTitle.Hex,
                ["tableHeaderBg"] = _clrTableBg.Hex,
                ["tableHeaderFg"] = _clrTableFg.Hex,
                ["border"] = _clrBorder.Hex,
                ["grandTotalBg"] = _clrGrand.Hex,
                ["sectionLine"] = _clrLine.Hex,
            },
            ["typography"] = new JsonObject
            {
                ["fontFamily"] = _font.SelectedItem?.ToString() ?? "Segoe UI",
                ["baseFontSizePx"] = (int)_baseFont.Value,
                ["titleFontSizePx"] = (int)_titleFont.Value,
            },
            ["sections"] = new JsonObject
            {
                ["companyHeader"] = new JsonObject
                {
                    ["visible"] = _header.Checked,
                    ["showLogo"] = _logo.Checked,
                    ["showTagline"] = _tagline.Text.Trim().Length > 0,
                    ["taglineText"] = _tagline.Text.Trim(),
                    ["showGst"] = true,
                    ["showAddress"] = true,
                    ["showPhone"] = true,
                },
                ["invoiceTitle"] = new JsonObject
                {
                    ["visible"] = _showTitle.Checked,
                    ["text"] = _title.Text.Trim(),
                },
                ["invoiceTypeLabel"] = new JsonObject
                {
                    ["visible"] = _showType.Checked,
                    ["text"] = _typeLabel.Text.Trim(),
                },
                ["invoiceInfo"] = new JsonObject
                {
                    ["visible"] = _info.Checked,
                    ["showInvoiceNo"] = true,
                    ["showDate"] = true,
                    ["showTime"] = true,
                    ["showCashier"] = _cashier.Checked,
                    ["cashierNameSource"] = _cashierName.SelectedIndex == 1 ? "login" : "display",
                    ["showCustomerName"] = true,
                    ["showCustomerAddress"] = true,
                    ["showMobile"] = true,
                    ["showModeOfDelivery"] = _delivery.Checked,
                },
                ["shipToFrom"] = new JsonObject
                {
                    ["visible"] = _ship.Checked,
                    ["shipToLabel"] = _shipTo.Text.Trim(),
                    ["shipFromLabel"] = _shipFrom.Text.Trim(),
                },
                ["productTable"] = new JsonObject
                {
                    ["visible"] = _table.Checked,
                    ["columns"] = columns,
                },
                ["amountInWords"] = new JsonObject
                {
                    ["visible"] = _words.Checked,
                },
                ["taxSummary"] = taxSummary,
                ["footer"] = new JsonObject
                {
                    ["visible"] = _footer.Checked,
                    ["showBankDetails"] = _bank.Checked,
                    ["showUpiQr"] = _qr.Checked,
                    ["showSignatureSection"] = _sign.Checked,
                    ["showTerms"] = _terms.Checked,
                    ["termsText"] = _termsText.Text,
                },
                ["textBlocks"] = _blockData.DeepClone(),
            },
        };
    }

    /// <summary>
    /// Yields the built-in columns followed by the custom billing columns. Both InitGrids and
    /// LoadColumns rely on this sequence for default order.
    /// </summary>
    private IEnumerable<(string Id, string Label, bool Visible)> ColumnCatalog()
    {
        foreach (var column in Columns)
        {
            yield return column;
        }
        foreach (BillingCustomColumn custom in BillingCustomColumns.All)
        {
            yield return (custom.Id, custom.Label, true);
        }
    }

    /// <summary>
    /// A null array leaves the grid exactly as it is, with whatever rows it already has.
    /// </summary>
    private void LoadColumns(JsonArray saved)
    {
        if (saved == null)
        {
            return;
        }

        // The lookup ignores case. If a saved id appears twice, the later entry wins, and entries
        // without an id are dropped.
        var byId = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in saved)
        {
            if (node is JsonObject column)
            {
                string id = column["id"]?.ToString();
                if (!string.IsNullOrEmpty(id))
                {
                    byId[id] = column;
                }
            }
        }

        // Saved columns keep their stored printOrder, or their catalogue position if that is
        // missing. Unsaved catalogue columns get 1000 plus their position, so they sort after the
        // saved ones in catalogue order. For example, with saved product at 1 and sno at 2, and
        // batch unsaved at position 3 (order 1003), the result is product, sno, then batch.
        var rows = new List<(int Order, string Id, string Label, bool Visible, int Width)>();
        int position = 0;
        foreach (var column in ColumnCatalog())
        {
            int defaultWidth = column.Id == "product" ? 200 : 52;
            if (byId.TryGetValue(column.Id, out var stored))
            {
                rows.Add((
                    JsonInt(stored["printOrder"], position),
                    column.Id,
                    stored["label"]?.ToString() ?? column.Label,
                    JsonBool(stored["visible"], column.Visible),
                    JsonInt(stored["width"], defaultWidth)));
            }
            else
            {
                // The same 1000 offset also applies to custom columns added after the design was
                // saved.
                rows.Add((1000 + position, column.Id, column.Label, column.Visible, defaultWidth));
            }
            position++;
        }

        _cols.Rows.Clear();
        // OrderBy is a stable sort, so equal orders keep their catalogue sequence. Saved ids that
        // are not in the catalogue are not shown, and BuildBody therefore drops them on the next
        // save.
        foreach (var row in rows.OrderBy(x => x.Order))
        {
            _cols.Rows.Add(row.Visible, row.Label, row.Width, row.Id);
        }
    }

    /// <summary>
    /// An index of -1 adds a new block; any other index replaces that block. If the dialog is
    /// cancelled, both the array and the preview stay unchanged.
    /// </summary>
    private void EditBlock(int index)
    {
        using var dialog = new BillTextBlockDialog(index >= 0 ? _blockData[index] as JsonObject : null);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        if (index >= 0)
        {
            _blockData[index] = dialog.Block;
        }
        else
        {
            _blockData.Add(dialog.Block);
        }
        RefreshBlocks();
        SchedulePreview();
    }

    /// <summary>
    /// Moves the selected block one place. Moves past either end are ignored. For example, moving
    /// index 2 by -1 puts it at index 1 and re-selects it there, so repeated clicks keep moving the
    /// same block.
    /// </summary>
    private void MoveBlock(int delta)
    {
        int from = _blocks.SelectedIndex;
        int to = from + delta;
        if (from < 0 || to < 0 || to >= _blockData.Count)
        {
            return;
        }
        var node = _blockData[from];
        _blockData.RemoveAt(from);
        _blockData.Insert(to, node);
        RefreshBlocks();
        // Reselection is needed because RefreshBlocks clears the list.
        _blocks.SelectedIndex = to;
        SchedulePreview();
    }

    /// <summary>
    /// Blocks without a title are listed as "(text)".
    /// </summary>
    private void RefreshBlocks()
    {
        _blocks.Items.Clear();
        foreach (var node in _blockData)
        {
            string title = (node as JsonObject)?["title"]?.ToString();
            _blocks.Items.Add(!string.IsNullOrEmpty(title) ? title : "(text)");
        }
    }

    /// <summary>
    /// Moves a row by copying its cell values, removing it and inserting the copy at the target
    /// index. Moves off either end are ignored.
    /// </summary>
    private static void MoveRow(DataGridView grid, int delta)
    {
        int from = grid.CurrentCell?.RowIndex ?? -1;
        int to = from + delta;
        if (from < 0 || to < 0 || to >= grid.Rows.Count)
        {
            return;
        }
        object[] values = grid.Rows[from].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray();
        grid.Rows.RemoveAt(from);
        grid.Rows.Insert(to, values);
        // The current cell follows the moved row, so the next click moves the same row again.
        grid.CurrentCell = grid.Rows[to].Cells[0];
    }

    /// <summary>
    /// Every control's TextChanged is hooked, along with the change event that fits its type.
    /// Colour rows report through ColorChanged, because their own TextChanged does not follow edits
    /// to the inner hex box.
    /// </summary>
    private void WirePreview()
    {
        void Hook(Control control)
        {
            control.TextChanged += (_, _) => SchedulePreview();
            if (control is CheckBox check)
            {
                check.CheckedChanged += (_, _) => SchedulePreview();
            }
            if (control is ComboBox combo)
            {
                combo.SelectedIndexChanged += (_, _) => SchedulePreview();
            }
            if (control is NumericUpDown number)
            {
                number.ValueChanged += (_, _) => SchedulePreview();
            }
            if (control is ColorRow color)
            {
                color.ColorChanged += SchedulePreview;
            }
            if (control is DataGridView grid)
            {
                grid.CellValueChanged += (_, _) => SchedulePreview();
                // Commits check-box edits as soon as the cell is dirty. Without this, DataGridView
                // raises CellValueChanged for a tick only when the cell loses focus, and the
                // preview would lag.
                grid.CurrentCellDirtyStateChanged += (_, _) =>
                {
                    if (grid.IsCurrentCellDirty)
                    {
                        grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                    }
                };
            }
        }

        foreach (var control in new Control[]
        {
            _name, _desc, _paper, _orient, _layout, _active, _top, _bottom, _left, _right, _radius,
            _logo, _logoPos, _logoW, _tagline, _title, _showTitle, _typeLabel, _showType, _watermark,
            _font, _baseFont, _titleFont, _clrHeader, _clrTitle, _clrTableBg, _clrTableFg, _clrBorder,
            _clrGrand, _clrLine, _qr, _bank, _sign, _delivery, _cashier, _cashierName, _ship, _shipTo,
            _shipFrom, _terms, _termsText, _header, _info, _table, _words, _tax, _footer, _cols, _taxGrid,
        })
        {
            Hook(control);
        }
    }

    /// <summary>
    /// Restarts the debounce timer on every change, so a burst of edits renders once. For example,
    /// keystrokes 100 ms apart give one refresh 350 ms after the last key.
    /// </summary>
    private void SchedulePreview()
    {
        if (_suppress)
        {
            return;
        }
        _debounce ??= new System.Windows.Forms.Timer { Interval = 350 };
        _debounce.Stop();
        // Removing the handler before adding it keeps exactly one Tick subscription, however many
        // times this runs.
        _debounce.Tick -= OnDebounce;
        _debounce.Tick += OnDebounce;
        _debounce.Start();
    }

    /// <summary>
    /// Stops the timer first so each scheduled burst fires only once.
    /// </summary>
    private async void OnDebounce(object sender, EventArgs e)
    {
        _debounce?.Stop();
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// Renders sample HTML from the current controls, so unsaved edits appear in the preview. Any
    /// failure is swallowed, and the last page that rendered stays on screen.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        if (!_ready || _preview.CoreWebView2 == null)
        {
            return;
        }
        try
        {
            string html = await BillDesignPrint.SampleHtmlAsync(BuildBody());
            _preview.NavigateToString(html);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets each pane's minimum to the smaller of a fixed size and a third of the width, then
    /// places the splitter once at 520 within the allowed range. For example, at width 1400 with a
    /// 4-pixel splitter, the minimums are 360 and 420, the maximum is 976, and the splitter goes to
    /// 520.
    /// </summary>
    private void ApplySplit()
    {
        try
        {
            int width = _split.ClientSize.Width;
            if (width < 200)
            {
                return;
            }
            _split.Panel1MinSize = Math.Min(360, width / 3);
            _split.Panel2MinSize = Math.Min(420, width / 3);
            int max = width - _split.SplitterWidth - _split.Panel2MinSize;
            // If the two minimums cannot both fit, nothing more is set, and a later resize tries
            // again.
            if (max < _split.Panel1MinSize)
            {
                return;
            }
            if (!_splitApplied)
            {
                _split.SplitterDistance = Math.Clamp(520, _split.Panel1MinSize, max);
                _splitApplied = true;
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>
    /// A missing section, or a section without a boolean visible flag, counts as visible.
    /// </summary>
    private static bool Vis(JsonObject sections, string key)
    {
        return JsonBool((sections?[key] as JsonObject)?["visible"], true);
    }

    /// <summary>
    /// Accepts numeric JSON values directly and falls back to parsing the node's text, so a string
    /// "12" gives 12. Text that does not parse, such as "abc", gives the fallback.
    /// </summary>
    internal static int JsonInt(JsonNode node, int fallback)
    {
        if (node == null)
        {
            return fallback;
        }
        try
        {
            return node.GetValue<int>();
        }
        catch (InvalidOperationException)
        {
        }
        catch (FormatException)
        {
        }
        return int.TryParse(node.ToString(), out var value) ? value : fallback;
    }

    /// <summary>
    /// Accepts JSON booleans, then the strings 1, 0, true, false, True and False. Anything else,
    /// such as "yes", returns the fallback.
    /// </summary>
    internal static bool JsonBool(JsonNode node, bool fallback)
    {
        if (node == null)
        {
            return fallback;
        }
        try
        {
            return node.GetValue<bool>();
        }
        catch (InvalidOperationException)
        {
        }
        catch (FormatException)
        {
        }
        string text = node.ToString();
        if (text == "1" || text == "true" || text == "True")
        {
            return true;
        }
        if (text == "0" || text == "false" || text == "False")
        {
            return false;
        }
        return fallback;
    }

    private static TextBox Box()
    {
        return new TextBox { Width = 420 };
    }

    private static ComboBox Combo()
    {
        // DropDownList allows only the listed items. This is why Pick must fall back when a stored
        // value is not in the list.
        return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    }

    private static NumericUpDown Num(int min, int max, int val)
    {
        // Minimum and Maximum are assigned before Value in the initializer, so Value is checked
        // against the intended range.
        return new NumericUpDown { Minimum = min, Maximum = max, Value = val, Width = 120 };
    }

    private static DataGridView Grid(int height)
    {
        return new DataGridView
        {
            Width = 440,
            Height = height,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
        };
    }

    /// <summary>
    /// Selects the stored value if it is listed, otherwise the fallback, otherwise item 0. For
    /// example, a stored font "Comic Sans" selects "Segoe UI" from the font list.
    /// </summary>
    private static void Pick(ComboBox box, string value, string fallback)
    {
        int index = box.Items.IndexOf(value ?? "");
        box.SelectedIndex = index >= 0 ? index : Math.Max(0, box.Items.IndexOf(fallback));
    }

    private static void SetNum(NumericUpDown box, JsonObject source, string key)
    {
        int value = JsonInt(source?[key], (int)box.Value);
        box.Value = Math.Clamp(value, (int)box.Minimum, (int)box.Maximum);
    }

    /// <summary>
    /// A colour editor made of a swatch button that opens a colour picker and a hex text box. Hex
    /// always reads the trimmed text, so the value saved is whatever was typed.
    /// </summary>
    private sealed class ColorRow : Panel
    {
        private readonly Button _swatch;
        private readonly TextBox _hex;

        public string Hex => _hex.Text.Trim();

        /// <summary>
        /// Raised only after a picker choice or when the hex box loses focus, not on every
        /// keystroke.
        /// </summary>
        public event Action ColorChanged;

        public ColorRow(string hex)
        {
            _swatch = new Button
            {
                Width = 36,
                Height = 24,
                Location = new Point(0, 2),
                FlatStyle = FlatStyle.Flat,
                Tag = "swatch",
            };
            _hex = new TextBox { Location = new Point(44, 2), Width = 90 };
            Height = 28;
            Width = 160;
            SetHex(hex);

            _swatch.Click += (_, _) =>
            {
                using var dialog = new ColorDialog { Color = _swatch.BackColor };
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    return;
                }
                // The picked colour is written as # followed by two uppercase hex digits each for
                // red, green and blue, with alpha dropped.
                SetHex($"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}");
                ColorChanged?.Invoke();
            };
            _hex.Leave += (_, _) =>
            {
                SetHex(_hex.Text);
                ColorChanged?.Invoke();
            };

            Controls.Add(_swatch);
            Controls.Add(_hex);
        }

        /// <summary>
        /// Adds a leading # when it is missing. Text that ColorTranslator cannot parse is still
        /// shown and returned by Hex, but the swatch keeps its previous colour.
        /// </summary>
        public void SetHex(string hex)
        {
            if (!hex.StartsWith('#'))
            {
                hex = "#" + hex;
            }
            _hex.Text = hex;
            try
            {
                _swatch.BackColor = ColorTranslator.FromHtml(hex);
            }
            catch
            {
            }
        }
    }
}
