/*
 * Customer record with contact numbers, block number, amount due and timestamps, plus a computed
 * label for display.
 */
namespace BillingApp.Models
{
    public class Customer
    {
        public int CustomerId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? BlockNumber { get; set; }
        public string? AlternateMobile { get; set; }
        public decimal AmountDue { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }

        /// <summary>Shown in pickers, toolbar lookup, and combos (name + block when both exist).</summary>
        public string DisplayName
        {
            get
            {
                // Both parts are trimmed, and null is treated as empty. For example, name "A" with
                // block "12" gives "A - 12", a blank name with block "12" gives "12", and both
                // blank with id 7 gives "Customer #7".
                var n = Name?.Trim() ?? "";
                var b = BlockNumber?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(n) && !string.IsNullOrWhiteSpace(b))
                    return n + " - " + b;
                if (!string.IsNullOrWhiteSpace(n))
                    return n;
                if (!string.IsNullOrWhiteSpace(b))
                    return b;
                return $"Customer #{CustomerId}";
            }
        }
    }
}
