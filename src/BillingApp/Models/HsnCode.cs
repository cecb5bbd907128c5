/*
 * Holds one HSN code's CGST, SGST and IGST percentages as three separately stored values.
 */
namespace BillingApp.Models
{
    public class HsnCode
    {
        public int HsnId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string? Description { get; set; }
        public decimal CgstPercent { get; set; }
        public decimal SgstPercent { get; set; }
        public decimal IgstPercent { get; set; }
        /// <summary>
        /// Starts true, so a new code is active unless cleared.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
