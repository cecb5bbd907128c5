namespace BillingApp.Models
{
    public class PaymentMode
    {
        public int PaymentModeId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Fee percent is held per payment mode. SortOrder sets the order in which modes are
        /// listed.
        /// </summary>
        public decimal FeePercent { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
