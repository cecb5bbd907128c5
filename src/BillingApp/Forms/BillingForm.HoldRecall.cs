/*
 * Supports the billing screen's multi-tab workflow, where each TabPage carries its own
 * BillingTabState in its Tag. On a tab switch, the outgoing tab's combo, payment, discount, paid,
 * credit and GST values go into its state, and the incoming tab's state is pushed back to the
 * controls. A bill can be held as a JSON HoldBillSnapshot through the hold-bill repository and
 * later rebuilt into the current tab's grid. The file also covers the bill preview chain, checks
 * and saving of a partial sales return, and the customer-phone lookups used before WhatsApp or SMS
 * sharing. The _updating* flags mark control writes that come from state rather than from the
 * user.
 */
using System.Windows.Forms;
using BillingApp.Services;
using BillingApp.Forms;
using BillingApp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BillingApp.Reports;
using BillingApp.Helpers;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Runs on every tab change. _billingTabPrevPage still points at the tab being left, so its
        /// values are read from the shared controls before the field moves on to the new tab.
        /// </summary>
        private async void tabsBilling_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Save state from the previously selected tab.
            if (_billingTabPrevPage != null && tabsBilling.TabPages.Contains(_billingTabPrevPage))
            {
                // A page without a BillingTabState tag is skipped, and nothing is saved for it.
                if (_billingTabPrevPage.Tag is BillingTabState prev)
                {
                    // An open special-price editor on the old tab is hidden first, so it does not
                    // stay over the newly selected tab.
                    if (prev.SpEditor?.Visible == true)
                        HideSpEditor(prev, _billingTabPrevPage);
                    // The customer combo text and selection are shared across tabs, so they are
                    // copied into the old tab's state before the new tab overwrites them.
                    CaptureCustomerComboIntoTabState(prev);
                    prev.SelectedPaymentModeId = GetSelectedPaymentModeId();
                    var prevPm = cmbPaymentMode.SelectedItem as PaymentMode;
                    if (prevPm != null)
                        prev.PaymentFeePercent = prevPm.FeePercent;
                    else
                    {
                        // When no PaymentMode object is selected, both the id and the fee are
                        // cleared together, so a stale fee percent is never kept without a mode.
                        prev.SelectedPaymentModeId = null;
                        prev.PaymentFeePercent = 0m;
                    }
                    prev.DiscountIsPercent = IsDiscountPercentMode;
                    prev.PaidInputValue = numPaidValue.Value;
                    prev.IsCredit = chkCredit.Checked;
                    CaptureGstIntoTabState(prev);
                }
            }
            // This is updated before the early return below, so the next switch saves from the
            // right page even when the new page has no state.
            _billingTabPrevPage = tabsBilling.SelectedTab;

            // Every restore step below reads from this state object.
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state) return;

            // The customer is synced before reward points and prior balance are loaded, because
            // both of those work on the selected customer. The payment panel is refreshed after
            // them.
            ApplyGstUiFromTabState(state);
            await SyncCustomerComboFromTabStateAsync(state);
            await LoadRewardPointsForSelectedCustomerAsync(resetRedemption: false);
            await SyncCustomerPriorBalanceUiAsync(state, allowPriorBalancePopup: false);
            RefreshPaymentFromState(state);
            UpdateEarnPointsLabel(state);
            RefreshShareIconDots(state);
            // BeginInvoke posts the focus call to the message queue, so it runs after the
            // tab-change handling has finished.
            BeginInvoke(new Action(FocusSearchBox));
        }

        /// <summary>
        /// Pushes a tab's stored totals, discount, paid amount, credit flag, reward redemption and
        /// payment mode into the shared controls, clamping each value to the range its control
        /// accepts.
        /// </summary>
        private void RefreshPaymentFromState(BillingTabState state)
        {
            // These flags mark the following writes as coming from state rather than from user
            // input. The finally block clears them even if a write throws.
            _updatingDiscount = true;
            _updatingPaidInputs = true;

            try
            {
                lblTotal.Text = state.TotalAmount.ToString("N2");

                // Index 0 is percent mode and index 1 is amount mode.
                cmbDiscountMode.SelectedIndex =
                    state.DiscountIsPercent ? 0 : 1;

                // The numeric range is adjusted for the mode before the value is assigned, so the
                // assignment fits the control's limits.
                AdjustDiscountNumericForMode();

                // A percent is clamped to 0–100. For example, a stored 120 shows as 100, and -5
                // shows as 0. An amount is only capped at the control's Maximum.
                if (state.DiscountIsPercent)
                    numDiscountValue.Value =
                        Math.Min(
                            100,
                            Math.Max(
                                0,
                                state.DiscountPercent
                            )
                        );
                else
                    numDiscountValue.Value =
                        Math.Min(
                            numDiscountValue.Maximum,
                            state.DiscountAmount
                        );

                AdjustPaidNumericForAmountOnly();

                // Paid input may exceed the bill by up to 10000, to allow for change. For example,
                // a FinalAmount of 250 allows at most 10250, so a stored 12000 shows as 10250.
                // Values below the control's Minimum are raised to it.
                decimal maxPaid =
                    state.FinalAmount + 10000;

                numPaidValue.Value =
                    Math.Min(
                        maxPaid,
                        Math.Max(
                            numPaidValue.Minimum,
                            state.PaidInputValue
                        )
                    );

                chkCredit.Checked =
                    state.IsCredit;
            }
            finally
            {
                _updatingDiscount = false;
                _updatingPaidInputs = false;
            }

            // The reward controls can be null, so each one is checked before use. The redeemed
            // points are capped at the control's Maximum.
            if (numRedeemPoints != null)
            {
                _updatingRewardUi = true;
                numRedeemPoints.Value =
                    Math.Min(
                        numRedeemPoints.Maximum,
                        state.RedeemedPoints
                    );
                _updatingRewardUi = false;
            }
            if (lblRedeemValue != null)
                lblRedeemValue.Text =
                    $"Discount: ₹{state.RewardDiscountAmount:N2}";

            // The payment mode, final amount and item/qty summary are applied last, after the
            // discount and paid values are in place.
            SyncPaymentModeToCombo(state);

            ApplyFinalAmountToUi(state);

            UpdateBillItemsQtySummary(state, _lblItemsQty);
        }

        /// <summary>
        /// Mirrors the credit checkbox into the current tab's state. Checking it zeroes the paid
        /// input and recomputes the balance label at once. Unchecking only updates the flag.
        /// </summary>
        private void chkCredit_CheckedChanged(
            object sender,
            System.EventArgs e)
        {
            if (GetSelectedState() is not BillingTabState state)
                return;

            state.IsCredit =
                chkCredit.Checked;

            // Unchecking does not restore any previous paid value.
            if (!chkCredit.Checked)
                return;

            // The flag is raised around the reset so handlers can tell this write is not a user
            // edit of the paid amount.
            _updatingPaidInputs = true;

            try
            {
                numPaidValue.Value = 0;

                state.PaidInputValue = 0;
            }
            finally
            {
                _updatingPaidInputs = false;
            }

            var effectivePaid =
                GetEffectiveCashPaidRupees(state);

            // Balance is the final amount minus effective cash paid. It is shown without decimals
            // when round-off is on, otherwise with two. For example, 500 minus 0 shows as "500" or
            // "500.00".
            lblBalance.Text =
                (state.FinalAmount
                 - effectivePaid)
                .ToString(
                    _roundOffAmount
                        ? "N0"
                        : "N2"
                );

            UpdateEarnPointsLabel(state);
        }

        private void btnNewBill_Click(object sender, EventArgs e)
        {
            AddNewBillTab();
        }

        /// <summary>
        /// Opens the product editor for a new product and, if it was saved, loads the product by id
        /// and adds it to the current tab's grid.
        /// </summary>
        private async void btnAddProduct_Click(object sender, EventArgs e)
        {
            // Requires write permission on Products, and a current tab that has a billing state.
            if (!PermissionService.EnsureCanWrite("Products", this))
                return;
            var tab = tabsBilling.SelectedTab;
            if (tab?.Tag is not BillingTabState state)
                return;

            using var addForm = new ProductEditForm(null, null, false);
            if (addForm.ShowDialog(this) != DialogResult.OK) return;
            // A cancelled dialog, or a missing or non-positive saved id, ends the handler without
            // touching the grid.
            if (!addForm.SavedProductId.HasValue || addForm.SavedProductId.Value <= 0) return;

            var p = await AppServices.ProductRepository.GetByIdAsync(addForm.SavedProductId.Value);
            if (p != null)
                await AddProductToGridAsync(tab, state, p);
        }

        /// <summary>
        /// Saves the current bill as a held bill, then clears the tab for a new sale.
        /// </summary>
        private async void btnBillHold_Click(object sender, EventArgs e)
        {
            if (!PermissionService.EnsureCanWrite("Billing", this))
                return;

            // A tab without a grid cannot be held.
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state || state.Grid == null)
                return;

            var grid = state.Grid;
            // Only real bill lines count. The grid's new-row placeholder and the billing search
            // row are excluded.
            bool hasLines = grid.Rows.Cast<DataGridViewRow>()
                .Any(r => !r.IsNewRow && !IsBillingSearchRow(r));
            if (!hasLines)
            {
                MessageBox.Show("Add at least one product before holding bill.", "Bill hold", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var snapshot = BuildHoldSnapshot(state, grid);
            // HoldBillId is 0 for a bill not held before. Re-holding a recalled bill passes its
            // existing id and code, so the same record is updated.
            var holdBill = new HoldBill
            {
                HoldBillId = state.HoldBillId ?? 0,
                HoldCode = state.HoldCode ?? "",
                CustomerId = GetSelectedCustomerId(),
                CustomerName = state.SelectedCustomer?.DisplayName ?? cmbCustomer.Text?.Trim() ?? "",
                FinalAmount = state.FinalAmount,
                ItemCount = snapshot.Lines.Count,
                Status = "Held",
                SnapshotJson = System.Text.Json.JsonSerializer.Serialize(snapshot)
            };

            // The returned id is stored in the tab state. A code is created only when the tab has
            // none yet, for example id 42 gives "HLD-00042".
            int id = await AppServices.HoldBillRepository.UpsertHeldAsync(holdBill);
            state.HoldBillId = id;
            if (string.IsNullOrWhiteSpace(state.HoldCode))
                state.HoldCode = $"HLD-{id:00000}";

            // The tab is reset only after the hold is stored, so a failed save leaves the bill on
            // screen.
            await ResetCurrentBillToFreshAsync(state, grid);
            MessageBox.Show("Bill held successfully.", "Bill hold", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Opens the recall list and loads the chosen held bill into the current tab, replacing
        /// what is there.
        /// </summary>
        private async void btnRecallBills_Click(object sender, EventArgs e)
        {
            using var f = new RecallBillsForm();
            if (f.ShowDialog(this) != DialogResult.OK) return;
            if (f.SelectedHoldBill == null) return;

            await ApplyHoldBillAsync(f.SelectedHoldBill);
        }

        /// <summary>
        /// Builds the serializable copy of the tab used for holding: payment, discount, share,
        /// reward, prior-balance and GST settings, plus one line per billable grid row.
        /// </summary>
        private HoldBillSnapshot BuildHoldSnapshot(BillingTabState state, DataGridView grid)
        {
            // State ids fall back to the combo selections when the state has none.
            var snap = new HoldBillSnapshot
            {
                SelectedCustomerId = state.SelectedCustomerId ?? GetSelectedCustomerId(),
                SelectedPaymentModeId = state.SelectedPaymentModeId ?? GetSelectedPaymentModeId(),
                DiscountIsPercent = state.DiscountIsPercent,
                DiscountPercent = state.DiscountPercent,
                DiscountAmount = state.DiscountAmount,
                PaidInputValue = state.PaidInputValue,
                IsCredit = state.IsCredit,
                SendPrint = state.SendPrint,
                SendSms = state.SendSms,
                SendWhatsApp = state.SendWhatsApp,
                DeliveryVanSelected = state.DeliveryVanSelected,
                RedeemedPoints = state.RedeemedPoints,
                RewardDiscountAmount = state.RewardDiscountAmount,
                PriorBalanceAtSelection = state.PriorBalanceAtSelection,
                PriorBalanceRepayment = state.PriorBalanceRepayment,
                PriorBalanceLastCustomerId = state.PriorBalanceLastCustomerId,
                GstMode = GstCalculationHelper.ToSettingValue(state.GstMode),
                UseIgstOnBill = state.UseIgstOnBill
            };

            foreach (DataGridViewRow row in grid.Rows)
            {
                if (!IsBillableGridRow(row)) continue;
                var line = new HoldBillLineSnapshot
                {
                    ProductId = Convert.ToInt32(row.Cells["ProductId"].Value ?? 0),
                    Qty = decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out var qty) ? qty : 1,
                    MRP = decimal.TryParse(row.Cells[SpSelectorMrp].Value?.ToString(), out var mrp) ? mrp : null,
                    PurchasePrice = decimal.TryParse(row.Cells["PurchasePrice"].Value?.ToString(), out var pp) ? pp : null,
                    SpSelector = row.Cells["SpSelector"]?.Value?.ToString(),
                    SpRate = decimal.TryParse(row.Cells["SpRate"].Value?.ToString(), out var sp) ? sp : null
                };
                // Bill-only rows have no product record, so they are saved with ProductId 0, a
                // flag, and their display name so recall can rebuild them.
                if (IsBillOnlyRow(row))
                {
                    line.ProductId = 0;
                    line.IsBillOnly = true;
                    line.ProductName = BillOnlyDisplayName(row);
                    snap.Lines.Add(line);
                    continue;
                }
                // Other rows without a positive product id are left out of the snapshot.
                if (line.ProductId <= 0) continue;
                snap.Lines.Add(line);
            }

            return snap;
        }

        /// <summary>
        /// Rebuilds the current tab from a held bill's JSON snapshot. The grid is cleared, state is
        /// restored, lines are re-added, totals are recalculated, and the discount and paid values
        /// are reapplied last.
        /// </summary>
        private async Task ApplyHoldBillAsync(HoldBill holdBill)
        {
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state || state.Grid == null)
                return;

            var grid = state.Grid;
            var snap = System.Text.Json.JsonSerializer.Deserialize<HoldBillSnapshot>(holdBill.SnapshotJson);
            // If the JSON deserializes to null, the method returns before anything is cleared.
            if (snap == null) return;

            // The totals, discount and paid fields are zeroed here. The discount and paid values
            // are restored from the snapshot only after the grid is rebuilt and RecalcTabTotal has
            // run.
            grid.Rows.Clear();
            state.TotalAmount = 0;
            state.DiscountAmount = 0;
            state.FinalAmount = 0;
            state.DiscountPercent = 0;
            state.PaidInputValue = 0;
            state.IsCredit = snap.IsCredit;
            state.SelectedCustomerId = snap.SelectedCustomerId;
            state.SelectedPaymentModeId = snap.SelectedPaymentModeId;
            state.SendPrint = snap.SendPrint;
            state.SendSms = snap.SendSms;
            state.SendWhatsApp = snap.SendWhatsApp;
            state.DeliveryVanSelected = snap.DeliveryVanSelected;
            state.RedeemedPoints = snap.RedeemedPoints;
            state.RewardDiscountAmount = snap.RewardDiscountAmount;
            state.PriorBalanceAtSelection = snap.PriorBalanceAtSelection;
            state.PriorBalanceRepayment = snap.PriorBalanceRepayment;
            state.PriorBalanceLastCustomerId = snap.PriorBalanceLastCustomerId;

            // The hold id and code are carried over, so holding this bill again updates the same
            // held record.
            state.HoldBillId = holdBill.HoldBillId;
            state.HoldCode = holdBill.HoldCode;

            // A snapshot without a GST mode falls back to the default GST settings.
            if (string.IsNullOrWhiteSpace(snap.GstMode))
            {
                ApplyDefaultGstToTabState(state);
                ApplyGstUiFromTabState(state);
            }
            else
            {
                state.GstMode = GstCalculationHelper.Parse(snap.GstMode);
                state.UseIgstOnBill = snap.UseIgstOnBill;
                ApplyGstUiFromTabState(state);
            }

            foreach (var line in snap.Lines)
            {
                // Bill-only lines are rebuilt directly as grid rows. A line with no product id but
                // with a name is treated the same way.
                if (line.IsBillOnly || (line.ProductId <= 0 && !string.IsNullOrWhiteSpace(line.ProductName)))
                {
                    int ni = grid.Rows.Add();
                    var nr = grid.Rows[ni];
                    string nm = line.ProductName?.Trim() ?? "";
                    nr.Cells["ProductId"].Value = 0;
                    nr.Cells["ProductName"].Value = nm;
                    nr.Cells["BaseProductName"].Value = nm;
                    // A non-positive quantity is restored as 1.
                    nr.Cells["Qty"].Value = line.Qty <= 0 ? 1 : line.Qty;
                    if (line.MRP.HasValue)
                        nr.Cells[SpSelectorMrp].Value = line.MRP.Value;
                    nr.Cells["PurchasePrice"].Value = line.PurchasePrice ?? 0;
                    // An empty special-price selector is restored as the custom key.
                    nr.Cells["SpSelector"].Value = string.IsNullOrWhiteSpace(line.SpSelector) ? SpKeyCustom : line.SpSelector;
                    nr.Cells["SpRate"].Value = line.SpRate ?? 0;
                    MarkRowAsBillOnly(nr, blink: false, highlight: true);
                    continue;
                }

                // Product lines are reloaded from the repository. A product that no longer exists
                // is skipped without a message.
                var p = await AppServices.ProductRepository.GetByIdAsync(line.ProductId);
                if (p == null) continue;
                await AddProductToGridAsync(tabsBilling.SelectedTab!, state, p);
                // The first non-new row with a matching ProductId receives the saved quantity and
                // prices, overriding the values AddProductToGridAsync set.
                var row = grid.Rows.Cast<DataGridViewRow>()
                    .FirstOrDefault(r => !r.IsNewRow && Convert.ToInt32(r.Cells["ProductId"].Value ?? 0) == line.ProductId);
                if (row != null)
                {
                    row.Cells["Qty"].Value = line.Qty <= 0 ? 1 : line.Qty;
                    if (line.MRP.HasValue)
                        row.Cells[SpSelectorMrp].Value = line.MRP.Value;
                    if (line.PurchasePrice.HasValue)
                        row.Cells["PurchasePrice"].Value = line.PurchasePrice.Value;
                    RestoreSpRowFromHoldSnapshot(row, line.ProductId, line);
                }
            }

            // The search row is added back when the separate search box is hidden, because
            // grid.Rows.Clear removed it.
            if (!_showBillingSearchBox)
                EnsureBillingSearchRow(grid);

            // Totals are recalculated from the rebuilt rows before the saved discount and paid
            // input are put back.
            RecalcTabTotal(tabsBilling.SelectedTab!);

            state.DiscountIsPercent = snap.DiscountIsPercent;
            state.DiscountPercent = snap.DiscountPercent;
            state.DiscountAmount = snap.DiscountAmount;
            state.PaidInputValue = snap.PaidInputValue;

            // The customer combo and reward points are synced before the payment refresh, which
            // then shows the restored discount and paid values.
            await SyncCustomerComboFromTabStateAsync(state);
            await LoadRewardPointsForSelectedCustomerAsync(resetRedemption: false);
            RefreshPaymentFromState(state);
            RefreshShareIconDots(state);
            UpdateBillingTabCaption();
        }

        /// <summary>
        /// Returns a tab to an empty new bill. Grid rows, totals, edit and return modes, customer,
        /// payment, reward, hold and prior-balance data are all cleared, and the share and GST
        /// defaults are reapplied.
        /// </summary>
        private async Task ResetCurrentBillToFreshAsync(BillingTabState state, DataGridView grid)
        {
            grid.Rows.Clear();
            state.TotalAmount = 0;
            state.TotalCgst = 0;
            state.TotalSgst = 0;
            state.TotalIgst = 0;
            state.DiscountAmount = 0;
            state.FinalAmount = 0;
            state.DiscountPercent = 0;
            // Clearing the editing and returning ids takes the tab out of invoice-edit and
            // sales-return mode.
            state.EditingInvoiceId = null;
            state.EditingParentBillNumber = null;
            state.EditingReleasedQtyByProductId = null;
            state.ReturningInvoiceId = null;
            state.ReturningBillNumber = null;
            state.ReturnMaxQtyByInvoiceItemId = null;
            state.SelectedCustomerId = null;
            state.SelectedCustomer = null;
            state.SelectedPaymentModeId = null;
            state.PaymentFeePercent = 0;
            state.PaymentFeeAmount = 0;
            state.RedeemedPoints = 0;
            state.RewardDiscountAmount = 0;
            state.PaidInputValue = 0;
            state.IsCredit = false;
            state.HoldBillId = null;
            state.HoldCode = null;
            state.BillNotes = "";
            state.PriorBalanceAtSelection = 0;
            state.PriorBalanceRepayment = 0;
            state.PriorBalanceLastCustomerId = null;
            // Share flags come from the configured share mode. For example, "Print_SMS" sets print
            // and SMS but not WhatsApp. WhatsApp also requires _showWhatsAppButton.
            state.SendPrint = _billShareMode is "Print" or "Print_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
            state.SendSms = _billShareMode is "SMS" or "SMS_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
            state.SendWhatsApp = (_billShareMode is "WhatsApp" or "SMS_WhatsApp" or "Print_WhatsApp" or "Print_SMS_WhatsApp") && _showWhatsAppButton;
            state.DeliveryVanSelected = false;
            ApplyDefaultGstToTabState(state);
            ApplyGstUiFromTabState(state);

            state.SearchTextBox?.Clear();
            if (state.SuggestionList != null)
                state.SuggestionList.Visible = false;
            RefreshShareIconDots(state);
            UpdatePaymentPanel(state);
            // The customer combo is rebuilt and payment modes are repopulated before the tab's
            // mode is synced. Rewards load with reset true, so any redemption is dropped.
            await RefreshCustomerComboAsync(null, null, null, leaveEmptyForTyping: false);
            await PopulatePaymentModesAsync();
            SyncPaymentModeToCombo(state);
            await LoadRewardPointsForSelectedCustomerAsync(true);
            await SyncCustomerPriorBalanceUiAsync(state, allowPriorBalancePopup: false);
            RefreshPaymentFromState(state);
            UpdateBillingTabCaption();
            FocusBillingEntryPoint(state);
        }

        /// <summary>
        /// Reapplies the configured share mode's print, SMS and WhatsApp flags to every open
        /// billing tab, overwriting any per-tab toggles.
        /// </summary>
        private void ApplyShareModeToOpenTabs()
        {
            foreach (TabPage page in tabsBilling.TabPages)
            {
                if (page.Tag is BillingTabState state)
                {
                    state.SendPrint = _billShareMode is "Print" or "Print_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
                    state.SendSms = _billShareMode is "SMS" or "SMS_WhatsApp" or "Print_SMS" or "Print_SMS_WhatsApp";
                    state.SendWhatsApp = (_billShareMode is "WhatsApp" or "SMS_WhatsApp" or "Print_WhatsApp" or "Print_SMS_WhatsApp") && _showWhatsAppButton;
                }
            }

            // Only the visible tab's icons are redrawn. The other tabs pick up their flags when
            // selected.
            if (CurrentTabState is { } current)
                RefreshShareIconDots(current);
        }

        private void btnPrintIcon_Click(object sender, EventArgs e)
        {
            var s = GetSelectedState();
            if (s == null) return;
            // Toggles printing for this tab only. The global share mode is unchanged.
            s.SendPrint = !s.SendPrint;
            RefreshShareIconDots(s);
        }

        /// <summary>
        /// Shows a preview of the current bill. Empty grids and lines with a missing, zero or
        /// negative rate are rejected first, and the first printer path that applies is used.
        /// </summary>
        private async void btnViewBillIcon_Click(object sender, EventArgs e)
        {
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state) return;

            var grid = state.Grid;
            // On a missing or empty grid, the handler returns focus to the search box so a product
            // can be added.
            if (grid == null || grid.RowCount == 0)
            {
                MessageBox.Show("Add at least one product to preview the bill.", "Preview",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                FocusSearchBox();
                return;
            }

            // For a line with a missing rate, the message comes from the check, and focus moves to
            // that row's special-price cell.
            if (HasLineWithMissingRate(grid, out var rateErr, out var rateRow))
            {
                MessageBox.Show(rateErr!, "Preview", MessageBoxButtons.OK, MessageBoxIcon.Information);
                FocusGridSpecialPriceCell(grid, rateRow);
                return;
            }

            if (HasLinesWithZeroOrNegativeMrpOrSp(grid, out var zeroErr, out var zeroRow))
            {
                MessageBox.Show(zeroErr!, "Preview", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FocusGridSpecialPriceCell(grid, zeroRow);
                return;
            }

            // A pending cell edit is committed first, so the typed value is included in the items.
            if (grid.IsCurrentCellInEditMode)
                grid.EndEdit();

            var items = new List<InvoiceItem>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Only billable rows become invoice items.
                if (!IsBillableGridRow(row)) continue;
                items.Add(BuildInvoiceItemFromGridRow(row));
            }

            decimal actualPaidForReceipt = GetActualPaidRupees(state);

            // Template settings are reloaded before each preview, so the flags below reflect the
            // current settings.
            await LoadInvoiceTemplateSettingsAsync();

            // The receipt request built here goes to the bill-design preview first. If
            // PreviewAsync returns true, nothing else runs.
            var previewReq = BuildThermalReceiptRequest(
                "(Preview)",
                DateTime.Now,
                items,
                state,
                actualPaidForReceipt,
                customerBalanceAfterSnapshot: null);
            if (await BillDesignPrint.PreviewAsync(this, previewReq, state.SelectedCustomer?.DisplayName))
                return;
            // Otherwise the new template, then the custom tax invoice, then the thermal receipt is
            // used, in that order.
            if (_useNewInvoiceTemplate)
            {
                TamilInvoicePrinter.ShowPreview(previewReq, BuildTamilInvoiceOptions(_printUnitOnReceiptPreview), this);
                return;
            }

            if (_useCustomTaxInvoice)
            {
                var taxReq = await BuildCustomTaxInvoiceRequestAsync("(Preview)", DateTime.Now, items, state, actualPaidForReceipt);
                CustomTaxInvoicePrinter.PrintPreview(taxReq, this);
            }
            else
            {
                var thermalReq = BuildThermalReceiptRequest(
                    "(Preview)",
                    DateTime.Now,
                    items,
                    state,
                    actualPaidForReceipt,
                    customerBalanceAfterSnapshot: null);
                ThermalPrinterHelper.ShowPreview(thermalReq, this, _printUnitOnReceiptPreview);
            }
        }

        /// <summary>
        /// Checks every return line against the original invoice's remaining quantities. It then
        /// asks for a reason, saves the return through the billing service, and closes the form on
        /// success.
        /// </summary>
        private async System.Threading.Tasks.Task SavePartialReturnFromBillingAsync(
            BillingTabState state,
            int invoiceId,
            List<InvoiceItem> items)
        {
            // When no caps are loaded, an empty map is used, so every line then fails the lookup
            // below.
            var cap = state.ReturnMaxQtyByInvoiceItemId
                      ?? new Dictionary<int, decimal>();
            foreach (var it in items)
            {
                // Only lines carrying an original InvoiceItemId can be returned. Any added product
                // stops the save.
                if (it.InvoiceItemId <= 0)
                {
                    MessageBox.Show(
                        this,
                        "Return lines must come from the original bill. Remove extra products.",
                        "Partial return",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (!cap.TryGetValue(it.InvoiceItemId, out var maxQ))
                {
                    MessageBox.Show(
                        this,
                        "A line is not part of this bill's returnable items.",
                        "Partial return",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // A 0.0001 tolerance absorbs decimal rounding. For example, with a remaining
                // quantity of 2, a return of 2.00005 passes and 2.001 is rejected.
                if (it.Quantity > maxQ + 0.0001m)
                {
                    MessageBox.Show(
                        this,
                        $"{it.ProductName}: return qty {it.Quantity:0.###} exceeds remaining {maxQ:0.###}.",
                        "Partial return",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
            }

            using var reasonDlg = new EditInvoiceReasonForm(
                "Partial return",
                "Enter reason for this sales return (optional):");
            // Cancelling the reason dialog aborts the return. An empty reason is sent as "".
            if (reasonDlg.ShowDialog(this) != DialogResult.OK)
                return;

            ShowLoading("Saving sales return, please wait...");
            try
            {
                var retNum = await AppServices.BillingService.SavePartialSalesReturnAsync(
                    invoiceId,
                    items,
                    reasonDlg.ReasonText ?? "");
                // The loading indicator is hidden before any message box, on both the success and
                // the error path.
                HideLoading();
                MessageBox.Show(
                    this,
                    $"Sales return {retNum} saved for bill {state.ReturningBillNumber}.\n\n" +
                    "Stock increased for the returned qty. The original sales bill number was not reused.",
                    "Partial return",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // The form closes after a successful return. Errors leave it open with the
                // service's message shown.
                Close();
            }
            catch (Exception ex)
            {
                HideLoading();
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Partial return",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Messaging needs a selected customer id and a phone number. On failure, the reason is
        /// returned through errorMessage and focus goes to the customer combo.
        /// </summary>
        bool TryValidateCustomerAndPhoneForMessaging(out string? errorMessage)
        {
            errorMessage = null;
            if (!GetSelectedCustomerId().HasValue)
            {
                errorMessage =
                    "Select a customer from the list before sending the bill by WhatsApp or SMS.";
                FocusBillingControl(cmbCustomer, selectAll: true);
                return false;
            }

            if (string.IsNullOrWhiteSpace(GetSelectedCustomerPhone()))
            {
                errorMessage =
                    "The selected customer has no mobile number. Add or update the phone in Customers, then try again.";
                FocusBillingControl(cmbCustomer, selectAll: true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True for every mode that includes WhatsApp or SMS. "Print" alone and null return false.
        /// </summary>
        static bool BillShareModeRequiresCustomerPhone(string? mode) =>
            mode == "WhatsApp" || mode == "SMS" ||
            mode == "Print_WhatsApp" || mode == "SMS_WhatsApp" ||
            mode == "Print_SMS" || mode == "Print_SMS_WhatsApp";

        /// <summary>
        /// Looks up the phone on the tab state's customer first, then on the combo's selected item.
        /// For each, the primary number is used before AlternateMobile. It returns null when
        /// neither has a number.
        /// </summary>
        string? GetSelectedCustomerPhone()
        {
            if (tabsBilling.SelectedTab?.Tag is BillingTabState state &&
                state.SelectedCustomer != null)
            {
                var c = state.SelectedCustomer;

                if (!string.IsNullOrWhiteSpace(c.Phone))
                    return c.Phone;

                if (!string.IsNullOrWhiteSpace(c.AlternateMobile))
                    return c.AlternateMobile;
            }

            if (cmbCustomer.SelectedItem is Customer sel)
            {
                if (!string.IsNullOrWhiteSpace(sel.Phone))
                    return sel.Phone;

                if (!string.IsNullOrWhiteSpace(sel.AlternateMobile))
                    return sel.AlternateMobile;
            }

            return null;
        }

        void SendViaWhatsApp(string phone, string billText)
        {
            WhatsAppWebSender.ShowWhatsAppWeb(this, phone, billText);
        }
    }
}
