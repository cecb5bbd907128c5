/*
 * Arranges the bill-item grid, keeps the reward-point, payment-fee and round-off figures of the
 * selected billing tab in step with the controls, and turns a tab's figures into thermal-receipt
 * and tax-invoice requests. Each tab's figures live in a BillingTabState kept in the tab's Tag.
 * ApplyFinalAmountToUi derives the fee, round-off, final amount and balance from that state, then
 * refreshes the earn-points label. A redemption edit runs through numRedeemPoints_ValueChanged,
 * which writes the state and then calls ApplyFinalAmountToUi. _updatingRewardUi is set around
 * code-driven writes to the redeem control so that its change handler returns without acting.
 */
using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Fixed columns first, then user-chosen columns in <see cref="BillingGridColumnSettings.Columns"/> order before <c>Act</c>.
    /// </summary>
    private static void ApplyBillingGridDisplayOrder(DataGridView grid)
    {
        // The display order is built in three passes: fixed keys, then the columns from the
        // settings list, then every column not yet placed. Custom columns are held back and
        // slotted in before Act at the end.
        var order = new List<string>(grid.Columns.Count);
        foreach (var key in new[]
                 {
                     "ProductId", "Barcode", "BaseProductName", "BaseListPrice", "SpSelector", "SpRate",
                 })
        {
            // A key that the grid lacks is skipped, so a grid without, say, SpSelector still gets
            // a valid order.
            if (grid.Columns.Contains(key))
                order.Add(key);
        }

        foreach (var spec in BillingGridColumnSettings.Columns)
        {
            if (grid.Columns.Contains(spec.Key))
                order.Add(spec.Key);
        }

        // The set is seeded with the columns already placed, so Add returns false for them and the
        // last pass appends each remaining column only once.
        var used = new HashSet<string>(order, StringComparer.Ordinal);
        var tail = new List<string>();
        foreach (DataGridViewColumn c in grid.Columns)
        {
            // Custom columns always go to the tail, whatever their position in the grid, so that
            // they end up grouped just before Act.
            if (BillingCustomColumns.IsCustom(c.Name))
                tail.Add(c.Name);
            else if (used.Add(c.Name))
                order.Add(c.Name);
        }

        // Example: order [ProductId, …, Act, Extra] and tail [C1] gives [ProductId, …, C1, Act,
        // Extra]. With no Act column, C1 is appended at the end.
        int ai = order.IndexOf("Act");
        if (ai >= 0) order.InsertRange(ai, tail); else order.AddRange(tail);

        // Each column's DisplayIndex is set to its position in the final order.
        for (int i = order.Count - 1; i >= 0; i--)
            grid.Columns[order[i]].DisplayIndex = i;
    }

    private void EnsureBillingGridStockColumn(DataGridView grid)
    {
        // Returns early when the column exists, so repeated calls add at most one Stock column.
        if (grid.Columns.Contains("Stock"))
            return;

        var productNameCol = grid.Columns["ProductName"];
        // Stock goes right after ProductName when that column exists, otherwise at the end of the
        // grid.
        int insertAt = productNameCol is { } pnc ? pnc.Index + 1 : grid.Columns.Count;
        grid.Columns.Insert(insertAt, new DataGridViewTextBoxColumn
        {
            Name = "Stock",
            HeaderText = "Stock",
            ReadOnly = true,
            Width = BillingGridColumnSettings.GetWidth(_billingColWidths, "Stock"),
            Visible = _showStockInBillingGrid,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight,
                WrapMode = DataGridViewTriState.True,
            },
        });
    }

    private static string FormatProductStockDisplay(Product? product)
    {
        // A null product and a negative StockQuantity both display as ∞ instead of a number.
        if (product is null || product.StockQuantity < 0)
            return "∞";
        // Up to three decimals with no trailing zeros: 3 shows "3" and 12.5 shows "12.5".
        return product.StockQuantity.ToString("0.###", CultureInfo.CurrentCulture);
    }

    /// <summary>Billing suggestion dropdown only — Tamil / primary name plus English name when set.</summary>
    private static string FormatProductSuggestionDisplayName(Product product)
    {
        // Example: "Rice" and "rice" give "Rice", because the comparison ignores case. "A" and "B"
        // give "A - B". A blank name on either side yields the other name alone.
        string tamil = (product.ProductName ?? "").Trim();
        string en = (product.ProductNameEnglish ?? "").Trim();
        if (en.Length == 0) return tamil;
        if (tamil.Length == 0) return en;
        if (string.Equals(tamil, en, StringComparison.OrdinalIgnoreCase))
            return tamil;
        return tamil + " - " + en;
    }

    /// <summary>
    /// Null when no tab is selected or its Tag holds no BillingTabState.
    /// </summary>
    private BillingTabState? GetSelectedState() =>
        tabsBilling.SelectedTab?.Tag as BillingTabState;

    private void SetupRewardPointsUi()
    {
        AlignPaymentPanelContent();
    }

    /// <summary>
    /// With resetRedemption true, any earlier redemption is cleared. With false, it is kept and the
    /// control value is clamped to the fresh balance.
    /// </summary>
    private async Task LoadRewardPointsForSelectedCustomerAsync(bool resetRedemption = true)
    {
        var state = GetSelectedState();
        if (state == null) return;

        var selected = cmbCustomer.SelectedItem as Customer;
        // With no customer, the available balance is shown as zero and the redeem maximum is 0, so
        // no points can be redeemed.
        if (selected == null)
        {
            if (resetRedemption)
            {
                state.RedeemedPoints = 0m;
                state.RewardDiscountAmount = 0m;
                if (numRedeemPoints != null)
                    numRedeemPoints.Value = 0m;
            }
            if (lblAvailableRewardPoints != null)
                lblAvailableRewardPoints.Text = "Available: 0 pts";
            if (lblRedeemValue != null)
                lblRedeemValue.Text = "Discount: ₹0.00";
            if (numRedeemPoints != null)
                numRedeemPoints.Maximum = 0m;
            ApplyFinalAmountToUi(state);
            UpdateEarnPointsLabel(state);
            return;
        }

        // A customer with no wallet record is treated as having a zero balance.
        var wallet = await AppServices.RewardPointsRepository.GetByCustomerIdAsync(selected.CustomerId);
        decimal available = wallet?.PointsBalance ?? 0m;
        if (resetRedemption)
        {
            state.RedeemedPoints = 0m;
            state.RewardDiscountAmount = 0m;
        }

        // While this flag is set, numRedeemPoints_ValueChanged returns at once, so the
        // programmatic Maximum and Value writes below do not recompute the redemption.
        _updatingRewardUi = true;
        try
        {
            if (numRedeemPoints != null)
            {
                // Maximum is set before Value so the clamp uses the new balance. Example:
                // available 50 and kept redemption 80 gives a control value of 50.
                numRedeemPoints.Maximum = Math.Max(0m, available);
                numRedeemPoints.Value = resetRedemption
                    ? 0m
                    : Math.Min(numRedeemPoints.Maximum, state.RedeemedPoints);
            }
        }
        finally
        {
            _updatingRewardUi = false;
        }

        if (lblAvailableRewardPoints != null)
            lblAvailableRewardPoints.Text = $"Available: {available:N0} pts";
        if (lblRedeemValue != null)
            lblRedeemValue.Text = $"Discount: ₹{state.RewardDiscountAmount:N2}";
        ApplyFinalAmountToUi(state);
        UpdateEarnPointsLabel(state);
    }

    private void ApplyFinalAmountToUi(BillingTabState state)
    {
        // The fee is charged on the amount after both discounts, floored at 0. The round-off is
        // then applied to that amount plus the fee.
        decimal preFee = state.TotalAmount - state.DiscountAmount - state.RewardDiscountAmount;
        if (preFee < 0) preFee = 0m;

        decimal feePct = state.PaymentFeePercent;
        if (feePct < 0) feePct = 0m;
        // Example: preFee 1000 at 1.5% gives a fee of 15.00, so pre is 1015.00. A negative percent
        // is treated as 0.
        state.PaymentFeeAmount = decimal.Round(preFee * (feePct / 100m), 2, MidpointRounding.AwayFromZero);

        decimal pre = preFee + state.PaymentFeeAmount;
        if (lblPaymentFee != null)
        {
            if (state.PaymentFeeAmount > 0.001m)
            {
                lblPaymentFee.Visible = true;
                lblPaymentFee.Text = $"Fee ({feePct:N2}%): ₹{state.PaymentFeeAmount:N2}";
            }
            else
            {
                lblPaymentFee.Visible = false;
                lblPaymentFee.Text = "";
            }
        }

        if (_roundOffAmount)
        {
            // Math.Round(decimal, 0) rounds halves to even. 1015.50 becomes 1016 with a round-off
            // of +0.50, and 1014.50 becomes 1014 with -0.50.
            var rounded = Math.Round(pre, 0);
            state.RoundOffAmount = rounded - pre;
            state.FinalAmount = rounded;
            lblRoundOffLabel.Visible = true;
            lblRoundOffAmt.Visible = true;
            var sign = state.RoundOffAmount >= 0 ? "+" : "";
            lblRoundOffAmt.Text = $"{sign}{state.RoundOffAmount:N2}";
        }
        else
        {
            state.FinalAmount = pre;
            state.RoundOffAmount = 0m;
            lblRoundOffLabel.Visible = false;
            lblRoundOffAmt.Visible = false;
        }

        // The final amount and balance show no decimals when round-off is on, and two decimals
        // otherwise.
        lblFinalAmount.Text = state.FinalAmount.ToString(_roundOffAmount ? "N0" : "N2");

        _updatingPaidInputs = true;
        try
        {
            // The paid input may go up to the final amount plus 10000, but its current value is
            // pulled down to the final amount whenever that amount is non-negative.
            numPaidValue.Maximum = state.FinalAmount + 10000;
            if (numPaidValue.Value > numPaidValue.Maximum)
                numPaidValue.Value = numPaidValue.Maximum;
            if (numPaidValue.Value > state.FinalAmount && state.FinalAmount >= 0)
                numPaidValue.Value = state.FinalAmount;
        }
        finally
        {
            _updatingPaidInputs = false;
        }

        var cash = GetEffectiveCashPaidRupees(state);
        lblBalance.Text = (state.FinalAmount - cash).ToString(_roundOffAmount ? "N0" : "N2");
        UpdateEarnPointsLabel(state);
    }

    private void UpdateEarnPointsLabel(BillingTabState? state = null)
    {
        state ??= GetSelectedState();
        if (lblEarnThisBill == null || state == null)
            return;

        // Points are earned on the total minus the bill discount, ignoring the reward discount and
        // the payment fee.
        decimal pointBasis = state.TotalAmount - state.DiscountAmount;
        if (pointBasis < 0)
            pointBasis = 0m;

        decimal actualPaid = GetEffectiveCashPaidRupees(state);
        // A zero or negative final amount counts as fully paid.
        bool billIsPaidInFull = state.FinalAmount <= 0m || actualPaid >= state.FinalAmount;
        decimal pointsPerRupee = GetAmountPerPoint();
        // Example: basis 1000 at the default 15 rupees per point gives Floor(66.67) = 66 points.
        decimal earnPoints = pointsPerRupee <= 0 ? 0m : Math.Floor(pointBasis / pointsPerRupee);

        // When points are awarded only on full payment, a partly paid bill shows 0 and puts the
        // count it would earn in parentheses.
        if (_rewardAwardOnPaidOnly && !billIsPaidInFull && pointBasis > 0)
        {
            lblEarnThisBill.Text = $"This bill earns: 0 pts (pay in full → {earnPoints:N0})";
            return;
        }

        lblEarnThisBill.Text = $"This bill earns: {earnPoints:N0} pts";
    }

    private (string? Label, string? Amount) GetReceiptPaymentFeeStrings(BillingTabState state)
    {
        // A fee of 0.001 or less produces no fee line on the receipt.
        if (state.PaymentFeeAmount <= 0.001m)
            return (null, null);

        string name = cmbPaymentMode.SelectedItem is PaymentMode pm
            ? pm.Name
            : "Payment fee";
        string pctLabel = $"{name} ({state.PaymentFeePercent:N2}%)";
        return (pctLabel, state.PaymentFeeAmount.ToString("N2"));
    }

    private (string? Earned, string? Redeemed) GetReceiptRewardStrings(BillingTabState state, decimal actualPaid)
    {
        // Without a selected customer, the receipt gets no reward lines.
        if (!GetSelectedCustomerId().HasValue)
            return (null, null);

        decimal pointBasis = state.TotalAmount - state.DiscountAmount;
        if (pointBasis < 0)
            pointBasis = 0m;
        bool billIsPaidInFull = state.FinalAmount <= 0m || actualPaid >= state.FinalAmount;
        decimal pointsPerRupee = GetAmountPerPoint();
        // This applies the same earn rule as UpdateEarnPointsLabel, but takes the paid amount from
        // the caller.
        decimal earned = _rewardAwardOnPaidOnly && !billIsPaidInFull
            ? 0m
            : (pointsPerRupee <= 0 ? 0m : Math.Floor(pointBasis / pointsPerRupee));

        var inv = CultureInfo.InvariantCulture;
        // Counts use invariant N0 formatting. A zero count yields null, so its line is left off.
        string? earnedStr = earned > 0 ? earned.ToString("N0", inv) : null;
        string? redStr = state.RedeemedPoints > 0
            ? state.RedeemedPoints.ToString("N0", inv)
            : null;
        return (earnedStr, redStr);
    }

    private ThermalPrinterHelper.ThermalReceiptRequest BuildThermalReceiptRequest(
        string invoiceNumber,
        DateTime billWhen,
        IReadOnlyList<InvoiceItem> items,
        BillingTabState state,
        decimal actualPaid,
        decimal? customerBalanceAfterSnapshot = null)
    {
        var feeParts = GetReceiptPaymentFeeStrings(state);
        var pfLabel = feeParts.Label;
        var (rewardEarned, rewardRedeemed) = GetReceiptRewardStrings(state, actualPaid);

        string? custMobile = GetSelectedCustomerPhone();

        // The GST totals are summed over all items. The summary prints only when GST is in the
        // calculations, the mode is not WithoutGst, display is on, and some tax total exceeds
        // 0.005.
        var recTaxableSub = items.Sum(i => i.TaxableAmount);
        var recCgstTot = items.Sum(i => i.CgstAmount);
        var recSgstTot = items.Sum(i => i.SgstAmount);
        var recIgstTot = items.Sum(i => i.IgstAmount);
        bool receiptGstSummary =
            _gstIncludeInCalculations
            && GetSelectedGstMode() != GstCalculationMode.WithoutGst
            && _showGstOnInvoice
            && (recCgstTot > 0.005m || recSgstTot > 0.005m || recIgstTot > 0.005m);

        var custIdForReceipt = GetSelectedCustomerId();
        // A null or non-positive id counts as no customer.
        bool receiptHasCustomer = custIdForReceipt is > 0;

        // Needs a selected customer record for name/phone/block.
        bool printCustomerDetails = _printCustomerDetailsOnBill && receiptHasCustomer;

        decimal receiptOutstanding = state.FinalAmount - actualPaid;
        decimal? receiptBalanceAfter = null;
        // The balance-after line appears only for a customer with a repayment, a prior balance or
        // an amount still owed above 0.005.
        if (receiptHasCustomer
            && (state.PriorBalanceRepayment > 0.005m
             || state.PriorBalanceAtSelection > 0.005m
             || receiptOutstanding > 0.005m))
        {
            // A supplied snapshot takes precedence. A snapshot of 0.005 or less leaves the line
            // off and is not recomputed.
            if (customerBalanceAfterSnapshot.HasValue)
            {
                if (customerBalanceAfterSnapshot.Value > 0.005m)
                    receiptBalanceAfter = customerBalanceAfterSnapshot.Value;
            }
            else
            {
                // Example: prior balance 200, repayment 50 and outstanding 30 give 180.
                decimal b = state.PriorBalanceAtSelection - state.PriorBalanceRepayment + receiptOutstanding;
                if (b > 0.005m)
                    receiptBalanceAfter = b;
            }
        }

        // The logo and QR print only when enabled and their files exist. The paths are passed on
        // either way.
        return new ThermalPrinterHelper.ThermalReceiptRequest
        {
            ShopName = _shopName,
            ShopAddress = string.IsNullOrWhiteSpace(_shopAddress) ? null : _shopAddress.Trim(),
            ShopPhone = string.IsNullOrWhiteSpace(_shopPhone) ? null : _shopPhone.Trim(),
            CustomerMobile = string.IsNullOrWhiteSpace(custMobile) ? null : custMobile.Trim(),
            CustomerBlock = GetSelectedCustomerBlock(),
            PrintCustomerDetailLines = printCustomerDetails,
            PrintLogo = _printShopLogoOnBill && File.Exists(_shopLogoPath),
            PrintQrCode = _printShopQrOnBill && File.Exists(_shopQrCodePath),
            LogoImagePath = _shopLogoPath,
            QrImagePath = _shopQrCodePath,
            LogoScalePercent = _thermalLogoScalePercent,
            QrScalePercent = _thermalQrScalePercent,
            UpiPaymentUri = BuildUpiPaymentUriOrNull(state.FinalAmount),
            InvoiceNumber = invoiceNumber,
            BillDate = billWhen,
            Lines = items.Select(i => new ThermalPrinterHelper.ThermalReceiptItemLine(
                    i.ProductName ?? "",
                    string.IsNullOrWhiteSpace(i.ProductUnit) ? null : i.ProductUnit.Trim(),
                    i.Quantity,
                    i.MRP,
                    i.SellingPrice,
                    i.TotalAmount,
                    string.IsNullOrWhiteSpace(i.HsnCode) ? null : i.HsnCode.Trim(),
                    BillingCustomColumns.Parse(i.ExtraFields)))
                .ToList(),
            ShowHsnOnReceipt = _showHsnOnInvoice,
            DiscountAmount = state.DiscountAmount,
            RewardDiscountAmount = state.RewardDiscountAmount,
            FinalAmount = state.FinalAmount,
            ActualPaid = actualPaid,
            RoundOffAmount = state.RoundOffAmount,
            PaymentFeeLabel = pfLabel,
            PaymentFeeAmount = state.PaymentFeeAmount,
            ShowPaidBalanceOnReceipt = _printDueAmountInBill,
            RewardPointsEarnedDisplay = rewardEarned,
            RewardPointsRedeemedDisplay = rewardRedeemed,
            ShowGstSummaryOnReceipt = receiptGstSummary,
            ReceiptTaxableSubtotal = recTaxableSub,
            ReceiptTotalCgst = recCgstTot,
            ReceiptTotalSgst = recSgstTot,
            ReceiptTotalIgst = recIgstTot,
            PriorBalanceRepayment = state.PriorBalanceRepayment,
            CustomerOutstandingBalanceAfter = receiptBalanceAfter,
            TotalPayableLabelFontPt = _thermalTotalPayableLabelFontPt,
            TotalPayableAmountFontPt = _thermalTotalPayableAmountFontPt,
        };
    }

    private async Task LoadInvoiceTemplateSettingsAsync()
    {
        // Loads the three template settings the invoice printers read.
        var t = await AppServices.AppSettingsRepository.GetValueAsync("InvoiceTemplate");
        _useNewInvoiceTemplate = TamilInvoicePrinter.IsNewTemplate(t);
        var bg = await AppServices.AppSettingsRepository.GetValueAsync("InvoiceTemplatePrintBackground");
        // The background prints unless the stored value is exactly "0", so a missing setting means
        // it prints.
        _newInvoicePrintBackground = bg != "0";
        var g = await AppServices.AppSettingsRepository.GetValueAsync("ShopGstin");
        _shopGstin = g?.Trim() ?? "";
    }

    private TamilInvoiceOptions BuildTamilInvoiceOptions(bool showUnitOnLines) => new()
    {
        Gstin = string.IsNullOrWhiteSpace(_shopGstin) ? null : _shopGstin,
        ShowUnitOnLines = showUnitOnLines,
        PrintBackgroundColour = _newInvoicePrintBackground,
    };

    private async Task<CustomTaxInvoiceRequest> BuildCustomTaxInvoiceRequestAsync(
        string invoiceNumber,
        DateTime billWhen,
        IReadOnlyList<InvoiceItem> items,
        BillingTabState state,
        decimal actualPaidForReceipt)
    {
        // The due date is the bill's calendar date plus _invoiceDueDays, dropping the time of day.
        DateTime due = billWhen.Date.AddDays(_invoiceDueDays);
        Customer? cust = null;
        var cid = GetSelectedCustomerId();
        if (cid.HasValue)
            cust = await AppServices.CustomerRepository.GetByIdAsync(cid.Value);

        var addrParts = new List<string>();
        // The customer address is built from the block number alone.
        if (cust != null && !string.IsNullOrWhiteSpace(cust.BlockNumber))
            addrParts.Add(cust.BlockNumber);
        string custAddress = string.Join(", ", addrParts);

        string? custMob = cust?.Phone;
        // The alternate mobile is joined as "phone / alternate", or used alone when the phone is
        // blank.
        if (!string.IsNullOrWhiteSpace(cust?.AlternateMobile))
            custMob = string.IsNullOrWhiteSpace(custMob) ? cust.AlternateMobile : custMob + " / " + cust.AlternateMobile;

        string? logo = !string.IsNullOrWhiteSpace(_shopLogoPath) && File.Exists(_shopLogoPath)
            ? _shopLogoPath
            : null;
        // The configured signature is used when its file exists, then the file at
        // LocalDataPaths.SignaturePath, otherwise none.
        string? sig = !string.IsNullOrWhiteSpace(_signatureImagePath)
                      && File.Exists(_signatureImagePath)
            ? _signatureImagePath
            : File.Exists(LocalDataPaths.SignaturePath)
                ? LocalDataPaths.SignaturePath
                : null;

        var lines = TaxInvoiceLines(items, _printUnitOnBillPrint);

        // The GST rows come from the same lines, and the GST tables show only when there is at
        // least one row.
        var gstRows = CustomTaxInvoicePrinter.BuildGstSummaryRows(lines);

        return new CustomTaxInvoiceRequest
        {
            ShopName = _shopName,
            ShopAddress = string.IsNullOrWhiteSpace(_shopAddress) ? null : _shopAddress,
            ShopMobile = string.IsNullOrWhiteSpace(_shopPhone) ? null : _shopPhone,
            LogoPath = logo,
            InvoiceNumber = invoiceNumber,
            BillDate = billWhen,
            DueDate = due,
            CustomerName = cust?.Name,
            CustomerAddress = string.IsNullOrWhiteSpace(custAddress) ? null : custAddress,
            CustomerMobile = custMob,
            Lines = lines,
            DiscountAmount = state.DiscountAmount,
            RewardDiscountAmount = state.RewardDiscountAmount,
            FinalAmount = state.FinalAmount,
            ActualPaidForReceipt = actualPaidForReceipt,
            ShowPaidBalanceOnReceipt = _printDueAmountInBill,
            RoundOffAmount = state.RoundOffAmount,
            GstRows = gstRows,
            BankName = string.IsNullOrWhiteSpace(_profileBankName) ? null : _profileBankName,
            BankIfsc = string.IsNullOrWhiteSpace(_profileBankIfsc) ? null : _profileBankIfsc,
            BankAccount = string.IsNullOrWhiteSpace(_profileBankAccount) ? null : _profileBankAccount,
            BankHolderName = string.IsNullOrWhiteSpace(_profileBankHolder) ? null : _profileBankHolder,
            SignaturePath = sig,
            ShowGstTables = gstRows.Count > 0,
        };
    }

    /// <summary>The tax invoice's lines of a bill's items, numbered from 1 (the bill list reprints with them too).</summary>
    internal static List<CustomTaxInvoiceLine> TaxInvoiceLines(IEnumerable<InvoiceItem> items, bool printUnit)
    {
        var lines = new List<CustomTaxInvoiceLine>();
        // Serials follow the enumeration order of items, starting at 1.
        int serial = 1;
        foreach (var item in items)
        {
            string itemName = item.ProductName ?? "";
            // With printUnit set, a unit is appended as "Sugar (kg)". A null HsnCode becomes an
            // empty string.
            if (printUnit && !string.IsNullOrWhiteSpace(item.ProductUnit))
                itemName += " (" + item.ProductUnit.Trim() + ")";
            lines.Add(new CustomTaxInvoiceLine
            {
                Serial = serial++,
                ItemName = itemName,
                Hsn = item.HsnCode ?? "",
                Qty = item.Quantity,
                Rate = item.SellingPrice,
                CgstPct = item.CgstPercent,
                SgstPct = item.SgstPercent,
                CgstAmt = item.CgstAmount,
                SgstAmt = item.SgstAmount,
                IgstPct = item.IgstPercent,
                IgstAmt = item.IgstAmount,
                LineTotal = item.TotalAmount,
                TaxableAmount = item.TaxableAmount,
            });
        }
        return lines;
    }

    private void numRedeemPoints_ValueChanged(object? sender, EventArgs e)
    {
        // Skips writes made by code while the flag is set, including this handler's own.
        if (_updatingRewardUi)
            return;
        var state = GetSelectedState();
        if (state == null)
            return;

        if (numRedeemPoints == null)
            return;
        decimal maxPts = numRedeemPoints.Maximum;
        // A value above Maximum is reset to Maximum under the flag, and this event ends there.
        if (numRedeemPoints.Value > maxPts)
        {
            _updatingRewardUi = true;
            try
            {
                numRedeemPoints.Value = maxPts;
            }
            finally
            {
                _updatingRewardUi = false;
            }

            return;
        }

        decimal requested = numRedeemPoints.Value;
        if (requested < 0) requested = 0m;
        if (requested > maxPts)
            requested = maxPts;

        decimal pointBasis = state.TotalAmount - state.DiscountAmount;
        if (pointBasis < 0)
            pointBasis = 0m;

        // pointRate is the value GetPointsPerRupee returns, the same figure GetAmountPerPoint
        // gives.
        decimal pointRate = GetPointsPerRupee();
        // Example: basis 1000, a max redeem of 10% and pointRate 15 give a cap of 1500. A request
        // of 200 stays 200 points, and the discount is 200 / 15 = 13.33…, left unrounded.
        decimal maxPointsAllowedByRedeemCap = pointBasis * (_rewardMaxRedeemPercent / 100m) * pointRate;
        decimal effectivePoints = Math.Min(requested, maxPointsAllowedByRedeemCap);
        if (effectivePoints < 0m) effectivePoints = 0m;
        effectivePoints = Math.Floor(effectivePoints);

        decimal effectiveDiscount = pointRate <= 0m ? 0m : effectivePoints / pointRate;

        _updatingRewardUi = true;
        try
        {
            // When the cap is below the request, the control is lowered to the points actually
            // allowed.
            numRedeemPoints.Value = Math.Min(numRedeemPoints.Value, effectivePoints);
        }
        finally
        {
            _updatingRewardUi = false;
        }

        // The state is updated before ApplyFinalAmountToUi, which reads RewardDiscountAmount for
        // the fee and final amount.
        state.RewardDiscountAmount = effectiveDiscount;
        state.RedeemedPoints = effectivePoints;
        if (lblRedeemValue != null)
            lblRedeemValue.Text = $"Discount: ₹{state.RewardDiscountAmount:N2}";
        _updatingRewardUi = true;
        try
        {
            if (numRedeemPoints != null && numRedeemPoints.Value > numRedeemPoints.Maximum)
                numRedeemPoints.Value = numRedeemPoints.Maximum;
        }
        finally
        {
            _updatingRewardUi = false;
        }

        ApplyFinalAmountToUi(state);
    }

    private string BuildUpiPaymentUriOrNull(decimal payableAmount = 0m)
    {
        // Returns null when the generated QR is off or no UPI id is set, and the receipt request
        // carries that null.
        if (!_useGeneratedUpiQrOnBill || string.IsNullOrWhiteSpace(_upiId))
            return null!;

        string pa = Uri.EscapeDataString(_upiId.Trim());
        // Payee id and name are URI-escaped. The shop name is used when no payee name is set.
        string pn = Uri.EscapeDataString(
            string.IsNullOrWhiteSpace(_upiPayeeName) ? _shopName : _upiPayeeName.Trim());
        string uri = $"upi://pay?pa={pa}&pn={pn}&cu=INR";
        if (_upiQrIncludePayableAmount && payableAmount > 0.005m)
        {
            // The amount uses the invariant culture with two decimals, so 1015.5 becomes
            // "&am=1015.50". It is added only when enabled and above 0.005.
            string amt = payableAmount.ToString("0.00", CultureInfo.InvariantCulture);
            uri += "&am=" + Uri.EscapeDataString(amt);
        }

        return uri;
    }

    private decimal GetAmountPerPoint()
    {
        const decimal DefaultAmountFor100Points = 1500m;
        // Rupees per point is the amount set for 100 points divided by 100. Unset or non-positive
        // gives the default of 1500/100 = 15, and 250 gives 2.5.
        decimal div = (_rewardAmountFor100Points > 0m ? _rewardAmountFor100Points : DefaultAmountFor100Points) / 100m;
        return div > 0m ? div : 1m;
    }

    private decimal GetPointsPerRupee()
    {
        // Returns the same value as GetAmountPerPoint, with the same fallback to 1.
        decimal div = GetAmountPerPoint();
        return div > 0m ? div : 1m;
    }
}
