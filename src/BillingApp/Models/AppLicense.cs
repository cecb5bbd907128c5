/*
 * Record of a license validity window, a trial-expired flag, the time it was last checked, and the
 * trial length, which starts at 14 days.
 */
namespace BillingApp.Models
{
    public class AppLicense
    {
        public int Id { get; set; }
        public DateTime ValidFromDate { get; set; }
        public DateTime ValidToDate { get; set; }
        public bool IsTrialExpired { get; set; }
        public DateTime? LastCheckedDate { get; set; }
        public int TrialDays { get; set; } = 14; // default

    }
}
