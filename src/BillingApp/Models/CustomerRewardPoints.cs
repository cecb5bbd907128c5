/*
 * Per-customer reward totals: points earned, points redeemed, the balance and the last update
 * time. All are stored as given; nothing here derives the balance.
 */
namespace BillingApp.Models
{
    public class CustomerRewardPoints
    {
        public int RewardId { get; set; }
        public int CustomerId { get; set; }
        public decimal PointsEarned { get; set; }
        public decimal PointsRedeemed { get; set; }
        public decimal PointsBalance { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
