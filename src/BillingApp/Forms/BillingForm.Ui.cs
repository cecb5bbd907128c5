/*
 * Runs the billing screen's customer picker, an editable combo box that searches customers as the
 * user types. Each customer is shown as the settings-enabled segments. A committed pick is written
 * into the current tab's state, followed by a prior-balance check and a reward-points reload.
 * Shared flags (_customerComboUpdating, _customerComboSuppressTextUpdate,
 * _customerComboCommittingSelection, _customerDropDownRefreshing) make the event handlers ignore
 * changes the code itself makes to text, items or selection. _customerComboEditorText keeps what
 * the user typed so it can be put back after list rebuilds overwrite the editor. A loading overlay
 * disables three buttons during long work, and the owner-drawn fixed-size tabs switch on mouse
 * down.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BillingApp.Forms;

public partial class BillingForm
{
    /// <summary>
    /// Shows the overlay centred in the client area and disables the save, new-bill and add-product
    /// buttons until HideLoading runs.
    /// </summary>
    private void ShowLoading(string message)
    {
        loadingLabel.Text = message;
        // Centring example: with a client width of 800 and a label width of 200, Left becomes (800
        // - 200) / 2 = 300.
        loadingLabel.Left = (ClientSize.Width - loadingLabel.Width) / 2;
        loadingLabel.Top = (ClientSize.Height - loadingLabel.Height) / 2;
        // Bringing the overlay to the front of the z-order lets it cover the other controls while
        // it is visible.
        loadingOverlay.BringToFront();
        loadingOverlay.Visible = true;
        loadingOverlay.Cursor = Cursors.WaitCursor;
        UseWaitCursor = true;
        btnSavePrint.Enabled = false;
        btnNewBill.Enabled = false;
        btnAddProduct.Enabled = false;
    }

    /// <summary>
    /// Reverses ShowLoading and sets the three buttons to enabled, whatever their state was before
    /// the overlay appeared.
    /// </summary>
    private void HideLoading()
    {
        loadingOverlay.Visible = false;
        loadingOverlay.Cursor = Cursors.Default;
        UseWaitCursor = false;
        btnSavePrint.Enabled = true;
        btnNewBill.Enabled = true;
        btnAddProduct.Enabled = true;
    }

    /// <summary>
    /// Builds the text for one customer from the segments enabled in settings, joined with " · ".
    /// For example, name shown, block shown and a phone equal to its alternate gives "name · block
    /// · phone".
    /// </summary>
    private string GetBillingCustomerDisplayText(Customer c)
    {
        var segments = new List<string>();
        if (_billingCustomerShowName && !string.IsNullOrWhiteSpace(c.Name))
        {
            segments.Add(c.Name.Trim());
        }

        if (_billingCustomerShowBlock && !string.IsNullOrWhiteSpace(c.BlockNumber))
        {
            segments.Add(c.BlockNumber!.Trim());
        }

        if (_billingCustomerShowMobile)
        {
            var phone = c.Phone?.Trim();
            var alt = c.AlternateMobile?.Trim();
            // Both numbers appear only when both are present and differ after trimming: phone
            // "111" with alternate "222" gives "111 / 222", while "111" with "111" gives just
            // "111".
            if (!string.IsNullOrWhiteSpace(phone) && !string.IsNullOrWhiteSpace(alt) &&
                !string.Equals(phone, alt, StringComparison.Ordinal))
            {
                segments.Add(phone + " / " + alt);
            }
            else if (!string.IsNullOrWhiteSpace(phone))
            {
                segments.Add(phone!);
            }
            else if (!string.IsNullOrWhiteSpace(alt))
            {
                segments.Add(alt!);
            }
        }

        // If every segment is disabled or empty, the customer's DisplayName is used so the item
        // never shows blank.
        if (segments.Count <= 0)
        {
            return c.DisplayName;
        }

        return string.Join(" · ", segments);
    }

    /// <summary>
    /// Call after UI settings are applied so the combo header matches the customer search field.
    /// </summary>
    private void ApplyCustomerComboPresentationAfterSettingsLoaded()
    {
        // Raising the suppress flag first makes the TextChanged and SelectedIndexChanged handlers
        // ignore the Text assignment below, so no search starts. The finally block clears the flag
        // even if building the text throws.
        _customerComboSuppressTextUpdate = true;
        try
        {
            if (cmbCustomer.SelectedItem is Customer c)
            {
                _customerComboEditorText = GetBillingCustomerDisplayText(c);
                cmbCustomer.Text = _customerComboEditorText;
            }
        }
        finally
        {
            _customerComboSuppressTextUpdate = false;
        }
        cmbCustomer.AccessibleDescription = "Type to search customers. Fields used for search and display are set in Settings → Billing → Customer on billing screen.";
        UpdateBillingTabCaption();
    }

    /// <summary>
    /// Puts the user's typed text back into the editor with the caret at the end. Clearing items,
    /// changing the index or opening the list can replace or highlight the editor text.
    /// </summary>
    private void PreserveCustomerComboEditorText()
    {
        if (cmbCustomer == null)
        {
            return;
        }

        _customerComboSuppressTextUpdate = true;
        try
        {
            var keep = _customerComboEditorText;
            if (!string.Equals(cmbCustomer.Text, keep, StringComparison.Ordinal))
            {
                cmbCustomer.Text = keep;
            }

            // A collapsed caret at the end means the next keystroke appends to the query instead
            // of replacing highlighted text.
            cmbCustomer.SelectionStart = keep.Length;
            cmbCustomer.SelectionLength = 0;
        }
        finally
        {
            _customerComboSuppressTextUpdate = false;
        }
    }

    /// <summary>
    /// Opens the list only when it has items; closing is done only when it is open. Any exception
    /// from toggling is caught and ignored, so callers carry on either way.
    /// </summary>
    private void SetCustomerComboDroppedDown(bool open)
    {
        if (cmbCustomer == null)
        {
            return;
        }

        try
        {
            if (!open)
            {
                if (cmbCustomer.DroppedDown)
                {
                    cmbCustomer.DroppedDown = false;
                }
                return;
            }

            if (cmbCustomer.Items.Count > 0)
            {
                cmbCustomer.DroppedDown = true;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Core of type-to-search. It records the raw text and treats the "Select" placeholder as an
    /// empty query. Edits that move away from a selected customer drop that customer from the tab
    /// state. The list is then either cleared (empty query) or refilled from the repository search
    /// using the enabled fields.
    /// </summary>
    private async Task FilterCustomerComboByTypedTextAsync(string raw)
    {
        // The same guard as the event handlers. While a search started here is still awaiting,
        // _customerComboUpdating is true, so a call arriving in that window returns at once.
        if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection)
        {
            return;
        }

        _customerComboEditorText = raw;
        var q = raw.Trim();
        if (string.Equals(q, "Select", StringComparison.OrdinalIgnoreCase))
        {
            q = "";
        }

        var state = GetSelectedState();
        if (state?.SelectedCustomer is { } cur)
        {
            var t = GetBillingCustomerDisplayText(cur);
            // Text equal to the selected customer's display text, or to the name when names are
            // shown, came from a commit rather than an edit, so the selection is kept.
            if (string.Equals(q, t, StringComparison.Ordinal))
            {
                return;
            }
            if (_billingCustomerShowName && !string.IsNullOrWhiteSpace(cur.Name) &&
                string.Equals(q, cur.Name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Any other text means the user is editing away from the chosen customer, so the tab
            // no longer has a selected customer.
            state.SelectedCustomerId = null;
            state.SelectedCustomer = null;
        }

        // An empty query clears the list and reloads reward points for the now-empty selection
        // instead of searching.
        if (q.Length < 1)
        {
            try
            {
                _customerComboUpdating = true;
                SetCustomerComboDroppedDown(false);
                cmbCustomer.BeginUpdate();
                // Items cannot be changed while a DataSource is bound, so the binding is removed
                // before Items.Clear.
                cmbCustomer.DataSource = null;
                cmbCustomer.Items.Clear();
                cmbCustomer.SelectedIndex = -1;
                cmbCustomer.EndUpdate();
                PreserveCustomerComboEditorText();
                await LoadRewardPointsForSelectedCustomerAsync(true);
                var stState = GetSelectedState();
                if (stState != null)
                {
                    stState.SelectedCustomerId = null;
                    stState.SelectedCustomer = null;
                }

                UpdateBillingTabCaption();
            }
            finally
            {
                _customerComboUpdating = false;
            }

            return;
        }

        // Each search takes a new token. The results are applied only if no later search has taken
        // a newer token meanwhile, so stale results never replace newer ones.
        var searchToken = ++_customerSearchToken;
        try
        {
            _customerComboUpdating = true;
            var rows = await AppServices.CustomerRepository.SearchForBillingAsync(
                q, _billingCustomerShowName, _billingCustomerShowBlock, _billingCustomerShowMobile);
            if (searchToken != _customerSearchToken)
            {
                return;
            }

            SetCustomerComboDroppedDown(false);
            // BeginUpdate/EndUpdate batch the item changes into a single repaint.
            cmbCustomer.BeginUpdate();
            cmbCustomer.DataSource = null;
            cmbCustomer.Items.Clear();
            foreach (var c in rows)
            {
                cmbCustomer.Items.Add(c);
            }

            // No result is preselected; the user still has to pick one or press Enter for it to
            // count.
            cmbCustomer.SelectedIndex = -1;
            cmbCustomer.EndUpdate();

            PreserveCustomerComboEditorText();
            if (rows.Count > 0)
            {
                SetCustomerComboDroppedDown(true);
                // Opening the list can put the matching item's text into the editor, so the typed
                // text is restored again after the open has been processed.
                BeginInvoke(new Action(() => PreserveCustomerComboEditorText()));
            }
        }
        catch
        {
            // A failed search closes the list and leaves the editor text as typed.
            SetCustomerComboDroppedDown(false);
        }
        finally
        {
            _customerComboUpdating = false;
        }
    }

    /// <summary>
    /// Wires every behaviour of the customer combo. The built-in autocomplete is turned off because
    /// filtering comes from the repository search in FilterCustomerComboByTypedTextAsync.
    /// </summary>
    private void ConfigureCustomerCombo()
    {
        cmbCustomer.DropDownStyle = ComboBoxStyle.DropDown;
        cmbCustomer.AutoCompleteMode = AutoCompleteMode.None;
        cmbCustomer.AutoCompleteSource = AutoCompleteSource.None;
        // The list is at least 320 pixels wide, so longer "name · block · phone" strings fit.
        cmbCustomer.DropDownWidth = Math.Max(cmbCustomer.Width, 320);
        cmbCustomer.AccessibleDescription = "Type a name or block to search, then pick from the list.";
        // Format supplies the text shown for each item: the placeholder item shows "Select" and
        // customers show their configured segments.
        cmbCustomer.Format += (_, e) =>
        {
            if (e.ListItem is NoCustomerItem)
            {
                e.Value = "Select";
            }
            else if (e.ListItem is Customer c)
            {
                e.Value = GetBillingCustomerDisplayText(c);
            }
        };

        cmbCustomer.Enter += (_, _) => ClearCustomerComboPlaceholderOnFocus();
        cmbCustomer.Leave += (_, _) => RestoreCustomerComboPlaceholderIfEmpty();

        // If the control has highlighted part of the text, for example after matching an item, the
        // highlight is collapsed to the end of the typed text so the next key does not overwrite
        // it.
        cmbCustomer.TextChanged += (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection)
            {
                return;
            }

            if (cmbCustomer.SelectionLength > 0)
            {
                _customerComboSuppressTextUpdate = true;
                try
                {
                    // The length of the stored typed text is used, not the current Text, so the
                    // caret lands where the user stopped typing.
                    cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                    cmbCustomer.SelectionLength = 0;
                }
                finally
                {
                    _customerComboSuppressTextUpdate = false;
                }
            }
        };

        // Arrowing or hovering through an open list changes SelectedIndex. The typed text is
        // restored after each change so browsing does not overwrite the query; committing happens
        // on Enter or SelectionChangeCommitted.
        cmbCustomer.SelectedIndexChanged += (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection)
            {
                return;
            }

            if (!cmbCustomer.DroppedDown)
            {
                // Setting SelectedItem / placeholder updates also raise this; do not undo intentional clears.
                return;
            }

            if (cmbCustomer.SelectedItem is not Customer)
            {
                return;
            }

            BeginInvoke(new Action(() => PreserveCustomerComboEditorText()));
        };

        // Refreshes the list on open. A selected customer reloads all customers and keeps that one
        // selected, typed text runs the filter, and an empty editor loads all customers with the
        // editor left blank.
        cmbCustomer.DropDown += async (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerDropDownRefreshing)
            {
                return;
            }

            // A refresh can reopen the list and raise DropDown again; this flag keeps that nested
            // event from starting another refresh.
            _customerDropDownRefreshing = true;
            try
            {
                var text = (cmbCustomer.Text ?? "").Trim();
                if (cmbCustomer.SelectedItem is Customer sel)
                {
                    await RefreshCustomerComboAsync(
                        selectCustomerId: sel.CustomerId);
                    return;
                }

                // Typed text, including the "Select" placeholder, goes through the filter, which
                // treats the placeholder as an empty query.
                if (text.Length > 0)
                {
                    await FilterCustomerComboByTypedTextAsync(cmbCustomer.Text ?? "");
                    return;
                }

                if (text.Length == 0 || string.Equals(text, "Select", StringComparison.OrdinalIgnoreCase))
                {
                    await RefreshCustomerComboAsync(leaveEmptyForTyping: true);
                }
            }
            finally
            {
                _customerDropDownRefreshing = false;
            }
        };

        // TextUpdate is the user-typing path into the search; text set by the code goes through
        // the guard flags instead.
        cmbCustomer.TextUpdate += async (_, _) =>
        {
            if (_customerComboUpdating || _customerComboSuppressTextUpdate || _customerComboCommittingSelection)
            {
                return;
            }

            await FilterCustomerComboByTypedTextAsync(cmbCustomer.Text ?? "");
        };

        cmbCustomer.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
            {
                // Down on a closed list opens it. If the list is empty but text is present, a
                // search runs first so there is something to show.
                if (e.KeyCode == Keys.Down && !cmbCustomer.DroppedDown)
                {
                    _customerComboEditorText = cmbCustomer.Text ?? "";
                    if (cmbCustomer.Items.Count == 0 && _customerComboEditorText.Trim().Length > 0)
                    {
                        await FilterCustomerComboByTypedTextAsync(_customerComboEditorText);
                    }

                    if (cmbCustomer.Items.Count > 0)
                    {
                        SetCustomerComboDroppedDown(true);
                        BeginInvoke(new Action(() => PreserveCustomerComboEditorText()));
                    }

                    // Marking the key handled stops the combo from also stepping its selection,
                    // which would replace the typed text.
                    e.Handled = true;
                }
                else if (cmbCustomer.DroppedDown)
                {
                    BeginInvoke(new Action(() => PreserveCustomerComboEditorText()));
                }

                return;
            }

            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Suppressing the key press keeps the Enter from being processed further by the
            // control.
            e.SuppressKeyPress = true;
            try
            {
                var sel = cmbCustomer.SelectedItem;
                if (sel is Customer c)
                {
                    // Blocks the text and selection handlers while the tab state and editor text
                    // change; the outer finally clears it.
                    _customerComboCommittingSelection = true;
                    var state = GetSelectedState();
                    if (state != null)
                    {
                        state.SelectedCustomerId = c.CustomerId;
                        state.SelectedCustomer = c;
                        // May show the prior-balance dialog; it finishes before the editor text is
                        // set below.
                        await SyncCustomerPriorBalanceUiAsync(state, allowPriorBalancePopup: true);
                    }

                    _customerComboSuppressTextUpdate = true;
                    try
                    {
                        _customerComboEditorText = GetBillingCustomerDisplayText(c);
                        cmbCustomer.Text = _customerComboEditorText;
                        cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                        cmbCustomer.SelectionLength = 0;
                    }
                    finally
                    {
                        _customerComboSuppressTextUpdate = false;
                    }

                    await LoadRewardPointsForSelectedCustomerAsync(true);
                    UpdateBillingTabCaption();
                    return;
                }

                // With no customer highlighted, the typed text is resolved to a customer or
                // offered as a new one.
                await EnsureCustomerSelectedOrAddAsync();
            }
            finally
            {
                _customerComboCommittingSelection = false;
                // The list is closed on every Enter path, including after a failed lookup.
                cmbCustomer.DroppedDown = false;
            }
        };

        // Fired when the user commits a list choice by mouse or keyboard; unlike the other
        // handlers it has no guard flags. Any non-customer choice clears the selection and all
        // prior-balance fields in the tab state.
        cmbCustomer.SelectionChangeCommitted += async (_, _) =>
        {
            var state = GetSelectedState();
            if (state != null)
            {
                if (cmbCustomer.SelectedItem is Customer c)
                {
                    state.SelectedCustomerId = c.CustomerId;
                    state.SelectedCustomer = c;
                }
                else
                {
                    state.SelectedCustomerId = null;
                    state.SelectedCustomer = null;
                    state.PriorBalanceAtSelection = 0;
                    state.PriorBalanceRepayment = 0;
                    state.PriorBalanceLastCustomerId = null;
                }
            }

            // Picking the placeholder shows "Select" and reloads reward points for no customer.
            if (cmbCustomer.SelectedItem is NoCustomerItem)
            {
                var stPh = GetSelectedState();
                if (stPh != null)
                {
                    stPh.PriorBalanceAtSelection = 0;
                    stPh.PriorBalanceRepayment = 0;
                    stPh.PriorBalanceLastCustomerId = null;
                }

                _customerComboSuppressTextUpdate = true;
                try
                {
                    cmbCustomer.Text = "Select";
                }
                finally
                {
                    _customerComboSuppressTextUpdate = false;
                }

                cmbCustomer.DroppedDown = false;
                await LoadRewardPointsForSelectedCustomerAsync(true);
                UpdateBillingTabCaption();
                return;
            }

            // A customer pick shows its display text, reloads the fresh balance, possibly prompts
            // for repayment, then loads reward points, with the handlers held off through the
            // commit flag.
            if (cmbCustomer.SelectedItem is Customer c2)
            {
                _customerComboCommittingSelection = true;
                try
                {
                    _customerComboSuppressTextUpdate = true;
                    try
                    {
                        cmbCustomer.DroppedDown = false;
                        _customerComboEditorText = GetBillingCustomerDisplayText(c2);
                        cmbCustomer.Text = _customerComboEditorText;
                        cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                        cmbCustomer.SelectionLength = 0;
                    }
                    finally
                    {
                        _customerComboSuppressTextUpdate = false;
                    }

                    var stCc = GetSelectedState();
                    if (stCc != null)
                    {
                        await SyncCustomerPriorBalanceUiAsync(stCc, allowPriorBalancePopup: true);
                    }

                    await LoadRewardPointsForSelectedCustomerAsync(true);
                }
                finally
                {
                    _customerComboCommittingSelection = false;
                }
            }
            else
            {
                // Reached when the committed item is neither the placeholder nor a customer, such
                // as no selection at all.
                await LoadRewardPointsForSelectedCustomerAsync(true);
            }

            UpdateBillingTabCaption();
        };
    }

    /// <summary>
    /// Treats blank text, "Select" in any case, or the placeholder item as showing no customer.
    /// </summary>
    private bool IsCustomerComboShowingPlaceholder()
    {
        var t = cmbCustomer.Text?.Trim() ?? "";
        return t.Length == 0
               || string.Equals(t, "Select", StringComparison.OrdinalIgnoreCase)
               || cmbCustomer.SelectedItem is NoCustomerItem;
    }

    /// <summary>
    /// All-customers refresh (arrow / dropdown) sets Text to "Select" while a placeholder item has focus.
    /// Typing must not reload that placeholder — clear when the editor is focused so the first key filters customers.
    /// </summary>
    private void ClearCustomerComboPlaceholderOnFocus()
    {
        if (_customerComboUpdating || _customerComboSuppressTextUpdate || cmbCustomer.SelectedItem is Customer)
        {
            return;
        }

        if (!IsCustomerComboShowingPlaceholder())
        {
            return;
        }

        _customerComboSuppressTextUpdate = true;
        try
        {
            // Deselecting first keeps the placeholder item from writing "Select" back into the
            // editor.
            if (cmbCustomer.Items.Count > 0)
            {
                cmbCustomer.SelectedIndex = -1;
            }

            cmbCustomer.Text = "";
            _customerComboEditorText = "";
        }
        finally
        {
            _customerComboSuppressTextUpdate = false;
        }
    }

    /// <summary>
    /// On leaving the combo with nothing chosen and a blank editor, puts the "Select" placeholder
    /// back.
    /// </summary>
    private void RestoreCustomerComboPlaceholderIfEmpty()
    {
        if (_customerComboUpdating || _customerComboSuppressTextUpdate)
        {
            return;
        }

        if (cmbCustomer.SelectedItem is Customer)
        {
            return;
        }

        if ((cmbCustomer.Text?.Trim() ?? "").Length > 0)
        {
            return;
        }

        _customerComboSuppressTextUpdate = true;
        try
        {
            SetCustomerComboDroppedDown(false);
            // When the list is empty the placeholder item is added so there is an item at index 0
            // to select.
            if (cmbCustomer.Items.Count == 0)
            {
                cmbCustomer.Items.Add(NoCustomerItem.Instance);
            }

            if (cmbCustomer.Items.Count > 0)
            {
                cmbCustomer.SelectedIndex = 0;
            }

            cmbCustomer.Text = "Select";
        }
        finally
        {
            _customerComboSuppressTextUpdate = false;
        }
    }

    /// <summary>
    /// Reloads the selected customer by id to read the current AmountDue, records it as the prior
    /// balance, and optionally asks how much of it to repay now.
    /// </summary>
    private async Task SyncCustomerPriorBalanceUiAsync(BillingTabState state, bool allowPriorBalancePopup)
    {
        if (state.SelectedCustomer == null && GetSelectedCustomerId() == null)
        {
            state.PriorBalanceAtSelection = 0;
            state.PriorBalanceRepayment = 0;
            state.PriorBalanceLastCustomerId = null;
            return;
        }

        var sel = state.SelectedCustomer ?? cmbCustomer.SelectedItem as Customer;
        if (sel == null)
        {
            return;
        }

        var fresh = await AppServices.CustomerRepository.GetByIdAsync(sel.CustomerId);
        // If the customer can no longer be loaded, the tab state is left unchanged.
        if (fresh == null)
        {
            return;
        }

        // Switching customers, for example from id 7 to id 9, discards the repayment entered for
        // the earlier customer; reselecting the same id keeps it.
        if (state.PriorBalanceLastCustomerId is { } last && last != fresh.CustomerId)
        {
            state.PriorBalanceRepayment = 0;
        }

        state.PriorBalanceLastCustomerId = fresh.CustomerId;
        // The tab keeps the freshly loaded copy, so later code sees the current balance.
        state.SelectedCustomer = fresh;

        const decimal threshold = 0.005m;
        // Balances up to half a cent count as none: an AmountDue of 0.004 clears both fields,
        // while 12.50 is stored as PriorBalanceAtSelection.
        if (fresh.AmountDue <= threshold)
        {
            state.PriorBalanceAtSelection = 0;
            state.PriorBalanceRepayment = 0;
            return;
        }

        state.PriorBalanceAtSelection = fresh.AmountDue;

        if (!allowPriorBalancePopup || !_showCustomerPriorBalancePopup)
        {
            return;
        }

        using var dlg = new CustomerPriorBalanceForm(fresh.AmountDue);
        // Cancelling the dialog leaves the repayment as it was, which is zero after a customer
        // switch.
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            state.PriorBalanceRepayment = dlg.RepaymentAmount;
        }
    }

    /// <summary>
    /// Resolves typed text to one customer. It tries an exact phone lookup first, then among search
    /// results an exact block match, then an exact name match, then a lone result. If none is found
    /// it offers to create a customer.
    /// </summary>
    private async Task EnsureCustomerSelectedOrAddAsync()
    {
        if (cmbCustomer.SelectedItem is NoCustomerItem)
        {
            return;
        }

        if (cmbCustomer.SelectedItem is Customer)
        {
            return;
        }

        var text = cmbCustomer.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "Select", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The phone lookup runs only when mobiles are shown and the text is six or more digits:
        // "987654" is looked up by phone, while "12345" or "98a765" goes straight to search.
        var found = _billingCustomerShowMobile && text.All(char.IsDigit) && text.Length >= 6
            ? await AppServices.CustomerRepository.GetByPhoneAsync(text)
            : null;

        if (found == null)
        {
            var listed = await AppServices.CustomerRepository.SearchForBillingAsync(
                text, _billingCustomerShowName, _billingCustomerShowBlock, _billingCustomerShowMobile);
            if (_billingCustomerShowBlock)
            {
                found = listed.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(c.BlockNumber) &&
                    c.BlockNumber!.Equals(text, StringComparison.OrdinalIgnoreCase));
            }

            if (found == null && _billingCustomerShowName)
            {
                found = listed.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(c.Name) &&
                    c.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
            }

            // A single search result is accepted even when no field matched exactly.
            if (found == null && listed.Count == 1)
            {
                found = listed[0];
            }
        }

        if (found != null)
        {
            // Both flags are raised so setting SelectedItem and Text raises no search or selection
            // handling.
            _customerComboCommittingSelection = true;
            _customerComboSuppressTextUpdate = true;
            try
            {
                cmbCustomer.SelectedItem = found;
                _customerComboEditorText = GetBillingCustomerDisplayText(found);
                cmbCustomer.Text = _customerComboEditorText;
                cmbCustomer.SelectionStart = _customerComboEditorText.Length;
                cmbCustomer.SelectionLength = 0;
            }
            finally
            {
                _customerComboSuppressTextUpdate = false;
                _customerComboCommittingSelection = false;
            }

            var tabState = GetSelectedState();
            if (tabState != null)
            {
                tabState.SelectedCustomerId = found.CustomerId;
                tabState.SelectedCustomer = found;
                await SyncCustomerPriorBalanceUiAsync(tabState, allowPriorBalancePopup: true);
            }

            UpdateBillingTabCaption();
            await LoadRewardPointsForSelectedCustomerAsync(true);
            return;
        }

        var result = MessageBox.Show(
            $"Customer \"{text}\" not found.\n\nAdd new customer?",
            "Customer",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (result != DialogResult.Yes)
        {
            return;
        }

        // Text with any letter becomes the name hint and all-digit text becomes the phone hint.
        // "B12" gives only a name hint, and "12-4" gives neither.
        var nameHint = text.Any(c => char.IsLetter(c)) ? text : "";
        var phoneHint = text.All(c => char.IsDigit(c)) ? text : "";
        using var edit = new CustomerEditForm(null, nameHint, phoneHint);
        if (edit.ShowDialog(this) == DialogResult.OK)
        {
            // Re-fill combo: we may have just created the customer.
            await RefreshCustomerComboAsync(selectQuery: text, preferPhone: phoneHint);
            await LoadRewardPointsForSelectedCustomerAsync(true);
        }
    }

    /// <summary>Reload all customers into the combo; optionally preserve or seed selection.</summary>
    private async Task RefreshCustomerComboAsync(
        string? selectQuery = null,
        string? preferPhone = null,
        int? selectCustomerId = null,
        bool leaveEmptyForTyping = false)
    {
        var all = await AppServices.CustomerRepository.GetAllAsync();
        var ac = new AutoCompleteStringCollection();
        foreach (var c in all)
        {
            if (_billingCustomerShowName && !string.IsNullOrWhiteSpace(c.Name))
            {
                ac.Add(c.Name);
            }

            if (_billingCustomerShowBlock && !string.IsNullOrWhiteSpace(c.BlockNumber))
            {
                ac.Add(c.BlockNumber!);
            }

            if (_billingCustomerShowMobile)
            {
                if (!string.IsNullOrWhiteSpace(c.Phone))
                {
                    ac.Add(c.Phone!);
                }

                if (!string.IsNullOrWhiteSpace(c.AlternateMobile))
                {
                    ac.Add(c.AlternateMobile!);
                }
            }

            // Adds a combined "name (phone)" entry, using the alternate mobile when the main phone
            // is blank.
            if (_billingCustomerShowName && _billingCustomerShowMobile)
            {
                var display = string.IsNullOrWhiteSpace(c.Phone) ? c.AlternateMobile : c.Phone;
                if (!string.IsNullOrWhiteSpace(display) && !string.IsNullOrWhiteSpace(c.Name))
                {
                    ac.Add($"{c.Name} ({display})");
                }
            }
        }

        cmbCustomer.AutoCompleteCustomSource = ac;

        // Prefer id-based selection, then phone, then typed query.
        Customer? select = null;
        if (selectCustomerId is { } cid)
        {
            select = all.FirstOrDefault(c => c.CustomerId == cid);
        }

        // The phone match comes from a separate repository lookup, not from the list just loaded.
        if (select == null && !string.IsNullOrWhiteSpace(preferPhone))
        {
            select = await AppServices.CustomerRepository.GetByPhoneAsync(preferPhone);
        }

        if (select == null && !string.IsNullOrWhiteSpace(selectQuery))
        {
            // Picks the first customer, in the order returned by GetAllAsync, whose enabled name,
            // block, phone or alternate mobile equals the query ignoring case.
            select = all.FirstOrDefault(c =>
                (_billingCustomerShowName && !string.IsNullOrWhiteSpace(c.Name) &&
                 c.Name.Equals(selectQuery, StringComparison.OrdinalIgnoreCase))
                || (_billingCustomerShowBlock && !string.IsNullOrWhiteSpace(c.BlockNumber) &&
                    c.BlockNumber!.Equals(selectQuery, StringComparison.OrdinalIgnoreCase))
                || (_billingCustomerShowMobile && !string.IsNullOrWhiteSpace(c.Phone) &&
                    c.Phone!.Equals(selectQuery, StringComparison.OrdinalIgnoreCase))
                || (_billingCustomerShowMobile && !string.IsNullOrWhiteSpace(c.AlternateMobile) &&
                    c.AlternateMobile!.Equals(selectQuery, StringComparison.OrdinalIgnoreCase)));
        }

        // Keeps every guarded handler quiet while items and text are rebuilt; the finally block
        // clears it even if the rebuild throws.
        _customerComboUpdating = true;
        try
        {
            var wasDroppedDown = cmbCustomer.DroppedDown;
            SetCustomerComboDroppedDown(false);
            cmbCustomer.DataSource = null;
            cmbCustomer.Items.Clear();
            // The placeholder item sits at index 0, so index 0 below means "Select".
            cmbCustomer.Items.Add(NoCustomerItem.Instance);
            foreach (var c in all)
            {
                cmbCustomer.Items.Add(c);
            }

            if (select != null)
            {
                cmbCustomer.SelectedItem = select;
                _customerComboEditorText = GetBillingCustomerDisplayText(select);
                cmbCustomer.Text = _customerComboEditorText;
            }
            else if (leaveEmptyForTyping || cmbCustomer.Focused)
            {
                // When asked, or when the user is in the editor, the text is left blank so typing
                // starts a search instead of editing "Select".
                cmbCustomer.SelectedIndex = -1;
                cmbCustomer.Text = "";
                _customerComboEditorText = "";
            }
            else if (cmbCustomer.Items.Count > 0)
            {
                // Otherwise the placeholder is shown. The stored typed text stays empty so a later
                // restore does not write "Select" back as a query.
                cmbCustomer.SelectedIndex = 0;
                cmbCustomer.Text = "Select";
                _customerComboEditorText = "";
            }

            // If the list was open before the rebuild, it is reopened so the user keeps browsing.
            if (wasDroppedDown)
            {
                SetCustomerComboDroppedDown(true);
            }
        }
        finally
        {
            _customerComboUpdating = false;
        }

        UpdateBillingTabCaption();
    }

    /// <summary>
    /// Makes the billing tabs owner-drawn at a fixed 200 by 32 size. The MouseDown handler is
    /// removed before being added, so repeated calls leave only one attached.
    /// </summary>
    private void ConfigureBillingTabChrome()
    {
        tabsBilling.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabsBilling.SizeMode = TabSizeMode.Fixed;
        tabsBilling.ItemSize = new Size(200, 32);
        tabsBilling.DrawItem += TabsBilling_DrawItem;
        tabsBilling.MouseDown -= TabsBilling_MouseDown;
        tabsBilling.MouseDown += TabsBilling_MouseDown;
    }

    /// <summary>
    /// Hit-tests each tab's rectangle against the click point and selects the first tab containing
    /// it. A click on the tab that is already selected changes nothing.
    /// </summary>
    private void TabsBilling_MouseDown(object? sender, MouseEventArgs e)
    {
        if (sender is not TabControl tc)
        {
            return;
        }

        for (var i = 0; i < tc.TabPages.Count; i++)
        {
            var r = tc.GetTabRect(i);
            if (!r.Contains(e.Location))
            {
                continue;
            }

            if (tc.SelectedIndex != i)
            {
                tc.SelectedIndex = i;
            }

            return;
        }
    }
}
