/*
 * A sale set aside under a hold code. It has an optional customer, a final amount, an item count,
 * and a status that starts as "Held". The sale's contents are kept as a JSON string in
 * SnapshotJson.
 */
namespace BillingApp.Models
{
    /// <summary>Parked sale; cashier can resume when customer returns.</summary>
    public class HoldBill
    {
        public int HoldBillId { get; set; }
        public string HoldCode { get; set; } = "";
        public int? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public decimal FinalAmount { get; set; }
        public int ItemCount { get; set; }
        public string Status { get; set; } = "Held";
        public string SnapshotJson { get; set; } = "";
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
