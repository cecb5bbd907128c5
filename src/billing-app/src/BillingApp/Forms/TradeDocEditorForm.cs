/*
 * A dialog that builds, checks and saves one trade document described by a TradeScreenDef. The
 * constructor lays out header fields (date, party, reference, notes, optional amount) and, for
 * Document screens, a product picker plus a read-only grid of lines, choosing controls and labels
 * by DocType and Ui. On Load it fetches the party list, the product list and one purchase setting.
 * Lines are added to an in-memory list that the grid mirrors. Save reads the books-lock setting,
 * validates, sends one TradeDocSave to TradeRepository and closes with OK.
 */
using System.Linq;
using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services;

namespace BillingApp.Forms;

public sealed class TradeDocEditorForm : Form
{
    /// <summary>
    /// DocType strings on this definition select labels, party source, validation rules and the
    /// saved PartyKind throughout the form.
    /// </summary>
    private readonly TradeScreenDef _screen;
    private readonly ComboBox _party;
    /// <summary>
    /// Expense, StockTransfer, ShiftClose and Cheque use this free-text box instead of the _party
    /// list; both controls are created, but only one is added to the layout.
    /// </summary>
    private readonly TextBox _partyText;
    private readonly TextBox _reference;
    private readonly TextBox _notes;
    private readonly DateTimePicker _date;
    private readonly NumericUpDown _amount;
    private readonly ComboBox _product;
    private readonly NumericUpDown _qty;
    private readonly NumericUpDown _rate;
    private readonly DataGridView _lines;
    /// <summary>
    /// Holds lines in the same order as the rows of _lines; only AddLine appends, nothing removes,
    /// and the list is passed as Lines on save.
    /// </summary>
    private readonly List<TradeLine> _items = [];
    /// <summary>
    /// Index-aligned with the _product combo items, so the combo's SelectedIndex indexes straight
    /// into this list. A negative Stock is treated as unlimited stock.
    /// </summary>
    private List<(int Id, string Name, decimal Rate, decimal Stock)> _products = [];
    /// <summary>
    /// Read from settings only for Purchase screens; stays false on all others.
    /// </summary>
    private bool _purchaseAddsStockForUnlimited;
    /// <summary>
    /// Stays false while LoadPartiesAsync selects the first product, so that programmatic selection
    /// does not pop the unlimited-stock message.
    /// </summary>
    private bool _allowUnlimitedStockWarn;

    public TradeDocEditorForm(TradeScreenDef screen)
    {
        _screen = screen;
        Text = screen.Title;
        _party = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _partyText = new TextBox { Width = 260, MaxLength = 200 };
        _reference = new TextBox { Width = 180, MaxLength = 80 };
        _notes = new TextBox { Width = 280 };
        // Cheque notes carry only a status word (Pending, Cleared or Bounced), checked in
        // TryValidateDocument.
        if (screen.DocType == "Cheque")
            _notes.MaxLength = 20;
        _date = new() { Format = DateTimePickerFormat.Short, Width = 120 };
        _amount = new() { DecimalPlaces = 2, Maximum = 10000000, Minimum = 0, Width = 120 };
        _product = new() { Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
        // Only StockAdjust allows a negative quantity, used to record damage or wastage; other
        // types start at zero and TryLine rejects zero.
        _qty = new() { DecimalPlaces = 3, Maximum = 100000, Minimum = screen.DocType == "StockAdjust" ? -100000 : 0, Increment = 1, Width = 90, Value = 1 };
        _rate = new() { DecimalPlaces = 2, Maximum = 1000000, Minimum = 0, Width = 100 };
        _lines = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        // Document screens are taller to leave room for the picker and the line grid.
        ClientSize = new Size(920, screen.Ui == TradeUi.Document ? 560 : 320);
        AutoScaleMode = AutoScaleMode.Dpi;
        UITheme.ApplyForm(this);

        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Padding = new Padding(16, 12, 16, 4), BackColor = BillingScreenTheme.PanelCard
        };
        TradeChrome.AddField(head, "Date", _date);
        // ShiftClose uses the free-text box but keeps the "Party" label, because the label and
        // text-box lists differ.
        string partyLabel = screen.DocType is "Expense" or "StockTransfer" or "Cheque" ? "Name" : "Party";
        bool textParty = screen.DocType is "Expense" or "StockTransfer" or "ShiftClose" or "Cheque";
        TradeChrome.AddField(head, partyLabel, textParty ? _partyText : _party);
        TradeChrome.AddField(head, "Reference", _reference);
        TradeChrome.AddField(head, "Notes", _notes);
        // Document screens never show the amount box, so the TotalAmount they save is this
        // control's initial value of 0.
        bool amount = screen.Ui is TradeUi.AmountDoc or TradeUi.Compliance;
        if (amount)
            TradeChrome.AddField(head, "Amount", _amount);

        Button? addLine = null;
        if (screen.Ui == TradeUi.Document)
        {
            var picker = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Padding = new Padding(16, 8, 16, 4), BackColor = BillingScreenTheme.PanelCard
            };
            addLine = new Button { Text = "Add line", Width = 110 };
            addLine.Click += (_, _) => AddLine();
            TradeChrome.AddField(picker, "Product", _product);
            TradeChrome.AddField(picker, "Qty", _qty);
            TradeChrome.AddField(picker, "Rate", _rate);
            TradeChrome.AddButton(picker, addLine, primary: false);
            _lines.Columns.Add("Item", "Item");
            _lines.Columns.Add("Qty", "Qty");
            _lines.Columns.Add("Rate", "Rate");
            _lines.Columns.Add("Amount", "Amount");
            Controls.Add(_lines);
            Controls.Add(picker);
        }

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 10, 16, 12), BackColor = BillingScreenTheme.PanelCard
        };
        var save = new Button { Text = "Save", Width = 110 };
        var cancel = new Button { Text = "Cancel", Width = 110 };
        save.Click += async (_, _) => await SaveAsync();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        TradeChrome.AddButton(buttons, save, primary: true);
        TradeChrome.AddButton(buttons, cancel, primary: false);
        Controls.Add(buttons);

        // The header is added last so it docks above the picker panel; the grid fills whatever
        // space is left between them and the button bar.
        Controls.Add(head);
        TradeChrome.Finish(this);
        KeyPreview = true;
        // Shortcuts are registered with TradeChrome and dispatched from ProcessCmdKey; Ctrl+L
        // exists only when the Add line button was created.
        TradeChrome.AssignShortcut(save, "Ctrl+S", Keys.Control | Keys.S, save.Text, onGreen: true);
        TradeChrome.AssignShortcut(cancel, "Esc", Keys.Escape, cancel.Text, false);
        if (addLine is not null)
            TradeChrome.AssignShortcut(addLine, "Ctrl+L", Keys.Control | Keys.L, addLine.Text, false);
        Load += async (_, _) => await LoadPartiesAsync();
        _product.SelectedIndexChanged += (_, _) =>
        {
            // Guards against an index that does not match _products, e.g. -1 while the items are
            // being cleared and refilled.
            if (_product.SelectedIndex < 0 || _product.SelectedIndex >= _products.Count) return;
            var p = _products[_product.SelectedIndex];
            // Clamps to the rate box's 1,000,000 maximum, because assigning a larger Value to a
            // NumericUpDown throws.
            _rate.Value = Math.Min(_rate.Maximum, p.Rate);
            WarnIfUnlimitedPurchaseProduct(p);
        };
    }

    private void WarnIfUnlimitedPurchaseProduct((int Id, string Name, decimal Rate, decimal Stock) product)
    {
        // Negative stock means unlimited. No message is shown during loading, or for products with
        // tracked stock.
        if (!_allowUnlimitedStockWarn || product.Stock >= 0) return;
        // For Purchase, the message appears only when the setting is off; with it on, the purchase
        // updates the product's stock and nothing is shown.
        if (_screen.DocType == "Purchase" && !_purchaseAddsStockForUnlimited)
        {
            MessageBox.Show(this,
                $"\"{product.Name}\" has unlimited stock.\n\nSettings is off for updating unlimited stock from purchase bills, so this purchase will not change that product's stock.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // This warning is advisory only; TryLine still rejects such a line for PurchaseReturn.
        if (_screen.DocType == "PurchaseReturn")
        {
            MessageBox.Show(this,
                $"\"{product.Name}\" has unlimited stock.\n\nPurchase return needs a tracked stock quantity. Set stock on the product first, then return it.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Registered shortcuts win over the base handling, so keys like Esc are consumed here
        // first.
        if (TradeChrome.InvokeShortcut(this, keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private async Task LoadPartiesAsync()
    {
        _allowUnlimitedStockWarn = false;
        if (_screen.DocType == "Purchase")
        {
            // A stored value of "1" turns the setting on; any other value, including a missing
            // one, leaves it off.
            var saved = await AppServices.AppSettingsRepository.GetValueAsync("PurchaseAddsStockForUnlimited");
            _purchaseAddsStockForUnlimited = saved == "1";
        }
        // These four types load suppliers; every other type loads customers. The same four map to
        // PartyKind "Supplier" on save and to the word "supplier" in validation messages.
        List<(int Id, string Name)> parties = _screen.DocType is "Purchase" or "PurchaseReturn" or "PurchaseOrder" or "SupplierPayment"
            ? await AppServices.TradeRepository.SuppliersAsync()
            : await AppServices.TradeRepository.CustomersAsync();
        _party.Items.Clear();
        foreach ((int id, string name) in parties)
            _party.Items.Add(new Item(id, name));
        if (_party.Items.Count > 0)
            _party.SelectedIndex = 0;
        // The combo items are rebuilt from this list in the same order, which keeps the index
        // alignment that TryLine and the selection handler depend on.
        _products = await AppServices.TradeRepository.ProductsAsync();
        _product.Items.Clear();
        foreach (var (_, name, _, _) in _products)
            _product.Items.Add(name);
        // Selecting index 0 fires SelectedIndexChanged, which fills the rate from the first
        // product while the warning is still suppressed.
        if (_product.Items.Count > 0)
            _product.SelectedIndex = 0;
        _allowUnlimitedStockWarn = true;
    }

    private void AddLine()
    {
        if (!TryLine(out var product, out var qty, out var rate)) return;
        var line = new TradeLine { ProductId = product.Id, ItemName = product.Name, Quantity = qty, Rate = rate };
        _items.Add(line);
        // Quantity shows up to three decimals and money shows two, e.g. qty 2.500 at rate 40 shows
        // as "2.5", "40.00" and "100.00".
        _lines.Rows.Add(line.ItemName, line.Quantity.ToString("0.###"), line.Rate.ToString("0.00"),
            (line.Quantity * line.Rate).ToString("0.00"));
    }

    private bool TryLine(out (int Id, string Name, decimal Rate, decimal Stock) product, out decimal qty, out decimal rate)
    {
        product = default;
        qty = _qty.Value;
        rate = _rate.Value;
        // TradeInput.Reject is used as the return value, so each failed check ends the method with
        // false.
        if (_products.Count == 0 || _product.SelectedIndex < 0 || _product.SelectedIndex >= _products.Count)
            return TradeInput.Reject(this, "Select a product. Add the product in Products if the list is empty.", _product);
        if (_screen.DocType == "StockAdjust")
        {
            if (qty == 0) return TradeInput.Reject(this, "Quantity cannot be zero. Use a negative quantity for damage or wastage.", _qty);
        }
        else if (qty <= 0)
            return TradeInput.Reject(this, "Quantity must be greater than zero.", _qty);
        // A zero rate is allowed only for StockAdjust and StockTransfer; the negative check below
        // also covers those two types.
        if (_screen.DocType is not ("StockAdjust" or "StockTransfer") && rate <= 0)
            return TradeInput.Reject(this, "Rate must be greater than zero.", _rate);
        if (rate < 0)
            return TradeInput.Reject(this, "Rate cannot be negative.", _rate);
        product = _products[_product.SelectedIndex];
        if (_screen.DocType == "PurchaseReturn" && product.Stock < 0)
            return TradeInput.Reject(this, $"\"{product.Name}\" has unlimited stock. Set a tracked stock quantity on the product before purchase return.", _product);
        // Compares against the product's stock as loaded, e.g. stock 5 and qty 6 is rejected,
        // while qty 5 passes.
        if (_screen.DocType == "PurchaseReturn" && product.Stock >= 0 && qty > product.Stock)
            return TradeInput.Reject(this, $"Not enough stock for \"{product.Name}\". Available: {product.Stock:0.###}.", _qty);
        return true;
    }

    private async Task SaveAsync()
    {
        // The lock date is read fresh at every save rather than once on load.
        string locked = await AppServices.AppSettingsRepository.GetValueAsync("BooksLockedUntil");
        if (!TryValidateDocument(locked, out string partyName, out int partyId))
            return;
        // Inbound stock converts unlimited products only for Purchase with the setting on, and for
        // SalesReturn in all cases.
        await AppServices.TradeRepository.SaveDocumentAsync(new TradeDocSave
        {
            DocType = _screen.DocType,
            StockSign = _screen.StockSign,
            ConvertUnlimitedStockOnInbound = (_screen.DocType == "Purchase" && _purchaseAddsStockForUnlimited)
                || _screen.DocType == "SalesReturn",
            DocDate = _date.Value.Date,
            PartyKind = _screen.DocType is "Purchase" or "PurchaseReturn" or "PurchaseOrder" or "SupplierPayment"
                ? "Supplier"
                : _screen.DocType is "StockTransfer" or "Expense" or "ShiftClose" or "Cheque"
                    ? "Party"
                    : "Customer",
            PartyId = partyId,
            PartyName = partyName,
            RefNumber = _reference.Text.Trim(),
            Notes = _notes.Text.Trim(),
            TotalAmount = _amount.Value,
            Lines = _items
        });
        // OK is set only after the repository call returns, so a failed validation leaves the
        // dialog open.
        DialogResult = DialogResult.OK;
        Close();
    }

    private bool TryValidateDocument(string locked, out string partyName, out int partyId)
    {
        partyName = "";
        partyId = 0;
        // Year > 1 ignores a parsed DateTime.MinValue. The lock is inclusive, so a document dated
        // on the lock day itself is rejected, while the next day is accepted.
        if (DateTime.TryParse(locked, out DateTime lockedUntil) && lockedUntil.Year > 1
            && _date.Value.Date <= lockedUntil.Date)
            return TradeInput.Reject(this, "That date is inside the locked financial year.", _date);
        // Only Quotation, SalesOrder and PurchaseOrder may carry a future date.
        if (_screen.DocType is not ("Quotation" or "SalesOrder" or "PurchaseOrder")
            && _date.Value.Date > DateTime.Today)
            return TradeInput.Reject(this, "Date cannot be after today.", _date);
        if (_screen.DocType is "Expense" or "StockTransfer" or "ShiftClose" or "Cheque")
        {
            // The required-name wording follows the type, and both StockTransfer and ShiftClose
            // fall into "Place name".
            string requiredName = _screen.DocType switch
            {
                "Expense" => "Expense name",
                "Cheque" => "Party name",
                _ => "Place name"
            };
            if (!TradeInput.TryRequired(this, _partyText, requiredName, out partyName, 200))
                return false;
        }
        else if (_screen.DocType != "StockAdjust")
        {
            // A missing selection and an id of zero or below are both rejected; the message tells
            // the user to add a party when the list is empty.
            if (_party.SelectedItem is not Item selected || selected.Id <= 0)
            {
                string kind = _screen.DocType is "Purchase" or "PurchaseReturn" or "PurchaseOrder" or "SupplierPayment" ? "supplier" : "customer";
                string message = _party.Items.Count == 0
                    ? $"Add a {kind} first, then select them."
                    : $"Select a {kind}.";
                return TradeInput.Reject(this, message, _party);
            }
            partyId = selected.Id;
            partyName = selected.Name;
        }
        if (_screen.Ui == TradeUi.Document && _items.Count == 0)
            return TradeInput.Reject(this, "Add at least one line.", _product);
        // Amount screens need a value above zero; allowZero is false.
        if (_screen.Ui is (TradeUi.AmountDoc or TradeUi.Compliance) && !TradeInput.TryAmount(this, _amount, "Amount", allowZero: false))
            return false;
        string reference = _reference.Text.Trim();
        string notes = _notes.Text.Trim();
        switch (_screen.DocType)
        {
            case "Cheque":
                // The reference must be 6 to 12 digits, e.g. "001234" passes and "12345" fails.
                if (reference.Length is < 6 or > 12
                    || !reference.All(char.IsDigit))
                    return TradeInput.Reject(this, "Cheque number must be 6 to 12 digits. Enter it in Reference.", _reference);
                if (notes.ToLowerInvariant() is not ("pending" or "cleared" or "bounced"))
                    return TradeInput.Reject(this, "Notes must be Pending, Cleared, or Bounced.", _notes);
                // The match above ensures notes is non-empty, so indexing is safe; "CLEARED" is
                // stored back as "Cleared".
                _notes.Text = char.ToUpperInvariant(notes[0]) + notes[1..].ToLowerInvariant();
                break;
            case "EInvoice":
                // The reference must be exactly 64 hexadecimal characters in either case, and the
                // acknowledgement must be 1 to 30 letters or digits.
                if (reference.Length != 64 || !reference.All(Uri.IsHexDigit))
                    return TradeInput.Reject(this, "Enter the 64-character IRN in Reference.", _reference);
                if (notes.Length == 0)
                    return TradeInput.Reject(this, "Enter the acknowledgement number in Notes.", _notes);
                if (notes.Length > 30 || !notes.All(char.IsLetterOrDigit))
                    return TradeInput.Reject(this, "Acknowledgement number must be letters or digits, up to 30 characters.", _notes);
                break;
            case "EWay":
                if (reference.Length != 12 || !reference.All(char.IsDigit))
                    return TradeInput.Reject(this, "E-way bill number must be 12 digits. Enter it in Reference.", _reference);
                break;
        }
        // This general 80-character limit applies to every type after its type-specific checks.
        if (reference.Length > 80)
            return TradeInput.Reject(this, "Reference must be 80 characters or less.", _reference);
        // The trimmed reference is written back to the box so that the screen matches what gets
        // saved.
        _reference.Text = reference;
        return true;
    }

    private sealed record Item(int Id, string Name)
    {
        /// <summary>
        /// The party combo shows Name while keeping Id for the save.
        /// </summary>
        public override string ToString() => Name;
    }
}
