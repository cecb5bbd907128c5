/*
 * Audit entry for an edit to a day closing: which closing, the reason, the editing user id, the
 * time, and an optional username.
 */
namespace BillingApp.Models
{
    public class DayClosingEditAudit
    {
        public int EditId { get; set; }
        public int ClosingId { get; set; }
        public string EditReason { get; set; } = "";
        public int EditedByUserId { get; set; }
        public DateTime EditedAt { get; set; }
        public string? EditedByUsername { get; set; }
    }
}
