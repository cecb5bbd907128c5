/*
 * Points earned and redeemed by one customer on one invoice, with an IsActive marker held as an
 * int and a creation time.
 */
namespace BillingApp.Models
{
    public class CustomerRewardTransaction
    {
        public int TransactionId { get; set; }
        public int InvoiceId { get; set; }
        public int CustomerId { get; set; }
        public decimal PointsEarned { get; set; }
        public decimal PointsRedeemed { get; set; }
        public int IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
