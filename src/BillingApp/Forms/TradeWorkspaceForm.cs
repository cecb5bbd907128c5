/*
 * Builds one of several trade screens from a definition looked up by key, picking a layout builder
 * by the definition's Ui kind. Each builder adds its rows of filters, fields and buttons through
 * Bar and AddButton, and it sets _loadLists when its pickers need data; buttons marked as writes
 * are collected for the permission service. On Load the write controls go to PermissionService,
 * then lists are filled, then ReloadAsync fetches a DataTable from TradeRepository.LoadAsync. That
 * call uses a TradeFilter built from whichever filter controls the builder created. Save actions
 * check write permission, validate through TradeInput, call a repository and reload.
 */
using System.Data;
using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// One trade screen of <see cref="TradeScreenCatalog"/>, laid out by its <see cref="TradeUi"/>: a list from
/// <see cref="TradeRepository.LoadAsync"/> with the filters, entry fields and buttons that shape needs.
/// </summary>
public sealed class TradeWorkspaceForm : Form
{
    /// <summary>
    /// These are the note and coin values for shift close, largest first. In BuildShiftClose, count
    /// box i is paired with Denominations[i], so reordering this array changes both the field order
    /// and the saved tally.
    /// </summary>
    private static readonly int[] Denominations = { 500, 200, 100, 50, 20, 10, 5, 2, 1 };

    private readonly TradeScreenDef _screen;
    /// <summary>
    /// Bars are kept in creation order, and the constructor adds them to the form in reverse so
    /// they appear top to bottom in that same order.
    /// </summary>
    private readonly List<Control> _bars = new();
    private readonly List<Control> _writeControls = new();
    private readonly DataGridView _grid;
    /// <summary>
    /// These filter controls stay null unless a builder creates them, and Filter falls back to
    /// defaults for any that are missing.
    /// </summary>
    private DateTimePicker? _from;
    private DateTimePicker? _to;
    private TextBox? _search;
    private ComboBox? _party;
    private ComboBox? _show;

    public TradeWorkspaceForm(string key)
    {
        _screen = TradeScreenCatalog.Get(key);
        Tag = key;
        Text = _screen.Title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 680);
        AutoScaleMode = AutoScaleMode.Dpi;
        UITheme.ApplyForm(this);

        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Padding = new Padding(16, 10, 16, 6), BackColor = BillingScreenTheme.PanelCard
        };
        header.Controls.Add(new Label
        {
            Text = _screen.Title, AutoSize = true, Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark, Margin = new Padding(0, 6, 16, 0)
        });
        header.Controls.Add(new Label
        {
            Text = _screen.Hint, AutoSize = true, Font = new Font("Segoe UI", 9.5f),
            ForeColor = BillingScreenTheme.PrimaryBlue, Margin = new Padding(0, 12, 8, 0)
        });
        header.Controls.Add(TradeChrome.CreateInfoButton(this, _screen));

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        // Document, AmountDoc and Compliance share one layout. A Ui value with no case builds no
        // bars and leaves only the header and the grid.
        switch (_screen.Ui)
        {
            case TradeUi.PartyMaster: BuildPartyMaster(); break;
            case TradeUi.NamedMaster: BuildNamedMaster(); break;
            case TradeUi.PriceList: BuildPriceList(); break;
            case TradeUi.Document or TradeUi.AmountDoc or TradeUi.Compliance: BuildDocument(); break;
            case TradeUi.Report: BuildReport(); break;
            case TradeUi.BusinessType: BuildBusinessType(); break;
            case TradeUi.CreditLimits: BuildCreditLimits(); break;
            case TradeUi.FinancialYear: BuildFinancialYear(); break;
            case TradeUi.LooseScale: BuildLooseScale(); break;
            case TradeUi.ShiftClose: BuildShiftClose(); break;
            case TradeUi.Batch: BuildBatch(); break;
        }

        // Docking lays out later-added controls first, so adding the Fill grid first, the bars in
        // reverse and the header last puts the header on top, then the bars, then the grid filling
        // what remains.
        Controls.Add(_grid);
        for (var i = _bars.Count - 1; i >= 0; i--)
            Controls.Add(_bars[i]);
        Controls.Add(header);
        TradeChrome.Finish(this);

        // Lists load before the first reload because Fill selects the first party, customer or
        // product. A ledger reload run before that would filter by party id 0.
        Load += async (_, _) =>
        {
            PermissionService.ApplyWriteUi(_screen.Key, null, _writeControls.ToArray());
            await LoadListsAsync();
            await ReloadAsync();
        };
    }

    // ------------------------------------------------------------------ shared pieces

    private Func<Task>? _loadLists;

    /// <summary>
    /// WrapContents lets a long row of fields flow onto a second line. Registering the bar in _bars
    /// is what puts it on the form, since the constructor adds only what this list holds.
    /// </summary>
    private FlowLayoutPanel Bar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            Padding = new Padding(16, 8, 16, 2), BackColor = BillingScreenTheme.PanelCard
        };
        _bars.Add(bar);
        return bar;
    }

    /// <summary>
    /// A write button is added to _writeControls, which is handed to PermissionService once on
    /// Load. The actions themselves still call CanWrite before changing anything.
    /// </summary>
    private Button AddButton(FlowLayoutPanel bar, string text, Func<Task> action, bool write = false, bool primary = false)
    {
        var button = new Button { Text = text, Width = 110 };
        button.Click += async (_, _) => await action();
        TradeChrome.AddButton(bar, button, primary);
        if (write)
            _writeControls.Add(button);
        return button;
    }

    /// <summary>
    /// The range defaults to the last month up to today. Creating these pickers is also what makes
    /// ReloadAsync validate the range and Filter use them instead of today's date.
    /// </summary>
    private void AddDates(FlowLayoutPanel bar)
    {
        _from = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130, Value = DateTime.Today.AddMonths(-1) };
        _to = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130, Value = DateTime.Today };
        TradeChrome.AddField(bar, "From", _from);
        TradeChrome.AddField(bar, "To", _to);
    }

    private void AddSearch(FlowLayoutPanel bar)
    {
        _search = new TextBox { Width = 220 };
        // Enter reloads the list, and SuppressKeyPress stops the key from being processed further
        // by the text box.
        _search.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await ReloadAsync();
        };
        TradeChrome.AddField(bar, "Search", _search);
    }

    /// <summary>
    /// Missing controls give today's date for both ends, an empty search and party id 0. Slow is
    /// true only when the second "Show" entry, "Slow moving", is chosen.
    /// </summary>
    private TradeFilter Filter() => new()
    {
        From = _from?.Value.Date ?? DateTime.Today,
        To = _to?.Value.Date ?? DateTime.Today,
        Search = _search?.Text ?? "",
        PartyId = _party?.SelectedItem is Item p ? p.Id : 0,
        Slow = _show?.SelectedIndex == 1
    };

    private async Task ReloadAsync()
    {
        // The range is checked only when both pickers exist. A rejected range returns before
        // loading, so the grid keeps its previous data.
        if (_from != null && _to != null && !TradeInput.TryDateRange(this, _from, _to))
            return;
        var table = await AppServices.TradeRepository.LoadAsync(_screen, Filter());
        // AcceptChanges marks every loaded row Unchanged, so the credit-limit save later finds
        // exactly the rows the user edited, which become Modified.
        table.AcceptChanges();
        _grid.DataSource = table;
        // The Id column is only hidden from view, not removed; RowId and the CSV export still read
        // it from the table.
        if (_grid.Columns.Contains("Id"))
            _grid.Columns["Id"].Visible = false;
    }

    private async Task LoadListsAsync()
    {
        if (_loadLists != null)
            await _loadLists();
    }

    /// <summary>
    /// Returns null when there is no current row or the row is not bound to a DataRowView.
    /// </summary>
    private DataRow? SelectedRow() => (_grid.CurrentRow?.DataBoundItem as DataRowView)?.Row;

    /// <summary>
    /// Every row action relies on the loaded table having an Id column.
    /// </summary>
    private static int RowId(DataRow row) => Convert.ToInt32(row["Id"], CultureInfo.InvariantCulture);

    private static string Str(DataRow row, string column) => row[column] == DBNull.Value ? "" : row[column].ToString() ?? "";

    /// <summary>
    /// DBNull or blank text gives 0. Strings are parsed with the current culture, so "1,5" becomes
    /// 1.5 where the comma is the decimal separator.
    /// </summary>
    private static decimal Number(object value) =>
        value == DBNull.Value || string.IsNullOrWhiteSpace(value.ToString()) ? 0m : Convert.ToDecimal(value, CultureInfo.CurrentCulture);

    /// <summary>
    /// Selecting the first item means a picker never starts blank when data exists. An empty source
    /// leaves no selection, and the save actions then reject.
    /// </summary>
    private static void Fill(ComboBox box, IEnumerable<(int Id, string Name)> items)
    {
        box.Items.Clear();
        foreach (var (id, name) in items)
            box.Items.Add(new Item(id, name));
        if (box.Items.Count > 0)
            box.SelectedIndex = 0;
    }

    private static ComboBox Picker(int width = 260) => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };

    /// <summary>
    /// Minimum 0 keeps every entry box non-negative. By default it allows two decimals up to
    /// 10,000,000.
    /// </summary>
    private static NumericUpDown Amount(int decimals = 2, decimal max = 10000000) => new() { DecimalPlaces = decimals, Maximum = max, Minimum = 0, Width = 120 };

    /// <summary>
    /// A false result ends the calling action before any repository call.
    /// </summary>
    private bool CanWrite() => PermissionService.EnsureCanWrite(_screen.Key, this);

    /// <summary>
    /// Writes the bound table as CSV, including the hidden Id column, to a file named after the
    /// screen key and today's date, such as "BizGodown-20240131.csv" style names. It does nothing
    /// when the grid has no DataTable bound or the dialog is cancelled.
    /// </summary>
    private async Task ExportAsync()
    {
        if (_grid.DataSource is not DataTable table)
            return;
        using var dialog = new SaveFileDialog
        {
            Filter = "CSV file (*.csv)|*.csv",
            FileName = _screen.Key + "-" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // A value containing a comma, quote, CR or LF is wrapped in quotes with inner quotes
        // doubled, so a,"b becomes "a,""b"; other values pass through unchanged.
        static string Cell(string s) => s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var lines = new List<string> { string.Join(",", table.Columns.Cast<DataColumn>().Select(c => Cell(c.ColumnName))) };
        // Values are converted with the invariant culture, so decimals use a dot whatever the
        // user's locale.
        lines.AddRange(table.Rows.Cast<DataRow>().Select(r =>
            string.Join(",", r.ItemArray.Select(v => Cell(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")))));
        // The write runs on the thread pool, and Encoding.UTF8 puts a byte order mark at the start
        // of the file.
        await Task.Run(() => File.WriteAllLines(dialog.FileName, lines, System.Text.Encoding.UTF8));
        MessageBox.Show(this, "Saved " + dialog.FileName, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ------------------------------------------------------------------ builders, one per TradeUi

    /// <summary>Supplier list; add and edit in <see cref="SupplierEditForm"/>, deactivate the selected one.</summary>
    private void BuildPartyMaster()
    {
        var bar = Bar();
        AddSearch(bar);
        AddButton(bar, "Refresh", ReloadAsync);
        AddButton(bar, "New", async () =>
        {
            if (!CanWrite()) return;
            using var edit = new SupplierEditForm();
            if (edit.ShowDialog(this) == DialogResult.OK) await ReloadAsync();
        }, write: true, primary: true);
        AddButton(bar, "Edit", async () =>
        {
            if (SelectedRow() is not { } row || !CanWrite()) return;
            // The edit dialog is seeded from the row, which must carry Name, Phone, Gstin, Address
            // and OpeningBalance columns.
            using var edit = new SupplierEditForm(RowId(row), Str(row, "Name"), Str(row, "Phone"), Str(row, "Gstin"),
                Str(row, "Address"), Number(row["OpeningBalance"]));
            if (edit.ShowDialog(this) == DialogResult.OK) await ReloadAsync();
        }, write: true);
        AddButton(bar, "Deactivate", async () =>
        {
            if (SelectedRow() is not { } row || !CanWrite()) return;
            // Nothing is deactivated unless the user answers Yes.
            if (MessageBox.Show(this, $"Deactivate supplier \"{Str(row, "Name")}\"? Past documents stay linked.", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await AppServices.TradeRepository.DeactivateSupplierAsync(RowId(row));
            await ReloadAsync();
        }, write: true);
    }

    /// <summary>Salesman, scheme or pack conversion: the list beside a name form. Double-click a row to edit it.</summary>
    private void BuildNamedMaster()
    {
        // The search bar is created before the entry bar, so it sits above it.
        var list = Bar();
        AddSearch(list);
        AddButton(list, "Refresh", ReloadAsync);

        var form = Bar();
        // editId is shared by the Save, Clear and double-click closures. Zero means a new record;
        // a double-click sets it and Clear resets it.
        var editId = 0;
        var name = new TextBox { Width = 220, MaxLength = 200 };
        var extra = new TextBox { Width = 160, MaxLength = 100 };
        var extra2 = new TextBox { Width = 160, MaxLength = 200 };
        var n1 = Amount(3, 100000);
        var n2 = Amount(3, 100000);
        var n3 = Amount(2, 100);
        var product = Picker();
        // All entry controls exist for every key, but only the ones added here are shown. Hidden
        // ones keep their zero or empty values and are still passed to SaveNamedAsync.
        switch (_screen.Key)
        {
            case "BizSalesman":
                TradeChrome.AddField(form, "Name", name);
                TradeChrome.AddField(form, "Phone", extra);
                TradeChrome.AddField(form, "Beat", extra2);
                break;
            case "BizSchemes":
                TradeChrome.AddField(form, "Name", name);
                TradeChrome.AddField(form, "Buy qty", n1);
                TradeChrome.AddField(form, "Free qty", n2);
                TradeChrome.AddField(form, "Discount %", n3);
                TradeChrome.AddField(form, "From (yyyy-MM-dd)", extra);
                TradeChrome.AddField(form, "To (yyyy-MM-dd)", extra2);
                break;
            case "BizPacks":
                TradeChrome.AddField(form, "Product", product);
                TradeChrome.AddField(form, "Pack name", name);
                TradeChrome.AddField(form, "Pieces in pack", n1);
                // Only the pack screen needs a product list, loaded on form Load.
                _loadLists = async () => Fill(product, (await AppServices.TradeRepository.ProductsAsync()).Select(p => (p.Id, p.Name)));
                break;
        }

        // Clear leaves the product picker unchanged, so several packs can be entered for one
        // product.
        void Clear()
        {
            editId = 0;
            foreach (var box in new[] { name, extra, extra2 }) box.Clear();
            n1.Value = n2.Value = n3.Value = 0;
        }

        AddButton(form, "Save", async () =>
        {
            if (!CanWrite()) return;
            if (!TradeInput.TryRequired(this, name, _screen.Key == "BizPacks" ? "Pack name" : "Name", out var nameText, 100)) return;
            var first = extra.Text.Trim();
            var second = extra2.Text.Trim();
            // For packs the id sent to SaveNamedAsync is the chosen product's id, not editId. For
            // the other screens it is the row being edited, or 0 for a new one.
            var id = editId;
            switch (_screen.Key)
            {
                case "BizSalesman":
                    // The validated phone replaces the trimmed text, and it may be blank because
                    // it is not required.
                    if (!TradeInput.TryPhone(this, extra, out first, required: false)) return;
                    break;
                case "BizSchemes":
                    // Both scheme dates are optional, and their validated forms replace the raw
                    // text sent to the repository.
                    if (!TradeInput.TryDateText(this, extra, "From date", out first, required: false)) return;
                    if (!TradeInput.TryDateText(this, extra2, "To date", out second, required: false)) return;
                    if (!TradeInput.TryPercent(this, n3, "Discount")) return;
                    break;
                case "BizPacks":
                    if (product.SelectedItem is not Item p) { TradeInput.Reject(this, "Select a product.", product); return; }
                    if (!TradeInput.TryAmount(this, n1, "Pieces in pack", allowZero: false)) return;
                    id = p.Id;
                    break;
            }
            await AppServices.TradeRepository.SaveNamedAsync(_screen, id, nameText, first, second, n1.Value, n2.Value, n3.Value);
            Clear();
            await ReloadAsync();
        }, write: true, primary: true);
        AddButton(form, "Clear", () => { Clear(); return Task.CompletedTask; });

        // Double-click editing exists only for salesmen and schemes, so on the pack screen editId
        // always stays 0.
        if (_screen.Key is "BizSalesman" or "BizSchemes")
        {
            _grid.CellDoubleClick += (_, e) =>
            {
                // A negative RowIndex is the header row, so those double-clicks are ignored.
                if (e.RowIndex < 0 || SelectedRow() is not { } row) return;
                editId = RowId(row);
                name.Text = Str(row, "Name");
                if (_screen.Key == "BizSalesman")
                {
                    extra.Text = Str(row, "Phone");
                    extra2.Text = Str(row, "Beat");
                }
                else
                {
                    n1.Value = Number(row["BuyQty"]);
                    n2.Value = Number(row["FreeQty"]);
                    n3.Value = Number(row["DiscountPercent"]);
                    extra.Text = Str(row, "FromDate");
                    extra2.Text = Str(row, "ToDate");
                }
            };
        }
    }

    /// <summary>Customer and product pickers with the special rate; the list shows every saved rate.</summary>
    private void BuildPriceList()
    {
        // The entry bar is created first, so it sits above the search bar made at the end of this
        // method.
        var form = Bar();
        var customer = Picker();
        var product = Picker();
        var rate = Amount();
        TradeChrome.AddField(form, "Customer", customer);
        TradeChrome.AddField(form, "Product", product);
        TradeChrome.AddField(form, "Rate", rate);
        AddButton(form, "Save", async () =>
        {
            if (!CanWrite()) return;
            if (customer.SelectedItem is not Item c) { TradeInput.Reject(this, "Select a customer.", customer); return; }
            if (product.SelectedItem is not Item p) { TradeInput.Reject(this, "Select a product.", product); return; }
            // A zero rate is rejected, so a saved special rate is always above zero.
            if (!TradeInput.TryAmount(this, rate, "Rate", allowZero: false)) return;
            await AppServices.TradeRepository.SavePriceAsync(c.Id, p.Id, rate.Value);
            await ReloadAsync();
        }, write: true, primary: true);
        _loadLists = async () =>
        {
            Fill(customer, await AppServices.TradeRepository.CustomersAsync());
            Fill(product, (await AppServices.TradeRepository.ProductsAsync()).Select(p => (p.Id, p.Name)));
        };

        var list = Bar();
        AddSearch(list);
        AddButton(list, "Refresh", ReloadAsync);
    }

    /// <summary>Saved documents in the dates; New opens <see cref="TradeDocEditorForm"/>. Godowns also add places here.</summary>
    private void BuildDocument()
    {
        var bar = Bar();
        AddDates(bar);
        AddSearch(bar);
        AddButton(bar, "Refresh", ReloadAsync);
        AddButton(bar, "New", async () =>
        {
            if (!CanWrite()) return;
            using var editor = new TradeDocEditorForm(_screen);
            if (editor.ShowDialog(this) == DialogResult.OK) await ReloadAsync();
        }, write: true, primary: true);
        AddButton(bar, "Export", ExportAsync);

        // Only the godown screen gets the extra row for adding places.
        if (_screen.Key != "BizGodown")
            return;
        var place = Bar();
        var name = new TextBox { Width = 220, MaxLength = 200 };
        var kind = Picker(140);
        kind.Items.AddRange(new object[] { "Godown", "Van", "Shop" });
        kind.SelectedIndex = 0;
        TradeChrome.AddField(place, "Place", name);
        TradeChrome.AddField(place, "Kind", kind);
        AddButton(place, "Add place", async () =>
        {
            if (!CanWrite()) return;
            if (!TradeInput.TryRequired(this, name, "Place name", out var text, 200)) return;
            // "Godown" is used if no kind is selected, though the picker starts on the first
            // entry.
            await AppServices.TradeRepository.SaveGodownAsync(text, kind.SelectedItem?.ToString() ?? "Godown");
            name.Clear();
            await ReloadAsync();
        }, write: true);
    }

    /// <summary>Filter bar over the report grid; ledgers pick a party, fast/slow picks the order, pending orders can be closed.</summary>
    private void BuildReport()
    {
        var bar = Bar();
        AddDates(bar);
        // Ledgers get a party picker, the fast/slow screen gets an order picker, and every other
        // report gets a search box; only the party and order pickers feed PartyId and Slow in
        // Filter.
        if (_screen.Key is "BizCustomerLedger" or "BizSupplierLedger")
        {
            _party = Picker();
            TradeChrome.AddField(bar, _screen.Key == "BizCustomerLedger" ? "Customer" : "Supplier", _party);
            // The picker lists customers or suppliers by screen, and Fill selects the first one so
            // the first load already shows a ledger.
            _loadLists = async () => Fill(_party, _screen.Key == "BizCustomerLedger"
                ? await AppServices.TradeRepository.CustomersAsync()
                : await AppServices.TradeRepository.SuppliersAsync());
        }
        else if (_screen.Key == "BizFastSlow")
        {
            _show = Picker(160);
            _show.Items.AddRange(new object[] { "Fast moving", "Slow moving" });
            _show.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so building the screen does not
            // trigger a reload. Each later change reloads at once.
            _show.SelectedIndexChanged += async (_, _) => await ReloadAsync();
            TradeChrome.AddField(bar, "Show", _show);
        }
        else
        {
            AddSearch(bar);
        }
        AddButton(bar, "Refresh", ReloadAsync, primary: true);
        AddButton(bar, "Export", ExportAsync);
        if (_screen.Key == "BizPendingOrders")
        {
            AddButton(bar, "Close order", async () =>
            {
                if (SelectedRow() is not { } row || !CanWrite()) return;
                await AppServices.TradeRepository.CloseOrderAsync(RowId(row));
                await ReloadAsync();
            }, write: true);
        }
    }

    /// <summary>Shop kind, kept with the shop settings.</summary>
    private void BuildBusinessType()
    {
        var bar = Bar();
        var type = Picker(220);
        type.Items.AddRange(new object[] { "Supermarket", "Grocery", "Wholesaler", "Distributor" });
        TradeChrome.AddField(bar, "Business type", type);
        AddButton(bar, "Save", async () =>
        {
            if (!CanWrite()) return;
            // No selection is rejected, which also covers a saved value that matches none of the
            // four choices.
            if (type.SelectedItem == null) { TradeInput.Reject(this, "Select the business type.", type); return; }
            await AppServices.AppSettingsRepository.SetValueAsync("BusinessType", type.SelectedItem.ToString()!);
            MessageBox.Show(this, "Business type saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }, write: true, primary: true);
        _loadLists = async () =>
        {
            var saved = await AppServices.AppSettingsRepository.GetValueAsync("BusinessType");
            // A missing or unknown saved value leaves the picker blank.
            type.SelectedItem = type.Items.Contains(saved ?? "") ? saved : null;
        };
        // This screen only edits a setting, so the grid is hidden, though ReloadAsync still runs
        // on Load.
        _grid.Visible = false;
    }

    /// <summary>Customers with their dues; credit limit and days are edited in the grid and saved together.</summary>
    private void BuildCreditLimits()
    {
        var bar = Bar();
        AddSearch(bar);
        AddButton(bar, "Refresh", ReloadAsync);
        AddButton(bar, "Save", async () =>
        {
            if (!CanWrite()) return;
            // EndEdit commits a cell still being edited, so its row counts as Modified below.
            _grid.EndEdit();
            if (_grid.DataSource is not DataTable table) return;
            // Rows are saved one at a time. A bad row stops the loop, leaving the rows before it
            // saved and the rows after it unsaved until the next Save.
            foreach (var row in table.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Modified).ToList())
            {
                // The limit is parsed with the current culture and the days as an invariant
                // integer. Values such as "abc", "-1" or "2.5" days are rejected.
                if (!decimal.TryParse(Str(row, "CreditLimit"), NumberStyles.Number, CultureInfo.CurrentCulture, out var limit) || limit < 0
                    || !int.TryParse(Str(row, "CreditDays"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) || days < 0)
                {
                    TradeInput.Reject(this, $"Credit limit and days for \"{Str(row, "Name")}\" must be numbers of zero or more.");
                    return;
                }
                await AppServices.TradeRepository.SaveCreditAsync(RowId(row), limit, days);
            }
            await ReloadAsync();
            MessageBox.Show(this, "Credit limits saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }, write: true, primary: true);
        // The grid is made editable, and after every binding all columns except CreditLimit and
        // CreditDays are locked again, because rebinding recreates the columns.
        _grid.ReadOnly = false;
        _grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewColumn col in _grid.Columns)
                col.ReadOnly = col.Name is not ("CreditLimit" or "CreditDays");
        };
    }

    /// <summary>Month the accounts year starts and the date the books are locked up to.</summary>
    private void BuildFinancialYear()
    {
        var bar = Bar();
        var month = Picker(140);
        // MonthNames has 13 entries, the last one empty, so Take(12) keeps only real months.
        month.Items.AddRange(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).Cast<object>().ToArray());
        var locked = new CheckBox { Text = "Lock books up to", AutoSize = true, Margin = new Padding(0, 10, 6, 8) };
        var lockDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130 };
        TradeChrome.AddField(bar, "Year starts in", month);
        bar.Controls.Add(locked);
        TradeChrome.AddField(bar, "Date", lockDate);
        AddButton(bar, "Save", async () =>
        {
            if (!CanWrite()) return;
            // The month is stored as 1 to 12, so April at index 3 is saved as "4".
            await AppServices.AppSettingsRepository.SetValueAsync("FinancialYearStartMonth", (month.SelectedIndex + 1).ToString(CultureInfo.InvariantCulture));
            await AppServices.AppSettingsRepository.SetValueAsync("BooksLockedUntil",
                locked.Checked ? lockDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            MessageBox.Show(this, "Financial year saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }, write: true, primary: true);
        _loadLists = async () =>
        {
            var start = await AppServices.AppSettingsRepository.GetValueAsync("FinancialYearStartMonth");
            // A missing or out-of-range stored value selects index 3, April.
            month.SelectedIndex = int.TryParse(start, out var m) && m is >= 1 and <= 12 ? m - 1 : 3;
            var until = await AppServices.AppSettingsRepository.GetValueAsync("BooksLockedUntil");
            // The lock counts as set only when the stored text parses to a date after year 1.
            // Parsing uses the current culture, while saving writes yyyy-MM-dd.
            locked.Checked = DateTime.TryParse(until, out var d) && d.Year > 1;
            if (locked.Checked) lockDate.Value = d;
        };
        _grid.Visible = false;
    }

    /// <summary>Weight times rate per kg; a scale barcode gives the item code and then the weight in grams (last five digits).</summary>
    private void BuildLooseScale()
    {
        // This screen only calculates and saves nothing, so the grid is hidden.
        var bar = Bar();
        var barcode = new TextBox { Width = 200, MaxLength = 30 };
        var weight = Amount(3, 10000);
        var rate = Amount();
        var item = new Label { AutoSize = true, Margin = new Padding(0, 10, 6, 8) };
        TradeChrome.AddField(bar, "Scale barcode", barcode);
        TradeChrome.AddField(bar, "Weight (kg)", weight);
        TradeChrome.AddField(bar, "Rate per kg", rate);
        bar.Controls.Add(item);
        barcode.Leave += async (_, _) =>
        {
            var code = barcode.Text.Trim();
            // Only all-digit codes longer than five characters are read. For "1234500750", the
            // last five digits "00750" give 750 g, which is 0.750 kg, and "12345" is looked up as
            // the item code.
            if (code.Length <= 5 || !code.All(char.IsDigit)) return;
            // The weight is capped at the box maximum so setting Value does not go beyond it.
            weight.Value = Math.Min(weight.Maximum, int.Parse(code[^5..], CultureInfo.InvariantCulture) / 1000m);
            var product = await AppServices.ProductRepository.GetByItemCodeAsync(code[..^5]);
            item.Text = product?.ProductName ?? "No product with item code " + code[..^5];
            if (product != null) rate.Value = Math.Min(rate.Maximum, product.SellingPrice);
        };
        AddButton(bar, "Calculate", () =>
        {
            // Both values must be above zero. For example 0.750 kg at 120.00 per kg shows a total
            // of 90.00.
            if (TradeInput.TryAmount(this, weight, "Weight", allowZero: false) && TradeInput.TryAmount(this, rate, "Rate", allowZero: false))
                MessageBox.Show(this, $"{weight.Value:0.000} kg × {rate.Value:N2} = {weight.Value * rate.Value:N2}", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Task.CompletedTask;
        }, primary: true);
        _grid.Visible = false;
    }

    /// <summary>Counts of notes and coins for the shift; the counted cash is saved as a ShiftClose voucher.</summary>
    private void BuildShiftClose()
    {
        var bar = Bar();
        // One count box is made per denomination, in array order, so counts[i] always pairs with
        // Denominations[i].
        var counts = Denominations.Select(d =>
        {
            var box = Amount(0, 100000);
            box.Width = 80;
            TradeChrome.AddField(bar, "₹" + d + " ×", box);
            return box;
        }).ToArray();
        var total = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Margin = new Padding(0, 10, 14, 8), Text = "Counted 0.00" };
        // For example, 3 notes of 500 and 4 of 10 count 1500 + 40 = 1540.
        decimal Counted() => counts.Select((c, i) => c.Value * Denominations[i]).Sum();
        foreach (var c in counts)
            c.ValueChanged += (_, _) => total.Text = "Counted " + Counted().ToString("N2");
        var form = Bar();
        var notes = new TextBox { Width = 320, MaxLength = 500 };
        form.Controls.Add(total);
        TradeChrome.AddField(form, "Notes", notes);
        AddButton(form, "Save", async () =>
        {
            if (!CanWrite()) return;
            var counted = Counted();
            // A zero total is rejected and focus is sent to the first count box.
            if (counted <= 0) { TradeInput.Reject(this, "Enter the count of notes and coins.", counts[0]); return; }
            // Only non-zero counts appear, as in "500x3 10x4", and any notes follow after " - ".
            var tally = string.Join(" ", counts.Select((c, i) => (c.Value, d: Denominations[i])).Where(x => x.Value > 0).Select(x => $"{x.d}x{x.Value:0}"));
            // The voucher is dated today and carries only the kind, notes and counted total; no
            // party id is set.
            await AppServices.TradeRepository.SaveDocumentAsync(new TradeDocSave
            {
                DocType = "ShiftClose",
                DocDate = DateTime.Today,
                PartyKind = "Party",
                Notes = notes.Text.Trim().Length == 0 ? tally : tally + " - " + notes.Text.Trim(),
                TotalAmount = counted
            });
            // The counts are reset after saving, which also brings the running total label back to
            // 0.00.
            foreach (var c in counts) c.Value = 0;
            notes.Clear();
            await ReloadAsync();
        }, write: true, primary: true);

        // The date bar below the count fields filters the list of saved shift closes.
        var list = Bar();
        AddDates(list);
        AddButton(list, "Refresh", ReloadAsync);
    }

    /// <summary>Receives one batch of a product: batch number, expiry and quantity (added to the product's stock).</summary>
    private void BuildBatch()
    {
        var form = Bar();
        var product = Picker();
        var batch = new TextBox { Width = 160, MaxLength = 100 };
        var expiry = new TextBox { Width = 130, MaxLength = 10 };
        var qty = Amount(3, 100000);
        TradeChrome.AddField(form, "Product", product);
        TradeChrome.AddField(form, "Batch", batch);
        TradeChrome.AddField(form, "Expiry (yyyy-MM-dd)", expiry);
        TradeChrome.AddField(form, "Qty", qty);
        AddButton(form, "Save", async () =>
        {
            if (!CanWrite()) return;
            if (product.SelectedItem is not Item p) { TradeInput.Reject(this, "Select a product.", product); return; }
            if (!TradeInput.TryRequired(this, batch, "Batch number", out var batchNo, 100)) return;
            // The expiry is required here, unlike scheme dates, and its validated form is what
            // gets saved.
            if (!TradeInput.TryDateText(this, expiry, "Expiry date", out var expiryIso, required: true)) return;
            if (!TradeInput.TryAmount(this, qty, "Quantity", allowZero: false)) return;
            await AppServices.TradeRepository.SaveBatchAsync(p.Id, batchNo, expiryIso, qty.Value);
            batch.Clear();
            expiry.Clear();
            // The product selection is kept so further batches of the same product can be entered
            // straight away.
            qty.Value = 0;
            await ReloadAsync();
        }, write: true, primary: true);
        _loadLists = async () => Fill(product, (await AppServices.TradeRepository.ProductsAsync()).Select(p => (p.Id, p.Name)));

        var list = Bar();
        AddSearch(list);
        AddButton(list, "Refresh", ReloadAsync);
    }

    /// <summary>
    /// ToString returns Name so combo boxes display it, while the save actions and Filter read Id
    /// from the selected item.
    /// </summary>
    private sealed record Item(int Id, string Name)
    {
        public override string ToString() => Name;
    }
}
