/*
 * Edits one catalogue product in a modal WinForms dialog, or creates one when no product is passed
 * in. The constructor seeds the controls from the product or from a scanned barcode. The Load
 * handler then fetches the barcode setting, categories, units, HSN catalogue and special price
 * types, and only after that wires the GST handlers, so the seeded values do not trigger
 * recalculation. GST total, CGST, SGST and IGST stay in step through value-change handlers that
 * share one suppress flag, and picking an HSN code overwrites all four. Saving validates the
 * input, checks that item code and barcode are unique, then updates, restores a deleted product or
 * inserts a new one, and finally replaces its special prices.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

public class ProductEditForm : Form
{
    /// <summary>
    /// Settings key read when the form loads. A stored "0" makes the barcode box read-only and, for
    /// new products, ties the barcode to the item code. Any other value, or no value, leaves the
    /// barcode editable.
    /// </summary>
    public const string BarcodeEditableSettingKey = "ProductBarcodeEditable";

    /// <summary>
    /// Product being edited, or null in add mode. The load steps and every save branch switch on
    /// this, and in edit mode the save writes into this same instance before handing it to
    /// UpdateAsync.
    /// </summary>
    private readonly Product? _existing;
    /// <summary>
    /// Set only when a new product starts from a scanned barcode. It keeps the barcode read-only
    /// and stops the loaded barcode setting from unlocking it.
    /// </summary>
    private readonly bool _barcodeFromScan;
    /// <summary>
    /// True only for a new product when barcode editing is off. While it is set, the item code
    /// TextChanged handler and the save both copy the trimmed item code into the barcode.
    /// </summary>
    private bool _barcodeFollowsItemCode;
    /// <summary>
    /// Raised while code writes the GST boxes itself. It stops their ValueChanged handlers from
    /// starting another split or sum and bouncing values between the total and its parts.
    /// </summary>
    private bool _suppressGstSplit;
    /// <summary>
    /// Raised while code writes the HSN text, so the TextChanged handler does not reopen the
    /// suggestion list.
    /// </summary>
    private bool _suppressHsnSuggest;
    /// <summary>
    /// Set on mouse down in the suggestion list and cleared after its Click. The delayed Leave
    /// check reads it, so clicking a suggestion (which moves focus out of the box) does not hide
    /// the list before the click is handled.
    /// </summary>
    private bool _hsnSuggestPointerDown;
    /// <summary>
    /// Suggestion list, created on first need and placed on the HSN box's parent.
    /// </summary>
    private ListBox? _hsnSuggestList;
    /// <summary>
    /// Active HSN rows with trimmed text and no blank codes. It feeds both the suggestions and the
    /// exact-match lookup, and stays empty until the Load handler fills it.
    /// </summary>
    private List<HsnSuggestItem> _hsnCatalog = [];
    /// <summary>
    /// Id of the sentinel "+ Add new category..." row placed first in the category list. It is
    /// never returned as a real category id.
    /// </summary>
    private const int AddNewCategoryId = -1;
    /// <summary>
    /// Last real category selected, put back when the add-category dialog is cancelled; null when
    /// none was selected.
    /// </summary>
    private int? _lastCategoryId;
    /// <summary>
    /// Id of the product written by the last successful save, whether it was updated, restored or
    /// inserted.
    /// </summary>
    public int? SavedProductId { get; private set; }
    /// <summary>
    /// Stops a second save from starting while one is still awaiting the repositories.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Price box for each special price type id. LoadSpecialPricesAsync rebuilds it and the save
    /// reads it.
    /// </summary>
    private readonly Dictionary<int, NumericUpDown> _specialPriceControls = new();

    /// <summary>
    /// Container that owns the tooltip component; Dispose releases it.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    private ToolTip toolTipHelp = null!;
    private Panel pnlHeader = null!;
    private Label lblHeaderTitle = null!;
    private Label lblHeaderHint = null!;
    private Panel pnlBody = null!;
    private Panel pnlFooter = null!;
    private Label lblSectionIdentity = null!;
    private Label lblSectionPricing = null!;
    private Label lblSectionGst = null!;
    private Label lblSectionSpecial = null!;
    private Label lblBarcode = null!;
    private TextBox txtBarcode = null!;
    private Label lblProductName = null!;
    private TextBox txtProductName = null!;
    private Label lblProductNameEnglish = null!;
    private TextBox txtProductNameEnglish = null!;
    private Label lblItemCode = null!;
    private TextBox txtItemCode = null!;
    private CheckBox chkTanglish = null!;
    private LinkLabel lnkLetterMapping = null!;
    private Label lblCategory = null!;
    private ComboBox cmbCategory = null!;
    private Label lblUnit = null!;
    private ComboBox cmbUnit = null!;
    private Label lblPacked = null!;
    private DateTimePicker dtPacked = null!;
    private Label lblExpiry = null!;
    private DateTimePicker dtExpiry = null!;
    private Label lblMRP = null!;
    private NumericUpDown numMRP = null!;
    private Label lblSelling = null!;
    private NumericUpDown numSelling = null!;
    private Label lblPurchase = null!;
    private NumericUpDown numPurchase = null!;
    private Label lblGstTotal = null!;
    private NumericUpDown numGstTotal = null!;
    private Label lblCgst = null!;
    private NumericUpDown numCgst = null!;
    private Label lblSgst = null!;
    private NumericUpDown numSgst = null!;
    private Label lblIgst = null!;
    private TextBox txtIgst = null!;
    private Label lblHsn = null!;
    private TextBox txtHsn = null!;
    private Label lblStock = null!;
    private NumericUpDown numStock = null!;
    private Label lblStockHint = null!;
    private Panel pnlSpecialPrices = null!;
    private Button btnSave = null!;
    private Button btnAddNext = null!;
    private Button btnCancel = null!;
    private Label infoBarcode = null!;
    private Label infoItemCode = null!;
    private Label infoProductName = null!;
    private Label infoProductNameEnglish = null!;
    private Label infoTanglish = null!;
    private Label infoCategory = null!;
    private Label infoUnit = null!;
    private Label infoPacked = null!;
    private Label infoExpiry = null!;
    private Label infoMrp = null!;
    private Label infoSelling = null!;
    private Label infoPurchase = null!;
    private Label infoGstTotal = null!;
    private Label infoCgst = null!;
    private Label infoSgst = null!;
    private Label infoIgst = null!;
    private Label infoHsn = null!;
    private Label infoStock = null!;
    private Label infoSpecialPrices = null!;

    /// <summary>
    /// Callers pass null to add a product. initialBarcodeForNew only matters in add mode, and
    /// allowAddNext shows "Save &amp; add next" only when adding without a scanned barcode.
    /// </summary>
    public ProductEditForm(Product? existing, string? initialBarcodeForNew = null, bool allowAddNext = false)
    {
        _existing = existing;
        InitializeComponent();
        ManagementScreenTheme.Apply(this);
        ManagementScreenTheme.StylePrimaryButton(btnSave);
        ManagementScreenTheme.StyleSecondaryButton(btnCancel);
        ManagementScreenTheme.StyleSecondaryButton(btnAddNext);
        ControlSelectOnFocus.Attach(this);
        // Lays out once now so the controls have positions. The Shown handler lays out again after
        // CenterInOwnerOrScreen may have shrunk the form.
        LayoutBody();
        LayoutFooterButtons();
        if (allowAddNext && existing == null && string.IsNullOrWhiteSpace(initialBarcodeForNew))
        {
            btnAddNext.Visible = true;
            LayoutFooterButtons();
        }

        TanglishTextBoxBinder.Attach(txtProductName, chkTanglish, "ProductNameTanglishEnabled");
        Load += ProductEditForm_Load;
        // After the form first appears, fit it to the screen, redo layout for the possibly smaller
        // size, and queue focus with BeginInvoke so it runs after the Shown event finishes.
        Shown += (_, _) =>
        {
            CenterInOwnerOrScreen();
            LayoutBody();
            LayoutFooterButtons();
            BeginInvoke(FocusFirstEditableField);
        };
        // Mirrors the trimmed item code into the barcode while the two are tied. The flag stays
        // false until the Load handler reads the setting, so typing before then is not mirrored.
        txtItemCode.TextChanged += (_, _) =>
        {
            if (_barcodeFollowsItemCode)
                txtBarcode.Text = txtItemCode.Text.Trim();
        };

        if (_existing != null)
        {
            Text = "Edit Product";
            lblHeaderTitle.Text = "Edit product";
            lblHeaderHint.Text = "Update details · changes apply on all counters after save";
            // The barcode starts read-only in edit mode. ApplyBarcodeEditableSettingAsync later
            // sets ReadOnly from the setting for existing products too.
            txtBarcode.ReadOnly = true;
            txtBarcode.Text = _existing.BarcodeId;
            txtItemCode.Text = _existing.ItemCode;

            // Falls back to the main name when no English name is stored. The result both seeds
            // the Tanglish binder and fills the English box.
            var english = string.IsNullOrWhiteSpace(_existing.ProductNameEnglish)
                ? _existing.ProductName
                : _existing.ProductNameEnglish;
            TanglishTextBoxBinder.SeedNames(txtProductName, english, _existing.ProductName);
            txtProductNameEnglish.Text = english;
            var stockVal = _existing.StockQuantity;
            // Clamps stock into the box's range of -1 to 9999999, because a NumericUpDown throws
            // on values outside its limits. For example, a stored 12000000 shows as 9999999.
            if (stockVal < numStock.Minimum)
                stockVal = numStock.Minimum;
            if (stockVal > numStock.Maximum)
                stockVal = numStock.Maximum;
            numStock.Value = stockVal;

            if (_existing.PackedDate.HasValue)
            {
                dtPacked.Value = _existing.PackedDate.Value;
                dtPacked.Checked = true;
            }
            else
                dtPacked.Checked = false;

            if (_existing.ExpiryDate.HasValue)
            {
                dtExpiry.Value = _existing.ExpiryDate.Value;
                dtExpiry.Checked = true;
            }
            else
                dtExpiry.Checked = false;

            // Prices are capped at the boxes' 999999 maximum. The GST total is the stored CGST
            // plus SGST, held within 0 to 100, so 9 and 9 give 18.
            numMRP.Value = Math.Min(_existing.MRP, 999999);
            numSelling.Value = Math.Min(_existing.SellingPrice, 999999);
            numPurchase.Value = Math.Min(_existing.PurchasePrice, 999999);
            numGstTotal.Value = Math.Min(Math.Max(_existing.CgstPercent + _existing.SgstPercent, 0), numGstTotal.Maximum);
        }
        else
        {
            Text = "Add Product";
            lblHeaderTitle.Text = "Add product";
            lblHeaderHint.Text = "Create a catalogue item · barcode & item code must be unique";
            // -1 is the unlimited-stock value described by the hint beside the field.
            numStock.Value = -1;
            if (!string.IsNullOrWhiteSpace(initialBarcodeForNew))
            {
                // A scanned barcode is trimmed and locked, and _barcodeFromScan keeps the loaded
                // setting from unlocking it.
                txtBarcode.Text = initialBarcodeForNew.Trim();
                txtBarcode.ReadOnly = true;
                _barcodeFromScan = true;
            }
        }
    }

    /// <summary>
    /// Shrinks the form to 20 pixels less than the working area of the owner's (or its own) screen,
    /// but never below MinimumSize. It then centres the form on a visible owner, or else on that
    /// working area.
    /// </summary>
    private void CenterInOwnerOrScreen()
    {
        var area = Owner != null
            ? Screen.FromControl(Owner).WorkingArea
            : Screen.FromControl(this).WorkingArea;

        if (Height > area.Height - 20)
            Height = Math.Max(MinimumSize.Height, area.Height - 20);
        if (Width > area.Width - 20)
            Width = Math.Max(MinimumSize.Width, area.Width - 20);

        // Math.Max(0, ...) pins the form to the owner's left or top edge when the form is the
        // larger of the two. An 800-wide owner and a 980-wide form give an offset of max(0, -90) =
        // 0.
        if (Owner != null && Owner.Visible)
        {
            Location = new Point(
                Owner.Left + Math.Max(0, (Owner.Width - Width) / 2),
                Owner.Top + Math.Max(0, (Owner.Height - Height) / 2));
        }
        else
        {
            Location = new Point(
                area.Left + Math.Max(0, (area.Width - Width) / 2),
                area.Top + Math.Max(0, (area.Height - Height) / 2));
        }
    }

    /// <summary>
    /// Focuses the item code when the barcode is read-only, otherwise the barcode. It selects the
    /// contents so typing replaces them.
    /// </summary>
    private void FocusFirstEditableField()
    {
        Control first = txtBarcode.ReadOnly ? txtItemCode : txtBarcode;
        // Does nothing while the control cannot take focus, for example before the form is
        // visible.
        if (!first.CanFocus) return;
        first.Focus();
        switch (first)
        {
            case TextBox tb:
                tb.SelectAll();
                break;
            case NumericUpDown nud:
                nud.Select(0, nud.Text.Length);
                break;
        }
    }

    /// <summary>
    /// Handles Enter before the form does. In the HSN box it accepts the highlighted suggestion, in
    /// the product name box it lets the Tanglish binder accept its suggestion, and in other input
    /// controls it swallows the key. Returning true keeps Enter from reaching the base processing.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            if (ActiveControl == txtHsn || txtHsn.Focused)
            {
                if (TryAcceptHsnSuggestionOnEnter())
                    return true;
                txtHsn.Focus();
                return true;
            }
            if (ActiveControl == txtProductName || txtProductName.Focused)
            {
                if (TanglishTextBoxBinder.TryAcceptSuggestion(txtProductName))
                    return true;
                txtProductName.Focus();
                return true;
            }
            if (ActiveControl is TextBox or NumericUpDown or ComboBox or DateTimePicker or CheckBox)
                return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// Returns false when no suggestion list is showing, so Enter is handled elsewhere. Otherwise
    /// it applies the selected item, or just hides the list when nothing is selected, and reports
    /// Enter as handled.
    /// </summary>
    private bool TryAcceptHsnSuggestionOnEnter()
    {
        if (_hsnSuggestList is not { Visible: true, IsDisposed: false } || _hsnSuggestList.Items.Count == 0)
            return false;
        if (_hsnSuggestList.SelectedItem is HsnSuggestItem item)
            ApplyHsnSuggestion(item);
        else
            HideHsnSuggestions();
        txtHsn.Focus();
        return true;
    }

    /// <summary>
    /// Only a trimmed value of "0" turns barcode editing off, so a missing setting or "1" leaves it
    /// on.
    /// </summary>
    private async Task ApplyBarcodeEditableSettingAsync()
    {
        var raw = await AppServices.AppSettingsRepository.GetValueAsync(BarcodeEditableSettingKey);
        var editable = raw?.Trim() != "0";
        // A scanned barcode stays locked whatever the setting says, and focus is not moved again.
        if (_barcodeFromScan)
            return;

        // This also applies to existing products, so with editing on, the constructor's read-only
        // barcode becomes editable.
        txtBarcode.ReadOnly = !editable;
        // Only new products tie the barcode to the item code. The current item code is copied at
        // once because the TextChanged handler only catches later edits.
        _barcodeFollowsItemCode = !editable && _existing == null;
        if (_barcodeFollowsItemCode)
        {
            txtBarcode.Text = txtItemCode.Text.Trim();
        }
        // Refocuses because the ReadOnly change can change which field comes first.
        BeginInvoke(FocusFirstEditableField);
    }

    /// <summary>
    /// Runs the load steps in a fixed order. The unit and HSN text can only be selected after their
    /// lists are loaded. The HSN text is set before the typeahead is wired, so it opens no
    /// suggestions. The GST handlers are attached last, so seeding CGST and SGST triggers no split
    /// or sum.
    /// </summary>
    private async void ProductEditForm_Load(object? sender, EventArgs e)
    {
        // Unsubscribes first so the async load sequence runs only once for this form.
        Load -= ProductEditForm_Load;
        await ApplyBarcodeEditableSettingAsync();
        await LoadCategories();
        await LoadMeasureUnitsAsync();
        await LoadHsnCodesAsync();
        if (!string.IsNullOrWhiteSpace(_existing?.HsnCode))
            txtHsn.Text = _existing!.HsnCode!.Trim();
        WireHsnTypeahead();
        if (_existing != null)
            SelectUnitCombo(_existing.Unit);
        await LoadSpecialPricesAsync();

        // An existing product keeps its own Tanglish choice; a new one starts from the stored
        // toggle state.
        if (_existing != null)
            chkTanglish.Checked = _existing.ProductNameTanglishUsed;
        else
            await TanglishTextBoxBinder.LoadToggleStateAsync(chkTanglish, "ProductNameTanglishEnabled");

        // Makes the GST and HSN rows visible, which PlaceRight needs before it gives them space in
        // the layout.
        lblSectionGst.Visible = true;
        lblGstTotal.Visible = numGstTotal.Visible = infoGstTotal.Visible = true;
        lblCgst.Visible = numCgst.Visible = infoCgst.Visible = true;
        lblSgst.Visible = numSgst.Visible = infoSgst.Visible = true;
        lblIgst.Visible = txtIgst.Visible = infoIgst.Visible = true;
        lblHsn.Visible = txtHsn.Visible = infoHsn.Visible = true;

        // A new product splits the current total (0 unless changed) into halves. An existing one
        // loads its stored CGST and SGST, clamped to 0..100, and derives IGST from them.
        if (_existing == null)
            SplitGstTotal();
        else
        {
            numCgst.Value = Math.Min(Math.Max(_existing.CgstPercent, 0), numCgst.Maximum);
            numSgst.Value = Math.Min(Math.Max(_existing.SgstPercent, 0), numSgst.Maximum);
            txtIgst.Text = GstCalculationHelper.DeriveIgstPercent(numSgst.Value, numCgst.Value).ToString("0.####");
        }

        // Editing the total splits it, and editing either half recomputes the total. Each handler
        // returns early while a programmatic update holds _suppressGstSplit.
        numGstTotal.ValueChanged += (_, _) =>
        {
            if (_suppressGstSplit) return;
            SplitGstTotal();
        };
        numCgst.ValueChanged += (_, _) =>
        {
            if (_suppressGstSplit) return;
            SyncGstTotalFromParts();
        };
        numSgst.ValueChanged += (_, _) =>
        {
            if (_suppressGstSplit) return;
            SyncGstTotalFromParts();
        };
        numCgst.TabStop = true;
        numSgst.TabStop = true;

        // Lays out again now that the GST rows are visible and the special price panel is filled.
        LayoutBody();
    }

    /// <summary>
    /// Splits the GST total equally into CGST and SGST, then refreshes IGST from the halves: 18
    /// gives 9 and 9, and 5 gives 2.5 and 2.5. The flag stops each part handler from summing the
    /// total back while the halves are set one by one.
    /// </summary>
    private void SplitGstTotal()
    {
        _suppressGstSplit = true;
        try
        {
            var half = numGstTotal.Value / 2m;
            numCgst.Value = half;
            numSgst.Value = half;
            txtIgst.Text = GstCalculationHelper.DeriveIgstPercent(numSgst.Value, numCgst.Value).ToString("0.####");
        }
        finally
        {
            _suppressGstSplit = false;
        }
    }

    /// <summary>
    /// Rebuilds the total from CGST plus SGST, capped at the total box's 100 maximum: 6 + 6 gives
    /// 12, while 60 + 60 gives 100. The flag keeps the total's handler from re-splitting, which
    /// would overwrite the unequal parts just entered.
    /// </summary>
    private void SyncGstTotalFromParts()
    {
        _suppressGstSplit = true;
        try
        {
            var total = numCgst.Value + numSgst.Value;
            if (total > numGstTotal.Maximum) total = numGstTotal.Maximum;
            numGstTotal.Value = total;
            txtIgst.Text = GstCalculationHelper.DeriveIgstPercent(numSgst.Value, numCgst.Value).ToString("0.####");
        }
        finally
        {
            _suppressGstSplit = false;
        }
    }

    // -------------------- HSN code picker --------------------

    private async Task LoadHsnCodesAsync()
    {
        // Turns active HSN rows into suggestion items. It trims code and description, turns nulls
        // into empty strings, and drops rows with a blank code so every suggestion has a code to
        // insert.
        var rows = await AppServices.HsnCodeRepository.GetActiveOrderedAsync();
        _hsnCatalog = rows.Select(h => new HsnSuggestItem
        {
            Code = h.Code?.Trim() ?? "",
            Description = h.Description?.Trim() ?? "",
            CgstPercent = h.CgstPercent,
            SgstPercent = h.SgstPercent,
            IgstPercent = h.IgstPercent
        }).Where(h => h.Code.Length > 0).ToList();
    }

    /// <summary>
    /// Wires the typeahead after the catalogue and any stored code are in place. Typing refreshes
    /// suggestions, keys navigate them, and leaving the box hides them after a short delay.
    /// </summary>
    private void WireHsnTypeahead()
    {
        txtHsn.TextChanged += (_, _) =>
        {
            if (_suppressHsnSuggest) return;
            RefreshHsnSuggestions();
        };
        txtHsn.KeyDown += TxtHsn_KeyDown;
        txtHsn.Leave += (_, _) =>
        {
            // A one-shot 150 ms timer delays the hide so a click on a suggestion can land first.
            // If the mouse is down on the list, the tick leaves it open; otherwise it hides the
            // list and applies the GST of an exactly typed code.
            var leaveTimer = new System.Windows.Forms.Timer { Interval = 150 };
            leaveTimer.Tick += (_, _) =>
            {
                leaveTimer.Stop();
                leaveTimer.Dispose();
                if (_hsnSuggestPointerDown)
                    return;
                HideHsnSuggestions();
                TryApplyExactHsnMatchFromText();
            };
            leaveTimer.Start();
        };
        // Keeps the list under the box whenever layout moves or resizes the box.
        txtHsn.Move += (_, _) => PositionHsnSuggestions();
        txtHsn.Resize += (_, _) => PositionHsnSuggestions();
    }

    /// <summary>
    /// Creates the list lazily on the HSN box's parent so it shares the box's coordinates. With no
    /// parent yet it creates nothing, so callers check for null afterwards.
    /// </summary>
    private void EnsureHsnSuggestionList()
    {
        if (_hsnSuggestList != null && !_hsnSuggestList.IsDisposed)
            return;
        var parent = txtHsn.Parent;
        if (parent == null)
            return;
        _hsnSuggestList = new ListBox
        {
            Visible = false,
            IntegralHeight = false,
            Font = new Font("Segoe UI", 9.5f),
            BorderStyle = BorderStyle.FixedSingle,
            TabStop = false,
            Width = Math.Max(txtHsn.Width, 220),
            Height = 140
        };
        // Mouse down marks a pointer interaction so the delayed Leave hide skips. The Click then
        // applies the clicked item and clears the mark.
        _hsnSuggestList.MouseDown += (_, _) => _hsnSuggestPointerDown = true;
        _hsnSuggestList.Click += (_, _) =>
        {
            if (_hsnSuggestList.SelectedItem is HsnSuggestItem item)
                ApplyHsnSuggestion(item);
            _hsnSuggestPointerDown = false;
        };
        parent.Controls.Add(_hsnSuggestList);
        _hsnSuggestList.BringToFront();
    }

    /// <summary>
    /// Aligns the list 2 pixels below the HSN box, at least 220 pixels wide, and raises it above
    /// neighbouring rows.
    /// </summary>
    private void PositionHsnSuggestions()
    {
        if (_hsnSuggestList is null || _hsnSuggestList.IsDisposed) return;
        _hsnSuggestList.Width = Math.Max(txtHsn.Width, 220);
        _hsnSuggestList.Location = new Point(txtHsn.Left, txtHsn.Bottom + 2);
        _hsnSuggestList.BringToFront();
    }

    private void HideHsnSuggestions()
    {
        if (_hsnSuggestList != null && !_hsnSuggestList.IsDisposed)
            _hsnSuggestList.Visible = false;
    }

    /// <summary>
    /// Filters the catalogue by a case-insensitive substring match on code or description and keeps
    /// the first 12 matches in catalogue order. It hides the list when the text is blank, the
    /// catalogue is empty or nothing matches.
    /// </summary>
    private void RefreshHsnSuggestions()
    {
        var q = (txtHsn.Text ?? "").Trim();
        if (q.Length == 0 || _hsnCatalog.Count == 0)
        {
            HideHsnSuggestions();
            return;
        }

        EnsureHsnSuggestionList();
        if (_hsnSuggestList is null || _hsnSuggestList.IsDisposed) return;

        var matches = _hsnCatalog
            .Where(h => h.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(h.Description) &&
                            h.Description.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Take(12)
            .ToList();

        _hsnSuggestList.BeginUpdate();
        _hsnSuggestList.Items.Clear();
        foreach (var item in matches)
            _hsnSuggestList.Items.Add(item);
        _hsnSuggestList.EndUpdate();

        if (_hsnSuggestList.Items.Count == 0)
        {
            _hsnSuggestList.Visible = false;
            return;
        }

        // Sizes the list to its rows, with each row taking at least 22 pixels and a 180-pixel cap.
        // Three matches with item height 17 give 4 + 3 × 22 = 70; twelve would give 268 and are
        // cut to 180.
        _hsnSuggestList.Height = Math.Min(180, 4 + _hsnSuggestList.Items.Count * Math.Max(22, _hsnSuggestList.ItemHeight + 2));
        // Highlights the first match when nothing is selected, so Enter has an item to accept.
        if (_hsnSuggestList.SelectedIndex < 0)
            _hsnSuggestList.SelectedIndex = 0;
        PositionHsnSuggestions();
        _hsnSuggestList.Visible = true;
    }

    /// <summary>
    /// While the list is open, Up and Down move the highlight, Enter applies the highlighted item
    /// and Escape closes the list. Each handled key is suppressed so the text box does not act on
    /// it too.
    /// </summary>
    private void TxtHsn_KeyDown(object? sender, KeyEventArgs e)
    {
        var dropdownOpen = _hsnSuggestList is { Visible: true, IsDisposed: false } && _hsnSuggestList.Items.Count > 0;
        if (dropdownOpen && e.KeyCode is Keys.Down or Keys.Up)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            var next = _hsnSuggestList!.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1);
            // Wraps around: Up from the first item (index -1) goes to the last, and Down past the
            // last returns to 0.
            if (next < 0) next = _hsnSuggestList.Items.Count - 1;
            if (next >= _hsnSuggestList.Items.Count) next = 0;
            _hsnSuggestList.SelectedIndex = next;
            return;
        }
        if (dropdownOpen && e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            if (_hsnSuggestList!.SelectedItem is HsnSuggestItem item)
                ApplyHsnSuggestion(item);
            return;
        }
        if (e.KeyCode == Keys.Escape && dropdownOpen)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            HideHsnSuggestions();
        }
    }

    /// <summary>
    /// Puts the chosen code in the box with the caret at its end. This happens under the suppress
    /// flag so the text change does not reopen the list; then the list is hidden and the code's GST
    /// rates are copied into this product.
    /// </summary>
    private void ApplyHsnSuggestion(HsnSuggestItem item)
    {
        _suppressHsnSuggest = true;
        try
        {
            txtHsn.Text = item.Code;
            txtHsn.SelectionStart = txtHsn.Text.Length;
        }
        finally
        {
            _suppressHsnSuggest = false;
        }
        HideHsnSuggestions();
        ApplyHsnGstToProductFields(item);
        txtHsn.Focus();
    }

    /// <summary>
    /// Applies GST only for an exact case-insensitive code match. Partial text and unknown codes
    /// leave the current GST values as they are.
    /// </summary>
    private void TryApplyExactHsnMatchFromText()
    {
        var code = (txtHsn.Text ?? "").Trim();
        if (code.Length == 0) return;
        var match = _hsnCatalog.FirstOrDefault(h => string.Equals(h.Code, code, StringComparison.OrdinalIgnoreCase));
        if (match != null)
            ApplyHsnGstToProductFields(match);
    }

    /// <summary>Fills CGST / SGST / total GST / IGST on this product from the master line (product only, not the master).</summary>
    private void ApplyHsnGstToProductFields(HsnSuggestItem item)
    {
        // Writes all four GST values at once under the suppress flag, so no change handler
        // re-splits or re-sums them. Each value is clamped to its box, and the total is CGST plus
        // SGST clamped again.
        _suppressGstSplit = true;
        try
        {
            var cgst = ClampPct(item.CgstPercent, numCgst.Maximum);
            var sgst = ClampPct(item.SgstPercent, numSgst.Maximum);
            var total = ClampPct(cgst + sgst, numGstTotal.Maximum);
            // A positive IGST on the HSN row is used as given, capped at 100. Zero or less is
            // treated as none, and IGST is derived from CGST and SGST instead.
            var igst = item.IgstPercent > 0
                ? ClampPct(item.IgstPercent, 100m)
                : GstCalculationHelper.DeriveIgstPercent(sgst, cgst);

            numCgst.Value = cgst;
            numSgst.Value = sgst;
            numGstTotal.Value = total;
            txtIgst.Text = igst.ToString("0.####");
        }
        finally
        {
            _suppressGstSplit = false;
        }
    }

    /// <summary>
    /// Holds a percentage within 0..max: -5 gives 0, 150 with a max of 100 gives 100, and 12 stays
    /// 12.
    /// </summary>
    private static decimal ClampPct(decimal v, decimal max)
    {
        if (v < 0) return 0;
        if (v > max) return max;
        return v;
    }

    /// <summary>
    /// Returns the trimmed HSN text as typed, which need not be a catalogue code.
    /// </summary>
    private string GetSelectedHsnCode()
    {
        return (txtHsn.Text ?? "").Trim();
    }

    /// <summary>
    /// Rebinds the category list with the add-new sentinel first. It then selects selectCategoryId,
    /// or else the edited product's category, if that id is among the loaded rows. Otherwise it
    /// selects index 1, the first real category, or nothing when there are none.
    /// </summary>
    private async Task LoadCategories(int? selectCategoryId = null)
    {
        var rows = await AppServices.CategoryRepository.GetAllAsync();
        var withAdd = new List<Category>(rows.Count + 1)
        {
            new() { CategoryId = AddNewCategoryId, CategoryName = "+ Add new category..." }
        };
        withAdd.AddRange(rows);

        // The commit handler is detached while the data source and selection change, and
        // reattached only after _lastCategoryId is updated.
        cmbCategory.SelectionChangeCommitted -= CmbCategory_SelectionChangeCommitted;
        cmbCategory.DataSource = withAdd;
        cmbCategory.DisplayMember = nameof(Category.CategoryName);
        cmbCategory.ValueMember = nameof(Category.CategoryId);

        var toSelect = selectCategoryId ?? _existing?.CategoryId;
        if (toSelect is int sel && rows.Any(c => c.CategoryId == sel))
            cmbCategory.SelectedValue = sel;
        else
            cmbCategory.SelectedIndex = rows.Count > 0 ? 1 : -1;

        _lastCategoryId = GetSelectedCategoryId();
        cmbCategory.SelectionChangeCommitted += CmbCategory_SelectionChangeCommitted;
    }

    /// <summary>
    /// Returns the selected real category id, or null when nothing or the sentinel is selected.
    /// </summary>
    private int? GetSelectedCategoryId()
    {
        if (cmbCategory.SelectedValue is int id && id != AddNewCategoryId)
            return id;
        return null;
    }

    /// <summary>
    /// Ordinary picks are just remembered. Picking the sentinel opens the add-category dialog: on
    /// OK it inserts the category and reloads the list with the new id selected. On cancel it puts
    /// back the previous category so the sentinel never stays selected.
    /// </summary>
    private async void CmbCategory_SelectionChangeCommitted(object? sender, EventArgs e)
    {
        if (cmbCategory.SelectedValue is not int id || id != AddNewCategoryId)
        {
            _lastCategoryId = GetSelectedCategoryId();
            return;
        }

        // Task.Yield hands control back to the message loop so the combo finishes its selection
        // change before the modal dialog opens.
        await Task.Yield();

        using var dlg = new AddCategoryForm("Add Category");
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            var newId = await AppServices.CategoryRepository.InsertAsync(new Category
            {
                CategoryName = dlg.CategoryName,
                CreatedDate = DateTime.Now
            });
            await LoadCategories(newId);
        }
        else
        {
            if (_lastCategoryId is int last)
                cmbCategory.SelectedValue = last;
            else
                cmbCategory.SelectedIndex = -1;
        }
        cmbCategory.Focus();
    }

    /// <summary>
    /// Fills the unit list with unit objects shown by DisplayLabel and picks the first.
    /// SelectUnitCombo later overrides this for an existing product.
    /// </summary>
    private async Task LoadMeasureUnitsAsync()
    {
        var units = await AppServices.MeasureUnitRepository.GetActiveOrderedAsync();
        cmbUnit.Items.Clear();
        cmbUnit.DisplayMember = nameof(MeasureUnit.DisplayLabel);
        foreach (var u in units)
            cmbUnit.Items.Add(u);
        if (cmbUnit.Items.Count > 0 && cmbUnit.SelectedIndex < 0)
            cmbUnit.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects the unit whose code matches case-insensitively, and a blank code picks the first
    /// unit. An unknown code, such as one no longer active, is appended as a "(legacy)" entry and
    /// selected, so saving writes the same code back.
    /// </summary>
    private void SelectUnitCombo(string? unitCode)
    {
        if (string.IsNullOrWhiteSpace(unitCode))
        {
            if (cmbUnit.Items.Count > 0)
                cmbUnit.SelectedIndex = 0;
            return;
        }

        var code = unitCode.Trim().ToUpperInvariant();
        for (var i = 0; i < cmbUnit.Items.Count; i++)
        {
            if (cmbUnit.Items[i] is MeasureUnit u
                && string.Equals(u.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                cmbUnit.SelectedIndex = i;
                return;
            }
        }

        var legacy = new MeasureUnit { Code = unitCode.Trim(), Name = "(legacy)", SortOrder = 999, IsActive = true };
        cmbUnit.Items.Add(legacy);
        cmbUnit.SelectedItem = legacy;
    }

    /// <summary>
    /// Returns the selected unit's trimmed code, or null when nothing is selected or the code is
    /// blank.
    /// </summary>
    private string? GetSelectedUnitCode()
    {
        if (cmbUnit.SelectedItem is MeasureUnit u)
            return string.IsNullOrWhiteSpace(u.Code) ? null : u.Code.Trim();
        return null;
    }

    /// <summary>
    /// Builds a label and price box for each active special price type, prefilled with the edited
    /// product's stored prices. With no types the panel stays empty and its help icon is hidden.
    /// </summary>
    private async Task LoadSpecialPricesAsync()
    {
        var types = await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync();
        pnlSpecialPrices.Controls.Clear();
        _specialPriceControls.Clear();

        infoSpecialPrices.Visible = types.Count > 0;
        if (types.Count == 0) return;

        // A new product has no stored prices, so an empty list is used.
        var existing = _existing != null
            ? await AppServices.ProductSpecialPriceRepository.GetByProductIdAsync(_existing.ProductId)
            : [];

        // Splits the panel width between types after 14-pixel side margins and 16-pixel gaps, with
        // at least 140 per type. A 600-pixel panel with 3 types gives (600 - 28 - 32) / 3 = 180.
        var boxWidth = Math.Max(140, (pnlSpecialPrices.ClientSize.Width - 14 * 2 - 16 * Math.Max(0, types.Count - 1)) / Math.Max(1, types.Count));
        var x = 14;
        foreach (var t in types)
        {
            var lbl = new Label
            {
                Text = t.Name,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                ForeColor = BillingScreenTheme.TextDark,
                Location = new Point(x, 12)
            };
            var nud = new NumericUpDown
            {
                DecimalPlaces = 2,
                Minimum = 0,
                Maximum = 999999,
                Size = new Size(Math.Min(110, boxWidth - 8), 28),
                Location = new Point(x, 36)
            };

            var p = existing.FirstOrDefault(e => e.SpecialPriceTypeId == t.Id);
            if (p != null) nud.Value = p.Price;

            pnlSpecialPrices.Controls.Add(lbl);
            pnlSpecialPrices.Controls.Add(nud);
            // Keyed by type id so the save can pair each box with its type.
            _specialPriceControls[t.Id] = nud;

            x += boxWidth + 16;
        }
        pnlSpecialPrices.Height = 80;
    }

    /// <summary>
    /// Closes with OK only after a successful save. A failed validation or a declined restore
    /// leaves the dialog open.
    /// </summary>
    private async void btnSave_Click(object? sender, EventArgs e)
    {
        if (!await TrySaveProductAsync())
            return;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Saves, counts the product and clears the form for the next one, keeping the dialog open.
    /// </summary>
    private async void btnAddNext_Click(object? sender, EventArgs e)
    {
        if (!await TrySaveProductAsync())
            return;
        ProductsAddedCount++;
        ResetForNextProduct();
    }

    /// <summary>
    /// Products saved with "Save &amp; add next" in this dialog; saves through the plain Save
    /// button are not counted.
    /// </summary>
    public int ProductsAddedCount { get; private set; }

    /// <summary>
    /// Clears the per-product fields but keeps category, unit, dates, Tanglish toggle and GST
    /// total. SplitGstTotal then re-derives CGST, SGST and IGST from that total.
    /// </summary>
    private void ResetForNextProduct()
    {
        txtItemCode.Clear();
        txtBarcode.Clear();
        txtProductName.Clear();
        txtProductNameEnglish.Clear();
        TanglishTextBoxBinder.SeedNames(txtProductName, "", "");
        numMRP.Value = 0;
        numSelling.Value = 0;
        numPurchase.Value = 0;
        // Clears HSN under the suppress flag so the change opens no suggestions.
        _suppressHsnSuggest = true;
        txtHsn.Clear();
        _suppressHsnSuggest = false;
        HideHsnSuggestions();
        SplitGstTotal();
        numStock.Value = -1;
        foreach (var ctrl in _specialPriceControls.Values)
            ctrl.Value = 0;

        if (_barcodeFollowsItemCode)
            txtBarcode.Text = "";

        // Shows the running count in the title, such as "Add product (1 saved)" after the first
        // product and "Add product (3 saved)" after the third.
        var title = ProductsAddedCount == 1 ? "Add product (1 saved)" : $"Add product ({ProductsAddedCount} saved)";
        Text = title;
        lblHeaderTitle.Text = title;
        FocusFirstEditableField();
    }

    /// <summary>
    /// Wraps the save in a write-permission check and a re-entrancy guard. Both save buttons are
    /// disabled while it runs and re-enabled in finally, even if the save throws.
    /// </summary>
    private async Task<bool> TrySaveProductAsync()
    {
        if (!PermissionService.EnsureCanWrite("Products", this)) return false;
        if (_saving) return false;
        _saving = true;
        btnSave.Enabled = btnAddNext.Enabled = false;
        try
        {
            return await SaveProductAsync();
        }
        finally
        {
            _saving = false;
            btnSave.Enabled = btnAddNext.Enabled = true;
        }
    }

    /// <returns><see langword="true"/> if saved; <see langword="false"/> if validation or cancel blocked save.</returns>
    private async Task<bool> SaveProductAsync()
    {
        // When the barcode follows the item code it is refreshed here as well, so the barcode
        // checked below matches the current item code.
        var itemCode = txtItemCode.Text.Trim();
        if (_barcodeFollowsItemCode)
            txtBarcode.Text = itemCode;

        if (itemCode.Length == 0)
        {
            MessageBox.Show("Item code is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtItemCode.Focus();
            return false;
        }

        if (string.IsNullOrWhiteSpace(txtBarcode.Text) || string.IsNullOrWhiteSpace(txtProductName.Text))
        {
            MessageBox.Show("Barcode and Product name are required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var categoryId = GetSelectedCategoryId();
        if (categoryId is not int cid)
        {
            MessageBox.Show("Select a category.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var barcode = txtBarcode.Text.Trim();
        // Only a new product looks for a deleted product with the same barcode. If one exists, the
        // save offers to restore it instead of inserting.
        var deletedWithSameBarcode = _existing == null
            ? await AppServices.ProductRepository.GetDeletedByBarcodeAsync(barcode)
            : null;
        // Id left out of the uniqueness checks: the edited product, else the deleted product to
        // restore, else 0. This way a restored product's own item code is not reported as a clash
        // with itself.
        var selfProductId = _existing?.ProductId ?? deletedWithSameBarcode?.ProductId ?? 0;
        var itemCodeTaken = await AppServices.ProductRepository.FindOtherByItemCodeAsync(itemCode, selfProductId);
        if (itemCodeTaken != null)
        {
            MessageBox.Show($"Item code '{itemCode}' is already used by \"{itemCodeTaken.ProductName}\".",
                "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtItemCode.Focus();
            return false;
        }
        // The barcode check is skipped when restoring, because the deleted product found by this
        // barcode is the one being reused.
        if (deletedWithSameBarcode == null)
        {
            var barcodeTaken = await AppServices.ProductRepository.FindOtherByBarcodeAsync(barcode, selfProductId);
            if (barcodeTaken != null)
            {
                MessageBox.Show($"Barcode '{barcode}' is already used by \"{barcodeTaken.ProductName}\".",
                    "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (!txtBarcode.ReadOnly) txtBarcode.Focus();
                return false;
            }
        }

        var now = DateTime.Now;
        // The saved English name is the English box text when filled, else the binder's English
        // name, else the main name.
        var (mainName, englishName, tanglishUsed) = TanglishTextBoxBinder.ResolveSavedNames(txtProductName, chkTanglish);
        var englishDisplay = (txtProductNameEnglish.Text ?? "").Trim();
        if (englishDisplay.Length == 0)
            englishDisplay = string.IsNullOrWhiteSpace(englishName) ? mainName : englishName.Trim();

        // Edit mode writes the form's values into the loaded product instance, updates it, then
        // replaces its special prices.
        if (_existing != null)
        {
            _existing.BarcodeId = barcode;
            _existing.ItemCode = itemCode;
            _existing.ProductName = mainName;
            _existing.ProductNameEnglish = englishDisplay;
            _existing.ProductNameTanglishUsed = tanglishUsed;
            _existing.CategoryId = cid;
            _existing.Unit = GetSelectedUnitCode();
            // Dates are stored without time, and an unticked picker stores null.
            _existing.PackedDate = dtPacked.Checked ? dtPacked.Value.Date : null;
            _existing.ExpiryDate = dtExpiry.Checked ? dtExpiry.Value.Date : null;
            _existing.MRP = numMRP.Value;
            _existing.SellingPrice = numSelling.Value;
            _existing.PurchasePrice = numPurchase.Value;
            _existing.CgstPercent = numCgst.Value;
            _existing.SgstPercent = numSgst.Value;
            _existing.HsnCode = GetSelectedHsnCode();
            _existing.StockQuantity = numStock.Value;
            _existing.LastUpdated = now;

            await AppServices.ProductRepository.UpdateAsync(_existing);
            await SaveSpecialPricesAsync(_existing.ProductId);
            SavedProductId = _existing.ProductId;
        }
        else if (deletedWithSameBarcode != null)
        {
            // Asks before restoring; answering No returns false, so nothing is written and the
            // dialog stays open. The restored product's barcode is not reassigned here.
            var productToSave = deletedWithSameBarcode;
            if (MessageBox.Show(
                    $"A deleted product with barcode '{barcode}' already exists (\"{productToSave.ProductName}\").\n\n" +
                    "Do you want to restore it and update it with the details you entered?",
                    "Restore deleted product",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return false;

            productToSave.ItemCode = itemCode;
            productToSave.ProductName = mainName;
            productToSave.ProductNameEnglish = englishDisplay;
            productToSave.ProductNameTanglishUsed = tanglishUsed;
            productToSave.CategoryId = cid;
            productToSave.IsBarcodeGenerated = false;
            productToSave.Unit = GetSelectedUnitCode();
            productToSave.PackedDate = dtPacked.Checked ? dtPacked.Value.Date : null;
            productToSave.ExpiryDate = dtExpiry.Checked ? dtExpiry.Value.Date : null;
            productToSave.MRP = numMRP.Value;
            productToSave.SellingPrice = numSelling.Value;
            productToSave.PurchasePrice = numPurchase.Value;
            productToSave.CgstPercent = numCgst.Value;
            productToSave.SgstPercent = numSgst.Value;
            productToSave.HsnCode = GetSelectedHsnCode();
            productToSave.StockQuantity = numStock.Value;
            productToSave.LastUpdated = now;

            await AppServices.ProductRepository.ReviveAsync(productToSave);
            await SaveSpecialPricesAsync(productToSave.ProductId);
            SavedProductId = productToSave.ProductId;
        }
        else
        {
            // A new product is inserted, and the returned id is used for its special prices and
            // for SavedProductId.
            var p = new Product
            {
                BarcodeId = barcode,
                ItemCode = itemCode,
                ProductName = mainName,
                ProductNameEnglish = englishDisplay,
                ProductNameTanglishUsed = tanglishUsed,
                CategoryId = cid,
                IsBarcodeGenerated = false,
                Unit = GetSelectedUnitCode(),
                PackedDate = dtPacked.Checked ? dtPacked.Value.Date : null,
                ExpiryDate = dtExpiry.Checked ? dtExpiry.Value.Date : null,
                MRP = numMRP.Value,
                SellingPrice = numSelling.Value,
                PurchasePrice = numPurchase.Value,
                CgstPercent = numCgst.Value,
                SgstPercent = numSgst.Value,
                HsnCode = GetSelectedHsnCode(),
                StockQuantity = numStock.Value,
                CreatedDate = now,
                LastUpdated = now
            };
            var newId = await AppServices.ProductRepository.InsertAsync(p);
            await SaveSpecialPricesAsync(newId);
            SavedProductId = newId;
        }
        return true;
    }

    /// <summary>
    /// Collects one row for each special price type whose box is above 0 and passes the list to
    /// ReplacePricesAsync, so a type left at 0 adds no row. When no types were loaded, it returns
    /// without calling the repository.
    /// </summary>
    private async Task SaveSpecialPricesAsync(int productId)
    {
        if (_specialPriceControls.Count == 0) return;
        var rows = new List<ProductSpecialPrice>();
        foreach (var kv in _specialPriceControls)
        {
            var v = kv.Value.Value;
            if (v <= 0) continue;
            rows.Add(new ProductSpecialPrice
            {
                ProductId = productId,
                SpecialPriceTypeId = kv.Key,
                Price = v
            });
        }
        await AppServices.ProductSpecialPriceRepository.ReplacePricesAsync(productId, rows);
    }

    /// <summary>
    /// Creates and configures every control. Numeric ranges are set between BeginInit and EndInit:
    /// stock allows -1 for unlimited, GST boxes run 0 to 100 and prices 0 to 999999. Each field
    /// gets an info icon with a tooltip. The filling body panel is added before the footer and
    /// header so those docked bars claim their edges first. Cancel returns DialogResult.Cancel and
    /// is set as CancelButton.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        toolTipHelp = new ToolTip(components)
        {
            AutoPopDelay = 30000,
            InitialDelay = 200,
            ReshowDelay = 100,
            ShowAlways = true
        };

        pnlHeader = new Panel();
        pnlBody = new Panel();
        pnlFooter = new Panel();

        lblBarcode = new Label { Text = "Barcode", AutoSize = true };
        txtBarcode = new TextBox { Size = new Size(200, 28) };

        lblItemCode = new Label { Text = "Item code *", AutoSize = true };
        txtItemCode = new TextBox { Size = new Size(200, 28), MaxLength = 50 };

        lblProductName = new Label { Text = "Tamil name", AutoSize = true };
        txtProductName = new TextBox { Size = new Size(200, 28) };

        lblProductNameEnglish = new Label { Text = "English name", AutoSize = true };
        txtProductNameEnglish = new TextBox { Size = new Size(200, 28) };

        lblCategory = new Label { Text = "Category", AutoSize = true, Visible = true };
        cmbCategory = new ComboBox { Size = new Size(200, 28), DropDownStyle = ComboBoxStyle.DropDownList, Visible = true };

        lblUnit = new Label { Text = "Unit", AutoSize = true };
        cmbUnit = new ComboBox { Size = new Size(200, 28), DropDownStyle = ComboBoxStyle.DropDownList };

        lblPacked = new Label { Text = "Packed date", AutoSize = true };
        dtPacked = new DateTimePicker { Size = new Size(200, 28), Format = DateTimePickerFormat.Short, ShowCheckBox = true };

        lblExpiry = new Label { Text = "Expiry date", AutoSize = true };
        dtExpiry = new DateTimePicker { Size = new Size(200, 28), Format = DateTimePickerFormat.Short, ShowCheckBox = true };

        lblMRP = new Label { Text = "MRP", AutoSize = true };
        numMRP = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 999999, Size = new Size(160, 28) };

        lblSelling = new Label { Text = "Selling price", AutoSize = true };
        numSelling = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 999999, Size = new Size(160, 28) };

        lblPurchase = new Label { Text = "Purchase price", AutoSize = true };
        numPurchase = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 999999, Size = new Size(160, 28) };

        lblGstTotal = new Label { Text = "GST % (total)", AutoSize = true, Visible = true };
        numGstTotal = new NumericUpDown
        {
            DecimalPlaces = 2, Minimum = 0, Maximum = 100, Size = new Size(160, 28), Visible = true
        };
        lblCgst = new Label { Text = "CGST %", AutoSize = true, Visible = true };
        numCgst = new NumericUpDown
        {
            DecimalPlaces = 2, Minimum = 0, Maximum = 100, Size = new Size(160, 28), Visible = true
        };
        lblSgst = new Label { Text = "SGST %", AutoSize = true, Visible = true };
        numSgst = new NumericUpDown
        {
            DecimalPlaces = 2, Minimum = 0, Maximum = 100, Size = new Size(160, 28), Visible = true
        };
        lblIgst = new Label { Text = "IGST %", AutoSize = true, Visible = true };
        txtIgst = new TextBox { Size = new Size(160, 28), ReadOnly = true, TabStop = false, Visible = true };
        lblHsn = new Label { Text = "HSN %", AutoSize = true, Visible = true };
        txtHsn = new TextBox { Size = new Size(160, 28), Visible = true, MaxLength = 32 };

        lblStock = new Label { Text = "Stock qty", AutoSize = true, Visible = true };
        numStock = new NumericUpDown
        {
            DecimalPlaces = 3, Minimum = -1, Maximum = 9999999, Value = -1, Size = new Size(160, 28), Visible = true
        };
        lblStockHint = new Label
        {
            Text = "(-1 = unlimited)",
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 120, 145),
            Font = new Font("Segoe UI", 8.25f)
        };

        ((System.ComponentModel.ISupportInitialize)numMRP).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numSelling).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numPurchase).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numGstTotal).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numCgst).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numSgst).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numStock).BeginInit();
        SuspendLayout();

        chkTanglish = new CheckBox { Text = "Tamil (Tanglish)", AutoSize = true, ForeColor = BillingScreenTheme.TextDark };
        lnkLetterMapping = new LinkLabel
        {
            Text = "Tanglish help (legacy map)",
            AutoSize = true
        };
        lnkLetterMapping.LinkClicked += (_, _) => TanglishLetterMappingForm.ShowFor(this);

        pnlSpecialPrices = new Panel { Size = new Size(360, 120), AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };

        infoBarcode = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Barcode: the number printed on the product's barcode.\n" +
            "Used in: Billing screen (scan or type to add the item), barcode / QR stickers,\n" +
            "Product list search, Stock availability, bill reports and saved bill lines.\n" +
            "Must be unique. Whether it can be typed / changed here is set in Settings >\n" +
            "\"Allow editing barcode on product add / edit screen\". When editing is off,\n" +
            "a new product's barcode is set to its item code.");
        infoItemCode = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Item code: your shop's own short code for the product (required).\n" +
            "Used in: Billing screen search (type the code and press Enter to add the item),\n" +
            "Product list search and Stock availability search.\n" +
            "Must be unique among active products.");
        infoProductName = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Tamil name: shown on the Billing screen, printed bill / WhatsApp bill,\n" +
            "stickers, bill reports and Stock availability. Searchable together with English name.");
        infoProductNameEnglish = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "English name: Roman / English spelling (editable).\n" +
            "Used for billing search alongside Tamil name. Fill this even when Tamil name is used\n" +
            "so cashiers can find the product by English letters.");
        infoTanglish = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Tamil (Tanglish): when ticked, English letters are converted offline with\n" +
            "the @piraisoodan/tanglish engine (Space/Enter accept suggestion, Esc keep English).\n" +
            "Edit English name in its own field. Tanglish help (legacy map) is reference only.");
        infoCategory = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Category: groups products. Shown in Stock availability (screen and CSV export)\n" +
            "and managed on the Categories screen.\n" +
            "Pick \"+ Add new category...\" at the top of the list to create one here.");
        infoUnit = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Unit (e.g. PCS, KG): shown in the Billing grid and saved on each bill line.\n" +
            "Printed on bills / stickers only when the unit options are switched on in Settings.");
        infoPacked = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Packed date: printed as PKD on barcode / QR stickers.\n" +
            "Untick to leave it empty (stickers then use today's date).");
        infoExpiry = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Expiry date: printed as EXP on barcode / QR stickers and used by the\n" +
            "Stock availability \"expires on or before\" filter. Untick to leave it empty.");
        infoMrp = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "MRP: maximum retail price. Shown in the Billing grid and on the printed bill,\n" +
            "where Savings = MRP - selling price. Also printed on stickers.");
        infoSelling = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Selling price: the default rate when the item is added to a bill (SP column).\n" +
            "Printed as RATE on QR stickers and shown as SP in the Product list.");
        infoPurchase = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Purchase price: your cost price. Saved with each bill line and shown in the\n" +
            "Billing grid when \"Show purchase price column in billing grid\" is on in Settings.");
        infoGstTotal = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "GST % (total): the product's full GST rate. It is split equally into CGST and SGST.\n" +
            "Used to calculate tax on bills when GST is enabled in Settings > GST / HSN.");
        infoCgst = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "CGST %: half of the total GST (set automatically).\n" +
            "Used for intra-state tax on bills, GST columns in billing / reports and the printed GST summary.");
        infoSgst = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "SGST %: half of the total GST (set automatically).\n" +
            "Used for intra-state tax on bills, GST columns in billing / reports and the printed GST summary.");
        infoIgst = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "IGST %: equals the total GST (read-only).\n" +
            "Used instead of CGST + SGST when \"IGST on this bill\" is ticked for an inter-state bill.");
        infoHsn = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "HSN %: type to search codes from the HSN % master (Masters menu).\n" +
            "Suggestions show as \"code - description\" (or just the code). Selecting one fills\n" +
            "CGST / SGST / IGST on this product only — changing GST here does not change the master.");
        infoStock = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Stock qty: units on hand. -1 means unlimited (stock not checked).\n" +
            "When 0 or more, billing blocks selling more than this and reduces it after each bill.\n" +
            "Also shown in the Billing grid and Stock availability (low-stock filter).");
        infoSpecialPrices = ProductFieldHelp.CreateInfoIcon(toolTipHelp,
            "Special prices: optional extra rates for this product, one per special price type.\n" +
            "On the Billing screen they appear in the SP drop-down for each line.\n" +
            "Leave 0 to skip a type.");

        lblSectionIdentity = new Label { Text = "Identity", AutoSize = true };
        lblSectionPricing = new Label { Text = "Pricing", AutoSize = true };
        lblSectionGst = new Label { Text = "GST & HSN", AutoSize = true };
        lblSectionSpecial = new Label { Text = "Special prices (SP1 / SP2 / SP3)", AutoSize = true };

        foreach (var l in new[]
                 {
                     lblBarcode, lblItemCode, lblProductName, lblProductNameEnglish, lblCategory, lblUnit, lblPacked, lblExpiry,
                     lblMRP, lblSelling, lblPurchase, lblGstTotal, lblCgst, lblSgst, lblIgst, lblHsn,
                     lblStock
                 })
        {
            l.AutoSize = true;
            l.ForeColor = BillingScreenTheme.TextDark;
            l.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        }
        foreach (var l in new[] { lblSectionIdentity, lblSectionPricing, lblSectionGst, lblSectionSpecial })
        {
            l.AutoSize = true;
            l.ForeColor = BillingScreenTheme.PrimaryBlue;
            l.Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        }

        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Height = 64;
        pnlHeader.BackColor = BillingScreenTheme.HeaderBack;
        pnlHeader.Padding = new Padding(18, 10, 18, 10);

        lblHeaderTitle = new Label
        {
            Text = "Product",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(18, 8)
        };
        lblHeaderHint = new Label
        {
            Text = "Fill identity and prices · edit Tamil and English names · Tanglish for Tamil typing",
            AutoSize = true,
            Font = new Font("Segoe UI", 8.75f),
            ForeColor = BillingScreenTheme.HeaderMuted,
            Location = new Point(20, 36)
        };
        pnlHeader.Controls.Add(lblHeaderTitle);
        pnlHeader.Controls.Add(lblHeaderHint);

        pnlFooter.Dock = DockStyle.Bottom;
        pnlFooter.Height = 64;
        pnlFooter.BackColor = Color.White;
        pnlFooter.Padding = new Padding(16, 12, 16, 12);
        pnlFooter.Paint += (_, e) =>
        {
            using var pen = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
        };

        btnCancel = new Button { Text = "Cancel", Size = new Size(100, 38), DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        btnSave = new Button { Text = "Save", Size = new Size(110, 38), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        btnSave.Click += btnSave_Click;
        btnAddNext = new Button
        {
            Text = "Save & add next",
            Size = new Size(140, 38),
            Visible = false,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        btnAddNext.Click += btnAddNext_Click;
        pnlFooter.Controls.Add(btnCancel);
        pnlFooter.Controls.Add(btnAddNext);
        pnlFooter.Controls.Add(btnSave);
        pnlFooter.Resize += (_, _) => LayoutFooterButtons();

        pnlBody.Dock = DockStyle.Fill;
        pnlBody.AutoScroll = true;
        pnlBody.BackColor = BillingScreenTheme.ContentBack;
        pnlBody.Padding = new Padding(16, 12, 16, 12);
        pnlBody.Controls.Add(lblSectionIdentity);
        pnlBody.Controls.Add(lblBarcode);
        pnlBody.Controls.Add(txtBarcode);
        pnlBody.Controls.Add(infoBarcode);
        pnlBody.Controls.Add(lblItemCode);
        pnlBody.Controls.Add(txtItemCode);
        pnlBody.Controls.Add(infoItemCode);
        pnlBody.Controls.Add(lblProductName);
        pnlBody.Controls.Add(txtProductName);
        pnlBody.Controls.Add(infoProductName);
        pnlBody.Controls.Add(chkTanglish);
        pnlBody.Controls.Add(lnkLetterMapping);
        pnlBody.Controls.Add(infoTanglish);
        pnlBody.Controls.Add(lblProductNameEnglish);
        pnlBody.Controls.Add(txtProductNameEnglish);
        pnlBody.Controls.Add(infoProductNameEnglish);
        pnlBody.Controls.Add(lblCategory);
        pnlBody.Controls.Add(cmbCategory);
        pnlBody.Controls.Add(infoCategory);
        pnlBody.Controls.Add(lblUnit);
        pnlBody.Controls.Add(cmbUnit);
        pnlBody.Controls.Add(infoUnit);
        pnlBody.Controls.Add(lblPacked);
        pnlBody.Controls.Add(dtPacked);
        pnlBody.Controls.Add(infoPacked);
        pnlBody.Controls.Add(lblExpiry);
        pnlBody.Controls.Add(dtExpiry);
        pnlBody.Controls.Add(infoExpiry);
        pnlBody.Controls.Add(lblStock);
        pnlBody.Controls.Add(numStock);
        pnlBody.Controls.Add(lblStockHint);
        pnlBody.Controls.Add(infoStock);

        pnlBody.Controls.Add(lblSectionPricing);
        pnlBody.Controls.Add(lblMRP);
        pnlBody.Controls.Add(numMRP);
        pnlBody.Controls.Add(infoMrp);
        pnlBody.Controls.Add(lblSelling);
        pnlBody.Controls.Add(numSelling);
        pnlBody.Controls.Add(infoSelling);
        pnlBody.Controls.Add(lblPurchase);
        pnlBody.Controls.Add(numPurchase);
        pnlBody.Controls.Add(infoPurchase);

        pnlBody.Controls.Add(lblSectionGst);
        pnlBody.Controls.Add(lblGstTotal);
        pnlBody.Controls.Add(numGstTotal);
        pnlBody.Controls.Add(infoGstTotal);
        pnlBody.Controls.Add(lblCgst);
        pnlBody.Controls.Add(numCgst);
        pnlBody.Controls.Add(infoCgst);
        pnlBody.Controls.Add(lblSgst);
        pnlBody.Controls.Add(numSgst);
        pnlBody.Controls.Add(infoSgst);
        pnlBody.Controls.Add(lblIgst);
        pnlBody.Controls.Add(txtIgst);
        pnlBody.Controls.Add(infoIgst);
        pnlBody.Controls.Add(lblHsn);
        pnlBody.Controls.Add(txtHsn);
        pnlBody.Controls.Add(infoHsn);

        pnlBody.Controls.Add(lblSectionSpecial);
        pnlBody.Controls.Add(infoSpecialPrices);
        pnlBody.Controls.Add(pnlSpecialPrices);
        pnlBody.Resize += (_, _) => LayoutBody();

        Text = "Product";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(980, 700);
        MinimumSize = new Size(920, 620);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);
        Controls.Add(pnlBody);
        Controls.Add(pnlFooter);
        Controls.Add(pnlHeader);
        CancelButton = btnCancel;

        foreach (var nud in new[] { numMRP, numSelling, numPurchase })
        {
            nud.DecimalPlaces = 2;
            nud.Minimum = 0;
            nud.Maximum = 999999;
            nud.Size = new Size(160, 28);
        }
        numGstTotal.DecimalPlaces = 2;
        numGstTotal.Minimum = 0;
        numGstTotal.Maximum = 100;
        numGstTotal.Size = new Size(160, 28);
        numCgst.DecimalPlaces = 2;
        numCgst.Minimum = 0;
        numCgst.Maximum = 100;
        numCgst.Size = new Size(160, 28);
        numSgst.DecimalPlaces = 2;
        numSgst.Minimum = 0;
        numSgst.Maximum = 100;
        numSgst.Size = new Size(160, 28);
        txtIgst.Size = new Size(160, 28);
        txtIgst.ReadOnly = true;
        txtIgst.TabStop = false;
        txtHsn.Size = new Size(160, 28);
        txtHsn.MaxLength = 32;
        numStock.DecimalPlaces = 3;
        numStock.Minimum = -1;
        numStock.Maximum = 9999999;
        numStock.Value = -1;
        numStock.Size = new Size(160, 28);

        ((System.ComponentModel.ISupportInitialize)numMRP).EndInit();
        ((System.ComponentModel.ISupportInitialize)numSelling).EndInit();
        ((System.ComponentModel.ISupportInitialize)numPurchase).EndInit();
        ((System.ComponentModel.ISupportInitialize)numGstTotal).EndInit();
        ((System.ComponentModel.ISupportInitialize)numCgst).EndInit();
        ((System.ComponentModel.ISupportInitialize)numSgst).EndInit();
        ((System.ComponentModel.ISupportInitialize)numStock).EndInit();
        ResumeLayout(false);

        LayoutFooterButtons();
        LayoutBody();
    }

    /// <summary>
    /// Right-aligns the footer buttons from the right edge with a 16-pixel margin and 10-pixel
    /// gaps. In a 980-wide footer, Cancel sits at 864, Save at 744 and Save &amp; add next at 594.
    /// The add-next button is placed even while hidden.
    /// </summary>
    private void LayoutFooterButtons()
    {
        btnCancel.Location = new Point(pnlFooter.ClientSize.Width - 16 - btnCancel.Width, 12);
        btnSave.Location = new Point(btnCancel.Left - 10 - btnSave.Width, 12);
        btnAddNext.Location = new Point(btnSave.Left - 10 - btnAddNext.Width, 12);
    }

    /// <summary>
    /// Lays out two columns from the body width, taken as at least 780. Identity fields go on the
    /// left; pricing, GST, HSN and special prices go on the right. Each column keeps its own y
    /// cursor, and the taller one sets the scroll height.
    /// </summary>
    private void LayoutBody()
    {
        // Measures a caption as drawn on one line without padding; the widest caption sets the
        // caption column.
        int CaptionWidth(Label lbl)
        {
            var text = lbl.Text ?? "";
            return TextRenderer.MeasureText(text, lbl.Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        }

        foreach (var l in new[]
                 {
                     lblBarcode, lblItemCode, lblProductName, lblProductNameEnglish, lblCategory, lblUnit, lblPacked, lblExpiry,
                     lblStock, lblMRP, lblSelling, lblPurchase, lblGstTotal, lblCgst, lblSgst, lblIgst, lblHsn
                 })
        {
            // Turns AutoSize on and clears any maximum size, so each caption is measured and drawn
            // at full width.
            l.AutoSize = true;
            l.MaximumSize = Size.Empty;
        }

        var captionW = new[] { lblBarcode, lblItemCode, lblProductName, lblProductNameEnglish, lblCategory, lblUnit, lblPacked, lblExpiry, lblStock }
                       .Max(lbl => CaptionWidth(lbl)) + 4;
        var rightCaptionW = new[] { lblMRP, lblSelling, lblPurchase, lblGstTotal, lblCgst, lblSgst, lblIgst, lblHsn }
                            .Max(lbl => CaptionWidth(lbl)) + 4;
        var panelW = Math.Max(pnlBody.ClientSize.Width, 780);
        // At 780 pixels, columnWidth is (780 - 96) / 2 = 342 and the right column starts at 24 +
        // 342 + 48 = 414.
        var columnWidth = (panelW - 48 - 48) / 2;
        var leftColX = 24;
        var rightColX = 24 + columnWidth + 48;
        var leftFieldX = leftColX + captionW + 12;
        var rightFieldX = rightColX + rightCaptionW + 12;
        // Field width leaves room for the caption, a 12-pixel gap and the info icon, with 160 as a
        // floor. A 104-pixel caption in a 342 column gives 342 - 104 - 42 = 196.
        var leftFieldW = Math.Max(160, columnWidth - captionW - 12 - 10 - 20);
        var rightFieldW = Math.Max(160, columnWidth - rightCaptionW - 12 - 10 - 20);

        foreach (var ctrl in new Control[] { txtBarcode, txtItemCode, txtProductName, txtProductNameEnglish, cmbCategory, cmbUnit, dtPacked, dtExpiry, numStock })
            ctrl.Width = leftFieldW;
        foreach (var ctrl in new Control[] { numMRP, numSelling, numPurchase, numGstTotal, numCgst, numSgst, txtIgst, txtHsn })
            ctrl.Width = rightFieldW;

        var yL = 12;
        var yR = 12;

        // Left column: identity
        lblSectionIdentity.Location = new Point(leftColX, yL);
        yL += 32;
        // Places one row: the caption 7 pixels lower than the field so the text lines up, and the
        // info icon 10 pixels right of the field. It then advances 44 pixels.
        void PlaceLeft(Label lbl, Control field, Label? info)
        {
            lbl.Location = new Point(leftColX, yL + 7);
            field.Location = new Point(leftFieldX, yL);
            if (info != null) info.Location = new Point(field.Left + field.Width + 10, yL + 6);
            yL += 44;
        }
        PlaceLeft(lblBarcode, txtBarcode, infoBarcode);
        PlaceLeft(lblItemCode, txtItemCode, infoItemCode);
        PlaceLeft(lblProductName, txtProductName, infoProductName);
        // The Tanglish checkbox row sits under the name field. The help link's x falls back to the
        // field's left edge when less than 120 pixels remain after the checkbox.
        chkTanglish.Location = new Point(leftFieldX, yL + 6);
        var linkX = leftFieldX + chkTanglish.PreferredSize.Width + 16;
        if (linkX + 120 > leftFieldX + leftFieldW)
            linkX = leftFieldX;
        lnkLetterMapping.Location = new Point(linkX, yL + 8);
        infoTanglish.Location = new Point(lnkLetterMapping.Right + 10, yL + 6);
        yL += 44;
        PlaceLeft(lblProductNameEnglish, txtProductNameEnglish, infoProductNameEnglish);
        PlaceLeft(lblCategory, cmbCategory, infoCategory);
        PlaceLeft(lblUnit, cmbUnit, infoUnit);
        PlaceLeft(lblPacked, dtPacked, infoPacked);
        PlaceLeft(lblExpiry, dtExpiry, infoExpiry);
        PlaceLeft(lblStock, numStock, infoStock);
        // The stock hint sits 4 pixels above the next row position, just under the stock box, and
        // the column gains 24 pixels for it.
        lblStockHint.Location = new Point(leftFieldX, yL - 4);
        yL += 24;

        // Right column: pricing + GST
        lblSectionPricing.Location = new Point(rightColX, yR);
        lblSectionPricing.BringToFront();
        yR += 32;
        // Works like PlaceLeft, except that a row whose caption and field are both hidden takes no
        // space and hides its info icon. BringToFront keeps right-column controls above anything
        // that overlaps them.
        void PlaceRight(Label lbl, Control field, Label? info)
        {
            if (!lbl.Visible && !field.Visible)
            {
                if (info != null) info.Visible = false;
                return;
            }
            lbl.Location = new Point(rightColX, yR + 7);
            field.Location = new Point(rightFieldX, yR);
            if (info != null) info.Location = new Point(field.Left + field.Width + 10, yR + 6);
            lbl.BringToFront();
            field.BringToFront();
            info?.BringToFront();
            yR += 44;
        }
        PlaceRight(lblMRP, numMRP, infoMrp);
        PlaceRight(lblSelling, numSelling, infoSelling);
        PlaceRight(lblPurchase, numPurchase, infoPurchase);

        yR += 12;
        lblSectionGst.Location = new Point(rightColX, yR);
        lblSectionGst.BringToFront();
        yR += 32;
        PlaceRight(lblGstTotal, numGstTotal, infoGstTotal);
        PlaceRight(lblCgst, numCgst, infoCgst);
        PlaceRight(lblSgst, numSgst, infoSgst);
        PlaceRight(lblIgst, txtIgst, infoIgst);
        PlaceRight(lblHsn, txtHsn, infoHsn);

        yR += 12;
        lblSectionSpecial.Location = new Point(rightColX, yR);
        infoSpecialPrices.Location = new Point(lblSectionSpecial.Right + 10, yR + 3);
        lblSectionSpecial.BringToFront();
        infoSpecialPrices.BringToFront();
        yR += 32;
        pnlSpecialPrices.Location = new Point(rightColX, yR);
        // The special price panel stretches to the body's right margin, at least 260 pixels wide,
        // at a fixed height of 88.
        pnlSpecialPrices.Width = Math.Max(260, panelW - rightColX - 24);
        pnlSpecialPrices.Height = 88;
        yR += pnlSpecialPrices.Height + 16;

        // Scroll height is the taller column plus 24, so the body scrolls vertically when the form
        // is shorter.
        var total = Math.Max(yL, yR) + 24;
        pnlBody.AutoScrollMinSize = new Size(0, total);
    }

    /// <summary>
    /// Disposes the component container, which owns the tooltip, before the base disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Catalogue entry shown in the HSN list. The ListBox draws it through ToString, so a row reads
    /// as the bare code when there is no description, or as "code - description".
    /// </summary>
    private sealed class HsnSuggestItem
    {
        public string Code { get; init; } = "";
        public string Description { get; init; } = "";
        public decimal CgstPercent { get; init; }
        public decimal SgstPercent { get; init; }
        public decimal IgstPercent { get; init; }
        public string Display => string.IsNullOrWhiteSpace(Description)
            ? Code
            : $"{Code} - {Description.Trim()}";
        public override string ToString() => Display;
    }
}
