/*
 * Builds the data used to share a bill: keyed dictionaries for the share templates, with an
 * optional custom tax invoice section, plus a short SMS text. It opens that text in an SMS handler
 * through URI schemes, and falls back to a copy dialog when neither scheme opens. It also wires
 * the form's load and activation handlers and its keyboard shortcuts. The share toggles flip flags
 * on the selected tab's BillingTabState and redraw the icon dots. KeyDown handles double-Ctrl and
 * Ctrl/Alt/F2 keys itself, then passes the rest to TryHandleBillingHotKey, whose async wrappers
 * yield first and log failures as warnings instead of rethrowing.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Flattens a custom tax invoice request into nested dictionaries. Amounts become
    /// invariant-culture strings, while the percentage fields stay numeric (as double) so the
    /// template can compare them. Line and GST-row dictionaries go into lists under "lines" and
    /// "gst_rows".
    /// </summary>
    private static Dictionary<string, object> BuildCustomTaxInvoiceShareDict(CustomTaxInvoiceRequest r)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        // D formats with "N2", which adds grouping and always two decimals, so 1234.5 becomes
        // "1,234.50". Dp uses "0.##", which drops trailing zeros: 2.50 becomes "2.5" and 3 becomes
        // "3".
        string D(decimal v) => v.ToString("N2", inv);
        string Dp(decimal v) => v.ToString("0.##", inv);

        var lineList = new List<Dictionary<string, object>>();
        foreach (var l in r.Lines)
        {
            // Line tax is CGST plus SGST. With 9% + 9% on a 100.00 line, tax_display is "18.00
            // (18%)". The 0.001 threshold makes zero-tax lines show a dash instead of "0.00 (0%)".
            var taxAmt = l.CgstAmt + l.SgstAmt;
            var taxPct = l.CgstPct + l.SgstPct;
            lineList.Add(new Dictionary<string, object>
            {
                ["serial"] = l.Serial,
                ["item_name"] = l.ItemName,
                ["hsn"] = string.IsNullOrWhiteSpace(l.Hsn) ? "" : l.Hsn,
                ["qty"] = Dp(l.Qty),
                ["rate"] = D(l.Rate),
                ["cgst_pct"] = (double)l.CgstPct,
                ["sgst_pct"] = (double)l.SgstPct,
                ["tax_amount"] = D(taxAmt),
                ["tax_pct_total"] = (double)(l.CgstPct + l.SgstPct),
                ["tax_display"] = taxAmt > 0.001m
                    ? D(taxAmt) + " (" + Dp(taxPct) + "%)"
                    : "—",
                ["line_total"] = D(l.LineTotal)
            });
        }

        // GST summary rows are copied as given; unlike the line rows, their HSN is not
        // blank-normalised here.
        var gstList = new List<Dictionary<string, object>>();
        foreach (var g in r.GstRows)
        {
            gstList.Add(new Dictionary<string, object>
            {
                ["hsn"] = g.Hsn,
                ["taxable"] = D(g.Taxable),
                ["cgst"] = D(g.CgstAmt),
                ["sgst"] = D(g.SgstAmt),
                ["total_tax"] = D(g.TotalTax)
            });
        }

        // The quantity, tax and amount sums are recomputed from the lines, while the discounts,
        // round-off and final amount come straight from the request. The amount in words is
        // derived from FinalAmount, and null optional text fields become "".
        var dict = new Dictionary<string, object>
        {
            ["shop_name"] = r.ShopName,
            ["shop_address"] = r.ShopAddress ?? "",
            ["shop_mobile"] = r.ShopMobile ?? "",
            ["invoice_number"] = r.InvoiceNumber,
            ["bill_date"] = r.BillDate.ToString("dd/MM/yyyy", inv),
            ["due_date"] = r.DueDate.ToString("dd/MM/yyyy", inv),
            ["customer_name"] = r.CustomerName ?? "",
            ["customer_address"] = r.CustomerAddress ?? "",
            ["customer_mobile"] = r.CustomerMobile ?? "",
            ["lines"] = lineList,
            ["sum_qty"] = Dp(r.Lines.Sum(x => x.Qty)),
            ["sum_tax"] = D(r.Lines.Sum(x => x.CgstAmt + x.SgstAmt)),
            ["sum_amount"] = D(r.Lines.Sum(x => x.LineTotal)),
            ["discount_amount"] = D(r.DiscountAmount),
            ["reward_discount_amount"] = D(r.RewardDiscountAmount),
            ["round_off"] = D(r.RoundOffAmount),
            ["final_amount"] = D(r.FinalAmount),
            ["amount_in_words"] = BillingApp.Helpers.RupeesInWords.Format(r.FinalAmount),
            ["show_gst_tables"] = r.ShowGstTables,
            ["gst_rows"] = gstList,
            ["bank_holder"] = r.BankHolderName ?? "",
            ["bank_name"] = r.BankName ?? "",
            ["bank_ifsc"] = r.BankIfsc ?? "",
            ["bank_account"] = r.BankAccount ?? ""
        };

        // Paid/Balance on receipts only when requested.
        if (r.ShowPaidBalanceOnReceipt)
        {
            // Paid and balance are each written under three key names, so a template can use any
            // of them. The balance is final minus paid and can go negative: final 500, paid 600
            // gives "₹ -100.00".
            dict["paid"] = "₹ " + r.ActualPaidForReceipt.ToString("N2", inv);
            dict["paid_display"] = "₹ " + r.ActualPaidForReceipt.ToString("N2", inv);
            dict["received_amount_display"] = "₹ " + r.ActualPaidForReceipt.ToString("N2", inv);
            var balanceUnpaid = r.FinalAmount - r.ActualPaidForReceipt;
            dict["balance"] = "₹ " + balanceUnpaid.ToString("N2", inv);
            dict["balance_display"] = "₹ " + balanceUnpaid.ToString("N2", inv);
            dict["due_amount_display"] = "₹ " + balanceUnpaid.ToString("N2", inv);
        }

        // When ShowPaidBalanceOnReceipt is false, none of the six paid/balance keys exist in the
        // dictionary.
        return dict;
    }

    /// <summary>Build the dictionary used to share the bill (SMS/WhatsApp).</summary>
    private Dictionary<string, object> BuildBillSharePayload(
        List<InvoiceItem> items,
        BillingTabState state,
        string invoiceNumber,
        string customerDisplayName,
        DateTime billWhen,
        decimal actualPaid,
        CustomTaxInvoiceRequest? customTaxInvoice = null)
    {
        // Either reward string may come back null; each is added to the payload only when
        // non-null, further down.
        var (earn, redeem) = GetReceiptRewardStrings(state, actualPaid);
        // Zero and positive round-offs get an explicit "+", while negatives keep their own minus:
        // 0.40 gives "+0.40" and -0.30 gives "-0.30".
        var roundOffStr = (state.RoundOffAmount >= 0 ? "+" : "") + state.RoundOffAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        // The payment fee pair is used only when the label is non-blank and the amount is
        // non-null.
        var (payLabel, payAmt) = GetReceiptPaymentFeeStrings(state);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var lines = new List<object>();
        foreach (var it in items)
        {
            // Saving per unit is MRP minus selling price and turns negative if selling exceeds
            // MRP. For MRP 50, selling 45 and quantity 3, sav_per_unit is "₹ 5.00" and sav_line is
            // "₹ 15.00".
            var save = it.MRP - it.SellingPrice;
            var lineSav = it.Quantity * save;
            // The unit is filled only when _printUnitOnBillPrint is on and the item has a
            // non-blank unit; otherwise it is "". The MRP entry's key comes from SpKeyMrp.
            lines.Add(new Dictionary<string, object>
            {
                ["name"] = it.ProductName ?? "",
                ["unit"] = _printUnitOnBillPrint && !string.IsNullOrWhiteSpace(it.ProductUnit) ? it.ProductUnit!.Trim() : "",
                ["qty"] = it.Quantity.ToString("0.##", inv),
                [SpKeyMrp] = "₹ " + it.MRP.ToString("N2", inv),
                ["selling"] = "₹ " + it.SellingPrice.ToString("N2", inv),
                ["sav_per_unit"] = "₹ " + save.ToString("N2", inv),
                ["sav_line"] = "₹ " + lineSav.ToString("N2", inv),
                ["total"] = "₹ " + it.TotalAmount.ToString("N2", inv)
            });
        }
        // These totals are summed from the passed items, whereas total, discount and final amounts
        // are read from the tab state.
        var grossMrp = items.Sum(x => x.Quantity * x.MRP);
        var savingsTotal = items.Sum(x => x.Quantity * (x.MRP - x.SellingPrice));
        var lineItemsSum = items.Sum(x => x.TotalAmount);
        // qtySum feeds items_qty_summary, which is item count then total quantity: three items
        // with quantities 1, 2 and 0.5 give "3 / 3.5".
        var qtySum = items.Sum(x => x.Quantity);
        // bill_date carries date and minutes, while the date-only and time-only keys let a
        // template place them apart. The time-only key includes seconds.
        var data = new Dictionary<string, object>
        {
            ["shop_name"] = _shopName,
            ["bill_date"] = billWhen.ToString("dd-MM-yyyy HH:mm", inv),
            ["bill_date_only"] = billWhen.ToString("dd-MM-yyyy", inv),
            ["bill_time_only"] = billWhen.ToString("HH:mm:ss", inv),
            ["invoice_number"] = invoiceNumber,
            ["customer_name"] = customerDisplayName,
            ["lines"] = lines,
            ["total_amount"] = "₹ " + state.TotalAmount.ToString("N2", inv),
            ["discount_amount"] = "₹ " + state.DiscountAmount.ToString("N2", inv),
            ["reward_discount"] = "₹ " + state.RewardDiscountAmount.ToString("N2", inv),
            ["gross_mrp_total"] = "₹ " + grossMrp.ToString("N2", inv),
            ["total_saving"] = "₹ " + savingsTotal.ToString("N2", inv),
            ["net_line_total"] = "₹ " + lineItemsSum.ToString("N2", inv),
            ["items_qty_summary"] = $"{items.Count} / {qtySum.ToString("0.##", inv)}",
            ["final_amount"] = "₹ " + state.FinalAmount.ToString("N2", inv),
            ["round_off"] = roundOffStr
        };
        // Here paid/balance depend on the form-wide _printDueAmountInBill setting, not on the
        // request flag used in the custom tax dictionary.
        if (_printDueAmountInBill)
        {
            data["paid"] = "₹ " + actualPaid.ToString("N2", inv);
            var balance = state.FinalAmount - actualPaid;
            data["balance"] = "₹ " + balance.ToString("N2", inv);
        }
        if (earn != null) data["reward_points_earned"] = earn;
        if (redeem != null) data["reward_points_redeemed"] = redeem;
        // payAmt is already a formatted string; only the rupee prefix is added.
        if (!string.IsNullOrWhiteSpace(payLabel) && payAmt != null)
        {
            data["payment_fee_label"] = payLabel;
            data["payment_fee_amount"] = "₹ " + payAmt;
        }
        // Shop address and phone keys are omitted entirely when blank, rather than set to "".
        if (!string.IsNullOrWhiteSpace(_shopAddress))
            data["shop_address"] = _shopAddress.Trim();
        if (!string.IsNullOrWhiteSpace(_shopPhone))
            data["shop_phone"] = _shopPhone.Trim();

        // The custom dictionary is serialised and parsed back into one JsonNode tree, so the
        // nested dictionaries and lists travel as a single JSON object. A serialised dictionary is
        // a JSON object, so Parse returns non-null, which is what the "!" relies on.
        if (customTaxInvoice != null)
        {
            data["use_custom_tax_invoice"] = true;
            var customM = BuildCustomTaxInvoiceShareDict(customTaxInvoice);
            var json = System.Text.Json.JsonSerializer.Serialize(customM);
            var node = System.Text.Json.Nodes.JsonNode.Parse(json);
            data["custom_tax_invoice"] = node!;
        }

        return data;
    }

    /// <summary>Toggle WhatsApp mode.</summary>
    private void btnWhatsApp_Click(object? sender, EventArgs e)
    {
        // Toggles act only on the selected tab's state; with no tab selected, the click does
        // nothing.
        var state = GetSelectedState();
        if (state == null) return;
        state.SendWhatsApp = !state.SendWhatsApp;
        RefreshShareIconDots(state);
    }

    /// <summary>Toggle SMS mode.</summary>
    private void btnSmsIcon_Click(object? sender, EventArgs e)
    {
        // Same pattern as the WhatsApp toggle, but flipping SendSms.
        var state = GetSelectedState();
        if (state == null) return;
        state.SendSms = !state.SendSms;
        RefreshShareIconDots(state);
    }

    /// <summary>
    /// Same toggle pattern, for the delivery van flag.
    /// </summary>
    private void btnDeliveryVanIcon_Click(object? sender, EventArgs e)
    {
        var state = GetSelectedState();
        if (state == null)
            return;
        state.DeliveryVanSelected = !state.DeliveryVanSelected;
        RefreshShareIconDots(state);
    }

    /// <summary>Build a compact SMS-friendly text for the bill.</summary>
    private string BuildShortSmsText(Invoice invoice, BillingTabState state)
    {
        // Interpolated amounts use the current culture, unlike the invariant payloads. Most
        // amounts use N0, which rounds to whole rupees (1234.56 gives "₹1,235"), but the round-off
        // keeps two decimals.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Bill: {invoice.InvoiceNumber}");
        sb.AppendLine($"Total: ₹{state.TotalAmount:N0}");
        // Discount, fee and round-off lines appear only when non-zero. The fee test uses the same
        // 0.001 threshold as tax display.
        if (state.DiscountAmount > 0)
            sb.AppendLine($"Disc: ₹{state.DiscountAmount:N0}");
        if (state.PaymentFeeAmount > 0.001m)
            sb.AppendLine($"Pay fee: ₹{state.PaymentFeeAmount:N0}");
        if (state.RoundOffAmount != 0)
            sb.AppendLine($"RoundOff: {(state.RoundOffAmount >= 0 ? "+" : "")}{state.RoundOffAmount:N2}");
        sb.AppendLine($"Final: ₹{state.FinalAmount:N0}");
        // Paid comes from the saved invoice's ActualPaid, and the balance is state final minus
        // that amount.
        if (_printDueAmountInBill)
        {
            sb.AppendLine($"Paid: ₹{invoice.ActualPaid:N0}");
            sb.AppendLine($"Balance: ₹{state.FinalAmount - invoice.ActualPaid:N0}");
        }
        sb.Append($"- {_shopName}");
        if (!string.IsNullOrWhiteSpace(_shopPhone))
            sb.Append($" · Ph: {_shopPhone.Trim()}");
        return sb.ToString();
    }

    /// <summary>
    /// Normalises phone to 91XXXXXXXXXX (no + sign).
    /// Tries three methods in order until one succeeds:
    ///   1. ms-chat:      — Windows Messages app (with message body pre-filled)
    ///   2. sms:+91...    — RFC URI scheme
    ///   3. Clipboard dialog — fallback: copies text, opens a small window showing the number
    /// </summary>
    private static void SendViaSMS(string phone, string shortText)
    {
        // A blank phone shows a warning and returns before any URI is tried.
        if (string.IsNullOrWhiteSpace(phone))
        {
            MessageBox.Show(
                "No phone number found for the selected customer.\n\n" +
                "Please select a customer with a valid phone number to send via SMS.",
                "SMS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Normalise to 91XXXXXXXXXX (digits only)
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 10) digits = "91" + digits;

        // The message is percent-encoded once and used in both URIs. In the first URI, %2B is the
        // encoded "+" before the number.
        string encoded = Uri.EscapeDataString(shortText);

        // ── 1st choice: ms-chat: (Messages app, message body pre-filled) ──
        bool opened = TryOpenUri($"ms-chat:?PhoneNumber=%2B{digits}&MessageBody={encoded}");

        // ── 2nd choice: sms: URI ──
        if (!opened)
            opened = TryOpenUri($"sms:+{digits}?body={encoded}");

        // ── 3rd fallback: clipboard dialog ──
        if (!opened)
            ShowSmsFallbackDialog(phone, shortText);
    }

    /// <summary>
    /// UseShellExecute lets Windows resolve the URI scheme to a registered handler. True only means
    /// Process.Start did not throw, not that a message was sent; any exception returns false, which
    /// lets the caller try the next option.
    /// </summary>
    private static bool TryOpenUri(string uri)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri)
            {
                UseShellExecute = true
            });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Fallback: shows phone number + copyable text in a small dialog.
    /// User manually opens their phone's SMS app and pastes the message.
    /// </summary>
    private static void ShowSmsFallbackDialog(string phone, string text)
    {
        // The dialog is disposed when the method returns; it closes through the Close button's
        // DialogResult or the title bar.
        using var dlg = new Form
        {
            Text            = "Send SMS",
            Size            = new System.Drawing.Size(480, 320),
            StartPosition   = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox     = false,
            MinimizeBox     = false
        };

        // MaximumSize width 450 with height 0 lets the label wrap and grow downward. The text box
        // starts at y=80 to sit below its three lines.
        var lbl = new Label
        {
            Text     = "SMS app could not be opened automatically.\nPhone: " + phone + "\n\nCopy the message below and send manually:",
            AutoSize = true,
            Location = new System.Drawing.Point(12, 10),
            MaximumSize = new System.Drawing.Size(450, 0),
            Font     = new System.Drawing.Font("Segoe UI", 9.5f)
        };

        // Read-only but selectable, so the user can still copy part of the message by hand.
        var txt = new TextBox
        {
            Text        = text,
            Multiline   = true,
            ReadOnly    = true,
            ScrollBars  = ScrollBars.Vertical,
            Location    = new System.Drawing.Point(12, 80),
            Size        = new System.Drawing.Size(440, 140),
            Font        = new System.Drawing.Font("Consolas", 9f)
        };

        var btnCopy = new Button
        {
            Text      = "Copy message",
            Location  = new System.Drawing.Point(12, 232),
            Size      = new System.Drawing.Size(130, 32),
            FlatStyle = FlatStyle.Flat
        };
        // Only the copy button receives the primary theme; Close keeps the flat default.
        UITheme.ApplyPrimaryButton(btnCopy);
        // The button caption changes to confirm the copy; the dialog stays open.
        btnCopy.Click += (_, _) =>
        {
            System.Windows.Forms.Clipboard.SetText(text);
            btnCopy.Text = "Copied!";
        };

        // Setting DialogResult makes a click end ShowDialog without a separate handler.
        var btnClose = new Button
        {
            Text         = "Close",
            Location     = new System.Drawing.Point(360, 232),
            Size         = new System.Drawing.Size(90, 32),
            FlatStyle    = FlatStyle.Flat,
            DialogResult = DialogResult.OK
        };

        dlg.Controls.Add(lbl);
        dlg.Controls.Add(txt);
        dlg.Controls.Add(btnCopy);
        dlg.Controls.Add(btnClose);
        dlg.ShowDialog();
    }

    // ─────────────────────────────────────────────────────────────────────────

    private async void BillingForm_Load(object? sender, EventArgs e)
    {
        // Payment modes load first. The customer combo is refreshed only when no invoice is
        // pending to load. BeginInvoke defers the first focus until after the Load event finishes.
        await PopulatePaymentModesAsync();
        if (_pendingInvoiceIdToLoad is null)
            await RefreshCustomerComboAsync();
        BeginInvoke(new Action(FocusSearchBox));

        // Second attempt after DB + UI have settled (product grid / layout).
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        // One-shot timer: it stops and disposes itself on its first tick, 300 ms after start, then
        // retries the focus.
        timer.Tick += (_, __) =>
        {
            timer.Stop();
            timer.Dispose();
            FocusSearchBox();
        };
        timer.Start();
    }
    /// <summary>
    /// Runs on every activation, so settings changed in another window are picked up when the user
    /// returns.
    /// </summary>
    private void BillingForm_Activated(object? sender, EventArgs e)
    {
        ReloadSettingsOnReturn();
        ScheduleBillingFooterLayoutSync();
    }

    private void ReloadSettingsOnReturn()
    {
        // Fire-and-forget: the task is discarded, so the activation handler does not wait for the
        // reload.
        _ = ReloadSettingsOnReturnAsync();
    }

    private async Task ReloadSettingsOnReturnAsync()
    {
        // ConfigureAwait(true) keeps the continuations on the UI thread, which the control calls
        // below need. The IsDisposed check covers the form closing while the loads were awaited.
        await LoadSettingsAsync().ConfigureAwait(true);
        await PopulatePaymentModesAsync().ConfigureAwait(true);
        if (IsDisposed)
            return;
        ApplyBillingSearchModeToOpenTabs();
        if (_showBillingSearchBox)
            BeginInvoke(new Action(FocusSearchBox));
    }

    /// <summary>
    /// Closing goes through the unsaved-changes confirmation; with no tab resolved, the click does
    /// nothing.
    /// </summary>
    private void btnCloseBill_Click(object? sender, EventArgs e)
    {
        var tab = ResolveBillingTabForClose();
        if (tab is null)
            return;
        CloseBillingTabPage(tab, confirmIfUnsaved: true);
    }

    private void BillingForm_KeyDown(object? sender, KeyEventArgs e)
    {
        // Two bare Ctrl presses within DoubleCtrlFocusSearchMaxMs focus the search box. The stored
        // time is then cleared, so a third press starts a new pair.
        if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.LControlKey || e.KeyCode == Keys.RControlKey)
        {
            var now = DateTime.UtcNow;
            if (_lastBareCtrlDownUtc.HasValue
                && (now - _lastBareCtrlDownUtc.Value).TotalMilliseconds <= DoubleCtrlFocusSearchMaxMs)
            {
                _lastBareCtrlDownUtc = null;
                e.Handled = true;
                e.SuppressKeyPress = true;
                BeginInvoke(new Action(FocusSearchBox));
                return;
            }

            _lastBareCtrlDownUtc = now;
            return;
        }
        // Any non-Ctrl key breaks a pending double-Ctrl sequence.
        _lastBareCtrlDownUtc = null;

        // Ctrl+F, Ctrl+N, Ctrl+S, Alt+B, Ctrl+L and F2 are handled here and return early. Only
        // keys that fall through reach the function-key table below.
        if (e.Control && e.KeyCode == Keys.F)
        {
            e.SuppressKeyPress = true;
            FocusSearchBox();
            return;
        }

        if (e.Control && e.KeyCode == Keys.N)
        {
            e.SuppressKeyPress = true;
            btnNewBill_Click(this, EventArgs.Empty);
            return;
        }

        if (e.Control && e.KeyCode == Keys.S)
        {
            e.SuppressKeyPress = true;
            _ = InvokeBillingSaveAsync(forcePrint: false);
            return;
        }

        if (e.Alt && e.KeyCode == Keys.B)
        {
            e.SuppressKeyPress = true;
            OpenBillReportScreen();
            return;
        }

        if (e.Control && e.KeyCode == Keys.L)
        {
            e.SuppressKeyPress = true;
            FocusBillingCustomerCombo();
            return;
        }

        if (e.KeyCode == Keys.F2)
        {
            e.SuppressKeyPress = true;
            FocusGridColumn("Qty");
            return;
        }

        // Handled is set only for keys the table claims, so other keys keep their normal
        // processing.
        if (TryHandleBillingHotKey(e.KeyCode))
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// A key's badge blinks whenever a badge exists for it, even if the switch below does not act
    /// on that key.
    /// </summary>
    private bool TryHandleBillingHotKey(Keys key)
    {
        if (_shortcutKeyBadges.TryGetValue(key, out var badgeLabel))
            BlinkShortcutKey(badgeLabel);

        // F3 to F9, F11 and F12 are claimed and return true; F10 and all other keys return false.
        switch (key)
        {
            case Keys.F3:
                MarkDeleteSelectedBillingRow();
                return true;
            case Keys.F4:
                _ = InvokeBillingHoldAsync();
                return true;
            case Keys.F5:
                FocusBillingCustomerCombo();
                return true;
            case Keys.F6:
                _ = InvokeBillingSaveAsync(forcePrint: false);
                return true;
            case Keys.F7:
                _ = InvokeBillingSaveAsync(forcePrint: true);
                return true;
            case Keys.F8:
                _ = InvokeBillingPreviewAsync();
                return true;
            case Keys.F9:
                _ = ClearBillingForNewEntryAsync();
                return true;
            case Keys.F11:
                ShowBillingNotePopup();
                return true;
            case Keys.F12:
                _ = InvokeBillingRecallAsync();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Task.Yield lets the key event return before the button handler runs. Exceptions thrown up to
    /// the handler's first await are logged with their message only.
    /// </summary>
    private async Task InvokeBillingHoldAsync()
    {
        try
        {
            await Task.Yield();
            btnBillHold_Click(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warning("Hold shortcut failed. " + ex.Message);
        }
    }

    private async Task InvokeBillingRecallAsync()
    {
        try
        {
            await Task.Yield();
            btnRecallBills_Click(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warning("Recall shortcut failed. " + ex.Message);
        }
    }

    private async Task InvokeBillingPreviewAsync()
    {
        try
        {
            await Task.Yield();
            btnViewBillIcon_Click(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warning("Preview shortcut failed. " + ex.Message);
        }
    }

    /// <summary>
    /// forcePrint sets SendPrint to true, rather than toggling it, and redraws the dots before
    /// saving. The flag stays set even if the busy check then returns.
    /// </summary>
    private async Task InvokeBillingSaveAsync(bool forcePrint)
    {
        try
        {
            await Task.Yield();
            if (forcePrint)
            {
                var state = GetSelectedState();
                if (state != null)
                {
                    state.SendPrint = true;
                    RefreshShareIconDots(state);
                }
            }

            // The property pattern matches only a non-null disabled button, so a null btnSavePrint
            // still falls through to the click handler.
            if (btnSavePrint is { Enabled: false })
            {
                MessageBox.Show("Save is busy. Please wait.", "Billing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            btnSavePrint_Click(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warning("Save/Print shortcut failed. " + ex.Message);
        }
    }

    /// <summary>
    /// The order matters: the placeholder is cleared and the combo focused before the list is
    /// reloaded with empty text. The list is then dropped down and the typed editor text preserved.
    /// </summary>
    private async void FocusBillingCustomerCombo()
    {
        if (cmbCustomer == null)
            return;

        try
        {
            ClearCustomerComboPlaceholderOnFocus();
            FocusBillingControl(cmbCustomer);
            await RefreshCustomerComboAsync(leaveEmptyForTyping: true);
            SetCustomerComboDroppedDown(true);
            PreserveCustomerComboEditorText();
        }
        catch (Exception ex)
        {
            Logger.Warning("Customer shortcut focus failed. " + ex.Message);
        }
    }

    private void MarkDeleteSelectedBillingRow()
    {
        // Uses the tab's Tag directly. A missing tab, state or grid all end in the same message.
        var state = tabsBilling.SelectedTab?.Tag as BillingTabState;
        var grid = state?.Grid;
        if (grid == null)
        {
            MessageBox.Show("No billing grid is available.", "Mark delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var row = grid.CurrentRow;
        // Only existing product or bill-only rows qualify; the new row and the search row are
        // rejected.
        if (row == null || row.IsNewRow || IsBillingSearchRow(row) || (!IsBillableGridRow(row) && !IsBillOnlyRow(row)))
        {
            MessageBox.Show("Select a product row in the billing grid to delete.", "Mark delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Any visible SpEditor is hidden before the row is removed.
        if (state!.SpEditor?.Visible == true)
            HideSpEditor(state!, tabsBilling.SelectedTab);

        var rowIndex = row.Index;
        grid.Rows.RemoveAt(rowIndex);
        // In grid-search mode the search row is re-ensured and refocused after removal. The total
        // is recalculated in both modes.
        if (!_showBillingSearchBox)
        {
            EnsureBillingSearchRow(grid);
            ScheduleFocusBillingGridSearchCell(state!);
        }

        RecalcTabTotal(tabsBilling.SelectedTab);
    }

    /// <summary>
    /// Same path as F7: save with printing forced on.
    /// </summary>
    private void TriggerBillingPrintSave() => _ = InvokeBillingSaveAsync(forcePrint: true);

    private async Task ClearBillingForNewEntryAsync()
    {
        // Needs a selected tab carrying state with a grid; otherwise nothing happens.
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state || state.Grid == null)
            return;

        // Button2 makes No the default, so pressing Enter does not clear the bill.
        if (MessageBox.Show("Clear the current bill and start a new entry?", "Clear bill",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // After the reset, focus goes to the grid search cell or the search box, depending on the
        // search mode.
        await ResetCurrentBillToFreshAsync(state, state.Grid);
        if (!_showBillingSearchBox)
        {
            EnsureBillingSearchRow(state.Grid);
            ScheduleFocusBillingGridSearchCell(state);
        }
        else
        {
            FocusSearchBox();
        }
    }

    private void ShowBillingNotePopup()
    {
        var state = GetSelectedState();
        if (state == null) return;
        // Notes are written back only when the popup returns OK.
        using var popup = new BillingNoteForm(state.BillNotes);
        if (popup.ShowDialog(this) == DialogResult.OK)
            state.BillNotes = popup.NotesText;
    }

    private void OpenBillReportScreen()
    {
        // Under an MDI parent, an already open report child is brought to front instead of opening
        // a second one; otherwise a new maximised child is created. Without a parent, the report
        // runs as a modal dialog and is disposed afterwards.
        if (MdiParent != null)
        {
            var openReport = MdiParent.MdiChildren.OfType<BillReportForm>().FirstOrDefault();
            if (openReport != null)
            {
                openReport.BringToFront();
                openReport.Focus();
                return;
            }

            var report = new BillReportForm(_currentUser)
            {
                MdiParent = MdiParent,
                WindowState = FormWindowState.Maximized
            };
            report.Show();
            return;
        }

        using var reportDialog = new BillReportForm(_currentUser);
        reportDialog.ShowDialog(this);
    }
}
