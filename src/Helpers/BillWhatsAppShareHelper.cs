/*
 * Formats a saved invoice into a dictionary of display strings and registers it with a remote bill
 * API, returning a view URL built from the token the API gives back.
 * TryBuildShareLinkFromSavedInvoiceAsync builds the payload with BuildPayload and hands it to
 * TryRegisterAndBuildLinkAsync. That method loads the license key and API secret from app
 * settings, running a settings recovery once if either is blank or "0". It then checks the invoice
 * number and shop name and calls the API client. Every failure comes back as (false, null,
 * message) for display, not as an exception.
 */
using System.Globalization;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Services.AppServices;

namespace BillingApp.Helpers;

/// <summary>
/// Registers a finalized bill on DorreVia (same web as License URL) and builds an HTTPS invoice view URL for WhatsApp.
/// </summary>
public static class BillWhatsAppShareHelper
{
    /// <summary>
    /// Authenticates with the shop's license + API secret, registers invoice data, returns view URL.
    /// </summary>
    public static async Task<(bool ok, string? viewUrl, string? error)> TryRegisterAndBuildLinkAsync(
        string invoiceNumber,
        string shopName,
        IReadOnlyDictionary<string, object?> payload)
    {
        // The same literal is used in LoadApiCredentialsAsync, so the configuration check there
        // sees the same base URL.
        const string baseUrl = "https://qualarix.dorrevia.example";

        // The returned values may already come from the recovery attempt, so a failure here means
        // recovery did not produce usable credentials either.
        var (license, secret) = await LoadApiCredentialsAsync();
        if (!IsApiConfigured(baseUrl, license, secret))
            return (false, null, "DorreVia bill link API is not configured. On the sign-in screen, open \"Online license settings\" and set your license key and API secret, then sign in on this PC.");

        // These checks run after the credential check, so missing credentials are reported first;
        // the values are trimmed only when passed to the API.
        if (string.IsNullOrWhiteSpace(invoiceNumber))
            return (false, null, "Invoice number is missing.");
        if (string.IsNullOrWhiteSpace(shopName))
            return (false, null, "Shop name is required to create a bill link. Set Shop Name in Settings.");

        var (regOk, regError, token) = await DorreviaPosApiClient.RegisterBillAsync(baseUrl, license, secret,
            invoiceNumber.Trim(), shopName.Trim(), payload);

        // Success needs both the flag and a non-blank token; when the client gives no error text,
        // a generic message is used.
        if (!regOk || string.IsNullOrWhiteSpace(token))
            return (false, null, regError ?? "Could not register bill for sharing.");

        // The view URL is derived from the opaque token, not from the invoice number.
        var url = DorreviaPosApiClient.BuildBillViewUrl(baseUrl, token);
        return (true, url, null);
    }

    private static async Task<(string license, string secret)> LoadApiCredentialsAsync()
    {
        // Values are trimmed, so whitespace-only settings count as unset in IsApiConfigured.
        var license = (await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        var secret = (await AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
        const string baseUrl = "https://qualarix.dorrevia.example";
        if (IsApiConfigured(baseUrl, license, secret))
            return (license, secret);

        // Recovery runs only when the stored pair fails the check, and the settings are re-read
        // once afterwards; whatever is read is returned even if still unusable, leaving the
        // caller's check to report it.
        await PortalSettingsRecoveryService.TryRecoverAsync(AppSettingsRepository, false);
        license = (await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        secret = (await AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
        return (license, secret);
    }

    /// <summary>Builds payload and registers share record (no invoice email).</summary>
    public static async Task<(bool ok, string? viewUrl, string? error)> TryBuildShareLinkFromSavedInvoiceAsync(
        Invoice invoice,
        IReadOnlyList<InvoiceItem> items,
        string shopName,
        string shopAddress,
        string shopPhone,
        string customerDisplayName,
        CustomerRewardTransaction? rewardTxn = null,
        bool printUnitOnBill = false,
        bool printPaidBalance = true)
    {
        // A default CreatedDate means no date was stored, so the current local time is used and
        // the date fields never show the year 0001.
        var billWhen = invoice.CreatedDate == default ? DateTime.Now : invoice.CreatedDate;
        var payload = BuildPayload(invoice, items, shopName, shopAddress, shopPhone,
            customerDisplayName, billWhen, rewardTxn, printUnitOnBill, printPaidBalance);
        return await TryRegisterAndBuildLinkAsync(invoice.InvoiceNumber, shopName, payload);
    }

    /// <summary>
    /// A literal "0" counts as unset, just like a blank value.
    /// </summary>
    private static bool IsApiConfigured(string baseUrl, string license, string secret) =>
        !string.IsNullOrWhiteSpace(baseUrl) &&
        !string.IsNullOrWhiteSpace(license) && license != "0" &&
        !string.IsNullOrWhiteSpace(secret) && secret != "0";

    private static Dictionary<string, object?> BuildPayload(
        Invoice invoice,
        IReadOnlyList<InvoiceItem> items,
        string shopName,
        string shopAddress,
        string shopPhone,
        string customerDisplayName,
        DateTime billWhen,
        CustomerRewardTransaction? rewardTxn,
        bool printUnitOnBill,
        bool printPaidBalance)
    {
        // Invariant culture fixes the N2 output to comma thousands and dot decimals on any PC, for
        // example 1234.5 becomes "1,234.50".
        var ci = CultureInfo.InvariantCulture;
        // Non-negative values get an explicit plus sign, and negative ones carry their own minus:
        // 0.40 gives "+0.40", -0.40 gives "-0.40", zero gives "+0.00".
        var roundStr = (invoice.RoundOffAmount >= 0 ? "+" : "") + invoice.RoundOffAmount.ToString("N2", ci);
        string? payFeeLabel = null;
        string? payFeeAmt = null;
        // Fees of 0.001 or less are treated as no fee. The percent appears in the label only when
        // it is positive, for example 2 gives "Pay fee (2.00%)".
        if (invoice.PaymentFeeAmount > 0.001m)
        {
            payFeeLabel = invoice.PaymentFeePercent > 0.001m
                ? $"Pay fee ({invoice.PaymentFeePercent:N2}%)"
                : "Pay fee";
            payFeeAmt = invoice.PaymentFeeAmount.ToString("N2", ci);
        }

        string? rewardEarnedStr = null;
        string? rewardRedeemedStr = null;
        if (rewardTxn != null)
        {
            // Point values of 0.005 or less are left out, and N0 shows whole points, so 12.6
            // becomes "13".
            if (rewardTxn.PointsEarned > 0.005m)
                rewardEarnedStr = rewardTxn.PointsEarned.ToString("N0", ci);
            if (rewardTxn.PointsRedeemed > 0.005m)
                rewardRedeemedStr = rewardTxn.PointsRedeemed.ToString("N0", ci);
        }

        var lines = new List<object>();
        foreach (var i in items)
        {
            // Savings can be negative when the selling price is above MRP. For example MRP 50,
            // selling 45 and quantity 3 give 5.00 per unit and 15.00 for the line. Unit text
            // appears only when printUnitOnBill is set, and qty uses "0.##", so 2.5 shows as "2.5"
            // and 3 as "3".
            var perUnitSav = i.MRP - i.SellingPrice;
            var lineSav = i.Quantity * perUnitSav;
            lines.Add(new Dictionary<string, object?>
            {
                ["name"] = i.ProductName ?? "",
                ["unit"] = printUnitOnBill && !string.IsNullOrWhiteSpace(i.ProductUnit)
                    ? i.ProductUnit.Trim()
                    : "",
                ["qty"] = i.Quantity.ToString("0.##", ci),
                ["mrp"] = "₹ " + i.MRP.ToString("N2", ci),
                ["selling"] = "₹ " + i.SellingPrice.ToString("N2", ci),
                ["sav_per_unit"] = "₹ " + perUnitSav.ToString("N2", ci),
                ["sav_line"] = "₹ " + lineSav.ToString("N2", ci),
                ["total"] = "₹ " + i.TotalAmount.ToString("N2", ci),
            });
        }

        // These totals are recomputed from the item list, not read from the invoice.
        // items_qty_summary pairs the line count with the quantity sum, so quantities 1, 2 and 0.5
        // give "3 / 3.5".
        var grossMrp = items.Sum(x => x.Quantity * x.MRP);
        var totalSaving = items.Sum(x => x.Quantity * (x.MRP - x.SellingPrice));
        var netLines = items.Sum(x => x.TotalAmount);
        var qtySum = items.Sum(x => x.Quantity);

        var d = new Dictionary<string, object?>
        {
            ["shop_name"] = shopName,
            ["bill_date"] = billWhen.ToString("dd-MM-yyyy HH:mm", ci),
            ["bill_date_only"] = billWhen.ToString("dd-MM-yyyy", ci),
            ["bill_time_only"] = billWhen.ToString("HH:mm:ss", ci),
            ["invoice_number"] = invoice.InvoiceNumber,
            ["customer_name"] = customerDisplayName,
            ["lines"] = lines,
            ["total_amount"] = "₹ " + invoice.TotalAmount.ToString("N2", ci),
            ["discount_amount"] = "₹ " + invoice.DiscountAmount.ToString("N2", ci),
            ["reward_discount"] = "₹ 0.00",
            ["gross_mrp_total"] = "₹ " + grossMrp.ToString("N2", ci),
            ["total_saving"] = "₹ " + totalSaving.ToString("N2", ci),
            ["net_line_total"] = "₹ " + netLines.ToString("N2", ci),
            ["items_qty_summary"] = $"{items.Count} / {qtySum.ToString("0.##", ci)}",
            ["final_amount"] = "₹ " + invoice.FinalAmount.ToString("N2", ci),
            ["round_off"] = roundStr,
        };
        // When printing is off, the paid and balance keys are left out entirely. Like the optional
        // keys below, they are absent rather than empty, so the consumer must handle missing keys.
        if (printPaidBalance)
        {
            d["paid"] = "₹ " + invoice.ActualPaid.ToString("N2", ci);
            d["balance"] = "₹ " + invoice.BalanceAmount.ToString("N2", ci);
        }
        if (rewardEarnedStr != null) d["reward_points_earned"] = rewardEarnedStr;
        if (rewardRedeemedStr != null) d["reward_points_redeemed"] = rewardRedeemedStr;
        if (!string.IsNullOrWhiteSpace(payFeeLabel) && payFeeAmt != null)
        {
            d["payment_fee_label"] = payFeeLabel;
            d["payment_fee_amount"] = "₹ " + payFeeAmt;
        }

        if (!string.IsNullOrWhiteSpace(shopAddress))
            d["shop_address"] = shopAddress.Trim();
        if (!string.IsNullOrWhiteSpace(shopPhone))
            d["shop_phone"] = shopPhone.Trim();
        return d;
    }
}
