/*
 * Reads the billing screen's settings from the app settings repository into form fields, then
 * pushes them onto every open billing tab: grid column visibility, the search-box or in-grid
 * product entry mode, custom columns, and GST and share options. Grid column layout is applied in
 * one guarded pass using the shared _billingColWidths map. That pass records the time it finished,
 * and the resize handler ignores user resizes for 800 ms afterwards, so widths the code sets
 * itself are not captured back. User resizes are copied into the map and saved after a 450 ms
 * quiet period. When widths change from the settings side, the visibility flags and widths are
 * reloaded and laid out again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Flags read with == "1" are off when the key is missing or null, while flags read with != "0"
    /// are on unless the key is explicitly "0". Each key is awaited in turn, so every field is set
    /// before the tab grids are touched at the end.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        // Awaited before any key is read, so whatever it writes is seen by the reads in this same
        // load.
        await LegacyPrintUnitMigration.TryMigrateFromSingleFlagAsync();

        var v = await AppServices.AppSettingsRepository.GetValueAsync("AllowMRPChangeInBilling");
        _allowMRPChange = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("AllowSellingPriceChangeInBilling");
        _allowSellingPriceChange = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowPurchasePriceInBilling");
        _showPurchasePriceInBilling = v == "1";
        // The balance flag comes through the print settings helper rather than a direct key read,
        // and it drives _printDueAmountInBill.
        bool printBalanceOnBill = await BillPrintSettingsHelper.GetPrintPaidBalanceOnBillAsync(AppServices.AppSettingsRepository);
        _printDueAmountInBill = printBalanceOnBill;
        v = await AppServices.AppSettingsRepository.GetValueAsync("RoundOffBillAmount");
        _roundOffAmount = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShopName");
        _shopName = v ?? "";
        // A name that is null, empty or only spaces falls back to the built-in store name, so the
        // bill header always has text.
        if (string.IsNullOrWhiteSpace(_shopName)) _shopName = "My Billing Store";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShopAddress");
        _shopAddress = v?.Trim() ?? "";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShopPhone");
        _shopPhone = v?.Trim() ?? "";
        v = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsRedeemPerRupee");
        // Zero, negative or unparseable values fall back to 100. For example "0" gives 100 and
        // "50" gives 50. decimal.TryParse here uses the current culture.
        _rewardPointsRedeemPerRupee = decimal.TryParse(v, out var rr) && rr > 0 ? rr : 100m;
        v = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsMaxRedeemPercent");
        _rewardMaxRedeemPercent = decimal.TryParse(v, out var rp) && rp > 0 ? rp : 100m;
        v = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsPerHundred");
        // Unparseable values give 1 and negative values give 0, while zero is kept as stored. For
        // example "-2" gives 0 and "abc" gives 1.
        _rewardPointsPerHundred = decimal.TryParse(v, out var rg) ? (rg < 0 ? 0m : rg) : 1m;
        v = await AppServices.AppSettingsRepository.GetValueAsync("RewardAmountFor100Points");
        // With no positive stored value, this is derived from the redeem rate above. With the
        // default rate of 100, it becomes 100 × 100 = 10000.
        _rewardAmountFor100Points = decimal.TryParse(v, out var rf) && rf > 0 ? rf :
            (_rewardPointsRedeemPerRupee > 0 ? _rewardPointsRedeemPerRupee * 100 : 1500m);
        v = await AppServices.AppSettingsRepository.GetValueAsync("RewardPointsAwardOnPaidOnly");
        _rewardAwardOnPaidOnly = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("GSTIncludeInCalculations");
        _gstIncludeInCalculations = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("AllowGstModeInclusive");
        _allowGstModeInclusive = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("AllowGstModeExclusive");
        _allowGstModeExclusive = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("AllowGstModeWithoutGst");
        _allowGstModeWithout = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillingGstCalculationMode");
        // v may be null here; GstCalculationHelper.Parse decides the default mode in that case.
        _defaultGstMode = GstCalculationHelper.Parse(v);
        v = await AppServices.AppSettingsRepository.GetValueAsync("EnableIgst");
        _enableIgstSetting = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("DefaultIgstOnBill");
        _defaultIgstOnBill = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowGSTOnBilling");
        _showGstOnBilling = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowGSTOnInvoice");
        _showGstOnInvoice = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowHSNOnBilling");
        _showHsnOnBilling = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowHSNOnInvoice");
        _showHsnOnInvoice = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("AllowCustomSpecialPriceInBilling");
        _allowCustomSpecialPrice = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowMRPInBillingSpDropdown");
        _showMrpInBillingSpDropdown = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillingSearchSuggestionVisibleRows");
        // The value is clamped to 5..50 whether it comes from the setting or the default constant.
        // For example "3" gives 5, "80" gives 50, and unparseable text uses the default.
        _billingSearchSuggestionVisibleRows = Math.Clamp(int.TryParse(v, out var billSuggRows) ? billSuggRows : DefaultBillingSearchSuggestionVisibleRows, 5, 50);
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowBillingSearchBox");
        _showBillingSearchBox = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("AllowBillOnlyProducts");
        _allowBillOnlyProducts = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillOnlyNameTabFocusesMrp");
        _billOnlyNameTabToMrp = v == "1";
        // Called only after both bill-only flags are read, since the entry mode depends on them.
        ApplyProductNameEntryMode();
        if (_billOnlyChip != null) _billOnlyChip.Visible = _allowBillOnlyProducts;
        // The old values are kept so open tabs are refreshed only when the share mode or the
        // WhatsApp flag actually changes.
        var previousShareMode = _billShareMode;
        var previousShowWhatsApp = _showWhatsAppButton;
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillShareMode");
        // Only null or empty falls back to "Print"; a whitespace-only value is kept as is.
        _billShareMode = string.IsNullOrEmpty(v) ? "Print" : v;
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowWhatsAppInBilling");
        _showWhatsAppButton = v != "0";
        if (previousShareMode != _billShareMode || previousShowWhatsApp != _showWhatsAppButton)
            ApplyShareModeToOpenTabs();
        v = await AppServices.AppSettingsRepository.GetValueAsync("UseCustomTaxInvoice");
        _useCustomTaxInvoice = v == "1";
        // Template settings load after UseCustomTaxInvoice is read.
        await LoadInvoiceTemplateSettingsAsync();
        // Custom column definitions must be loaded before EnsureCustomBillingColumns checks which
        // ones are shown.
        await BillingCustomColumns.EnsureLoadedAsync();
        ApplyCustomColumnsToOpenGrids();
        v = await AppServices.AppSettingsRepository.GetValueAsync("InvoiceDueDays");
        // The value is clamped to 1..365 days, so "0" gives 1 and "500" gives 365. Unparseable
        // text gives 30.
        _invoiceDueDays = int.TryParse(v, out var idd) ? Math.Clamp(idd, 1, 365) : 30;
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShopLogoPath");
        _shopLogoPath = v?.Trim() ?? "";
        // The local logo file is used only when the setting is blank and the file exists on disk;
        // otherwise the path stays empty.
        if (string.IsNullOrWhiteSpace(_shopLogoPath) && File.Exists(LocalDataPaths.ShopLogoPath))
            _shopLogoPath = LocalDataPaths.ShopLogoPath;
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShopQrCodePath");
        _shopQrCodePath = v?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(_shopQrCodePath) && File.Exists(LocalDataPaths.ShopQrCodePath))
            _shopQrCodePath = LocalDataPaths.ShopQrCodePath;
        v = await AppServices.AppSettingsRepository.GetValueAsync("PrintShopLogoOnBill");
        _printShopLogoOnBill = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("PrintShopQrOnBill");
        _printShopQrOnBill = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ThermalLogoScalePercent");
        // Scale is a percentage clamped to 10..300. For example "5" gives 10; unparseable text
        // gives 100.
        _thermalLogoScalePercent = int.TryParse(v, out var tsp) ? Math.Clamp(tsp, 10, 300) : 100;
        v = await AppServices.AppSettingsRepository.GetValueAsync("ThermalQrScalePercent");
        _thermalQrScalePercent = int.TryParse(v, out var qsp) ? Math.Clamp(qsp, 10, 300) : 100;
        v = await AppServices.AppSettingsRepository.GetValueAsync("ThermalTotalPayableLabelFontPt");
        // Parsed with the invariant culture, so "10.5" reads the same under any locale. The result
        // is clamped to 6..24 pt, with 9 pt when unparseable.
        _thermalTotalPayableLabelFontPt = float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var tlp) ? Math.Clamp(tlp, 6f, 24f) : 9f;
        v = await AppServices.AppSettingsRepository.GetValueAsync("ThermalTotalPayableAmountFontPt");
        _thermalTotalPayableAmountFontPt = float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var tap) ? Math.Clamp(tap, 6f, 24f) : 9f;
        v = await AppServices.AppSettingsRepository.GetValueAsync("UseGeneratedUpiQrOnBill");
        _useGeneratedUpiQrOnBill = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("UpiQrIncludePayableAmount");
        _upiQrIncludePayableAmount = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("UpiId");
        _upiId = v?.Trim() ?? "";
        v = await AppServices.AppSettingsRepository.GetValueAsync("UpiPayeeName");
        _upiPayeeName = v?.Trim() ?? "";
        v = await AppServices.AppSettingsRepository.GetValueAsync("PrintUnitOnBillingGrid");
        _printUnitOnBillingGrid = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowStockInBillingGrid");
        _showStockInBillingGrid = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowItemCodeInBillingGrid");
        _showItemCodeInBillingGrid = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowEnglishNameInBillingGrid");
        _showEnglishNameInBillingGrid = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowTamilNameInBillingGrid");
        _showTamilNameInBillingGrid = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillingAddExactBarcodeMatchDirect");
        _addExactBarcodeMatchDirect = v != "0";
        // These widths are what ApplyBillingGridColumnLayout applies in the deferred per-tab
        // layout below.
        _billingColWidths = await BillingGridColumnSettings.LoadWidthsAsync();
        v = await AppServices.AppSettingsRepository.GetValueAsync("PrintUnitOnReceiptPreview");
        _printUnitOnReceiptPreview = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("PrintUnitOnBillPrint");
        _printUnitOnBillPrint = v == "1";
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowName");
        _billingCustomerShowName = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowBlock");
        _billingCustomerShowBlock = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowMobile");
        _billingCustomerShowMobile = v != "0";
        // If all three customer fields were turned off, all three are restored, so the customer
        // selector always shows something.
        if (!_billingCustomerShowName && !_billingCustomerShowBlock && !_billingCustomerShowMobile)
        {
            _billingCustomerShowName = true;
            _billingCustomerShowBlock = true;
            _billingCustomerShowMobile = true;
        }
        v = await AppServices.AppSettingsRepository.GetValueAsync("PrintCustomerDetailsOnBill");
        // When this key is blank, the raw stored BillingCustomerShowName value decides. That value
        // is read again from the repository, not taken from the field that may have been forced on
        // above.
        _printCustomerDetailsOnBill = string.IsNullOrWhiteSpace(v)
            ? await AppServices.AppSettingsRepository.GetValueAsync("BillingCustomerShowName") != "0"
            : v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ShowCustomerPriorBalancePopup");
        _showCustomerPriorBalancePopup = v != "0";
        v = await AppServices.AppSettingsRepository.GetValueAsync("SignatureImagePath");
        _signatureImagePath = v?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(_signatureImagePath) && File.Exists(LocalDataPaths.SignaturePath))
            _signatureImagePath = LocalDataPaths.SignaturePath;
        v = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankName");
        _profileBankName = v?.Trim() ?? "";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankIfsc");
        _profileBankIfsc = v?.Trim() ?? "";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankAccount");
        _profileBankAccount = v?.Trim() ?? "";
        v = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankHolderName");
        _profileBankHolder = v?.Trim() ?? "";

        // Each of these toolbar buttons goes through ParkBillingToolbarButton after the share and
        // print flags above have been loaded.
        ParkBillingToolbarButton(btnWhatsApp);
        ParkBillingToolbarButton(btnPrintIcon);
        ParkBillingToolbarButton(btnViewBillIcon);
        ParkBillingToolbarButton(btnDeliveryVanIcon);
        ParkBillingToolbarButton(btnSmsIcon);
        ParkBillingToolbarButton(btnNewBill);
        ParkBillingToolbarButton(btnCloseBill);
        ParkBillingToolbarButton(btnBillHold);
        ParkBillingToolbarButton(btnRecallBills);
        ParkBillingToolbarButton(btnSavePrint);

        // For each tab state, the grid's visibility flags are set right away, while the full
        // column layout is queued through RunOnUiWhenReady.
        foreach (var cfg in _tabStates)
        {
            var grid = cfg.Grid;
            if (grid == null) continue;
            // The column named by SpSelectorMrp is made editable only when it is a text box
            // column.
            if (grid.Columns[SpSelectorMrp] is DataGridViewTextBoxColumn mc)
                mc.ReadOnly = false;
            if (grid.Columns["PurchasePrice"] != null)
            {
                grid.Columns["PurchasePrice"].Visible = _showPurchasePriceInBilling;
                grid.Columns["PurchasePrice"].ReadOnly = false;
            }
            if (grid.Columns["GstCgstPct"] != null)
                grid.Columns["GstCgstPct"].Visible = _showGstOnBilling;
            if (grid.Columns["GstSgstPct"] != null)
                grid.Columns["GstSgstPct"].Visible = _showGstOnBilling;
            if (grid.Columns["HsnCode"] != null)
                grid.Columns["HsnCode"].Visible = _showHsnOnBilling;
            if (grid.Columns["Unit"] != null)
                grid.Columns["Unit"].Visible = _printUnitOnBillingGrid;
            if (grid.Columns["Stock"] != null)
                grid.Columns["Stock"].Visible = _showStockInBillingGrid;
            if (grid.Columns["ItemCode"] != null)
                grid.Columns["ItemCode"].Visible = _showItemCodeInBillingGrid;
            // The lambda captures this iteration's grid, so each queued layout targets its own
            // tab.
            var gridToLayout = grid;
            RunOnUiWhenReady(() => ApplyBillingGridColumnLayout(gridToLayout));
        }

        // Customer, GST and search-mode presentation is applied last, after every flag it reads
        // has been loaded.
        ApplyCustomerComboPresentationAfterSettingsLoaded();

        ApplyGstSettingsToAllTabs();
        ApplyBillingSearchModeToOpenTabs();
    }

    /// <summary>
    /// Tabs are found through each page's Tag. With the search box on, the search panel is shown at
    /// 104 px, product names are read-only and in-grid search rows are removed. With it off, the
    /// panel collapses to 0 px and product names are typed straight into the grid.
    /// </summary>
    private void ApplyBillingSearchModeToOpenTabs()
    {
        foreach (TabPage page in tabsBilling.TabPages)
        {
            var cfg = page.Tag as BillingTabState;
            var grid = cfg?.Grid;
            if (cfg == null || grid == null) continue;
            var host = cfg.SearchPanel;
            if (_showBillingSearchBox)
            {
                if (host != null)
                {
                    host.Visible = true;
                    host.Height = 104;
                }

                var productNameCol = grid.Columns["ProductName"];
                if (productNameCol != null) productNameCol.ReadOnly = true;
                RemoveBillingSearchRows(grid);
                // Hiding suggestions here clears any in-grid suggestion list left over from
                // grid-entry mode.
                HideGridProductSuggestions(cfg);
                continue;
            }

            if (host != null)
            {
                host.Visible = false;
                host.Height = 0;
            }

            var productCol = grid.Columns["ProductName"];
            if (productCol != null) productCol.ReadOnly = false;
            // EditOnEnter lets the product name cell accept typing as soon as it gets focus.
            grid.EditMode = DataGridViewEditMode.EditOnEnter;

            // GridSearchWired keeps the in-grid search handlers from being attached twice when
            // this runs again after a later settings load.
            if (!cfg.GridSearchWired)
            {
                // Suggestions are hosted in the search panel's parent Panel, or pnlBillingBody
                // when there is none.
                var productHost = (host?.Parent as Panel) ?? pnlBillingBody;
                if (productHost != null)
                {
                    WireGridProductNameSearch(grid, page, cfg, productHost);
                    // The flag is set only after wiring has succeeded, so a tab with no host is
                    // tried again on the next call.
                    cfg.GridSearchWired = true;
                }
            }
            // Grid-entry mode needs the billing search row present, and this call guarantees it.
            EnsureBillingSearchRow(grid);
        }
    }

    /// <summary>
    /// The grid is found as the first DataGridView directly inside a Panel on the tab page. Tabs
    /// laid out differently are skipped.
    /// </summary>
    private void ApplyCustomColumnsToOpenGrids()
    {
        foreach (TabPage page in tabsBilling.TabPages)
        {
            var grid = page.Controls
                .OfType<Panel>()
                .SelectMany(p => p.Controls.OfType<DataGridView>())
                .FirstOrDefault();
            if (grid == null) continue;
            EnsureCustomBillingColumns(grid);
            ApplyBillingGridColumnLayout(grid);
        }
    }

    /// <summary>
    /// Works in three passes: custom columns no longer shown are removed, shown ones are added or
    /// relabelled, and the shown cells on existing item rows are made editable. Because of the
    /// ordinal HashSet, ids match case-sensitively.
    /// </summary>
    private static void EnsureCustomBillingColumns(DataGridView grid)
    {
        var shown = new HashSet<string>(
            BillingCustomColumns.All.Where(c => BillingCustomColumns.IsShown(c.Id)).Select(c => c.Id),
            StringComparer.Ordinal);

        // Remove custom columns that are no longer shown
        for (int i = grid.Columns.Count - 1; i >= 0; i--)
        {
            // The loop walks from the last index down, so RemoveAt never shifts a column that has
            // not yet been checked.
            var name = grid.Columns[i].Name;
            if (BillingCustomColumns.IsCustom(name) && !shown.Contains(name))
                grid.Columns.RemoveAt(i);
        }

        // Add / update shown custom columns
        foreach (var col in BillingCustomColumns.All.Where(c => shown.Contains(c.Id)))
        {
            // For an existing column only the header text is updated, so its width and position
            // are kept.
            if (grid.Columns.Contains(col.Id))
            {
                grid.Columns[col.Id].HeaderText = col.Label;
                continue;
            }

            // New custom columns start 110 px wide and unsortable. They are appended at the end,
            // and ApplyBillingGridDisplayOrder may move them later.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = col.Id,
                HeaderText = col.Label,
                Width = 110,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        // Make sure existing rows get editable cells for new columns
        foreach (DataGridViewRow row in grid.Rows)
        {
            // The placeholder new row and billing search rows never get editable custom cells.
            if (row.IsNewRow || IsBillingSearchRow(row)) continue;
            foreach (var id in shown)
            {
                if (!grid.Columns.Contains(id)) continue;
                // Both the column and the cell are unlocked, because a cell-level ReadOnly set
                // earlier would otherwise stay in force.
                grid.Columns[id].ReadOnly = false;
                row.Cells[id].ReadOnly = false;
            }
        }
    }

    /// <summary>
    /// _applyingBillingGridColumnLayout stops re-entry, for example when resize events fire during
    /// this pass. Layout is suspended so the many width changes cause a single relayout.
    /// </summary>
    private void ApplyBillingGridColumnLayout(DataGridView grid)
    {
        if (grid.Columns.Count == 0) return;
        if (_applyingBillingGridColumnLayout || grid.IsDisposed) return;
        _applyingBillingGridColumnLayout = true;
        grid.SuspendLayout();
        try
        {
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            EnsureBillingGridStockColumn(grid);
            ApplyBillingGridDisplayOrder(grid);

            foreach (var spec in BillingGridColumnSettings.Columns)
            {
                if (!grid.Columns.Contains(spec.Key)) continue;
                var col = grid.Columns[spec.Key];
                var saved = BillingGridColumnSettings.GetWidth(_billingColWidths, spec.Key);
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                // The minimum is the spec's default minimum, lowered to the saved width but never
                // below 30. The width is then at least that minimum. For example, with
                // DefaultMinWidth 80, a saved 200 gives min 80 and width 200, a saved 50 gives min
                // 50 and width 50, and a saved 20 gives min 30 and width 30.
                col.MinimumWidth = Math.Min(spec.DefaultMinWidth, Math.Max(30, saved));
                col.Width = Math.Max(col.MinimumWidth, saved);
                // FillWeight follows the width, so the column proportions stay the same if a fill
                // mode is applied.
                col.FillWeight = col.Width;
                if (col is DataGridViewTextBoxColumn tb && spec.Key == "ProductName")
                    tb.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            }

            // The barcode column is kept at 2 px, so it stays in the grid but takes almost no
            // space.
            if (grid.Columns["Barcode"] is { } barcodeCol)
            {
                barcodeCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                barcodeCol.MinimumWidth = 2;
                barcodeCol.Width = 2;
                barcodeCol.FillWeight = 1f;
            }

            if (grid.Columns["Act"] is { } actCol)
            {
                actCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                actCol.Resizable = DataGridViewTriState.False;
            }

            if (grid.Columns["Stock"] is { } stockCol)
                stockCol.Visible = _showStockInBillingGrid;
            if (grid.Columns["ItemCode"] is { } itemCodeCol)
                itemCodeCol.Visible = _showItemCodeInBillingGrid;
            if (grid.Columns["ProductNameEnglish"] is { } engCol)
                engCol.Visible = _showEnglishNameInBillingGrid;
            // Product name stays visible in grid-entry mode even when the Tamil name flag is off,
            // because that mode types into this column.
            if (grid.Columns["ProductName"] is { } pnCol)
                pnCol.Visible = _showTamilNameInBillingGrid || !_showBillingSearchBox;
        }
        finally
        {
            // Clearing the flag and stamping the time in finally keeps the guard from sticking on
            // an exception. The stamp starts the 800 ms window in which the resize handler ignores
            // events.
            grid.ResumeLayout(performLayout: true);
            _billingColLayoutAppliedUtc = DateTime.UtcNow;
            _applyingBillingGridColumnLayout = false;
        }
    }

    /// <summary>
    /// Only visible columns at least as wide as their default minimum are captured, and widths are
    /// capped at 600. For example, a column dragged to 750 is stored as 600. A hidden column keeps
    /// its previously saved width.
    /// </summary>
    private void CaptureBillingGridColumnWidthsFromGrid(DataGridView grid)
    {
        foreach (var spec in BillingGridColumnSettings.Columns)
        {
            if (!grid.Columns.Contains(spec.Key)) continue;
            var col = grid.Columns[spec.Key];
            if (!col.Visible) continue;
            if (col.Width < spec.DefaultMinWidth) continue;
            _billingColWidths[spec.Key] = Math.Clamp(col.Width, spec.DefaultMinWidth, 600);
        }
    }

    /// <summary>
    /// Resizes inside a layout pass, before the handle exists, or within 800 ms of a layout are
    /// ignored. The same checks run again inside the deferred action, because a layout may start
    /// before it runs.
    /// </summary>
    private void OnBillingGridColumnResizedByUser(DataGridView grid)
    {
        if (_applyingBillingGridColumnLayout || grid.IsDisposed) return;
        if (!grid.IsHandleCreated) return;
        if ((DateTime.UtcNow - _billingColLayoutAppliedUtc).TotalMilliseconds < 800) return;
        Action captureAndSave = () =>
        {
            if (_applyingBillingGridColumnLayout || grid.IsDisposed) return;
            if (!grid.IsHandleCreated) return;
            if ((DateTime.UtcNow - _billingColLayoutAppliedUtc).TotalMilliseconds < 800) return;
            CaptureBillingGridColumnWidthsFromGrid(grid);
            ScheduleBillingGridColumnWidthsSave();
        };
        // Calls from another thread are marshalled with BeginInvoke. Calls on the UI thread go
        // through RunOnUiWhenReady.
        if (grid.InvokeRequired)
        {
            grid.BeginInvoke(captureAndSave);
            return;
        }
        RunOnUiWhenReady(captureAndSave);
    }

    /// <summary>
    /// The reload runs on the UI thread as fire-and-forget; its own try/catch logs any failure.
    /// </summary>
    private void BillingGridColumnSettings_WidthsChangedFromSettings(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        RunOnUiWhenReady(() => _ = ReloadBillingColumnWidthsFromSettingsAsync());
    }

    /// <summary>
    /// Only the four grid visibility flags and the widths are reread, not the full settings, and
    /// each open, undisposed grid is then laid out again.
    /// </summary>
    private async Task ReloadBillingColumnWidthsFromSettingsAsync()
    {
        try
        {
            var showStock = await AppServices.AppSettingsRepository.GetValueAsync("ShowStockInBillingGrid");
            _showStockInBillingGrid = showStock == "1";
            var showItemCode = await AppServices.AppSettingsRepository.GetValueAsync("ShowItemCodeInBillingGrid");
            _showItemCodeInBillingGrid = showItemCode == "1";
            var showEng = await AppServices.AppSettingsRepository.GetValueAsync("ShowEnglishNameInBillingGrid");
            _showEnglishNameInBillingGrid = showEng == "1";
            var showTamil = await AppServices.AppSettingsRepository.GetValueAsync("ShowTamilNameInBillingGrid");
            _showTamilNameInBillingGrid = showTamil != "0";
            _billingColWidths = await BillingGridColumnSettings.LoadWidthsAsync();
            foreach (var state in _tabStates)
            {
                if (state.Grid is { IsDisposed: false } grid)
                    ApplyBillingGridColumnLayout(grid);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("Could not apply billing grid column widths from settings. " + ex.Message);
        }
    }

    /// <summary>
    /// A debounce: the timer is created once at 450 ms. Removing the handler before adding it
    /// leaves exactly one subscription. Stop then Start restarts the countdown, so a burst of
    /// resizes saves only once, 450 ms after the last one.
    /// </summary>
    private void ScheduleBillingGridColumnWidthsSave()
    {
        _billingColWidthSaveTimer ??= new System.Windows.Forms.Timer
        {
            Interval = 450
        };
        _billingColWidthSaveTimer.Tick -= BillingColWidthSaveTimer_Tick;
        _billingColWidthSaveTimer.Tick += BillingColWidthSaveTimer_Tick;
        _billingColWidthSaveTimer.Stop();
        _billingColWidthSaveTimer.Start();
    }

    /// <summary>
    /// The timer is stopped first so it fires once per burst. Because this is an async void event
    /// handler, the catch keeps a save failure from escaping as an unhandled exception; it is
    /// logged instead.
    /// </summary>
    private async void BillingColWidthSaveTimer_Tick(object? sender, EventArgs e)
    {
        _billingColWidthSaveTimer?.Stop();
        try
        {
            await BillingGridColumnSettings.SaveWidthsAsync(_billingColWidths);
            // Other listeners are notified only after the save completes, so they read the new
            // widths.
            BillingGridColumnSettings.NotifyWidthsChangedFromBilling();
        }
        catch (Exception ex)
        {
            Logger.Warning("Could not save billing grid column widths. " + ex.Message);
        }
    }
}
