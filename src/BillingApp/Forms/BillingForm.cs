/*
 * Builds the billing form and holds its state. Most fields are shop, print, GST, reward and grid
 * options, plus the reentrancy flags used by the payment handlers. The constructor creates the
 * extra controls, applies the themes and wires the combo, layout, focus and shutdown events. The
 * settings load is deferred to the Load event, through InitializeBillingAfterSettingsAsync. That
 * method loads the settings, ensures a bill tab exists, opens any pending invoice and then focuses
 * the entry point. NormalizeBillingActionStrip hides the original toolbar buttons off-screen and
 * refills the strip with shortcut chips. The focus helpers post their work with BeginInvoke when
 * they are called off the UI thread or must run after the current message.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System.Data;
using System.Globalization;
using System.Media;
using System.Runtime.InteropServices;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        public BillingForm(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            CreateSmsAndDeliveryIconButtons();
            ConfigureShareToolbarButtons();
            ApplyCustomIconsFromFiles();
            CreateHoldRecallButtons();
            CreateGstBillingControls();
            UITheme.ApplyForm(this);
            ConfigureCustomerCombo();
            ConfigurePaymentModeCombo();
            ConfigureDiscountPaidCombos();
            ConfigureBillingTabChrome();
            // The handler is removed on FormClosed so the static event no longer references the
            // closed form.
            BillingGridColumnSettings.WidthsChangedFromSettings += BillingGridColumnSettings_WidthsChangedFromSettings;
            FormClosed += (_, _) =>
            {
                BillingGridColumnSettings.WidthsChangedFromSettings -= BillingGridColumnSettings_WidthsChangedFromSettings;
            };
            SetupRewardPointsUi();
            ApplyBillingProfessionalTheme();
            // The payment layout is recomputed on layout, on payment-panel, body-panel and form
            // resizes, and once up front. AlignPaymentPanelContent ignores widths under 200 px and
            // calls made while a layout is already being applied.
            pnlPayment.Layout += (_, _) => AlignPaymentPanelContent();
            pnlPayment.SizeChanged += (_, _) => AlignPaymentPanelContent();
            if (pnlBillingBody != null)
                pnlBillingBody.SizeChanged += (_, _) => AlignPaymentPanelContent();
            SizeChanged += (_, _) => AlignPaymentPanelContent();
            SizeChanged += (_, _) => ScheduleBillingFooterLayoutSync();
            // Focus is posted with BeginInvoke so it runs after the Shown handling finishes, when
            // the controls can accept focus.
            Shown += (_, _) =>
            {
                ScheduleBillingFooterLayoutSync();
                RegisterBillingHotKeyFilter();
                var tab = CurrentTabState;
                if (tab != null)
                    BeginInvoke(new Action(() => FocusBillingEntryPoint(tab)));
            };
            AlignPaymentPanelContent();
            ConfigureBillingTabOrder();
            // The async lambda lets the form show while the settings load;
            // InitializeBillingAfterSettingsAsync guards against the form being disposed in the
            // meantime.
            Load += async (_, _) => await InitializeBillingAfterSettingsAsync();
            Deactivate += (_, _) => HideAllGridProductSuggestions();
            // Removes both message filters and stops and disposes the search-focus timer, then
            // nulls it so a later ?. call is a no-op.
            FormClosed += (_, _) =>
            {
                UnregisterGridSuggestionKeyFilter();
                UnregisterBillingHotKeyFilter();
                _focusSearchCellTimer?.Stop();
                _focusSearchCellTimer?.Dispose();
                _focusSearchCellTimer = null;
            };
        }

        private const string BillingSearchRowTag = "BillingSearchRow";
        private const string SpSelectorMrp = "MRP";
        private const string SpSelectorCustom = "Custom";
        private const string SpKeyMrp = "mrp";
        private const string SpKeyCustom = "custom";
        private const int ProductSearchSuggestionRowHeight = 38;
        private const int DefaultBillingSearchSuggestionVisibleRows = 20;
        private const string BillOnlyRowTag = "BillOnlyProduct";
        private const string BillOnlyPlainTag = "BillOnlyProductPlain";

        private readonly List<BillingTabState> _tabStates = [];
        private readonly User _currentUser;
        private string _billShareMode = "Print";
        private string _customerComboEditorText = "";
        private string _shopName = "My Billing Store";
        private string _shopAddress = "";
        private string _shopPhone = "";
        private bool _useNewInvoiceTemplate = true;
        private bool _newInvoicePrintBackground = true;
        private string _shopGstin = "";
        private int _invoiceDueDays = 30;
        private string _shopLogoPath = "";
        private string _shopQrCodePath = "";
        private int _thermalLogoScalePercent = 100;
        private int _thermalQrScalePercent = 100;
        private float _thermalTotalPayableLabelFontPt = 9f;
        private float _thermalTotalPayableAmountFontPt = 9f;
        private string _upiId = "";
        private string _upiPayeeName = "";
        private string _signatureImagePath = "";
        private string _profileBankName = "";
        private string _profileBankIfsc = "";
        private string _profileBankAccount = "";
        private string _profileBankHolder = "";
        private bool _printDueAmountInBill = true;
        private bool _useCustomTaxInvoice;
        private bool _printShopLogoOnBill;
        private bool _printShopQrOnBill;
        private bool _useGeneratedUpiQrOnBill;
        private bool _upiQrIncludePayableAmount;
        private bool _printUnitOnBillingGrid;
        private bool _showStockInBillingGrid;
        private DateTime _billingSearchLastKeyUtc = DateTime.MinValue;
        private bool _addExactBarcodeMatchDirect;
        private int _billingSearchRapidCharCount;
        private bool _billingSearchLooksLikeScanner;
        private int _billingProductSearchToken;
        private int _billingSearchSuggestionVisibleRows = DefaultBillingSearchSuggestionVisibleRows;
        private Dictionary<string, int> _billingColWidths =
            new(StringComparer.Ordinal);
        private DateTime _billingColLayoutAppliedUtc = DateTime.MinValue;
        private bool _applyingBillingGridColumnLayout;
        private System.Windows.Forms.Timer? _billingColWidthSaveTimer;
        private bool _syncingFooterLayout;
        private System.Windows.Forms.Timer? _billingFooterLayoutTimer;

        private const int BillingToolbarBtnHeight = 50;
        private const int BillingToolbarIconSize = 50;
        private const int BillingToolbarTextMinWidth = 86;
        private const int BillingToolbarTextHorizontalPad = 36;
        private bool _printUnitOnReceiptPreview;
        private bool _printUnitOnBillPrint;
        private decimal _rewardPointsPerHundred = 1m;
        private decimal _rewardAmountFor100Points = 1500m;
        private decimal _rewardPointsRedeemPerRupee = 100m;
        private decimal _rewardMaxRedeemPercent = 100m;
        /// <summary>
        /// -1 means no tab is captured; ResolveBillingTabForClose consumes the value and resets it
        /// to -1.
        /// </summary>
        private int _billingTabCloseCaptureIndex = -1;
        private bool _customerComboUpdating;
        private bool _customerComboSuppressTextUpdate;
        private bool _customerDropDownRefreshing;
        private int _customerSearchToken;
        private bool _customerComboCommittingSelection;
        private bool _updatingRewardUi;
        /// <summary>
        /// These flags are set while code changes the discount, paid or payment-mode controls, so
        /// those controls' change handlers return early.
        /// </summary>
        private bool _updatingDiscount;
        private bool _updatingPaidInputs;
        private bool _updatingPaymentModeCombo;
        private bool _applyingProfessionalLayout;
        private bool _allowMRPChange;
        private bool _allowSellingPriceChange;
        private bool _allowGstModeInclusive = true;
        private bool _allowGstModeExclusive = true;
        private bool _allowGstModeWithout = true;
        private bool _gstIncludeInCalculations;
        private GstCalculationMode _defaultGstMode;
        private bool _enableIgstSetting;
        private bool _defaultIgstOnBill;
        private bool _suppressGstUiEvents;
        private RadioButton rbGstInclusive;
        private RadioButton rbGstExclusive;
        private RadioButton rbGstWithout;
        private CheckBox chkUseIgstOnBill;
        private Label lblGstCalc;
        private Panel pnlGstMode;
        private Label _lblCgstTotalLabel;
        private Label _lblCgstTotal;
        private Label _lblSgstTotalLabel;
        private Label _lblSgstTotal;
        private Label _lblIgstTotalLabel;
        private Label _lblIgstTotal;
        private Label _lblItemsQtyLabel;
        private Label _lblItemsQty;
        private bool _showPurchasePriceInBilling;
        private bool _roundOffAmount;
        private bool _showWhatsAppButton;
        private bool _showGstOnBilling;
        private bool _showGstOnInvoice;
        private bool _showHsnOnBilling;
        private bool _showHsnOnInvoice;
        private bool _showItemCodeInBillingGrid;
        private bool _showEnglishNameInBillingGrid;
        private bool _showTamilNameInBillingGrid = true;
        private bool _showBillingSearchBox = true;
        private bool _allowBillOnlyProducts = true;
        private bool _billOnlyNameTabToMrp;
        private bool _rewardAwardOnPaidOnly;
        private readonly Dictionary<Keys, Label> _shortcutKeyBadges = new();
        private readonly Dictionary<Label, System.Windows.Forms.Timer> _shortcutBlinkTimers = new();
        private readonly Dictionary<Label, (Color Back, Color Fore)> _shortcutBadgeColors = new();
        private Label _customShortcutKeyBadge;
        private Panel _billOnlyChip;
        private int _billOnlyBlinkRow = -1;
        private TabPage? _billingTabPrevPage;
        private DateTime? _lastBareCtrlDownUtc;
        private long _lastAltTick;
        private bool _suppressSearchCommit;
        private bool _swallowAltKeyUp;
        private bool _billOnlyTabFocusPending;
        private GridSuggestionKeyMessageFilter? _gridSuggestionKeyFilter;
        private BillingHotKeyMessageFilter? _billingHotKeyFilter;
        private const int DoubleCtrlFocusSearchMaxMs = 450;
        private bool _gridSuggestionPicking;
        private bool _gridSearchCommitting;
        private bool _gridSearchEditActive;
        private bool _gridSuggestionsOpen;
        private System.Windows.Forms.Timer? _focusSearchCellTimer;
        private int? _pendingInvoiceIdToLoad;
        private bool _pendingPartialReturn;
        private List<SpecialPriceType> _specialPriceTypes;
        private bool _allowCustomSpecialPrice = true;
        private bool _showMrpInBillingSpDropdown = true;
        private bool _billingCustomerShowName = true;
        private bool _billingCustomerShowBlock = true;
        private bool _billingCustomerShowMobile = true;
        private bool _printCustomerDetailsOnBill = true;
        private bool _showCustomerPriorBalancePopup = true;
        private readonly Dictionary<int, List<SpecialPriceOption>> _specialPriceCache = new();

        private Button btnSmsIcon;
        private Button btnDeliveryVanIcon;
        private Button btnBillHold;
        private Button btnRecallBills;
        private Panel pnlHoldActions;
        private CheckBox _chkPrint;
        private CheckBox _chkSms;
        private CheckBox _chkWhatsApp;
        private CheckBox _chkDeliveryVan;

        private TabControl tabsBilling;
        private Panel pnlBillingBody;
        private Panel pnlBillingFooter;
        private TableLayoutPanel tlpBillingFooter;
        private FlowLayoutPanel flpBillingToolbar;
        private Panel loadingOverlay;
        private Label loadingLabel;
        private Panel pnlPayment;
        private Label lblTotalLabel;
        private Label lblTotal;
        private Panel pnlDiscHost;
        private ComboBox cmbDiscountMode;
        private NumericUpDown numDiscountValue;
        private Label lblFinalLabel;
        private Label lblFinalAmount;
        private Label lblPaid;
        private Label lblBalanceLabel;
        private Label lblBalance;
        private Button btnSavePrint;
        private Button btnNewBill;
        private Button btnCloseBill;
        private Button btnAddProduct;
        private Button btnPrintIcon;
        private Button btnViewBillIcon;
        private Button btnWhatsApp;
        private Label lblRoundOffLabel;
        private Label lblRoundOffAmt;
        private Label lblPaymentMode;
        private ComboBox cmbPaymentMode;
        private Label lblPaymentFee;
        private CheckBox chkCredit;
        private Label lblCustomer;
        private ComboBox cmbCustomer;
        private ToolTip tt;
        private System.ComponentModel.IContainer components;
        private Label lblDiscount;
        private Panel pnlRewardPayRow;
        private Panel pnlRewardPoints;
        private Label lblRewardPointsHeader;
        private TableLayoutPanel tlpRewardInner;
        private Label lblAvailableRewardPoints;
        private Label lblEarnThisBill;
        private Label lblRedeem;
        private NumericUpDown numRedeemPoints;
        private Label lblRedeemValue;
        private Panel pnlPaidHost;
        private NumericUpDown numPaidValue;

        /// <summary>
        /// IsDisposed is checked after each await because the form may close while settings or an
        /// invoice load.
        /// </summary>
        private async Task InitializeBillingAfterSettingsAsync()
        {
            await LoadSettingsAsync();
            if (IsDisposed)
                return;
            if (tabsBilling.TabPages.Count == 0)
                AddNewBillTab();
            else
                ApplyBillingSearchModeToOpenTabs();
            ConfigureBillingTabOrder();
            RegisterBillingHotKeyFilter();

            // The pending invoice id and the return flag are copied and cleared before loading, so
            // the load runs only once. A partial return goes through
            // LoadPartialReturnIntoCurrentTabAsync; any other invoice goes through
            // LoadInvoiceIntoCurrentTabAsync. The customer combo is then refreshed with no
            // selection.
            if (_pendingInvoiceIdToLoad is int invoiceId)
            {
                bool partialReturn = _pendingPartialReturn;
                _pendingInvoiceIdToLoad = null;
                _pendingPartialReturn = false;
                if (partialReturn)
                    await LoadPartialReturnIntoCurrentTabAsync(invoiceId);
                else
                    await LoadInvoiceIntoCurrentTabAsync(invoiceId);
                if (!IsDisposed)
                    await RefreshCustomerComboAsync(null, null, null, false);
            }

            if (IsDisposed)
                return;
            var tab = CurrentTabState;
            if (tab != null)
                BeginInvoke(new Action(() => FocusBillingEntryPoint(tab)));
        }

        /// <summary>
        /// With the search box enabled it receives focus; otherwise the grid's search cell does.
        /// </summary>
        private void FocusBillingEntryPoint(BillingTabState state)
        {
            if (_showBillingSearchBox)
            {
                FocusSearchBox();
                return;
            }
            FocusBillingGridSearchCell(state);
        }

        /// <summary>
        /// Indexes are reassigned from fixed bases each time: payment inputs from 10 and toolbar
        /// buttons from 40. This lets the method be called again after the controls are rebuilt and
        /// still give the same order. Labels in the payment panel are taken out of the Tab order.
        /// </summary>
        private void ConfigureBillingTabOrder()
        {
            if (pnlBillingBody != null)
            {
                pnlBillingBody.TabIndex = 0;
            }

            if (pnlBillingFooter != null)
            {
                pnlBillingFooter.TabIndex = 1;
            }

            if (tabsBilling != null)
            {
                tabsBilling.TabIndex = 0;
                tabsBilling.TabStop = true;
            }

            if (pnlPayment != null)
            {
                pnlPayment.TabIndex = 1;
                foreach (Control child in pnlPayment.Controls)
                {
                    if (child is Label)
                        child.TabStop = false;
                }
            }

            int pi = 10;
            if (cmbDiscountMode != null) { cmbDiscountMode.TabIndex = pi++; }
            if (numDiscountValue != null) { numDiscountValue.TabIndex = pi++; }
            if (numPaidValue != null) { numPaidValue.TabIndex = pi++; }
            if (chkCredit != null) { chkCredit.TabIndex = pi++; }
            if (cmbPaymentMode != null) { cmbPaymentMode.TabIndex = pi++; }
            if (cmbCustomer != null) { cmbCustomer.TabIndex = pi++; }
            if (numRedeemPoints != null) { numRedeemPoints.TabIndex = pi++; }

            int ti = 40;
            if (btnPrintIcon != null) { btnPrintIcon.TabIndex = ti++; btnPrintIcon.TabStop = true; }
            if (btnViewBillIcon != null) { btnViewBillIcon.TabIndex = ti++; btnViewBillIcon.TabStop = true; }
            if (btnWhatsApp != null) { btnWhatsApp.TabIndex = ti++; btnWhatsApp.TabStop = true; }
            if (btnSmsIcon != null) { btnSmsIcon.TabIndex = ti++; btnSmsIcon.TabStop = true; }
            if (btnDeliveryVanIcon != null) { btnDeliveryVanIcon.TabIndex = ti++; btnDeliveryVanIcon.TabStop = true; }
            if (btnNewBill != null) btnNewBill.TabIndex = ti++;
            if (btnCloseBill != null) btnCloseBill.TabIndex = ti++;
            if (btnAddProduct != null) btnAddProduct.TabIndex = ti++;
            if (btnBillHold != null) btnBillHold.TabIndex = ti++;
            if (btnRecallBills != null) btnRecallBills.TabIndex = ti++;
            if (btnSavePrint != null) btnSavePrint.TabIndex = ti;
        }

        /// <summary>
        /// If Focus() does not take, SelectNextControl moves forward from the control (Tab stops
        /// only, nested, wrapping) to the next focusable control. Text is then selected by type; a
        /// NumericUpDown selects its whole text. The work is posted to the form's thread when
        /// called from another thread.
        /// </summary>
        private static void FocusBillingControl(Control? c, bool selectAll = true)
        {
            if (c == null)
                return;
            var form = c.FindForm();
            void go()
            {
                if (!c.CanFocus || c.IsDisposed)
                    return;
                c.Focus();
                if (!c.Focused)
                    c.FindForm()?.SelectNextControl(c, true, true, true, true);
                if (selectAll)
                {
                    if (c is TextBox tb)
                        tb.SelectAll();
                    else if (c is ComboBox cb)
                        cb.SelectAll();
                    else if (c is NumericUpDown nud)
                        nud.Select(0, nud.Text.Length);
                }
            }
            if (form != null && form.IsHandleCreated && form.InvokeRequired)
                form.BeginInvoke(new Action(go));
            else
                go();
        }

        /// <summary>
        /// Ignores rows outside the grid and tabs without a BillingTabState. Otherwise it opens the
        /// special-price editor for the row, posting to the UI thread when needed.
        /// </summary>
        private void FocusGridSpecialPriceCell(DataGridView grid, int rowIndex)
        {
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;
            var tab = tabsBilling.SelectedTab;
            if (tab?.Tag is not BillingTabState state)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowSpEditor(state, tab, grid, rowIndex)));
                return;
            }
            ShowSpEditor(state, tab, grid, rowIndex);
        }

        /// <summary>
        /// If the editor is already open on this row, it is repositioned and optionally focuses the
        /// rate, without reopening. An editor open on another row is committed and hidden first.
        /// The commit callback writes the selector and rate into the row and recalculates the tab's
        /// totals. The rate is read from the SpRate cell using the current culture, and unparsable
        /// text gives 0.
        /// </summary>
        private void ShowSpEditor(BillingTabState state, TabPage tab, DataGridView grid, int rowIndex, bool focusRate = false, bool selectAllRate = false)
        {
            if (state.SpEditor == null)
                return;
            if (state.SpEditor.Visible && state.SpEditor.IsEditingRow(rowIndex))
            {
                state.SpEditor.Reposition();
                if (focusRate)
                    state.SpEditor.FocusAmount(selectAllRate);
                return;
            }
            if (state.SpEditor.Visible)
                HideSpEditor(state, tab);
            state.SpEditor.Open(
                grid, rowIndex,
                getItems: BuildSpItemsForRow,
                getKey: GetRowSpKey,
                getRate: row => decimal.TryParse(row.Cells["SpRate"].Value?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var r) ? r : 0m,
                commit: (row, key, rate) =>
                {
                    CommitSpValuesOnly(row, key, rate);
                    RecalcTabTotal(tab);
                },
                canEditRate: CanEditSpRateForSelector,
                focusRate: focusRate,
                selectAllRate: selectAllRate);
        }

        /// <summary>
        /// Commits the editor's values before hiding it, then recalculates the totals, so closing
        /// never loses an edit.
        /// </summary>
        private void HideSpEditor(BillingTabState state, TabPage tab)
        {
            if (state.SpEditor == null || !state.SpEditor.Visible)
                return;
            state.SpEditor.CommitAndHide();
            RecalcTabTotal(tab);
        }

        /// <summary>
        /// The row index is checked again inside go because the work may run later, after rows have
        /// changed. Scrolling keeps up to two rows above the target, so row 5 puts row 3 at the top
        /// and row 1 puts row 0 there. The grid is focused even when the row is gone.
        /// </summary>
        private static void FocusGridQtyCell(DataGridView grid, int rowIndex, bool selectAll = false)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count || !grid.Columns.Contains("Qty"))
                return;
            void go()
            {
                if (rowIndex < grid.Rows.Count)
                {
                    var qtyCell = grid.Rows[rowIndex].Cells["Qty"];
                    grid.CurrentCell = qtyCell;
                    grid.FirstDisplayedScrollingRowIndex = Math.Max(0, rowIndex - 2);
                    grid.BeginEdit(true);
                    if (selectAll && grid.EditingControl is TextBoxBase qtyBox)
                        qtyBox.SelectAll();
                }
                grid.Focus();
            }
            if (grid.InvokeRequired)
                grid.BeginInvoke(new Action(go));
            else
                go();
        }

        /// <summary>
        /// Both branches post go with BeginInvoke, so the scroll and selection run after the
        /// current message, once the added row is laid out.
        /// </summary>
        private static void ScrollGridToRevealAddedRow(DataGridView grid, int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return;
            void go()
            {
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                    return;
                grid.ClearSelection();
                // A const, so BillingGridRows.NewGridRow is a compile-time bool. It keeps 2 rows
                // above the target when true, otherwise 1; with true, row 10 scrolls so row 8 is
                // first.
                const int roomyChromeRows = BillingGridRows.NewGridRow ? 2 : 1;
                grid.FirstDisplayedScrollingRowIndex = Math.Max(0, rowIndex - roomyChromeRows);
                if (!grid.Rows[rowIndex].IsNewRow)
                    grid.Rows[rowIndex].Selected = true;
            }

            if (grid.InvokeRequired)
                grid.BeginInvoke(new Action(go));
            else
                grid.BeginInvoke(new Action(go));
        }

        private void AlignPaymentPanelContent()
        {
            if (_applyingProfessionalLayout)
                return;
            if (pnlPayment == null)
                return;
            int contentWidth = pnlPayment.ClientSize.Width - pnlPayment.Padding.Horizontal;
            if (contentWidth < 200)
                return;
            ApplyProfessionalPaymentLayout(contentWidth);
        }

        /// <summary>
        /// Always posts the action rather than running it inline. Before the handle exists, the
        /// post waits for HandleCreated, since BeginInvoke needs a window handle.
        /// </summary>
        private void RunOnUiWhenReady(Action action)
        {
            if (IsDisposed)
                return;
            if (IsHandleCreated)
            {
                BeginInvoke(action);
                return;
            }

            HandleCreated += (_, _) => BeginInvoke(action);
        }

        /// <summary>
        /// Runs AfterGridLayoutReady at once if the grid already has a handle, otherwise when the
        /// handle is created.
        /// </summary>
        private void FinalizeBillingGridColumnMode(DataGridView grid)
        {
            if (grid.IsHandleCreated)
            {
                AfterGridLayoutReady(grid);
                return;
            }
            grid.HandleCreated += (_, _) => AfterGridLayoutReady(grid);
        }

        /// <summary>
        /// Rebuilds the toolbar strip: clears it, parks each original button hidden in the footer,
        /// builds the shortcut chips, then lays out the footer. Removing the MouseDown handler
        /// before adding it keeps repeated calls from attaching it twice. The add-product button is
        /// moved into the payment panel at a scaled 50 × 50 px. The Tab order is then reapplied.
        /// </summary>
        private void NormalizeBillingActionStrip()
        {
            if (flpBillingToolbar == null)
                return;

            flpBillingToolbar.SuspendLayout();
            flpBillingToolbar.Controls.Clear();
            flpBillingToolbar.Padding = new Padding(8, 8, 8, 8);
            flpBillingToolbar.FlowDirection = FlowDirection.LeftToRight;
            flpBillingToolbar.WrapContents = true;
            flpBillingToolbar.AutoScroll = false;

            ParkBillingToolbarButton(btnPrintIcon);
            ParkBillingToolbarButton(btnViewBillIcon);
            ParkBillingToolbarButton(btnDeliveryVanIcon);
            ParkBillingToolbarButton(btnSmsIcon);
            ParkBillingToolbarButton(btnWhatsApp);

            ParkBillingToolbarButton(btnNewBill);
            ParkBillingToolbarButton(btnCloseBill);
            ParkBillingToolbarButton(btnBillHold);
            ParkBillingToolbarButton(btnRecallBills);
            ParkBillingToolbarButton(btnSavePrint);

            if (btnCloseBill != null)
            {
                btnCloseBill.MouseDown -= BillingTabCloseCapture_MouseDown;
                btnCloseBill.MouseDown += BillingTabCloseCapture_MouseDown;
            }

            BuildBillingShortcutStrip();

            flpBillingToolbar.ResumeLayout(performLayout: true);
            ConfigureBillingFooterLayout();
            ScheduleBillingFooterLayoutSync();

            if (btnAddProduct != null && pnlPayment != null && btnAddProduct.Parent != pnlPayment)
            {
                pnlPayment.Controls.Add(btnAddProduct);
                btnAddProduct.BringToFront();
                btnAddProduct.Size = new Size(ScaledToolbarPx(50), ScaledToolbarPx(50));
            }

            ConfigureBillingTabOrder();
        }

        /// <summary>
        /// Keeps the button in the footer's control tree but hidden, 1 × 1 px, off-screen at
        /// -400,-400 and out of the Tab order.
        /// </summary>
        private void ParkBillingToolbarButton(Button? btn)
        {
            if (btn == null || pnlBillingFooter == null)
                return;
            btn.Visible = false;
            btn.TabStop = false;
            btn.Size = new Size(1, 1);
            if (btn.Parent != pnlBillingFooter)
                pnlBillingFooter.Controls.Add(btn);
            btn.Location = new Point(-400, -400);
        }

        /// <summary>
        /// Existing badges are reset before the chips are added, so a rebuild does not duplicate
        /// them. The F-key chips are passed no action; only the "Alt Alt" chip gets one,
        /// BeginBillOnlyProductOnCurrentRow. Its reference is kept so its visibility follows
        /// _allowBillOnlyProducts.
        /// </summary>
        private void BuildBillingShortcutStrip()
        {
            if (flpBillingToolbar == null)
                return;
            ResetShortcutKeyBadges();

            var keyBlue = UITheme.ShortcutKeyBlue;
            var keyGreen = UITheme.ShortcutKeyGreen;
            var keyPurple = UITheme.ShortcutKeyPurple;

            AddBillingShortcutChip(Keys.F3, "F3", "MarkDel", keyBlue);
            AddBillingShortcutChip(Keys.F4, "F4", "Hold", keyBlue);
            AddBillingShortcutChip(Keys.F12, "F12", "Recall", keyBlue);
            AddBillingShortcutChip(Keys.F5, "F5", "Customer", keyPurple);
            AddBillingShortcutChip(Keys.F6, "F6", "Save", keyGreen);
            AddBillingShortcutChip(Keys.F7, "F7", "Print", keyGreen);
            AddBillingShortcutChip(Keys.F8, "F8", "Preview", keyPurple);
            AddBillingShortcutChip(Keys.F9, "F9", "Clear", keyBlue);
            AddBillingShortcutChip(Keys.F11, "F11", "Note", keyPurple);
            _billOnlyChip = AddBillingShortcutChip(Keys.None, "Alt Alt", SpSelectorCustom,
                Color.FromArgb(180, 110, 20), BeginBillOnlyProductOnCurrentRow);
            _billOnlyChip.Visible = _allowBillOnlyProducts;
        }
    }
}
