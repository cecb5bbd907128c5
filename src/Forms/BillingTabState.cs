/*
 * Holds one billing tab's state and is stored in the tab's `Tag`, where the save handler reads it.
 * It keeps the tab's controls, customer and payment choices, totals, output choices, and the ids
 * that switch saving into hold, edit or partial-return mode.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using BillingApp.Forms.Controls;
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Forms;

public class BillingTabState
{
    public DataGridView? Grid { get; set; }
    public BillingSpEditorOverlay? SpEditor { get; set; }
    public TextBox? SearchTextBox { get; set; }
    public ListBox? SuggestionList { get; set; }
    public ListBox? GridSuggestionList { get; set; }
    public Panel? SearchPanel { get; set; }
    public bool GridSearchWired { get; set; }
    public int? SelectedCustomerId { get; set; }
    public Customer? SelectedCustomer { get; set; }
    public int? SelectedPaymentModeId { get; set; }
    public decimal PaymentFeePercent { get; set; }
    public decimal PaymentFeeAmount { get; set; }
    /// <summary>
    /// The save handler copies these three flags when it starts. WhatsApp or SMS also require
    /// customer and phone validation first.
    /// </summary>
    public bool SendPrint { get; set; }
    public bool SendSms { get; set; }
    public bool SendWhatsApp { get; set; }
    public bool DeliveryVanSelected { get; set; }
    /// <summary>
    /// When set, a successful save marks this held bill as converted.
    /// </summary>
    public int? HoldBillId { get; set; }
    public string? HoldCode { get; set; }
    public decimal TotalAmount { get; set; }
    public bool DiscountIsPercent { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Used as the invoice's final amount; balance is this minus the effective cash paid.
    /// </summary>
    public decimal FinalAmount { get; set; }
    public decimal PaidInputValue { get; set; }
    public bool IsCredit { get; set; }
    public GstCalculationMode GstMode { get; set; }
    public bool UseIgstOnBill { get; set; }
    public decimal TotalCgst { get; set; }
    public decimal TotalSgst { get; set; }
    public decimal TotalIgst { get; set; }
    public decimal RoundOffAmount { get; set; }
    public decimal RedeemedPoints { get; set; }
    public decimal RewardDiscountAmount { get; set; }
    public decimal PriorBalanceAtSelection { get; set; }
    /// <summary>
    /// Ignored and saved as zero when `EditingInvoiceId` is set.
    /// </summary>
    public decimal PriorBalanceRepayment { get; set; }
    public int? PriorBalanceLastCustomerId { get; set; }
    /// <summary>
    /// When non-null, saving edits this invoice and asks for an edit reason.
    /// </summary>
    public int? EditingInvoiceId { get; set; }
    public string? EditingParentBillNumber { get; set; }
    public Dictionary<int, decimal>? EditingReleasedQtyByProductId { get; set; }
    /// <summary>
    /// When non-null, saving takes the partial-return path instead. It is checked before editing,
    /// so it takes precedence.
    /// </summary>
    public int? ReturningInvoiceId { get; set; }
    public string? ReturningBillNumber { get; set; }
    public Dictionary<int, decimal>? ReturnMaxQtyByInvoiceItemId { get; set; }
    public string TabRandomLabel { get; set; } = "";
    /// <summary>
    /// When saved, blank or whitespace-only notes become null; other notes are trimmed.
    /// </summary>
    public string BillNotes { get; set; } = "";
}
