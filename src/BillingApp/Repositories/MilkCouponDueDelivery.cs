/*
 * Plain data holder carrying coupon, coupon type, customer and milk product ids, start and end
 * dates, a day count, a per-packet price and a customer name.
 */
namespace BillingApp.Repositories;

public class MilkCouponDueDelivery
{
    public int CouponId { get; set; }
    public int CouponTypeId { get; set; }
    public int CustomerId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int FrequencyDays { get; set; }
    public int MilkProductId { get; set; }
    public decimal MilkPricePerPacket { get; set; }
    public string CustomerName { get; set; } = string.Empty;
}
