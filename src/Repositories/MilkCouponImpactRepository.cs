/*
 * Builds the Milk Coupon Impact report rows and a single customer's invoice history with
 * parameterized SQL. GetCouponImpactAsync may first look up the milk product tied to the requested
 * coupon type. It then runs one query that combines five per-customer subqueries sharing the same
 * date and coupon-type filter, and computes TotalEarned in C#. GetCustomerInvoiceHistoryAsync
 * lists one customer's invoices in the range, newest first, flagging those with repriced items.
 * Each method opens and disposes its own connection, so nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Data access for the Milk Coupon Impact report.
    /// All queries use named parameters.
    /// </summary>
    public class MilkCouponReportRepository : IMilkCouponReportRepository
    {
        /// <summary>
        /// Per-customer impact for coupons whose validity window overlaps
        /// [fromDate, toDate]. Milk revenue comes from coupon deliveries;
        /// other-product revenue comes from invoices that fall inside an
        /// active coupon window and are NOT milk products.
        /// </summary>
        public async Task<List<MilkCouponImpactRow>> GetCouponImpactAsync(
            DateTime fromDate, DateTime toDate, int? couponTypeId)
        {
            var results = new List<MilkCouponImpactRow>();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // Resolve milk product id for "other products" exclusion
            int milkProductId = 0;
            // milkProductId stays 0 when no type is given or the type row is missing. The
            // other-products subquery treats 0 as "exclude every product that is any coupon type's
            // milk product" rather than one specific product.
            if (couponTypeId.HasValue)
            {
                using var pIdCmd = conn.CreateCommand();
                pIdCmd.CommandText = "SELECT MilkProductId FROM MilkCouponTypes WHERE CouponTypeId=@Id";
                pIdCmd.Parameters.AddWithValue("@Id", couponTypeId.Value);
                var pRaw = await pIdCmd.ExecuteScalarAsync();
                if (pRaw != null) milkProductId = Convert.ToInt32(pRaw);
            }

            // Build the main query. Coupon overlap window:
            // coupon.StartDate <= toDate AND coupon.EndDate >= fromDate
            string couponFilter = @"mc.Status='Active'
  AND date(mc.EndDate) >= date(@From)
  AND date(mc.StartDate) <= date(@To)";
            // typeFilter is spliced into every coupon subquery, including both EXISTS checks.
            // @TypeId is added only under the same HasValue condition further down, so the two
            // conditions must change together or the command will reference a missing parameter.
            string typeFilter = couponTypeId.HasValue
                ? " AND mc.CouponTypeId=@TypeId"
                : "";

            // Per-customer aggregate over active coupons
            string sql = $@"
SELECT
    cu.CustomerId,
    cu.Name,
    COALESCE(cAgg.ActiveCouponCount,0) AS ActiveCouponCount,
    COALESCE(dAgg.MilkPacketsDelivered,0) AS MilkPacketsDelivered,
    COALESCE(dAgg.MilkRevenue,0) AS MilkRevenue,
    COALESCE(iAgg.TotalInvoicesCount,0) AS TotalInvoicesCount,
    COALESCE(iAgg.TotalInvoicesFinalAmount,0) AS TotalInvoicesFinalAmount,
    COALESCE(iAgg.TotalInvoicesActualPaid,0) AS TotalInvoicesActualPaid,
    COALESCE(opAgg.OtherProductsInvoicesCount,0) AS OtherProductsInvoicesCount,
    COALESCE(opAgg.OtherProductsSales,0) AS OtherProductsSales
FROM Customers cu
JOIN (
    SELECT DISTINCT mc.CustomerId
    FROM MilkCoupons mc
    WHERE {couponFilter} {typeFilter}
) eligible ON eligible.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT mc.CustomerId, COUNT(DISTINCT mc.CouponId) AS ActiveCouponCount
    FROM MilkCoupons mc
    WHERE {couponFilter} {typeFilter}
    GROUP BY mc.CustomerId
) cAgg ON cAgg.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT mc.CustomerId,
           COUNT(d.DeliveryId) AS MilkPacketsDelivered,
           COALESCE(SUM(d.PriceCharged),0) AS MilkRevenue
    FROM MilkCoupons mc
    JOIN MilkCouponDeliveries d ON d.CouponId = mc.CouponId
    WHERE {couponFilter} {typeFilter}
      AND date(d.DeliveryDate) >= date(@From)
      AND date(d.DeliveryDate) <= date(@To)
    GROUP BY mc.CustomerId
) dAgg ON dAgg.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT i.CustomerId,
           COUNT(DISTINCT i.InvoiceId) AS TotalInvoicesCount,
           COALESCE(SUM(i.FinalAmount),0) AS TotalInvoicesFinalAmount,
           COALESCE(SUM(i.ActualPaid),0) AS TotalInvoicesActualPaid
    FROM Invoices i
    WHERE date(i.CreatedDate) >= date(@From)
      AND date(i.CreatedDate) <= date(@To)
      AND EXISTS (
          SELECT 1 FROM MilkCoupons mc
          WHERE mc.CustomerId = i.CustomerId
            AND mc.Status='Active'
            AND date(mc.StartDate) <= date(i.CreatedDate)
            AND date(mc.EndDate) >= date(i.CreatedDate)
            {typeFilter}
      )
    GROUP BY i.CustomerId
) iAgg ON iAgg.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT i.CustomerId,
           COUNT(DISTINCT i.InvoiceId) AS OtherProductsInvoicesCount,
           COALESCE(SUM(ii.TotalAmount),0) AS OtherProductsSales
    FROM Invoices i
    JOIN InvoiceItems ii ON ii.InvoiceId = i.InvoiceId
    WHERE date(i.CreatedDate) >= date(@From)
      AND date(i.CreatedDate) <= date(@To)
      AND ii.ProductId <> @MilkProductId
      AND (@MilkProductId <> 0 OR NOT EXISTS (
          SELECT 1 FROM MilkCouponTypes t WHERE t.MilkProductId = ii.ProductId))
      AND EXISTS (
          SELECT 1 FROM MilkCoupons mc
          WHERE mc.CustomerId = i.CustomerId
            AND mc.Status='Active'
            AND date(mc.StartDate) <= date(i.CreatedDate)
            AND date(mc.EndDate) >= date(i.CreatedDate)
            {typeFilter}
      )
    GROUP BY i.CustomerId
) opAgg ON opAgg.CustomerId = cu.CustomerId
";

            // The inner join to "eligible" keeps only customers with at least one active coupon
            // overlapping the range. The LEFT JOINs plus COALESCE turn a missing aggregate into 0
            // instead of dropping the customer. Deliveries count only if dated inside the range.
            // Invoices count only if created inside the range and on a day covered by an active
            // coupon of that customer. For example, with a coupon from Jan 10 to Jan 20 and a
            // range of Jan 1 to Jan 31, a Jan 5 invoice is skipped and a Jan 15 invoice counts.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // Dates are sent as yyyy-MM-dd text and compared through date(), so time of day is
            // dropped and both ends of the range are inclusive whole days.
            cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
            // @MilkProductId is always bound, even as 0, because the other-products subquery
            // references it in every case.
            cmd.Parameters.AddWithValue("@MilkProductId", milkProductId);
            if (couponTypeId.HasValue)
                cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Ordinals follow the SELECT column order exactly. Money columns are read as
                // double and then cast to decimal, and counts are read as Int32.
                var row = new MilkCouponImpactRow
                {
                    CustomerId = r.GetInt32(0),
                    CustomerName = r.GetString(1),
                    ActiveCouponCount = r.GetInt32(2),
                    MilkPacketsDelivered = r.GetInt32(3),
                    MilkRevenue = (decimal)r.GetDouble(4),
                    TotalInvoicesCount = r.GetInt32(5),
                    TotalInvoicesFinalAmount = (decimal)r.GetDouble(6),
                    TotalInvoicesActualPaid = (decimal)r.GetDouble(7),
                    OtherProductsInvoicesCount = r.GetInt32(8),
                    OtherProductsSales = (decimal)r.GetDouble(9)
                };
                // TotalEarned adds delivery-based milk revenue to non-milk invoice item totals.
                // Invoice totals are not included, so an invoice's milk items do not add to both
                // parts. For example, MilkRevenue 300 and OtherProductsSales 120 give 420.
                row.TotalEarned = row.MilkRevenue + row.OtherProductsSales;
                results.Add(row);
            }

            return results;
        }

        /// <summary>
        /// All invoices for one customer within the date range, used to drill down
        /// into "other products bought" inside / around a coupon window.
        /// </summary>
        public async Task<List<Invoice>> GetCustomerInvoiceHistoryAsync(
            int customerId, DateTime fromDate, DateTime toDate)
        {
            var list = new List<Invoice>();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // The LEFT JOIN keeps an invoice even when its customer row is missing, leaving the
            // name null. HasSpecialPrice is an EXISTS that yields 1 when any item's SellingPrice
            // differs from its MRP, and 0 otherwise.
            string sql = @"
SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber,
       i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid,
       i.BalanceAmount, i.IsCredit, i.Status, i.CreatedDate, i.LastUpdated,
       c.Name,
       EXISTS (SELECT 1 FROM InvoiceItems ii
               WHERE ii.InvoiceId = i.InvoiceId
                 AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice
FROM Invoices i
LEFT JOIN Customers c ON i.CustomerId = c.CustomerId
WHERE i.CustomerId = @Id
  AND date(i.CreatedDate) >= date(@From)
  AND date(i.CreatedDate) <= date(@To)
ORDER BY i.CreatedDate DESC";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", customerId);
            // The same yyyy-MM-dd text and date() comparison make the range inclusive of whole
            // days here too.
            cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // CustomerId, ParentBillNumber and the customer name may be null and are checked
                // with IsDBNull. CreatedDate and LastUpdated are stored as text and parsed with
                // DateTime.Parse under the current culture. IsCredit and HasSpecialPrice map
                // stored integers to true only when the value is 1.
                list.Add(new Invoice
                {
                    InvoiceId = r.GetInt32(0),
                    InvoiceNumber = r.GetString(1),
                    CustomerId = r.IsDBNull(2) ? (int?)null : r.GetInt32(2),
                    ParentBillNumber = r.IsDBNull(3) ? null : r.GetString(3),
                    TotalAmount = (decimal)r.GetDouble(4),
                    DiscountAmount = (decimal)r.GetDouble(5),
                    FinalAmount = (decimal)r.GetDouble(6),
                    ActualPaid = (decimal)r.GetDouble(7),
                    BalanceAmount = (decimal)r.GetDouble(8),
                    IsCredit = r.GetInt32(9) == 1,
                    Status = r.GetString(10),
                    CreatedDate = DateTime.Parse(r.GetString(11)),
                    LastUpdated = DateTime.Parse(r.GetString(12)),
                    CustomerName = r.IsDBNull(13) ? null : r.GetString(13),
                    HasSpecialPrice = r.GetInt32(14) == 1
                });
            }
            // An empty list is returned when the customer has no invoices in the range. Rows keep
            // the query's newest-first order.
            return list;
        }
    }
}
