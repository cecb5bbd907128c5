namespace BillingApp.Models
{
    /// <summary>
    /// Lookup of special price kinds by Code and Name. New entries default to active.
    /// </summary>
    public class SpecialPriceType
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
