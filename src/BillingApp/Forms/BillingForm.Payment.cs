/*
 * Manages the bill tabs and the payment inputs: closing a tab, painting the tab headers, the
 * payment mode, discount and paid fields, and syncing the customer between the combo and each tab.
 * Each tab page's Tag holds a BillingTabState with that bill's amounts, discount, payment mode and
 * customer. Input handlers write into the selected tab's state and then call ApplyFinalAmountToUi,
 * or refresh the balance label directly. Code that changes the combo or numeric controls first
 * sets _updatingDiscount, _updatingPaidInputs or _updatingPaymentModeCombo. The change events
 * those edits raise then return early instead of writing the values back into the state.
 */
using System.Drawing.Drawing2D;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QRCoder;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Reads _billingTabCloseCaptureIndex and resets it to -1, so a captured index is used only
        /// once. An out-of-range capture falls back to the selected index, and then to SelectedTab,
        /// which is null when no tabs remain.
        /// </summary>
        private TabPage? ResolveBillingTabForClose()
        {
            var cap = _billingTabCloseCaptureIndex;
            _billingTabCloseCaptureIndex = -1;
            if (cap < 0 || cap >= tabsBilling.TabPages.Count)
                cap = tabsBilling.SelectedIndex;
            if (cap < 0 || cap >= tabsBilling.TabPages.Count)
                return tabsBilling.SelectedTab;
            return tabsBilling.TabPages[cap];
        }

        /// <param name="confirmIfUnsaved">True when closing from UI (X button or context menu); false for programmatic close (no prompt).</param>
        private void CloseBillingTabPage(TabPage tab, bool confirmIfUnsaved)
        {
            // Pages whose Tag is not a BillingTabState are left open.
            if (tab.Tag is not BillingTabState st)
                return;

            var grid = st.Grid;
            // Skips the new row and the billing search row, so a tab holding only its search row
            // counts as empty.
            var hasUserData = grid != null && grid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && !IsBillingSearchRow(r));
            var hasAmounts = st.TotalAmount > 0 || st.DiscountAmount > 0 || st.FinalAmount > 0;
            // With confirmIfUnsaved false the tab closes without a prompt, even when it has items
            // or amounts.
            if (confirmIfUnsaved && (hasUserData || hasAmounts))
            {
                var confirmClose = MessageBox.Show("This bill has items or amounts entered but not billed.\n\nClose this bill tab without saving?", "Close Bill Tab", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirmClose != DialogResult.Yes)
                    return;
            }

            // The state is dropped from _tabStates before the page is removed and disposed.
            // _billingTabPrevPage is then set to whichever tab the control selected after the
            // removal.
            _tabStates.Remove(st);
            tabsBilling.TabPages.Remove(tab);
            tab.Dispose();
            _billingTabPrevPage = tabsBilling.SelectedTab;
            // Opens a fresh bill whenever the last tab closes, so at least one bill tab is always
            // open.
            if (tabsBilling.TabPages.Count == 0)
                AddNewBillTab();
        }

        /// <summary>
        /// Owner-draws each tab header. The selected tab uses the theme gradient with white text.
        /// Unselected tabs cycle through four colour sets by index modulo 4, so index 5 uses the
        /// second set.
        /// </summary>
        private void TabsBilling_DrawItem(object? sender, DrawItemEventArgs e)
        {
            if (sender is not TabControl tc || e.Index < 0 || e.Index >= tc.TabPages.Count)
                return;

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var page = tc.TabPages[e.Index];
            var selected = (e.State & DrawItemState.Selected) != 0;
            var bounds = e.Bounds;

            Color top;
            Color bottom;
            Color border;
            Color txt;

            if (selected)
            {
                top = BillingScreenTheme.TabSelectedTop;
                bottom = BillingScreenTheme.TabSelectedBottom;
                border = BillingScreenTheme.TabSelectedBorder;
                txt = Color.White;
            }
            else
            {
                var palette = new[]
                {
                    (Color.FromArgb(200, 228, 250), Color.FromArgb(170, 210, 242), Color.FromArgb(120, 170, 220), BillingScreenTheme.TextDark),
                    (Color.FromArgb(210, 220, 245), Color.FromArgb(185, 200, 235), Color.FromArgb(130, 150, 210), BillingScreenTheme.TextDark),
                    (Color.FromArgb(195, 235, 248), Color.FromArgb(165, 215, 238), Color.FromArgb(110, 180, 215), BillingScreenTheme.TextDark),
                    (Color.FromArgb(218, 228, 248), Color.FromArgb(190, 205, 235), Color.FromArgb(145, 165, 210), BillingScreenTheme.TextDark)
                };
                var p = palette[e.Index % palette.Length];
                top = p.Item1;
                bottom = p.Item2;
                border = p.Item3;
                txt = p.Item4;
            }

            // Fills a vertical top-to-bottom gradient. The border rectangle is one pixel smaller
            // in width and height so its right and bottom edges stay inside the bounds.
            using (var br = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical))
                g.FillRectangle(br, bounds);
            using (var pen = new Pen(border))
                g.DrawRectangle(pen, new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1));

            // Centres the caption on one line and ends it with an ellipsis when it does not fit.
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            TextRenderer.DrawText(g, page.Text, tc.Font, bounds, txt, flags);
        }

        /// <summary>
        /// The Format handler shows a placeholder for NoPaymentModeItem and adds the fee to a
        /// mode's name when the fee exceeds 0.001 percent, for example "Card (1.50% fee)". The
        /// commit handler copies the chosen mode's id and fee into the selected tab. Any
        /// non-PaymentMode item, such as the placeholder, clears the id and sets the fee to 0.
        /// </summary>
        private void ConfigurePaymentModeCombo()
        {
            cmbPaymentMode.Format += (_, e) =>
            {
                if (e.ListItem is NoPaymentModeItem)
                {
                    e.Value = "Select payment mode";
                    return;
                }

                if (e.ListItem is PaymentMode pm)
                    e.Value = pm.FeePercent > 0.001m ? $"{pm.Name} ({pm.FeePercent:N2}% fee)" : pm.Name;
            };

            cmbPaymentMode.SelectionChangeCommitted += (_, _) =>
            {
                if (_updatingPaymentModeCombo)
                    return;
                var st = GetSelectedState();
                if (st == null)
                    return;
                if (cmbPaymentMode.SelectedItem is PaymentMode pm)
                {
                    st.SelectedPaymentModeId = pm.PaymentModeId;
                    st.PaymentFeePercent = pm.FeePercent;
                }
                else
                {
                    st.SelectedPaymentModeId = null;
                    st.PaymentFeePercent = 0m;
                }

                ApplyFinalAmountToUi(st);
            };
        }

        /// <summary>
        /// Styles the discount and paid host panels, wires the discount-mode, discount-value and
        /// paid-value events, and sets the starting numeric ranges.
        /// </summary>
        private void ConfigureDiscountPaidCombos()
        {
            if (pnlDiscHost != null)
            {
                pnlDiscHost.BorderStyle = BorderStyle.None;
                pnlDiscHost.BackColor = Color.White;
            }
            if (pnlPaidHost != null)
            {
                pnlPaidHost.BorderStyle = BorderStyle.None;
                pnlPaidHost.BackColor = Color.White;
            }

            if (cmbDiscountMode != null)
                cmbDiscountMode.FlatStyle = FlatStyle.Flat;

            cmbDiscountMode.SelectedIndexChanged += (_, _) => OnDiscountModeChanged();
            numDiscountValue.ValueChanged += (_, _) => OnDiscountValueChanged();
            numPaidValue.ValueChanged += (_, _) => OnPaidValueChanged();

            AdjustDiscountNumericForMode();
            AdjustPaidNumericForAmountOnly();
        }

        /// <summary>
        /// Combo index 0 means a percentage discount; any other index means a flat amount.
        /// </summary>
        private bool IsDiscountPercentMode =>
            cmbDiscountMode.SelectedIndex == 0;

        /// <summary>
        /// Percent mode allows 0 to 100 in steps of 0.25; amount mode allows 0 to 999,999 in steps
        /// of 1, with thousands separators. The flag is raised because changing Minimum or Maximum
        /// can clamp Value and fire ValueChanged, which OnDiscountValueChanged must ignore.
        /// </summary>
        private void AdjustDiscountNumericForMode()
        {
            _updatingDiscount = true;
            try
            {
                if (IsDiscountPercentMode)
                {
                    numDiscountValue.DecimalPlaces = 2;
                    numDiscountValue.Minimum = 0m;
                    numDiscountValue.Maximum = 100m;
                    numDiscountValue.Increment = 0.25m;
                    numDiscountValue.ThousandsSeparator = false;
                }
                else
                {
                    numDiscountValue.DecimalPlaces = 2;
                    numDiscountValue.Minimum = 0m;
                    numDiscountValue.Maximum = 999_999m;
                    numDiscountValue.Increment = 1m;
                    numDiscountValue.ThousandsSeparator = true;
                }
            }
            finally
            {
                _updatingDiscount = false;
            }
        }

        /// <summary>Paid field is flat ₹ amount only (no percentage mode).</summary>
        private void AdjustPaidNumericForAmountOnly()
        {
            // Raised so that a Value clamp caused by the range change does not reach
            // OnPaidValueChanged.
            _updatingPaidInputs = true;
            try
            {
                numPaidValue.DecimalPlaces = 2;
                numPaidValue.Minimum = 0m;
                numPaidValue.Maximum = 999_999m;
                numPaidValue.Increment = 1m;
                numPaidValue.ThousandsSeparator = true;
            }
            finally
            {
                _updatingPaidInputs = false;
            }
        }

        /// <summary>
        /// When the mode really flips, the stored figure is converted into the new unit. Switching
        /// to percent shows DiscountPercent clamped to 0..100, and switching to amount shows
        /// DiscountAmount capped at the control's Maximum. OnDiscountValueChanged then recomputes
        /// both fields from the value shown.
        /// </summary>
        private void OnDiscountModeChanged()
        {
            if (_updatingDiscount)
                return;
            var st = GetSelectedState();
            if (st == null)
                return;

            _updatingDiscount = true;
            try
            {
                var prevPct = st.DiscountIsPercent;
                var newPct = IsDiscountPercentMode;
                st.DiscountIsPercent = newPct;
                AdjustDiscountNumericForMode();

                if (prevPct != st.DiscountIsPercent)
                {
                    if (st.DiscountIsPercent)
                        numDiscountValue.Value = Math.Min(100m, Math.Max(0m, st.DiscountPercent));
                    else
                        numDiscountValue.Value = Math.Min(numDiscountValue.Maximum, st.DiscountAmount);
                }
            }
            finally
            {
                _updatingDiscount = false;
            }

            OnDiscountValueChanged();
        }

        /// <summary>
        /// In percent mode the amount is Total × pct / 100, rounded to 2 decimals away from zero;
        /// 10% of 1234.50 gives 123.45. In amount mode the percent is amount / Total × 100 at 4
        /// decimals; 50 of 1234.50 gives 4.0502. A zero total gives a percent of 0 instead of
        /// dividing by zero.
        /// </summary>
        private void OnDiscountValueChanged()
        {
            if (_updatingDiscount)
                return;
            var st = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (st == null)
                return;
            _updatingDiscount = true;
            try
            {
                if (IsDiscountPercentMode)
                {
                    var percent = numDiscountValue.Value;
                    st.DiscountPercent = percent;
                    st.DiscountAmount = Math.Round(st.TotalAmount * (percent / 100m), 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    st.DiscountAmount = numDiscountValue.Value;
                    st.DiscountPercent = st.TotalAmount > 0m
                        ? Math.Round((st.DiscountAmount / st.TotalAmount) * 100m, 4, MidpointRounding.AwayFromZero)
                        : 0m;
                }
            }
            finally
            {
                _updatingDiscount = false;
            }

            ApplyFinalAmountToUi(st);
        }

        /// <summary>
        /// Stores the raw input on the tab, then shows the balance as FinalAmount minus the
        /// effective paid amount. It uses whole rupees (N0) when round-off is on and two decimals
        /// otherwise.
        /// </summary>
        private void OnPaidValueChanged()
        {
            if (_updatingPaidInputs)
                return;
            var st = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (st == null)
                return;

            st.PaidInputValue = numPaidValue.Value;
            var paid = GetEffectiveCashPaidRupees(st);
            lblBalance.Text = (st.FinalAmount - paid).ToString(_roundOffAmount ? "N0" : "N2");
            UpdateEarnPointsLabel(st);
        }

        /// <summary>
        /// Returns the current value of numPaidValue.
        /// </summary>
        private decimal GetActualPaidRupees(BillingTabState state)
        {
            return numPaidValue.Value;
        }

        /// <summary>
        /// A blank payment (under 0.005) on a non-credit bill with a positive final amount counts
        /// as paid in full; with final 250 and paid 0 this returns 250. A credit bill keeps the
        /// entered figure, so its balance stays outstanding.
        /// </summary>
        private decimal GetEffectiveCashPaidRupees(BillingTabState state)
        {
            var paid = GetActualPaidRupees(state);
            if (!state.IsCredit && paid < 0.005m && state.FinalAmount > 0.005m)
                return state.FinalAmount;
            return paid;
        }

        /// <summary>Optional block text from the currently selected customer's row (empty if none).</summary>
        private string? GetSelectedCustomerBlock()
        {
            // The tab's stored customer takes precedence over the combo's item. A missing or
            // whitespace-only block number gives null.
            var tabState = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (tabState?.SelectedCustomer != null)
            {
                var line = tabState.SelectedCustomer.BlockNumber?.Trim();
                return string.IsNullOrWhiteSpace(line) ? null : line;
            }
            if (cmbCustomer.SelectedItem is Customer c)
            {
                var line = c.BlockNumber?.Trim();
                return string.IsNullOrWhiteSpace(line) ? null : line;
            }
            return null;
        }

        /// <summary>
        /// Reloads the combo from the active modes, with the placeholder at index 0 and modes
        /// sorted by SortOrder, then Name. The tab's previous mode is reselected only if it is
        /// still active, and its fee is refreshed from the reloaded record. Otherwise the
        /// placeholder is selected. The final amount is recomputed after the flag clears.
        /// </summary>
        private async Task PopulatePaymentModesAsync()
        {
            var modes = await AppServices.PaymentModeRepository.GetActiveOrderedAsync();
            var st = GetSelectedState();
            var keepId = st?.SelectedPaymentModeId;
            _updatingPaymentModeCombo = true;
            try
            {
                cmbPaymentMode.Items.Clear();
                cmbPaymentMode.Items.Add(NoPaymentModeItem.Instance);
                foreach (var m in modes.OrderBy(static x => x.SortOrder).ThenBy(static x => x.Name))
                    cmbPaymentMode.Items.Add(m);

                if (keepId.HasValue)
                {
                    var match = modes.FirstOrDefault(x => x.PaymentModeId == keepId.Value);
                    if (match != null)
                    {
                        cmbPaymentMode.SelectedItem = match;
                        if (st != null)
                        {
                            st.SelectedPaymentModeId = match.PaymentModeId;
                            st.PaymentFeePercent = match.FeePercent;
                        }
                    }
                    else
                        cmbPaymentMode.SelectedIndex = 0;
                }
                else
                    cmbPaymentMode.SelectedIndex = 0;
            }
            finally
            {
                _updatingPaymentModeCombo = false;
            }

            if (st != null)
                ApplyFinalAmountToUi(st);
        }

        /// <summary>
        /// Shows the tab's mode in the combo. If the tab has no mode id, or the id is not among the
        /// combo items, the placeholder is selected and the tab's id and fee are cleared. The early
        /// return inside try still runs finally, so the flag is always reset.
        /// </summary>
        private void SyncPaymentModeToCombo(BillingTabState state)
        {
            _updatingPaymentModeCombo = true;
            try
            {
                if (state.SelectedPaymentModeId is { } mid)
                {
                    foreach (var item in cmbPaymentMode.Items)
                    {
                        if (item is PaymentMode pm && pm.PaymentModeId == mid)
                        {
                            cmbPaymentMode.SelectedItem = item;
                            state.PaymentFeePercent = pm.FeePercent;
                            return;
                        }
                    }
                }

                cmbPaymentMode.SelectedIndex = 0;
                state.SelectedPaymentModeId = null;
                state.PaymentFeePercent = 0m;
            }
            finally
            {
                _updatingPaymentModeCombo = false;
            }
        }

        private int? GetSelectedPaymentModeId()
        {
            // Null when the placeholder or nothing is selected.
            return cmbPaymentMode.SelectedItem is PaymentMode pm ? pm.PaymentModeId : null;
        }

        public static string GenerateRandomTabName()
        {
            // Random.Next excludes its upper bound, so labels run from Bill-100000 to Bill-999998.
            var num = Random.Shared.Next(100000, 999999);
            return $"Bill-{num}";
        }

        /// <summary>Syncs the billing tab title from <see cref="BillingTabState"/> (reflects current customer name).</summary>
        private void UpdateBillingTabCaption()
        {
            // Customer names longer than 24 characters are cut to 24 plus "…". The tab control is
            // invalidated so the owner-drawn header repaints with the new text.
            var page = tabsBilling.SelectedTab;
            if (page?.Tag is not BillingTabState st)
                return;

            if (st.SelectedCustomer != null)
            {
                var name = GetBillingCustomerDisplayText(st.SelectedCustomer);
                page.Text = name.Length > 24 ? name[..24] + "…" : name;
            }
            else
            {
                page.Text = st.TabRandomLabel;
            }
            tabsBilling.Invalidate();
        }

        private int? GetSelectedCustomerId()
        {
            // Precedence: the tab's customer object, then a positive stored id, then the combo's
            // selected customer, otherwise null.
            var state = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (state != null)
            {
                if (state.SelectedCustomer != null)
                    return state.SelectedCustomer.CustomerId;
                if (state.SelectedCustomerId is > 0)
                    return state.SelectedCustomerId;
            }

            if (cmbCustomer.SelectedItem is Customer customer)
                return customer.CustomerId;

            return null;
        }

        private void CaptureCustomerComboIntoTabState(BillingTabState tabState)
        {
            // A real customer item is copied into the tab. The placeholder, empty text or the
            // literal "Select" clears it. Any other typed text leaves the tab's customer
            // unchanged.
            if (cmbCustomer.SelectedItem is Customer c)
            {
                tabState.SelectedCustomerId = c.CustomerId;
                tabState.SelectedCustomer = c;
                return;
            }

            var t = cmbCustomer.Text?.Trim() ?? "";
            if (cmbCustomer.SelectedItem is NoCustomerItem ||
                t.Length == 0 ||
                string.Equals(t, "Select", StringComparison.OrdinalIgnoreCase))
            {
                tabState.SelectedCustomerId = null;
                tabState.SelectedCustomer = null;
            }
        }

        /// <summary>
        /// Refreshes the customer combo, passing the tab's customer id as the third argument (the
        /// object's id first, then a positive stored id), or null when the tab has none.
        /// </summary>
        private async Task SyncCustomerComboFromTabStateAsync(BillingTabState state)
        {
            if (state.SelectedCustomer != null)
            {
                await RefreshCustomerComboAsync(null, null, state.SelectedCustomer.CustomerId, leaveEmptyForTyping: false);
                return;
            }
            if (state.SelectedCustomerId is int id and > 0)
            {
                await RefreshCustomerComboAsync(null, null, id, leaveEmptyForTyping: false);
                return;
            }
            await RefreshCustomerComboAsync(null, null, null, leaveEmptyForTyping: false);
        }

        /// <summary>
        /// An async void wrapper, so callers continue without waiting for the settings to finish
        /// loading.
        /// </summary>
        private async void LoadSettings()
        {
            await LoadSettingsAsync();
        }
    }
}
