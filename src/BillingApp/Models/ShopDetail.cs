namespace BillingApp.Models
{
    /// <summary>
    /// Shop name and address. Both start empty rather than null.
    /// </summary>
    public class ShopDetail
    {
        public int ShopId { get; set; }
        public string ShopName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
