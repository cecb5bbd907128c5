/*
 * Reads and writes milk coupon rows, opening a short-lived connection from DbConnectionFactory for
 * each call. Dates are stored as fixed-format text and parsed back into DateTime. Every write
 * binds its values as parameters. Reads select the same nine columns in a fixed order, so the
 * shared MapCoupon mapper can read them by position. Listing queries filter by status, customer or
 * overlapping date range. The paged listing joins coupon type and customer names and returns the
 * total match count with one page of rows. Deleting a coupon removes its delivery rows first and
 * then the coupon itself.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;
using System.Data.Common;

namespace BillingApp.Repositories
{
    public class MilkCouponRepository : IMilkCouponRepository
    {
        // ── Insert new coupon ────────────────────────────────────────────────────

        public async Task<int> IssueAsync(MilkCoupon coupon)
        {
            // Inserts one coupon and returns its new CouponId. The id is read through the same
            // connection right after the insert, so both steps must share conn.
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO MilkCoupons (CouponTypeId, CustomerId, StartDate, EndDate, CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate, SystemName)
                VALUES (@TypeId, @CustId, @Start, @End, @Paid, @Status, 0, @Created, @SystemName)
                """;
            cmd.Parameters.AddWithValue("@TypeId",     coupon.CouponTypeId);
            cmd.Parameters.AddWithValue("@CustId",     coupon.CustomerId);
            // Dates are stored as yyyy-MM-dd text, which drops the time of day. This keeps later
            // date() comparisons and text ordering by StartDate in calendar order.
            cmd.Parameters.AddWithValue("@Start",      coupon.StartDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@End",        coupon.EndDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@Paid",       coupon.CouponPaidAmount);
            // A null Status is stored as Active. MilkDeliveredCount always starts at 0 from the
            // SQL itself, not from the coupon object.
            cmd.Parameters.AddWithValue("@Status",     coupon.Status ?? "Active");
            // CreatedDate is the local clock at insert time, written in a fixed-width format so
            // that ORDER BY CreatedDate sorts chronologically as text.
            cmd.Parameters.AddWithValue("@Created",    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);

            await cmd.ExecuteNonQueryAsync();
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        // ── Read coupons overlapping a date range ────────────────────────────────

        public async Task<List<MilkCoupon>> GetActiveOverlappingAsync(DateTime fromDate, DateTime toDate, int? couponTypeId)
        {
            var result = new List<MilkCoupon>();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // A coupon overlaps the range when it ends on or after fromDate and starts on or
            // before toDate. For a range of 1 to 7 March, a coupon from 25 February to 2 March
            // passes both tests, while one ending 28 February fails the first. Wrapping both sides
            // in date() compares calendar days only.
            var where = "WHERE Status='Active' " +
                        "AND date(EndDate) >= date(@From) " +
                        "AND date(StartDate) <= date(@To)";
            // The type filter is appended only when a type id is given. The matching parameter
            // below is added under the same condition, which keeps the SQL and its parameters in
            // step.
            if (couponTypeId.HasValue)
                where += " AND CouponTypeId=@TypeId";
            where += " ORDER BY StartDate DESC";

            using var cmd = conn.CreateCommand();
            // Only fixed text from this method is spliced into the query; the caller's values all
            // travel as parameters.
            cmd.CommandText = $"""
                SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate,
                       CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
                FROM MilkCoupons
                {where}
                """;
            cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@To",   toDate.ToString("yyyy-MM-dd"));
            if (couponTypeId.HasValue)
                cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(MapCoupon(r));

            return result;
        }

        /// <summary>
        /// Returns the customer's Active coupons, latest start date first, or an empty list when
        /// there are none.
        /// </summary>
        public async Task<List<MilkCoupon>> GetActiveByCustomerIdAsync(int customerId)
        {
            var result = new List<MilkCoupon>();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate,
                       CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
                FROM MilkCoupons
                WHERE Status='Active' AND CustomerId=@Id
                ORDER BY StartDate DESC
                """;
            cmd.Parameters.AddWithValue("@Id", customerId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(MapCoupon(r));

            return result;
        }

        /// <summary>
        /// Looks up a coupon by id whatever its status, and returns null when no row matches.
        /// </summary>
        public async Task<MilkCoupon?> GetByIdAsync(int couponId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate,
                       CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
                FROM MilkCoupons
                WHERE CouponId=@Id
                """;
            cmd.Parameters.AddWithValue("@Id", couponId);

            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            return MapCoupon(r);
        }

        /// <summary>
        /// Paged list of registered coupons with coupon type and customer names.
        /// </summary>
        public async Task<(List<MilkCouponListRow> Items, int TotalCount)> GetListPagedAsync(
            int pageIndex, int pageSize, string? searchText)
        {
            var items = new List<MilkCouponListRow>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // WHERE 1=1 lets the optional search clause be appended with AND. The same where text
            // feeds both the count and the page query, so the total describes the rows being
            // paged.
            var where = "WHERE 1=1";
            // Blank or whitespace-only search text adds no filter. Otherwise the text is trimmed
            // and wrapped in % so it matches anywhere in the customer name, type name, type code
            // or coupon id as text; for example, '12' also matches coupon 312.
            if (!string.IsNullOrWhiteSpace(searchText))
                where += " AND (cu.Name LIKE @Q OR t.Name LIKE @Q OR t.Code LIKE @Q OR CAST(c.CouponId AS TEXT) LIKE @Q)";

            var countSql = $"""
                SELECT COUNT(1) FROM MilkCoupons c
                JOIN MilkCouponTypes t ON t.CouponTypeId = c.CouponTypeId
                JOIN Customers cu ON cu.CustomerId = c.CustomerId
                {where}
                """;
            using (var countCmd = conn.CreateCommand())
            {
                countCmd.CommandText = countSql;
                if (!string.IsNullOrWhiteSpace(searchText))
                    countCmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
                // The total counts every matching row before paging, so callers can work out the
                // number of pages. A null scalar becomes 0.
                var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);

                var sql = $"""
                    SELECT c.CouponId, c.CouponTypeId, t.Name, c.CustomerId, cu.Name,
                           c.StartDate, c.EndDate, c.CouponPaidAmount, c.Status,
                           c.MilkDeliveredCount, c.CreatedDate
                    FROM MilkCoupons c
                    JOIN MilkCouponTypes t ON t.CouponTypeId = c.CouponTypeId
                    JOIN Customers cu ON cu.CustomerId = c.CustomerId
                    {where}
                    ORDER BY c.CreatedDate DESC
                    LIMIT @Lim OFFSET @Off
                    """;
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                if (!string.IsNullOrWhiteSpace(searchText))
                    cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
                cmd.Parameters.AddWithValue("@Lim", pageSize);
                // A negative page index is clamped to 0. With pageIndex 2 and pageSize 20, the
                // query skips 40 rows and returns rows 41 to 60, newest created first.
                cmd.Parameters.AddWithValue("@Off", Math.Max(0, pageIndex) * pageSize);

                using var r = await cmd.ExecuteReaderAsync();
                // Columns are read by position in SELECT order, and a NULL in any of them would
                // make the Get calls throw. The paid amount is read as a double and cast to
                // decimal.
                while (await r.ReadAsync())
                    items.Add(new MilkCouponListRow
                    {
                        CouponId = r.GetInt32(0),
                        CouponTypeId = r.GetInt32(1),
                        CouponTypeName = r.GetString(2),
                        CustomerId = r.GetInt32(3),
                        CustomerName = r.GetString(4),
                        StartDate = DateTime.Parse(r.GetString(5)),
                        EndDate = DateTime.Parse(r.GetString(6)),
                        CouponPaidAmount = (decimal)r.GetDouble(7),
                        Status = r.GetString(8),
                        MilkDeliveredCount = r.GetInt32(9),
                        CreatedDate = DateTime.Parse(r.GetString(10))
                    });

                return (items, total);
            }
        }

        /// <summary>
        /// Overwrites the editable fields of the coupon with this CouponId. MilkDeliveredCount,
        /// CreatedDate and SystemName keep their stored values, and an unknown id changes no row.
        /// </summary>
        public async Task UpdateAsync(MilkCoupon coupon)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE MilkCoupons SET CouponTypeId=@T, CustomerId=@C, StartDate=@S, EndDate=@E,
                CouponPaidAmount=@P, Status=@St
                WHERE CouponId=@Id
                """;
            cmd.Parameters.AddWithValue("@T", coupon.CouponTypeId);
            cmd.Parameters.AddWithValue("@C", coupon.CustomerId);
            cmd.Parameters.AddWithValue("@S", coupon.StartDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@E", coupon.EndDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@P", coupon.CouponPaidAmount);
            cmd.Parameters.AddWithValue("@St", coupon.Status ?? "Active");
            cmd.Parameters.AddWithValue("@Id", coupon.CouponId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Delivery rows for the coupon are deleted before the coupon row. Both statements run on
        /// one connection but as separate commands.
        /// </summary>
        public async Task DeleteAsync(int couponId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using (var delD = conn.CreateCommand())
            {
                delD.CommandText = "DELETE FROM MilkCouponDeliveries WHERE CouponId=@Id";
                delD.Parameters.AddWithValue("@Id", couponId);
                await delD.ExecuteNonQueryAsync();
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM MilkCoupons WHERE CouponId=@Id";
            cmd.Parameters.AddWithValue("@Id", couponId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns every coupon of the customer whatever its status, newest created first, or an
        /// empty list when there are none.
        /// </summary>
        public async Task<List<MilkCoupon>> GetAllByCustomerIdAsync(int customerId)
        {
            var result = new List<MilkCoupon>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate,
                       CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
                FROM MilkCoupons WHERE CustomerId=@Id ORDER BY CreatedDate DESC
                """;
            cmd.Parameters.AddWithValue("@Id", customerId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) result.Add(MapCoupon(r));
            return result;
        }

        // ── Mapper ───────────────────────────────────────────────────────────────

        private static MilkCoupon MapCoupon(DbDataReader r) => new()
        {
            CouponId            = r.GetInt32(0),
            CouponTypeId        = r.GetInt32(1),
            CustomerId          = r.GetInt32(2),
            StartDate           = DateTime.Parse(r.GetString(3)),
            EndDate             = DateTime.Parse(r.GetString(4)),
            CouponPaidAmount    = (decimal)r.GetDouble(5),
            Status              = r.GetString(6),
            MilkDeliveredCount  = r.GetInt32(7),
            CreatedDate         = DateTime.Parse(r.GetString(8)),
        };
    }
}
