/*
 * Saves the bill on the selected billing tab, then prints it, sends it by WhatsApp or SMS, and
 * clears the tab. The click handler works through a fixed order: it checks permission and the
 * grid, writes grid prices back to the product master, and builds invoice items. It then sends
 * partial returns, edits and new bills to their own save paths. After a successful save it prints,
 * shares, marks any held bill as converted and resets the tab. The field `_useCustomTaxInvoice` is
 * shared between the two methods: the share-link builder refreshes it from settings, and the save
 * path reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Each value is pinned explicitly, so every kind keeps its integer even if members are
    /// reordered.
    /// </summary>
    private enum BillingToolbarButtonKind
    {
        Icon = 0,
        Share = 1,
        Action = 2,
        Primary = 3
    }

    /// <summary>
    /// Builds the payload for a WhatsApp bill link and registers it. The customer comes from the
    /// argument first, then the tab state, then the combo box. On failure the tuple carries
    /// `Success` false and an error message instead of throwing, so the caller can warn without
    /// undoing the saved bill.
    /// </summary>
    private async Task<(bool Success, string ShareLink, string ErrorMessage)> TryBuildWhatsAppShareLinkAsync(string invoiceNumber, List<InvoiceItem> items, BillingTabState state, decimal actualPaid, Customer? committedCustomer = null)
    {
        // Only the exact stored value "1" turns the custom tax invoice on; a missing setting
        // becomes "0", which means off.
        bool useCustomTaxInvoice = (await AppServices.AppSettingsRepository.GetValueAsync("UseCustomTaxInvoice") ?? "0") == "1";
        // Overwrites the form-wide flag as a side effect. The save path reads this field when it
        // builds its own custom tax invoice request.
        _useCustomTaxInvoice = useCustomTaxInvoice;
        DateTime now = DateTime.Now;
        CustomTaxInvoiceRequest? customTaxInvoice = null;
        if (useCustomTaxInvoice)
            customTaxInvoice = await BuildCustomTaxInvoiceRequestAsync(invoiceNumber, now, items, state, actualPaid);
        Customer? customer = committedCustomer ?? state.SelectedCustomer ?? cmbCustomer.SelectedItem as Customer;
        string shopName = _shopName;
        // With no customer object, the name falls back to the combo box's typed text, trimmed, or
        // an empty string.
        string customerName = customer?.Name ?? (cmbCustomer.Text ?? "").Trim();
        var payload = BuildBillSharePayload(items, state, invoiceNumber, customerName, now, actualPaid, customTaxInvoice);
        return await BillWhatsAppShareHelper.TryRegisterAndBuildLinkAsync(
            invoiceNumber, shopName, payload);
    }
    /// <summary>
    /// Blocks that fail (permission, no tab state, empty grid, bad rates, failed price update, no
    /// billable items, missing edit reason, bad messaging details) return before the loading
    /// overlay is shown, so nothing is saved.
    /// </summary>
    private async void btnSavePrint_Click(object? sender, EventArgs e)
    {
        if (!PermissionService.EnsureCanWrite("Billing", this)) return;
        var tab = tabsBilling.SelectedTab;
        if (tab?.Tag is not BillingTabState state) return;
        var panel = tab.Controls.OfType<Panel>().FirstOrDefault();
        var grid = panel?.Controls.OfType<DataGridView>().FirstOrDefault();
        if (grid == null || grid.RowCount == 0)
        {
            MessageBox.Show("Add at least one product.", "Billing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            FocusSearchBox();
            return;
        }
        // Each rejected price check puts focus on the special-price cell of the row that failed,
        // so the user can correct it straight away.
        if (HasLineWithMissingRate(grid, out string rateErr, out int badRow))
        {
            MessageBox.Show(rateErr, "Billing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            FocusGridSpecialPriceCell(grid, badRow);
            return;
        }
        if (HasLinesWithZeroOrNegativeMrpOrSp(grid, out string gridPriceErr, out int gridPriceErrRow))
        {
            MessageBox.Show(gridPriceErr, "Billing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            FocusGridSpecialPriceCell(grid, gridPriceErrRow);
            return;
        }

        // Commits any cell still being edited, so the price update and item building below read
        // the committed values.
        grid.EndEdit();
        try
        {
            // Product prices are written before the invoice exists. If this fails, the whole save
            // stops.
            await PersistProductMasterPricesFromGridAsync(grid);
        }
        catch (Exception persistEx)
        {
            Logger.Error("Persist product prices before save failed", persistEx);
            MessageBox.Show("Could not update product prices: " + persistEx.Message, "Billing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var items = new List<InvoiceItem>();
        foreach (DataGridViewRow row in grid.Rows)
        {
            // Rows that are not billable are skipped, so `items` can be empty even when the grid
            // has rows; this is checked next.
            if (!IsBillableGridRow(row)) continue;
            items.Add(BuildInvoiceItemFromGridRow(row));
        }

        if (items.Count == 0)
        {
            MessageBox.Show(state.ReturningInvoiceId.HasValue ? "Enter at least one quantity to return." : "Add at least one product.", state.ReturningInvoiceId.HasValue ? "Partial return" : "Billing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            FocusSearchBox();
            return;
        }
        // A tab in return mode is handled entirely by the partial-return path. The edit and
        // new-bill logic below never runs for it.
        if (state.ReturningInvoiceId is int returningInvId)
        {
            await SavePartialReturnFromBillingAsync(state, returningInvId, items);
            return;
        }
        decimal cash = GetEffectiveCashPaidRupees(state);
        decimal finalAmount = state.FinalAmount;
        int? editingId = state.EditingInvoiceId;
        string? editReason = null;
        // Editing needs a non-blank reason. Cancelling the dialog or leaving it blank ends the
        // save.
        if (editingId != null)
        {
            using var dlg = new EditInvoiceReasonForm("Reason for editing this bill");
            if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.ReasonText))
            {
                MessageBox.Show("Please enter the reason for editing the bill.", "Edit reason", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FocusBillingControl(btnSavePrint, selectAll: false);
                return;
            }
            editReason = dlg.ReasonText!.Trim();
        }
        bool sendWhatsApp = state.SendWhatsApp;
        bool sendSms = state.SendSms;
        bool sendPrint = state.SendPrint;
        // Customer and phone are checked only when WhatsApp or SMS is selected, and before saving,
        // so a bad number never leaves a saved bill with a failed send.
        if ((sendWhatsApp || sendSms) && !TryValidateCustomerAndPhoneForMessaging(out string messagingValidationError))
        {
            MessageBox.Show(messagingValidationError, "Billing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ShowLoading(sendPrint ? "Saving and printing, please wait..." : "Saving bill, please wait...");
        try
        {
            int? customerId;
            // Balance is final minus cash. For example, 500 − 300 gives 200, and a cash amount
            // above the final total gives a negative balance. Repayment of an earlier balance is
            // forced to zero when editing.
            var invoice = new Invoice
            {
                TotalAmount = state.TotalAmount,
                DiscountAmount = state.DiscountAmount,
                FinalAmount = finalAmount,
                RoundOffAmount = state.RoundOffAmount,
                ActualPaid = cash,
                BalanceAmount = finalAmount - cash,
                PaymentModeId = GetSelectedPaymentModeId(),
                PaymentFeePercent = state.PaymentFeePercent,
                PaymentFeeAmount = state.PaymentFeeAmount,
                DeliveryVanSelected = state.DeliveryVanSelected,
                PriorBalanceRepayment = editingId != null ? 0m : state.PriorBalanceRepayment,
                GstCalculationMode = GstCalculationHelper.ToSettingValue(GetSelectedGstMode()),
                UseIgstOnBill = CurrentBillUsesIgst(),
                BillNotes = string.IsNullOrWhiteSpace(state.BillNotes) ? null : state.BillNotes.Trim(),
                BilledByUsername = _currentUser.Username ?? ""
            };

            var committedCustomer = state.SelectedCustomer ?? cmbCustomer.SelectedItem as Customer;
            customerId = committedCustomer?.CustomerId ?? GetSelectedCustomerId();
            // Edits carry the parent bill number and the reason. New bills get the customer id.
            // Both paths pass the redeemed points.
            if (editingId != null)
            {
                invoice.ParentBillNumber = state.EditingParentBillNumber;
                await AppServices.BillingService.SaveInvoiceEditedAsync(invoice, items, editingId.Value, editReason, state.RedeemedPoints);
            }
            else
            {
                await AppServices.BillingService.SaveInvoiceAsync(invoice, items, customerId, state.RedeemedPoints);
            }
            var savedAt = DateTime.Now;
            // The invoice number and balance-after-bill are read from `invoice` after the save
            // call. The same `savedAt` time feeds both receipt requests.
            var thermalReceipt = BuildThermalReceiptRequest(invoice.InvoiceNumber, savedAt, items, state, cash, invoice.CustomerBalanceAfterBill);
            _ = ThermalPrinterHelper.BuildReceiptText(thermalReceipt, _printUnitOnBillPrint);
            CustomTaxInvoiceRequest? customTaxInvoiceRequest = null;
            // Reads the flag value set before this point; the share-link builder further down
            // refreshes it only afterwards.
            if (_useCustomTaxInvoice)
                customTaxInvoiceRequest = await BuildCustomTaxInvoiceRequestAsync(invoice.InvoiceNumber, savedAt, items, state, cash);

            // The phone number is read now, before the tab is reset at the end.
            string customerPhoneForShare = GetSelectedCustomerPhone();

            if (sendPrint)
            {
                var printer = await AppServices.AppSettingsRepository.GetValueAsync("BillingPrinterName");
                string? printerName = string.IsNullOrWhiteSpace(printer) ? null : printer;
                await LoadInvoiceTemplateSettingsAsync();
                // Bill design printing is tried first. If it does not print, the order is: Tamil
                // template when enabled, then the custom tax invoice when enabled and built, then
                // the plain thermal receipt.
                bool printedWithDesign = await BillDesignPrint.PrintSelectedAsync(
                    thermalReceipt, committedCustomer?.DisplayName, printerName);
                if (!printedWithDesign && _useNewInvoiceTemplate)
                    TamilInvoicePrinter.Print(thermalReceipt, BuildTamilInvoiceOptions(_printUnitOnBillPrint), invoice.InvoiceNumber, printerName);
                else if (!printedWithDesign && _useCustomTaxInvoice && customTaxInvoiceRequest != null)
                    CustomTaxInvoicePrinter.Print(customTaxInvoiceRequest, invoice.InvoiceNumber, printerName);
                else if (!printedWithDesign)
                    ThermalPrinterHelper.PrintReceipt(thermalReceipt, invoice.InvoiceNumber, printerName, _printUnitOnBillPrint);
            }

            // By this point the bill is already saved, so a failed link is logged and shown as a
            // warning, and the reset still runs.
            if (sendWhatsApp)
            {
                var (shareOk, shareLink, shareError) = await TryBuildWhatsAppShareLinkAsync(invoice.InvoiceNumber, items, state, cash, committedCustomer);
                if (shareOk && !string.IsNullOrWhiteSpace(shareLink))
                    SendViaWhatsApp(customerPhoneForShare, shareLink!);
                else
                {
                    Logger.Error($"WhatsApp bill link failed: {shareError}");
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(shareError)
                            ? "Bill saved, but the WhatsApp bill link could not be created."
                            : "Bill saved, but the WhatsApp bill link could not be created.\n\n" + shareError,
                        "WhatsApp",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            if (sendSms)
                SendViaSMS(customerPhoneForShare, BuildShortSmsText(invoice, state));
            // A bill that began as a held bill is marked converted only after its save succeeded.
            if (state.HoldBillId is int holdId)
                await AppServices.HoldBillRepository.MarkConvertedAsync(holdId);
            // The tab is cleared only after saving and every selected output have run; any
            // exception skips this step.
            await ResetCurrentBillToFreshAsync(state, grid);
        }
        catch (Exception ex)
        {
            Logger.Error("Save invoice failed", ex);
            // An `InvalidOperationException` is shown as a stock validation warning with its own
            // message. Every other exception is shown as a save error.
            if (ex is InvalidOperationException)
                MessageBox.Show(ex.Message, "Stock validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show("Failed to save: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every exit after `ShowLoading`, including exceptions, so the overlay is
            // always taken down.
            HideLoading();
        }
    }
}
