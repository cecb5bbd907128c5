namespace BillingApp.Models
{
    public class MilkCouponType
    {
        public int CouponTypeId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int MilkProductId { get; set; }
        public decimal MilkPricePerPacket { get; set; }
        /// <summary>
        /// Both are whole-day counts. For example, 1 and 30 would describe a packet every day for
        /// thirty days.
        /// </summary>
        public int FrequencyDays { get; set; }
        public int DurationDays { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
