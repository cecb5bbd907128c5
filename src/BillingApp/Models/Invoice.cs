namespace BillingApp.Models
{
    /// <summary>
    /// Bill header as saved. It also carries customer name, block and phone for display and
    /// editing.
    /// </summary>
    public class Invoice
    {
        public int InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Null when the bill has no customer attached.
        /// </summary>
        public int? CustomerId { get; set; }
        /// <summary>
        /// Null unless this bill records a parent bill number.
        /// </summary>
        public string? ParentBillNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal FinalAmount { get; set; }
        /// <summary>
        /// Round-off adjustment amount (whole number rounding)
        /// </summary>
        public decimal RoundOffAmount { get; set; }

        /// <summary>
        /// Actual amount paid by customer (after round-off adjustment)
        /// </summary>
        public decimal ActualPaid { get; set; }

        public decimal BalanceAmount { get; set; }
        public bool IsCredit { get; set; }
        /// <summary>
        /// New bills start as "Open". Status is plain text, so comparisons must match it exactly.
        /// </summary>
        public string Status { get; set; } = "Open";
        // "Inclusive": ProductPrice already contains GST (default for Fruits & Vegetables)
        // "Exclusive": GST is added on top of ProductPrice (for retail stock products)
        public string GstCalculationMode { get; set; } = "Inclusive";
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }

        // Additional properties for display/editing purposes
        public string? CustomerName { get; set; }
        public string? CustomerBlockNumber { get; set; }
        public string? CustomerPhone { get; set; }

        // Special Price tracking
        public bool HasSpecialPrice { get; set; }

        /// <summary>Set when this (now inactive) bill was closed by a successful re-edit; shown for auditors.</summary>
        public string? SupersededByInvoiceNumber { get; set; }

        /// <summary>Shown when this invoice is the current row after an edit (inactive “History & Edits”).</summary>
        public string? EditRemarks { get; set; }

        /// <summary>Bill remark (maps to invoice_bills.bill_notes).</summary>
        public string? BillNotes { get; set; }

        // Payment method and fee
        public int? PaymentModeId { get; set; }
        /// <summary>
        /// Fee percent and fee amount are stored separately. This class does not compute one from
        /// the other.
        /// </summary>
        public decimal PaymentFeePercent { get; set; }
        public decimal PaymentFeeAmount { get; set; }

        /// <summary>True when cashier tapped the delivery van control (GPS trip session must be active before save).</summary>
        public bool DeliveryVanSelected { get; set; }

        /// <summary>Cash applied to clear buyer prior OutstandingDue at bill time; reduces repaid component, not net sales.</summary>
        public decimal PriorBalanceRepayment { get; set; }

        /// <summary>Buyer outstanding after all posted credit dues and repayments on this bill; null if unresolvable (e.g. unknown legacy name).</summary>
        public decimal? CustomerBalanceAfterBill { get; set; }

        /// <summary>When true, GST for every line on this bill at save follows interstate IGST (overrides state-based tax_summary path).</summary>
        public bool UseIgstOnBill { get; set; }

        /// <summary>Login name from <c>users.username</c> at save — shown on printed bill.</summary>
        public string BilledByUsername { get; set; } = "";
    }
}
