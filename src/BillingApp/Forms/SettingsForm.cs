/*
 * Builds a tabbed settings screen in which each helper (Check, Number, TextSetting, Choice,
 * Printer) adds a control to the current page and registers a Setting. A Setting holds the key, a
 * loader that puts a stored string into the control and a reader that turns the control back into
 * a string. On Load, the server bill designs are appended first; then each Setting is filled from
 * the settings repository and its read-back value is remembered. Save writes only settings whose
 * value changed, sends the reward amount through RewardPointsForm, then raises
 * NavigationSettingsSaved and notifies both grid column classes. Page must run before any row
 * helper, because rows go onto the last page created.
 */
using System.Drawing.Printing;
using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Settings: the shop options that billing, printing, the product and trade screens, the main menu and the
/// Tanglish typing read from <see cref="AppServices.AppSettingsRepository"/>, one control per setting key.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>Raised after settings are saved, so the main window applies the home screen and menu choices.</summary>
    public static event EventHandler? NavigationSettingsSaved;

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly Button _btnSave = new() { Text = "Save settings", Width = 160, Height = 38 };
    /// <summary>
    /// One entry per registration, kept in registration order; load and save both walk it in that
    /// order.
    /// </summary>
    private readonly List<Setting> _settings = new();
    /// <summary>
    /// Kept so that design names fetched from the server can be appended after construction.
    /// </summary>
    private readonly ComboBox _billDesign;
    /// <summary>
    /// The page Row adds to. Each Page call replaces it, so settings land on the most recently
    /// created tab.
    /// </summary>
    private TableLayoutPanel _page = null!;
    /// <summary>
    /// Guards Save. Before loading finishes, every Loaded is "" while a check box reads "0" or "1",
    /// so an early save would write defaults over the stored values.
    /// </summary>
    private bool _settingsLoaded;

    /// <summary>
    /// Loaded is the control's value read back right after loading, not the raw stored string. A
    /// stored "yes" on a default-off check loads as unchecked and reads back "0", so it counts as
    /// unchanged and is not rewritten.
    /// </summary>
    private sealed record Setting(string Key, Action<string> Load, Func<string> Value)
    {
        public string Loaded { get; set; } = "";
    }

    /// <summary>
    /// ToString returns the label, so the combo box displays the label while SelectedItem carries
    /// the stored value.
    /// </summary>
    private sealed record Option(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    public SettingsForm()
    {
        Text = "Settings";
        Width = 980;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        // Each Page call starts a new tab; every helper call after it, up to the next Page, adds a
        // row to that tab in call order.
        Page("Navigation");
        Choice("HomeScreen", "Screen on sign-in", "Dashboard",
            ("Dashboard", "Dashboard"), ("Billing", "New bill"), ("Customers", "Customers"), ("Products", "Products"), ("BillList", "Bill list"));
        Choice("NavigationStyle", "Menu", "LeftMenu", ("LeftMenu", "Left menu"), ("MenuBar", "Menu bar"));
        Check("ShowDashboard", "Show the dashboard in the menu", defaultOn: true);

        Page("Shop");
        TextSetting("ProfileCashierName", "Cashier name on bills");
        Check(BillingApp.Repositories.ProductRepository.PurchaseAddsStockForUnlimitedKey, "A purchase bill adds stock to products with unlimited stock");
        Check("ProductBarcodeEditable", "Barcode can be typed on the product screen", defaultOn: true);
        Choice("ProductListBarcodeDisplayMode", "Barcode in the product list", "Image", ("Image", "Barcode picture"), ("Number", "Barcode number"));
        Check("ShowGSTOnProductScreen", "Show GST on the product screen");
        Check("ShowHSNOnProductScreen", "Show HSN on the product screen");

        Page("Billing");
        Check("AllowMRPChangeInBilling", "MRP can be changed on a bill");
        Check("AllowSellingPriceChangeInBilling", "Selling price can be changed on a bill");
        Check("ShowPurchasePriceInBilling", "Show purchase price in billing");
        Check("RoundOffBillAmount", "Round off the bill amount");
        Check("AllowCustomSpecialPriceInBilling", "A special price can be typed on a bill", defaultOn: true);
        Check("ShowMRPInBillingSpDropdown", "Show MRP in the special price list", defaultOn: true);
        Check("ShowBillingSearchBox", "Show the product search box", defaultOn: true);
        // Arguments are minimum, maximum and fallback: 5 to 50 rows, defaulting to 20.
        Number("BillingSearchSuggestionVisibleRows", "Search suggestions shown", 5, 50, 20);
        Check("BillingAddExactBarcodeMatchDirect", "An exact barcode match is added to the bill at once", defaultOn: true);
        Check("AllowBillOnlyProducts", "Bill-only products (typed on the bill, not in the product list)", defaultOn: true);
        Check("BillOnlyNameTabFocusesMrp", "Tab after a bill-only name goes to MRP");
        Choice("BillShareMode", "After saving a bill", "Print",
            ("Print", "Print"), ("WhatsApp", "WhatsApp"), ("SMS", "SMS"), ("SMS_WhatsApp", "SMS and WhatsApp"),
            ("Print_WhatsApp", "Print and WhatsApp"), ("Print_SMS", "Print and SMS"), ("Print_SMS_WhatsApp", "Print, SMS and WhatsApp"));
        Check("ShowWhatsAppInBilling", "Show the WhatsApp button", defaultOn: true);
        Number("InvoiceDueDays", "Credit bill due in (days)", 1, 365, 30);
        Heading("Customer on billing screen");
        Check("BillingCustomerShowName", "Customer box shows the name", defaultOn: true);
        Check("BillingCustomerShowBlock", "Customer box shows the block", defaultOn: true);
        Check("BillingCustomerShowMobile", "Customer box shows the mobile", defaultOn: true);
        Check("ShowCustomerPriorBalancePopup", "Show the customer's earlier balance when picked", defaultOn: true);
        Check(BillingGridColumnSettings.ShowTamilNameSettingKey, "Billing grid: Tamil / product name column", defaultOn: true);
        Check(BillingGridColumnSettings.ShowEnglishNameSettingKey, "Billing grid: English name column");
        Check(BillingGridColumnSettings.ShowItemCodeSettingKey, "Billing grid: item code column");
        Check(BillingGridColumnSettings.ShowStockSettingKey, "Billing grid: stock column");
        Check("PrintUnitOnBillingGrid", "Billing grid: unit column");
        Check("RewardPointsAwardOnPaidOnly", "Reward points only on the paid amount");
        Number("RewardPointsMaxRedeemPercent", "Reward points pay at most (% of bill)", 1, 100, 100);
        // Unlike every other key, this one is saved through RewardPointsForm.SaveEarnRuleAsync and
        // not the repository.
        Number("RewardAmountFor100Points", "Bill amount that earns 100 reward points (₹)", 100, 1000000, 1500);

        Page("GST");
        Check("GSTIncludeInCalculations", "Bills calculate GST");
        Choice("BillingGstCalculationMode", "GST mode of a new bill", "Inclusive",
            ("Inclusive", "Inclusive (GST inside the price)"), ("Exclusive", "Exclusive (GST added on top)"), ("WithoutGst", "Without GST"));
        Check("AllowGstModeInclusive", "Inclusive mode can be chosen", defaultOn: true);
        Check("AllowGstModeExclusive", "Exclusive mode can be chosen", defaultOn: true);
        Check("AllowGstModeWithoutGst", "Without GST can be chosen", defaultOn: true);
        Check("EnableIgst", "IGST (sales outside the state)");
        Check("DefaultIgstOnBill", "New bills use IGST");
        Check("ShowGSTOnBilling", "Show GST on the billing screen");
        Check("ShowGSTOnInvoice", "Print GST on the invoice");
        Check("ShowHSNOnBilling", "Show HSN on the billing screen");
        Check("ShowHSNOnInvoice", "Print HSN on the invoice");

        Page("Printing");
        Printer("BillingPrinterName", "Bill printer");
        Printer("BarcodePrinterName", "Sticker printer");
        // The empty value is a real option and also the fallback, so a stored design id that
        // matches no offered option selects the shop's default design.
        _billDesign = Choice(BillDesignPrint.SettingKey, "Bill design", "", ("", "Shop's default design"), (DesignTemplateApi.BuiltInInvoiceId, "Built-in bill"));
        Choice(TamilInvoicePrinter.TemplateSettingKey, "Invoice layout", TamilInvoicePrinter.TemplateNew,
            (TamilInvoicePrinter.TemplateNew, "Tamil GST invoice"), (TamilInvoicePrinter.TemplateCurrent, "Earlier layout"));
        Check(TamilInvoicePrinter.PrintBackgroundSettingKey, "Print the invoice background colour", defaultOn: true);
        Check("UseCustomTaxInvoice", "Print the tax invoice layout");
        Check("PrintShopLogoOnBill", "Print the shop logo");
        Check("PrintShopQrOnBill", "Print the shop QR code");
        Check("PrintCustomerDetailsOnBill", "Print the customer details", defaultOn: true);
        Check(BillPrintSettingsHelper.PrintPaidBalanceOnBillKey, "Print the paid amount and balance", defaultOn: true);
        Check("PrintUnitOnBillPrint", "Print the unit on the bill");
        Check("PrintUnitOnReceiptPreview", "Show the unit on the receipt preview");
        Number("ThermalLogoScalePercent", "Receipt logo size (%)", 10, 300, 100);
        Number("ThermalQrScalePercent", "Receipt QR size (%)", 10, 300, 100);
        Number("ThermalTotalPayableLabelFontPt", "Receipt 'Total payable' label (pt)", 6, 24, 9, decimals: 1);
        Number("ThermalTotalPayableAmountFontPt", "Receipt 'Total payable' amount (pt)", 6, 24, 9, decimals: 1);
        Check("UseGeneratedUpiQrOnBill", "Print a UPI QR made from the UPI id");
        Check("UpiQrIncludePayableAmount", "UPI QR holds the amount to pay");
        TextSetting("UpiId", "UPI id");
        TextSetting("UpiPayeeName", "UPI payee name");

        Page("Stickers");
        Choice("StickerCodeType", "Code on the sticker", "Barcode", ("Barcode", "Barcode"), ("QR", "QR code"));
        Check("ShowUnitInBarcodeSticker", "Add the unit after the barcode number");
        // Option values and labels are both the enum names, so the stored string is a name such as
        // "Auto".
        Choice(StickerPrintSettings.KeyPrinterType, "Sticker printer type", nameof(StickerPrinterType.Auto),
            Enum.GetNames(typeof(StickerPrinterType)).Select(n => (n, n)).ToArray());
        Number(StickerPrintSettings.KeyStickersPerRow, "Stickers per row", 1, 4, 3);
        Number(StickerPrintSettings.KeyColumnGapMm, "Gap between stickers (mm)", 0, 20, 0, decimals: 1);
        Number(StickerPrintSettings.KeyRowGapMm, "Gap between rows (mm)", 0, 30, 2, decimals: 1);
        Number(StickerPrintSettings.KeyLeftMarginMm, "Left margin (mm)", 0, 30, 0, decimals: 1);
        // NumericUpDown limits are decimals, hence the cast on the minimum width.
        Number(StickerPrintSettings.KeyPrintableWidthMm, "Printable width (mm)", (decimal)StickerPrintSettings.MinPrintableWidthMm, 120, 72, decimals: 1);
        Choice(StickerPrintSettings.KeyPrinterDpi, "Printer DPI", "203", ("203", "203"), ("300", "300"));

        Page("Language");
        Check(TanglishTextBoxBinder.ProductNameTanglishSettingKey, "Type product names in Tanglish (shown in Tamil)");
        Check("CustomerNameTanglishEnabled", "Type customer names in Tanglish (shown in Tamil)");

        Page("Column widths");
        Heading("Billing grid");
        // Each column's own default minimum width is the lowest value allowed, with 600 as the
        // ceiling.
        foreach (var c in BillingGridColumnSettings.Columns)
            Number(c.SettingKey, c.DisplayName, c.DefaultMinWidth, 600, c.DefaultWidth);
        Heading("Bill list");
        foreach (var c in BillReportGridColumnSettings.Columns)
            Number(c.SettingKey, c.DisplayName, 30, 500, c.DefaultWidth);

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = BillingScreenTheme.PanelCard };
        header.Controls.Add(new Label
        {
            Text = "Settings",
            AutoSize = true,
            Location = new Point(16, 14),
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark
        });
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8) };
        bar.Controls.Add(_btnSave);

        // Tabs are added first and the bar and header after, so the header and bar dock first and
        // the Fill tab control takes what is left.
        Controls.Add(_tabs);
        Controls.Add(bar);
        Controls.Add(header);

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
        ManagementScreenTheme.StylePrimaryButton(_btnSave);

        _btnSave.Click += async (_, _) => await SaveAsync();
        Load += async (_, _) => await LoadSettingsAsync();
    }

    private async Task LoadSettingsAsync()
    {
        // Disables Save when the user lacks write permission; SaveAsync checks the permission
        // again when it runs.
        PermissionService.ApplyWriteUi("Settings", null, _btnSave);
        try
        {
            // Ids are written in invariant culture so they match the stored value text. Any
            // failure here leaves only the two fixed options, and loading continues.
            foreach (var t in (await DesignTemplateApi.MineAsync()).Invoice)
                _billDesign.Items.Add(new Option(t.Id.ToString(CultureInfo.InvariantCulture), t.Name));
        }
        catch
        {
            // The designs live on the DorreVia server; without it only the default and built-in bill are offered.
        }

        foreach (var s in _settings)
        {
            // A missing key becomes "". Each loader maps "" to its own default: a check box goes
            // on or off by defaultOn, a number takes its fallback, a choice takes its fallback
            // option, and text is left empty.
            s.Load((await AppServices.AppSettingsRepository.GetValueAsync(s.Key) ?? "").Trim());
            // Reading back through the control makes Loaded exactly what Save will compare
            // against.
            s.Loaded = s.Value();
        }
        _settingsLoaded = true;
    }

    private async Task SaveAsync()
    {
        if (!_settingsLoaded)
            return;
        if (!PermissionService.EnsureCanWrite("Settings", this))
            return;

        foreach (var s in _settings)
        {
            var value = s.Value();
            // Unchanged settings are skipped, so a save writes only what the user altered.
            if (value == s.Loaded) continue;
            // The value comes from Number's reader in invariant "0" format, for example "1500", so
            // invariant parsing reads it back.
            if (s.Key == "RewardAmountFor100Points")
                await RewardPointsForm.SaveEarnRuleAsync(decimal.Parse(value, CultureInfo.InvariantCulture));
            else
                await AppServices.AppSettingsRepository.SetValueAsync(s.Key, value);
            // Updating Loaded means a second save with no edits writes nothing.
            s.Loaded = value;
        }

        // The event and both width notifications fire on every completed save, even when nothing
        // changed.
        NavigationSettingsSaved?.Invoke(this, EventArgs.Empty);
        BillingGridColumnSettings.NotifyWidthsChangedFromSettings();
        BillReportGridColumnSettings.NotifyWidthsChangedFromSettings();
        MessageBox.Show(this, "Settings saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Page(string title)
    {
        // AutoScroll lets long pages such as Column widths scroll, while the table grows and
        // shrinks with its rows.
        var tab = new TabPage(title) { AutoScroll = true, BackColor = BillingScreenTheme.ContentBack };
        _page = new TableLayoutPanel
        {
            Location = new Point(12, 12),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2
        };
        // Labels get a fixed 300-pixel column; controls get a column sized to their content.
        _page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
        _page.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tab.Controls.Add(_page);
        _tabs.TabPages.Add(tab);
    }

    private void Row(string? label, Control control)
    {
        // The postfix increment returns the old count as the new row's index, so the first row is
        // 0. Each row gets its own auto-size style.
        var r = _page.RowCount++;
        _page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Margin = new Padding(3, 4, 3, 4);
        // Controls without a label (check boxes and headings) carry their own text and span both
        // columns.
        if (label == null)
        {
            _page.Controls.Add(control, 0, r);
            _page.SetColumnSpan(control, 2);
            return;
        }

        _page.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 8, 0) }, 0, r);
        _page.Controls.Add(control, 1, r);
    }

    private void Heading(string text) =>
        Row(null, new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Padding = new Padding(0, 8, 0, 2) });

    /// <summary>A "1"/"0" switch. <paramref name="defaultOn"/>: the reading code treats anything but "0" as on.</summary>
    private void Check(string key, string label, bool defaultOn = false)
    {
        var box = new CheckBox { Name = key, Text = label, AutoSize = true };
        Row(null, box);
        // With defaultOn, only "0" is off, so "" loads checked; without it, only "1" is on. Either
        // way the reader writes "1" or "0".
        _settings.Add(new Setting(key, v => box.Checked = defaultOn ? v != "0" : v == "1", () => box.Checked ? "1" : "0"));
    }

    private void Number(string key, string label, decimal min, decimal max, decimal fallback, int decimals = 0)
    {
        var num = new NumericUpDown { Name = key, Minimum = min, Maximum = max, DecimalPlaces = decimals, Width = 110 };
        Row(label, num);
        // Unparsable or out-of-range values load as the fallback, so a stored 0 stickers per row
        // (range 1–4) loads as 3; assigning an out-of-range Value to a NumericUpDown would throw.
        // Output uses invariant culture with "0" or "0.##", so 2.5 mm is written "2.5" and 2.0 is
        // written "2".
        _settings.Add(new Setting(key,
            v => num.Value = decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= min && d <= max ? d : fallback,
            () => num.Value.ToString(decimals == 0 ? "0" : "0.##", CultureInfo.InvariantCulture)));
    }

    private void TextSetting(string key, string label)
    {
        var box = new TextBox { Name = key, Width = 320 };
        Row(label, box);
        // A stored "0" is shown as empty. The text is trimmed when read back, so surrounding
        // spaces never count as a change.
        _settings.Add(new Setting(key, v => box.Text = v == "0" ? "" : v, () => box.Text.Trim()));
    }

    private ComboBox Choice(string key, string label, string fallback, params (string Value, string Label)[] options)
    {
        var combo = new ComboBox { Name = key, DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        foreach (var (value, text) in options)
            combo.Items.Add(new Option(value, text));
        Row(label, combo);
        _settings.Add(new Setting(key,
            v =>
            {
                var items = combo.Items.Cast<Option>().ToList();
                // Matching ignores case, so a stored "print" selects "Print". Otherwise the
                // fallback option is selected. If neither exists, SelectedItem becomes null and
                // the reader returns the fallback.
                combo.SelectedItem = items.FirstOrDefault(o => o.Value.Equals(v, StringComparison.OrdinalIgnoreCase))
                                     ?? items.FirstOrDefault(o => o.Value == fallback);
            },
            () => (combo.SelectedItem as Option)?.Value ?? fallback));
        return combo;
    }

    /// <summary>A printer of this PC; empty means the Windows default printer.</summary>
    private void Printer(string key, string label)
    {
        // The DropDown style lets a printer name be typed as well as picked from the installed
        // list.
        var combo = new ComboBox { Name = key, DropDownStyle = ComboBoxStyle.DropDown, Width = 320 };
        try
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
                combo.Items.Add(printer);
        }
        catch
        {
            // No printing system on this PC: the name can still be typed.
        }
        Row(label, combo);
        // A stored "0" shows as empty, as in TextSetting, and an empty box is saved as "".
        _settings.Add(new Setting(key, v => combo.Text = v == "0" ? "" : v, () => combo.Text.Trim()));
    }
}
