/*
 * Shows a dialog that collects barcode, name, item code, category and prices, validates them, and
 * then either inserts a product flagged IsQuickAdd or revives a soft-deleted product with the same
 * barcode. On Load it reads the Tanglish toggle state, the first active special price type and the
 * category list, creating the QuickAddCategoryName category when it is absent and selecting it.
 * Save (F6) closes with OK after one product, while Next (F7) records the id, clears the fields
 * and keeps the dialog open for another entry. The _saving flag and the disabled buttons stop
 * saves from overlapping, and _filteringCategories mutes the category handlers while the list is
 * rebuilt.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Minimal product entry after unknown barcode scan / search.
/// Uses admin-configurable first special price (SP1) as initial selling price.
/// </summary>
public sealed class QuickAddProductForm : Form
{
    /// <summary>Default category for products added via Quick Add.</summary>
    public const string QuickAddCategoryName = "QuickAdds#@#";

    private readonly TextBox _txtBarcode = new();
    private readonly TextBox _txtProductName = new();
    private readonly TextBox _txtItemCode = new();
    private readonly ComboBox _cmbCategory = new();
    private readonly NumericUpDown _numMrp = new();
    private readonly NumericUpDown _numSelling = new();
    private readonly NumericUpDown _numPurchase = new();
    private readonly CheckBox _chkTanglish = new();
    private readonly LinkLabel _lnkLetterMapping = new();
    /// <summary>
    /// Trimmed constructor argument; null becomes an empty string, which leaves the barcode box
    /// blank.
    /// </summary>
    private readonly string _initialBarcode;
    private readonly Label _lblSelling = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnNext = new();
    private readonly Button _btnCancel = new();
    /// <summary>
    /// Id of the first active special price type; stays null if none exist or loading fails, and
    /// then no special price row is written on save.
    /// </summary>
    private int? _firstSpecialPriceTypeId;
    /// <summary>
    /// Shown in the selling price label; it takes the price type's Name, or its Code when Name is
    /// blank.
    /// </summary>
    private string _firstSpLabel = "SP1";
    /// <summary>
    /// Snapshot of all categories, used both to fill the combo box and to match typed text;
    /// reloaded after each category insert.
    /// </summary>
    private List<Category> _allCategories = new();
    /// <summary>
    /// True while SaveAsync awaits repository calls; SaveAsync and the F6/F7 keys check it so a
    /// second save cannot start midway.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set while ApplyCategoryList rebuilds the combo items, so the selection and Leave handlers
    /// ignore those programmatic changes.
    /// </summary>
    private bool _filteringCategories;
    /// <summary>
    /// Last real category selected, restored when the add-category dialog is cancelled.
    /// </summary>
    private int? _lastCategoryId;

    /// <summary>
    /// Id of the first combo item, which opens the add-category dialog; category ids count as valid
    /// only when greater than zero.
    /// </summary>
    private const int AddNewCategoryId = -1;
    private const string AddNewCategoryLabel = "+ Add new category...";

    /// <summary>
    /// Most recently saved product id; a positive value turns a cancel into OK in OnFormClosing.
    /// </summary>
    public int? SavedProductId { get; private set; }
    /// <summary>
    /// Every product id saved while the dialog is open, in save order; it grows with each Next and
    /// with the final Save.
    /// </summary>
    public List<int> SavedProductIds { get; } = new();

    /// <summary>
    /// Builds the whole layout in code: a header, a body laid out with a running y offset, and a
    /// footer whose buttons are right-aligned. Data loading waits for the Load event.
    /// </summary>
    public QuickAddProductForm(string scannedOrSearchedCode)
    {
        _initialBarcode = scannedOrSearchedCode?.Trim() ?? "";
        Text = "Quick Add product";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(640, 680);
        MinimumSize = new Size(620, 660);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5F);
        // Lets the form see key presses before the focused control does, so the F6, F7 and Esc
        // shortcuts work from any field.
        KeyPreview = true;

        var pnlHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = BillingScreenTheme.HeaderBack,
            Padding = new Padding(18, 10, 18, 10)
        };
        var lblTitle = new Label
        {
            Text = "Quick Add product",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(18, 8)
        };
        var lblSubtitle = new Label
        {
            Text = "Barcode, category & prices · marked as Q in product master",
            AutoSize = true,
            Font = new Font("Segoe UI", 8.75F),
            ForeColor = BillingScreenTheme.HeaderMuted,
            Location = new Point(20, 36)
        };
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Controls.Add(lblSubtitle);

        var pnlFooter = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            BackColor = Color.White,
            Padding = new Padding(16, 12, 16, 12)
        };
        // Draws a one-pixel line along the top edge of the footer, across its full width.
        pnlFooter.Paint += (_, e) =>
        {
            using var pen = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
        };

        _btnCancel.Text = "Cancel (Esc)";
        _btnCancel.Size = new Size(118, 38);
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _btnNext.Text = "Next (F7)";
        _btnNext.Size = new Size(118, 38);
        _btnNext.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // Next saves without closing (closeAfter false), while Save passes true.
        _btnNext.Click += async (_, _) => await SaveAsync(false);
        _btnSave.Text = "Save (F6)";
        _btnSave.Size = new Size(118, 38);
        _btnSave.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _btnSave.Click += async (_, _) => await SaveAsync(true);
        ManagementScreenTheme.StylePrimaryButton(_btnSave);
        ManagementScreenTheme.StyleSecondaryButton(_btnNext);
        ManagementScreenTheme.StyleSecondaryButton(_btnCancel);

        pnlFooter.Controls.Add(_btnCancel);
        pnlFooter.Controls.Add(_btnNext);
        pnlFooter.Controls.Add(_btnSave);
        // Recomputes the button positions whenever the footer resizes, and once now so they start
        // in place.
        pnlFooter.Resize += (_, _) => PositionFooterButtons(pnlFooter);
        PositionFooterButtons(pnlFooter);

        void StyleLabel(Label label)
        {
            label.AutoSize = true;
            label.ForeColor = BillingScreenTheme.TextDark;
            label.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        }

        _txtBarcode.Size = new Size(400, 30);
        _txtBarcode.MaxLength = 100;
        // A blank or whitespace code leaves the barcode empty for the user to type.
        if (!string.IsNullOrWhiteSpace(_initialBarcode))
            _txtBarcode.Text = _initialBarcode;

        _txtProductName.Size = new Size(400, 30);
        _txtProductName.MaxLength = 200;
        _txtItemCode.Size = new Size(400, 30);
        _txtItemCode.MaxLength = 50;

        // DropDown style lets the user type a category name; typed text is matched against
        // existing names on Leave and again at save.
        _cmbCategory.DropDownStyle = ComboBoxStyle.DropDown;
        _cmbCategory.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _cmbCategory.AutoCompleteSource = AutoCompleteSource.ListItems;
        _cmbCategory.IntegralHeight = false;
        _cmbCategory.MaxDropDownItems = 12;
        _cmbCategory.Size = new Size(400, 30);
        _cmbCategory.DisplayMember = nameof(Category.CategoryName);
        // SelectionChangeCommitted is raised for user picks, not for SelectedIndex set in code, so
        // rebuilding the list does not reopen the add-category dialog.
        _cmbCategory.SelectionChangeCommitted += async (_, _) => await OnCategoryCommittedAsync();
        _cmbCategory.Leave += (_, _) => CommitTypedCategory();

        _chkTanglish.Text = "Tamil (Tanglish)";
        _chkTanglish.AutoSize = true;

        _lnkLetterMapping.Text = "Tanglish help (legacy map)";
        _lnkLetterMapping.AutoSize = true;
        _lnkLetterMapping.LinkClicked += (_, _) => TanglishLetterMappingForm.ShowFor(this);
        // The key string passed here is the same one used in the Load handler to restore the
        // checkbox state.
        TanglishTextBoxBinder.Attach(_txtProductName, _chkTanglish, "ProductNameTanglishEnabled");

        // Prices range from 0 to 999999 with two decimals; zero is the cleared state, and save
        // rejects it for MRP and selling price.
        void StyleNum(NumericUpDown n)
        {
            n.DecimalPlaces = 2;
            n.Minimum = 0;
            n.Maximum = 999999;
            n.ThousandsSeparator = true;
            n.Size = new Size(160, 28);
        }

        StyleNum(_numMrp);
        StyleNum(_numSelling);
        StyleNum(_numPurchase);

        var pnlBody = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = false,
            BackColor = BillingScreenTheme.ContentBack,
            Padding = new Padding(28, 20, 28, 16)
        };

        // Running vertical offset captured by AddRow and the Tanglish row below; each placement
        // moves it down.
        var y = 12;
        var lblSection = new Label
        {
            Text = "Quick details",
            AutoSize = true,
            ForeColor = BillingScreenTheme.PrimaryBlue,
            Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
            Location = new Point(8, y)
        };
        pnlBody.Controls.Add(lblSection);
        y += lblSection.Height + 16;

        // Puts the label at x 8 and the field at x 190 on the current y, with the label 4 pixels
        // lower to line up with the field text. Example: y at 40 with a 30-pixel field taller than
        // its label moves the next row to 40 + 30 + 18 = 88.
        void AddRow(Label lbl, Control field, int extraBelow = 0)
        {
            lbl.Location = new Point(8, y + 4);
            field.Location = new Point(190, y);
            pnlBody.Controls.Add(lbl);
            pnlBody.Controls.Add(field);
            y += Math.Max(lbl.Height, field.Height) + 18 + extraBelow;
        }

        var lblBarcode = new Label { Text = "Barcode *" };
        var lblName = new Label { Text = "Product name *" };
        var lblItem = new Label { Text = "Item code *" };
        var lblCat = new Label { Text = "Category *" };
        var lblMrp = new Label { Text = "MRP *" };
        _lblSelling.Text = "Selling price (SP1) *";
        var lblPurchase = new Label { Text = "Purchase price" };

        foreach (var lbl in new[] { lblBarcode, lblName, lblItem, lblCat, lblMrp, _lblSelling, lblPurchase })
            StyleLabel(lbl);

        AddRow(lblBarcode, _txtBarcode);
        AddRow(lblName, _txtProductName);
        // The Tanglish checkbox and help link share a line under the name box, with a fixed
        // 46-pixel step instead of AddRow.
        _chkTanglish.Location = new Point(190, y);
        _lnkLetterMapping.Location = new Point(330, y + 1);
        pnlBody.Controls.Add(_chkTanglish);
        pnlBody.Controls.Add(_lnkLetterMapping);
        y += 46;
        AddRow(lblItem, _txtItemCode);
        AddRow(lblCat, _cmbCategory);
        AddRow(lblMrp, _numMrp);
        AddRow(_lblSelling, _numSelling);
        AddRow(lblPurchase, _numPurchase);

        var lblHint = new Label
        {
            Text = "Selling price is saved as list price and as the first special price (SP1).\n" +
                "Category starts as QuickAdds#@#. Open the list to choose another, or add a new one.",
            AutoSize = false,
            Size = new Size(520, 48),
            Location = new Point(8, y),
            ForeColor = Color.FromArgb(90, 100, 120),
            Font = new Font("Segoe UI", 8.75F)
        };
        pnlBody.Controls.Add(lblHint);

        // The fill panel is added before the docked header and footer, so it takes only the space
        // they leave.
        Controls.Add(pnlBody);
        Controls.Add(pnlFooter);
        Controls.Add(pnlHeader);
        // Enter is mostly intercepted in ProcessDialogKey and Esc in ProcessCmdKey, so these
        // defaults act mainly for mouse and button focus.
        CancelButton = _btnCancel;
        AcceptButton = _btnSave;

        ManagementScreenTheme.Apply(this);
        ControlSelectOnFocus.Attach(this);

        // The loads run one after another on the UI thread: toggle state, price type label, then
        // categories. Focus is posted with BeginInvoke so it runs after the current handling
        // finishes.
        Load += async (_, _) =>
        {
            await TanglishTextBoxBinder.LoadToggleStateAsync(_chkTanglish, "ProductNameTanglishEnabled", false);
            await LoadFirstSpecialPriceLabelAsync();
            await LoadCategoriesAsync();
            BeginInvoke(() =>
            {
                _txtBarcode.Focus();
                _txtBarcode.SelectAll();
            });
        };
        // Once visible, the form is repositioned by CenterInOwnerOrScreen, which replaces the
        // CenterParent placement.
        Shown += (_, _) => CenterInOwnerOrScreen();
    }

    /// <summary>
    /// F6 and F7 click Save or Next only when that button is enabled and no save is running, and
    /// Esc sets DialogResult to Cancel, which ends the modal dialog. All three keys are reported as
    /// handled even when nothing happens, so they never reach the focused control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F6:
                if (_btnSave.Enabled && !_saving) _btnSave.PerformClick();
                return true;
            case Keys.F7:
                if (_btnNext.Enabled && !_saving) _btnNext.PerformClick();
                return true;
            case Keys.Escape:
                if (_btnCancel.Enabled) DialogResult = DialogResult.Cancel;
                return true;
            default:
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Takes the first active type returned by the repository as the selling-price type. Any
    /// exception keeps the SP1 label and a null type id, so saving still works without a special
    /// price row.
    /// </summary>
    private async Task LoadFirstSpecialPriceLabelAsync()
    {
        try
        {
            var types = await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync();
            var first = types.FirstOrDefault();
            if (first != null)
            {
                _firstSpecialPriceTypeId = first.Id;
                _firstSpLabel = string.IsNullOrWhiteSpace(first.Name) ? first.Code : first.Name;
                _lblSelling.Text = "Selling price (" + _firstSpLabel + ") *";
            }
        }
        catch
        {
            /* keep defaults */
        }
    }

    /// <summary>
    /// Reloads _allCategories and makes sure the quick-add category exists, matching its trimmed
    /// name exactly and case-sensitively. When it has to be inserted, the list is fetched again and
    /// the new id is selected unless a caller passed one. Otherwise the existing quick-add category
    /// is the default selection.
    /// </summary>
    private async Task LoadCategoriesAsync(int? selectCategoryId = null)
    {
        _allCategories = await AppServices.CategoryRepository.GetAllAsync();
        var existing = _allCategories.FirstOrDefault(c =>
            string.Equals(c.CategoryName?.Trim(), QuickAddCategoryName, StringComparison.Ordinal));
        if (existing == null)
        {
            var newId = await AppServices.CategoryRepository.InsertAsync(new Category
            {
                CategoryName = QuickAddCategoryName,
                CreatedDate = DateTime.Now
            });
            _allCategories = await AppServices.CategoryRepository.GetAllAsync();
            selectCategoryId ??= newId;
        }
        else if (selectCategoryId == null)
        {
            selectCategoryId = existing.CategoryId;
        }

        ApplyCategoryList(selectCategoryId);
    }

    /// <summary>
    /// Rebuilds the items with the add-new entry first and real categories sorted by name ignoring
    /// case, then selects the requested id. The flag is cleared in finally, so an exception cannot
    /// leave the category handlers muted.
    /// </summary>
    private void ApplyCategoryList(int? selectCategoryId)
    {
        _filteringCategories = true;
        try
        {
            _cmbCategory.BeginUpdate();
            _cmbCategory.Items.Clear();
            _cmbCategory.Items.Add(new Category { CategoryId = AddNewCategoryId, CategoryName = AddNewCategoryLabel });
            foreach (var c in _allCategories.OrderBy(c => c.CategoryName, StringComparer.OrdinalIgnoreCase))
                _cmbCategory.Items.Add(c);
            _cmbCategory.EndUpdate();

            SelectCategory(selectCategoryId);
        }
        finally
        {
            _filteringCategories = false;
        }
    }

    /// <summary>
    /// A null or unknown id leaves the current selection as it is. On a match it sets the index and
    /// the editable text together, and records the id as the last real choice.
    /// </summary>
    private void SelectCategory(int? categoryId)
    {
        if (categoryId == null)
            return;
        var target = categoryId.Value;
        for (var i = 0; i < _cmbCategory.Items.Count; i++)
        {
            if (_cmbCategory.Items[i] is not Category c)
                continue;
            if (c.CategoryId != target)
                continue;
            _cmbCategory.SelectedIndex = i;
            _cmbCategory.Text = c.CategoryName;
            _lastCategoryId = target;
            return;
        }
    }

    /// <summary>
    /// When the combo loses focus, typed text that matches a category name becomes the selection.
    /// Text that matches nothing stays as typed, and save rejects it.
    /// </summary>
    private void CommitTypedCategory()
    {
        if (_filteringCategories)
            return;
        var matchId = MatchCategoryId(_cmbCategory.Text);
        if (matchId.HasValue)
            SelectCategory(matchId.Value);
    }

    /// <summary>
    /// A real category (id above zero) is remembered in _lastCategoryId. Picking the add-new entry
    /// opens AddCategoryForm. OK inserts the name, reloads the list and selects the new category,
    /// while cancelling rebuilds the list and restores the previous pick.
    /// </summary>
    private async Task OnCategoryCommittedAsync()
    {
        if (_filteringCategories)
            return;

        if (_cmbCategory.SelectedItem is not Category selected ||
            selected.CategoryId != AddNewCategoryId)
        {
            if (_cmbCategory.SelectedItem is Category existing && existing.CategoryId > 0)
                _lastCategoryId = existing.CategoryId;
            return;
        }

        // Captured before the dialog so that a cancel can put the earlier category back.
        var previous = _lastCategoryId;
        // Returns to the message loop first, so the modal dialog opens after the combo's event has
        // finished.
        await Task.Yield();

        using var dlg = new AddCategoryForm("Add Category", "");
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            var newId = await AppServices.CategoryRepository.InsertAsync(new Category
            {
                CategoryName = dlg.CategoryName,
                CreatedDate = DateTime.Now
            });
            _allCategories = await AppServices.CategoryRepository.GetAllAsync();
            ApplyCategoryList(newId);
        }
        else
        {
            ApplyCategoryList(previous);
        }

        _cmbCategory.Focus();
    }

    /// <summary>Match typed text to an existing category (case-insensitive).</summary>
    private int? MatchCategoryId(string? text)
    {
        // Empty text and the add-new label never match. Example: a typed "  fruits " trims to
        // "fruits" and matches a category named "Fruits"; if names differ only in case, the first
        // in the list wins.
        var typed = (text ?? "").Trim();
        if (typed.Length == 0 || typed.Equals(AddNewCategoryLabel, StringComparison.OrdinalIgnoreCase))
            return null;
        var match = _allCategories.FirstOrDefault(c =>
            string.Equals(c.CategoryName?.Trim(), typed, StringComparison.OrdinalIgnoreCase));
        return match?.CategoryId;
    }

    /// <summary>
    /// Typed text takes priority over the selected item, so a name edited to another existing
    /// category wins even before Leave fires; the add-new entry and unmatched text yield null.
    /// </summary>
    private int? ResolveCategoryId()
    {
        var fromText = MatchCategoryId(_cmbCategory.Text);
        if (fromText.HasValue)
            return fromText.Value;
        if (_cmbCategory.SelectedItem is Category selected && selected.CategoryId > 0)
            return selected.CategoryId;
        return null;
    }

    /// <summary>
    /// Centres the form over a visible owner, and otherwise in the working area of the owner's or
    /// the form's screen. Math.Max(0, …) pins a form larger than its owner to the owner's top-left
    /// corner. Example: an owner at Left 100 and 1000 wide with this 640-wide form gives x = 100 +
    /// 180 = 280.
    /// </summary>
    private void CenterInOwnerOrScreen()
    {
        var workArea = Owner != null
            ? Screen.FromControl(Owner).WorkingArea
            : Screen.FromControl(this).WorkingArea;
        if (Owner != null && Owner.Visible)
        {
            Location = new Point(
                Owner.Left + Math.Max(0, (Owner.Width - Width) / 2),
                Owner.Top + Math.Max(0, (Owner.Height - Height) / 2));
            return;
        }
        Location = new Point(
            workArea.Left + Math.Max(0, (workArea.Width - Width) / 2),
            workArea.Top + Math.Max(0, (workArea.Height - Height) / 2));
    }

    /// <summary>Plain Enter: accept suggestion / commit field instead of closing the dialog.</summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        // On the name box, Enter accepts a Tanglish suggestion when one is offered and otherwise
        // stays in the field. On the category combo it only closes an open dropdown, and on other
        // text, numeric or checkbox fields it is swallowed. Enter on a focused button falls
        // through to the default handling.
        if (keyData == Keys.Enter)
        {
            if (ReferenceEquals(ActiveControl, _txtProductName) || _txtProductName.Focused)
            {
                if (TanglishTextBoxBinder.TryAcceptSuggestion(_txtProductName))
                    return true;
                _txtProductName.Focus();
                return true;
            }

            if (ReferenceEquals(ActiveControl, _cmbCategory))
            {
                if (_cmbCategory.DroppedDown)
                    _cmbCategory.DroppedDown = false;
                return true;
            }

            if (ActiveControl is TextBox or NumericUpDown or CheckBox)
                return true;
        }

        return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// Checks stop at the first failure and focus the field at fault, in this order: permission,
    /// barcode, item code, name, MRP, selling price, category. The database checks then run with
    /// both buttons disabled, and every path through them, including early returns, re-enables the
    /// buttons in finally.
    /// </summary>
    private async Task SaveAsync(bool closeAfter)
    {
        if (_saving)
            return;
        // Either permission key allows the write; with neither, EnsureCanWrite is called for the
        // quick-add key with this form as owner, and the save stops.
        if (!PermissionService.CanWrite("ProductsQuickAdd") && !PermissionService.CanWrite("Products"))
        {
            PermissionService.EnsureCanWrite("ProductsQuickAdd", this);
            return;
        }
        var barcode = _txtBarcode.Text.Trim();
        var itemCode = _txtItemCode.Text.Trim();
        if (barcode.Length == 0)
        {
            MessageBox.Show("Barcode is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtBarcode.Focus();
            return;
        }
        if (itemCode.Length == 0)
        {
            MessageBox.Show("Item code is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtItemCode.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(_txtProductName.Text))
        {
            MessageBox.Show("Product name is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtProductName.Focus();
            return;
        }
        if (_numMrp.Value <= 0)
        {
            MessageBox.Show("MRP is required and must be greater than zero.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _numMrp.Focus();
            return;
        }
        if (_numSelling.Value <= 0)
        {
            MessageBox.Show("Selling price is required and must be greater than zero.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _numSelling.Focus();
            return;
        }
        var categoryIdResolved = ResolveCategoryId();
        if (categoryIdResolved is not { } categoryId || categoryId <= 0)
        {
            MessageBox.Show("Select a category, or choose \"+ Add new category...\".",
                "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _cmbCategory.Focus();
            _cmbCategory.SelectAll();
            return;
        }

        _saving = true;
        _btnSave.Enabled = false;
        _btnNext.Enabled = false;
        try
        {
            // An existing product with this item code blocks the save; this is checked before the
            // barcode lookup.
            var itemCodeTaken = await AppServices.ProductRepository.FindOtherByItemCodeAsync(itemCode, 0);
            if (itemCodeTaken != null)
            {
                MessageBox.Show($"Item code '{itemCode}' is already used by \"{itemCodeTaken.ProductName}\".",
                    "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtItemCode.Focus();
                return;
            }

            // A soft-deleted product with the same barcode is revived instead of duplicated, so
            // the barcode duplicate check runs only when there is no such product.
            var deleted = await AppServices.ProductRepository.GetDeletedByBarcodeAsync(barcode);
            if (deleted == null)
            {
                var dupBarcode = await AppServices.ProductRepository.FindOtherByBarcodeAsync(barcode, 0);
                if (dupBarcode != null)
                {
                    MessageBox.Show($"Barcode '{barcode}' is already used by \"{dupBarcode.ProductName}\".",
                        "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _txtBarcode.Focus();
                    return;
                }
            }

            // The stored name, its English form and the Tanglish flag come from the binder; a
            // blank English name falls back to the stored name.
            var (productName, productNameEnglish, productNameTanglishUsed) =
                TanglishTextBoxBinder.ResolveSavedNames(_txtProductName, _chkTanglish);
            if (string.IsNullOrWhiteSpace(productNameEnglish)) productNameEnglish = productName;

            var now = DateTime.Now;
            int productId;
            if (deleted != null)
            {
                // Answering No returns through finally, which re-enables the buttons with nothing
                // written.
                if (MessageBox.Show(
                        $"A deleted product with barcode '{barcode}' already exists (\"{deleted.ProductName}\").\n\n" +
                        "Restore and update it with these Quick Add details?",
                        "Restore deleted product",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                deleted.ItemCode = itemCode;
                deleted.ProductName = productName;
                deleted.ProductNameEnglish = productNameEnglish;
                deleted.ProductNameTanglishUsed = productNameTanglishUsed;
                deleted.CategoryId = categoryId;
                deleted.IsBarcodeGenerated = false;
                deleted.IsQuickAdd = true;
                deleted.MRP = _numMrp.Value;
                deleted.SellingPrice = _numSelling.Value;
                deleted.PurchasePrice = _numPurchase.Value;
                // Revived and new products get the same field values here, including the -1 stock
                // quantity.
                deleted.StockQuantity = -1;
                deleted.LastUpdated = now;
                await AppServices.ProductRepository.ReviveAsync(deleted);
                productId = deleted.ProductId;
            }
            else
            {
                var product = new Product
                {
                    BarcodeId = barcode,
                    ItemCode = itemCode,
                    ProductName = productName,
                    ProductNameEnglish = productNameEnglish,
                    ProductNameTanglishUsed = productNameTanglishUsed,
                    CategoryId = categoryId,
                    IsBarcodeGenerated = false,
                    IsQuickAdd = true,
                    MRP = _numMrp.Value,
                    SellingPrice = _numSelling.Value,
                    PurchasePrice = _numPurchase.Value,
                    StockQuantity = -1,
                    CreatedDate = now,
                    LastUpdated = now
                };
                productId = await AppServices.ProductRepository.InsertAsync(product);
            }

            // The selling price is also stored for the first special price type when one was
            // loaded. Its value matches the SellingPrice set above.
            if (_firstSpecialPriceTypeId is int spTypeId && _numSelling.Value > 0)
            {
                await AppServices.ProductSpecialPriceRepository.UpsertPriceAsync(
                    productId, spTypeId, _numSelling.Value);
            }

            // Both ids are recorded before the close-or-continue branch, so each saved product is
            // counted.
            SavedProductId = productId;
            SavedProductIds.Add(productId);

            // Setting DialogResult to OK ends the modal loop. The finally block still runs
            // afterwards and re-enables the buttons on the closing form.
            if (closeAfter)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            PrepareForNextProduct();
        }
        finally
        {
            _saving = false;
            _btnSave.Enabled = true;
            _btnNext.Enabled = true;
        }
    }

    /// <summary>
    /// Clears the text and price fields but keeps the category selection and the Tanglish toggle,
    /// so a run of products can share one category.
    /// </summary>
    private void PrepareForNextProduct()
    {
        _txtBarcode.Clear();
        _txtProductName.Clear();
        // Resets the binder's stored names for the name box as well as its visible text.
        TanglishTextBoxBinder.SeedNames(_txtProductName, "", "");
        _txtItemCode.Clear();
        _numMrp.Value = 0;
        _numSelling.Value = 0;
        _numPurchase.Value = 0;

        BeginInvoke(() =>
        {
            _txtBarcode.Focus();
            _txtBarcode.SelectAll();
        });
    }

    /// <summary>
    /// A cancel after at least one product was saved is reported as OK, so the caller can read
    /// SavedProductId and SavedProductIds.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.Cancel && SavedProductId is > 0)
            DialogResult = DialogResult.OK;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Places Cancel 16 pixels from the right edge and Next and Save to its left with 10-pixel
    /// gaps, all centred vertically. Example: a 640-by-64 footer gives top 13, with Cancel at x
    /// 506, Next at 378 and Save at 250.
    /// </summary>
    private void PositionFooterButtons(Panel footer)
    {
        var top = (footer.ClientSize.Height - _btnCancel.Height) / 2;
        _btnCancel.Location = new Point(footer.ClientSize.Width - _btnCancel.Width - 16, top);
        _btnNext.Location = new Point(_btnCancel.Left - 10 - _btnNext.Width, top);
        _btnSave.Location = new Point(_btnNext.Left - 10 - _btnSave.Width, top);
    }
}
