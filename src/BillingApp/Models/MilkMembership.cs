namespace BillingApp.Models
{
    /// <summary>
    /// Membership period for one customer, with running counts of purchases, purchase amount and
    /// free packets given.
    /// </summary>
    public class MilkMembership
    {
        public int MembershipId { get; set; }
        public int CustomerId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int FreeMilkPacketsGiven { get; set; }
        public int PurchasesMade { get; set; }
        public decimal TotalPurchaseAmount { get; set; }
    }
}
