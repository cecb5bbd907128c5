/*
 * Records and queries daily milk deliveries made against customer coupons. GetDueDeliveriesAsync
 * works out which active coupons are due on a given day and have no delivery yet.
 * InsertDeliveryAsync records a delivery, and DeliveryExistsAsync lets a caller check for one
 * first. Delivery dates are written as "yyyy-MM-dd" text and every filter compares through SQL
 * date(), so only the calendar day matters. Each method opens and disposes its own connection, and
 * the listing queries add a parameter only for each optional condition they appended.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;
using static BillingApp.Database.DbConnectionFactory;

namespace BillingApp.Repositories;

public class MilkCouponDeliveryRepository : IMilkCouponDeliveryRepository
{
    /// <summary>
    /// Matches on the calendar day, so a stored delivery on that day is found whatever time part
    /// the argument carries.
    /// </summary>
    public async Task<bool> DeliveryExistsAsync(int couponId, DateTime deliveryDate)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT 1 FROM MilkCouponDeliveries
WHERE CouponId=@Id AND date(DeliveryDate)=date(@Dt)
LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", couponId);
        cmd.Parameters.AddWithValue("@Dt", deliveryDate.ToString("yyyy-MM-dd"));
        var o = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync yields null when no row matches, so any returned row means a delivery
        // exists.
        return o != null;
    }

    /// <summary>
    /// The SQL keeps coupons that are Active, whose StartDate to EndDate span covers the day
    /// inclusively, and that have no delivery that day. The frequency check is then done in C# on
    /// each row.
    /// </summary>
    public async Task<List<MilkCouponDueDelivery>> GetDueDeliveriesAsync(DateTime date)
    {
        var list = new List<MilkCouponDueDelivery>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT c.CouponId, c.CouponTypeId, c.CustomerId, cu.Name, c.StartDate, c.EndDate,
t.FrequencyDays, t.MilkProductId, t.MilkPricePerPacket
FROM MilkCoupons c
JOIN MilkCouponTypes t ON c.CouponTypeId = t.CouponTypeId
JOIN Customers cu ON c.CustomerId = cu.CustomerId
WHERE c.Status='Active'
AND date(c.StartDate) <= date(@Dt)
AND date(c.EndDate) >= date(@Dt)
AND NOT EXISTS (
   SELECT 1 FROM MilkCouponDeliveries d
   WHERE d.CouponId=c.CouponId AND date(d.DeliveryDate)=date(@Dt)
)
";
        cmd.Parameters.AddWithValue("@Dt", date.ToString("yyyy-MM-dd"));
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var start = DateTime.Parse(r.GetString(4));
            var freq = r.GetInt32(6);
            // Counts whole days since the start date, so a start on the 1st and a date on the 7th
            // give 6.
            var diff = (date.Date - start.Date).Days;
            // A coupon is due on days that are a whole multiple of FrequencyDays after its start.
            // With frequency 3 and a start on the 1st, it is due on the 1st, 4th, 7th and so on:
            // the 7th gives 6 % 3 = 0 and is included, while the 8th gives 7 % 3 = 1 and is
            // skipped. A frequency of zero or less never matches, which also keeps the modulo from
            // dividing by zero.
            if (diff >= 0 && freq > 0 && diff % freq == 0)
            {
                // The per-packet price is read as a double and converted to decimal.
                list.Add(new MilkCouponDueDelivery
                {
                    CouponId = r.GetInt32(0),
                    CouponTypeId = r.GetInt32(1),
                    CustomerId = r.GetInt32(2),
                    CustomerName = r.GetString(3),
                    StartDate = start,
                    EndDate = DateTime.Parse(r.GetString(5)),
                    FrequencyDays = freq,
                    MilkProductId = r.GetInt32(7),
                    MilkPricePerPacket = (decimal)r.GetDouble(8)
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Stores only the date part of DeliveryDate and tags the row with SystemIdentity.Name, while
    /// CreatedDate takes the current local time. It does not look for an existing delivery on that
    /// day itself; DeliveryExistsAsync answers that.
    /// </summary>
    public async Task<int> InsertDeliveryAsync(MilkCouponDelivery delivery)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO MilkCouponDeliveries (CouponId, DeliveryDate, MilkProductId, PriceCharged, CreatedDate, SystemName)
VALUES (@CouponId, @Dt, @ProdId, @Price, @Created, @SystemName)";
        cmd.Parameters.AddWithValue("@CouponId", delivery.CouponId);
        cmd.Parameters.AddWithValue("@Dt", delivery.DeliveryDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@ProdId", delivery.MilkProductId);
        cmd.Parameters.AddWithValue("@Price", delivery.PriceCharged);
        cmd.Parameters.AddWithValue("@Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);
        await cmd.ExecuteNonQueryAsync();
        // The new DeliveryId is read from the same connection the insert ran on.
        return (int)GetLastInsertRowId(conn);
    }

    /// <summary>
    /// Returns one customer's deliveries from fromDate to toDate inclusive by day, newest first.
    /// The customer is matched through the coupon each delivery belongs to.
    /// </summary>
    public async Task<List<MilkCouponDelivery>> GetDeliveriesByCustomerAndDateRangeAsync(
        int customerId, DateTime fromDate, DateTime toDate, int? couponTypeId)
    {
        var list = new List<MilkCouponDelivery>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var sql = @"SELECT d.DeliveryId, d.CouponId, d.DeliveryDate, d.MilkProductId, d.PriceCharged, d.CreatedDate
FROM MilkCouponDeliveries d
JOIN MilkCoupons c ON d.CouponId = c.CouponId
WHERE c.CustomerId=@CustId
AND date(d.DeliveryDate) >= date(@From)
AND date(d.DeliveryDate) <= date(@To)";
        // The type filter is appended only when a value is given, and its parameter is added
        // further down under the same condition so the SQL and parameters stay in step.
        if (couponTypeId.HasValue)
        {
            sql += " AND c.CouponTypeId=@TypeId";
        }
        // ORDER BY must follow every WHERE condition, so it is appended last.
        sql += " ORDER BY d.DeliveryDate DESC";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@CustId", customerId);
        cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
        if (couponTypeId.HasValue)
        {
            cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);
        }
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new MilkCouponDelivery
            {
                DeliveryId = r.GetInt32(0),
                CouponId = r.GetInt32(1),
                DeliveryDate = DateTime.Parse(r.GetString(2)),
                MilkProductId = r.GetInt32(3),
                PriceCharged = (decimal)r.GetDouble(4),
                CreatedDate = DateTime.Parse(r.GetString(5))
            });
        }
        return list;
    }

    /// <summary>
    /// Returns all deliveries on one day, optionally limited to one coupon type, with the highest
    /// CouponId first.
    /// </summary>
    public async Task<List<MilkCouponDelivery>> GetDeliveriesByDateAsync(DateTime date, int? couponTypeId)
    {
        var list = new List<MilkCouponDelivery>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var sql = @"SELECT d.DeliveryId, d.CouponId, d.DeliveryDate, d.MilkProductId, d.PriceCharged, d.CreatedDate
FROM MilkCouponDeliveries d
JOIN MilkCoupons c ON c.CouponId = d.CouponId
WHERE date(d.DeliveryDate)=date(@Dt)";
        if (couponTypeId.HasValue)
            sql += " AND c.CouponTypeId=@TypeId";
        sql += " ORDER BY d.CouponId DESC";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@Dt", date.ToString("yyyy-MM-dd"));
        if (couponTypeId.HasValue)
        {
            cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);
        }
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new MilkCouponDelivery
            {
                DeliveryId = r.GetInt32(0),
                CouponId = r.GetInt32(1),
                DeliveryDate = DateTime.Parse(r.GetString(2)),
                MilkProductId = r.GetInt32(3),
                PriceCharged = (decimal)r.GetDouble(4),
                CreatedDate = DateTime.Parse(r.GetString(5))
            });
        }
        return list;
    }

    /// <summary>
    /// Overwrites the coupon, day, product and price of the matching DeliveryId. CreatedDate and
    /// SystemName keep their stored values.
    /// </summary>
    public async Task UpdateDeliveryAsync(MilkCouponDelivery delivery)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE MilkCouponDeliveries SET CouponId=@C, DeliveryDate=@Dt, MilkProductId=@P, PriceCharged=@Price WHERE DeliveryId=@Id";
        cmd.Parameters.AddWithValue("@C", delivery.CouponId);
        cmd.Parameters.AddWithValue("@Dt", delivery.DeliveryDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@P", delivery.MilkProductId);
        cmd.Parameters.AddWithValue("@Price", delivery.PriceCharged);
        cmd.Parameters.AddWithValue("@Id", delivery.DeliveryId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Once a delivery is deleted, GetDueDeliveriesAsync can list its coupon as due again for that
    /// day.
    /// </summary>
    public async Task DeleteDeliveryAsync(int deliveryId)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM MilkCouponDeliveries WHERE DeliveryId=@Id";
        cmd.Parameters.AddWithValue("@Id", deliveryId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Every filter is optional: a null date, id or blank search text drops that condition.
    /// </summary>
    public async Task<List<MilkCouponDeliveryListRow>> SearchDeliveriesAsync(
        DateTime? fromDate, DateTime? toDate, int? customerId, int? couponTypeId, string? searchText)
    {
        var list = new List<MilkCouponDeliveryListRow>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        // WHERE 1=1 lets each optional condition be appended with a leading AND. The LEFT JOIN
        // keeps deliveries whose product has no Products row, and COALESCE turns the missing name
        // into an empty string so GetString(8) still reads text.
        var sql = @"SELECT d.DeliveryId, d.CouponId, mc.CustomerId, cu.Name, mc.CouponTypeId, t.Name, d.DeliveryDate, d.MilkProductId,
COALESCE(p.ProductName,''), d.PriceCharged, d.CreatedDate
FROM MilkCouponDeliveries d
JOIN MilkCoupons mc ON mc.CouponId = d.CouponId
JOIN Customers cu ON cu.CustomerId = mc.CustomerId
JOIN MilkCouponTypes t ON t.CouponTypeId = mc.CouponTypeId
LEFT JOIN Products p ON p.ProductId = d.MilkProductId
WHERE 1=1";
        if (fromDate.HasValue)
            sql += " AND date(d.DeliveryDate) >= date(@From)";
        if (toDate.HasValue)
            sql += " AND date(d.DeliveryDate) <= date(@To)";
        if (customerId.HasValue)
            sql += " AND mc.CustomerId = @CustId";
        if (couponTypeId.HasValue)
            sql += " AND mc.CouponTypeId = @TypeId";
        // The search is a substring match against the customer name, coupon type name or code,
        // product name, or the delivery id as text. For example, "12" matches DeliveryId 112.
        if (!string.IsNullOrWhiteSpace(searchText))
            sql += " AND (cu.Name LIKE @Q OR t.Name LIKE @Q OR t.Code LIKE @Q OR COALESCE(p.ProductName,'') LIKE @Q OR CAST(d.DeliveryId AS TEXT) LIKE @Q)";
        // Deliveries on the same day are ordered with the higher DeliveryId first.
        sql += " ORDER BY d.DeliveryDate DESC, d.DeliveryId DESC";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (fromDate.HasValue)
            cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
        if (toDate.HasValue)
            cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
        if (customerId.HasValue)
            cmd.Parameters.AddWithValue("@CustId", customerId.Value);
        if (couponTypeId.HasValue)
            cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
            cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new MilkCouponDeliveryListRow
            {
                DeliveryId = r.GetInt32(0),
                CouponId = r.GetInt32(1),
                CustomerId = r.GetInt32(2),
                CustomerName = r.GetString(3),
                CouponTypeId = r.GetInt32(4),
                CouponTypeName = r.GetString(5),
                DeliveryDate = DateTime.Parse(r.GetString(6)),
                MilkProductId = r.GetInt32(7),
                ProductName = r.GetString(8),
                PriceCharged = (decimal)r.GetDouble(9),
                CreatedDate = DateTime.Parse(r.GetString(10))
            });
        }
        return list;
    }
}
