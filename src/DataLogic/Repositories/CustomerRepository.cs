/*
 * Reads, searches and updates the Customers table. Every SELECT lists the same eight columns in
 * the same order, so MapCustomer can read them by position. Lookups return only rows with
 * IsActive=1. DeleteAsync clears that flag instead of removing the row. Search text is trimmed and
 * wrapped in % for LIKE, and blank text falls back to the full list. These writes don't touch sync
 * columns or call a sync trigger. DeleteAsync and UpdateAmountDueAsync stamp local DateTime.Now,
 * while InsertAsync and UpdateAsync store the dates already set on the customer.
 */
using System.Data.Common;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    public class CustomerRepository : ICustomerRepository
    {
        public async Task<List<Customer>> GetAllAsync()
        {
            // GetBySqlAsync runs this fixed, parameterless query; results are ordered by name.
            return await GetBySqlAsync(
                "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 ORDER BY Name");
        }

        public async Task<Customer?> GetByIdAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE CustomerId=@Id AND IsActive=1";
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            // An id that is missing or belongs to an inactive customer yields null.
            return await r.ReadAsync() ? MapCustomer(r) : null;
        }

        public async Task<Customer?> GetByPhoneAsync(string phone)
        {
            // Blank or whitespace-only input returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(phone)) return null;
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Matches the trimmed value exactly against either number. LIMIT 1 has no ORDER BY, so
            // if several active customers share the number, the row returned is not fixed.
            cmd.CommandText = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 AND (Phone=@Phone OR AlternateMobile=@Phone) LIMIT 1";
            cmd.Parameters.AddWithValue("@Phone", phone.Trim());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? MapCustomer(r) : null;
        }

        public async Task<List<Customer>> SearchAsync(string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText)) return await GetAllAsync();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 AND (Name LIKE @Q OR Phone LIKE @Q OR AlternateMobile LIKE @Q OR BlockNumber LIKE @Q) ORDER BY Name";
            // The text is trimmed and wrapped in %, so "12" matches "A-12" or "9123". Any % or _
            // typed by the user also acts as a wildcard.
            cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
            var list = new List<Customer>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapCustomer(r));
            return list;
        }

        public async Task<List<Customer>> SearchForBillingAsync(string searchText, bool matchName, bool matchBlock, bool matchMobile)
        {
            // With no flag set, this behaves like SearchAsync and searches all four columns. The
            // flags are checked before the blank-text test, but SearchAsync also returns
            // GetAllAsync for blank text, so the result is the same.
            if (!matchName && !matchBlock && !matchMobile)
                return await SearchAsync(searchText);
            if (string.IsNullOrWhiteSpace(searchText)) return await GetAllAsync();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            var conditions = new List<string>();
            if (matchName) conditions.Add("Name LIKE @Q");
            if (matchBlock) conditions.Add("(BlockNumber IS NOT NULL AND BlockNumber LIKE @Q)");
            if (matchMobile) conditions.Add("(Phone LIKE @Q OR AlternateMobile LIKE @Q)");
            // Only fixed fragments go into the SQL; the user's text is always bound through @Q.
            // For example, matchName and matchMobile give "Name LIKE @Q OR (Phone LIKE @Q OR
            // AlternateMobile LIKE @Q)".
            var where = string.Join(" OR ", conditions);
            // The joined conditions are wrapped in parentheses so that IsActive=1 applies to every
            // OR branch.
            var sql = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 AND (" + where + ") ORDER BY Name";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
            var list = new List<Customer>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapCustomer(r));
            return list;
        }

        public async Task<int> InsertAsync(Customer customer)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO Customers (Name, Phone, BlockNumber, AlternateMobile, AmountDue, IsActive, CreatedDate, UpdatedDate) VALUES (@Name, @Phone, @Block, @AltMobile, @AmountDue, 1, @Created, @Updated)";
            cmd.Parameters.AddWithValue("@Name", customer.Name);
            // The cast to object? gives the ?? operands a common type, so a null phone is stored
            // as NULL.
            cmd.Parameters.AddWithValue("@Phone", (object?)customer.Phone ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Block", (object?)customer.BlockNumber ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AltMobile", (object?)customer.AlternateMobile ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AmountDue", customer.AmountDue);
            cmd.Parameters.AddWithValue("@Created", customer.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@Updated", customer.UpdatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
            // The new CustomerId is read on the same connection that ran the insert.
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        public async Task<int> UpdateAsync(Customer customer)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // There is no IsActive filter, so an inactive customer's row is updated too but stays
            // inactive. The return value is the number of rows changed, 0 for an unknown id.
            cmd.CommandText = "UPDATE Customers SET Name=@Name, Phone=@Phone, BlockNumber=@Block, AlternateMobile=@AltMobile, AmountDue=@AmountDue, UpdatedDate=@Updated WHERE CustomerId=@Id";
            cmd.Parameters.AddWithValue("@Id", customer.CustomerId);
            cmd.Parameters.AddWithValue("@Name", customer.Name);
            cmd.Parameters.AddWithValue("@Phone", (object?)customer.Phone ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Block", (object?)customer.BlockNumber ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AltMobile", (object?)customer.AlternateMobile ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AmountDue", customer.AmountDue);
            cmd.Parameters.AddWithValue("@Updated", customer.UpdatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            return await cmd.ExecuteNonQueryAsync();
        }

        public async Task<int> DeleteAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // A soft delete: the row and its AmountDue stay, but every lookup here filters on
            // IsActive=1, so it disappears from them.
            cmd.CommandText = "UPDATE Customers SET IsActive=0, UpdatedDate=@Updated WHERE CustomerId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return await cmd.ExecuteNonQueryAsync();
        }

        public async Task UpdateAmountDueAsync(int customerId, decimal amountDue)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Overwrites AmountDue with the value given rather than adding to it, so the caller
            // must pass the new balance.
            cmd.CommandText = "UPDATE Customers SET AmountDue=@AmountDue, UpdatedDate=@Updated WHERE CustomerId=@Id";
            cmd.Parameters.AddWithValue("@Id", customerId);
            cmd.Parameters.AddWithValue("@AmountDue", amountDue);
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Returns active customers that have coupons or coupon deliveries, optionally of one coupon type.</summary>
        public async Task<List<Customer>> GetCustomersWithCouponActivityAsync(int? couponTypeId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            var sql = @"SELECT DISTINCT c.CustomerId, c.Name, c.Phone, c.BlockNumber, c.AlternateMobile, c.AmountDue, c.CreatedDate, c.UpdatedDate
FROM Customers c
WHERE c.IsActive=1 AND (
  EXISTS (SELECT 1 FROM MilkCoupons mc WHERE mc.CustomerId = c.CustomerId";
            // The same couponTypeId.HasValue test guards both filters and the parameter binding
            // below. One @TypeId value serves both EXISTS clauses, and the three tests must change
            // together.
            if (couponTypeId.HasValue)
                sql += " AND mc.CouponTypeId = @TypeId";
            sql += @")
  OR EXISTS (
    SELECT 1 FROM MilkCouponDeliveries d
    INNER JOIN MilkCoupons mc2 ON d.CouponId = mc2.CouponId
    WHERE mc2.CustomerId = c.CustomerId";
            if (couponTypeId.HasValue)
                sql += " AND mc2.CouponTypeId = @TypeId";
            // For example, couponTypeId 3 restricts both subqueries to coupons of type 3, while
            // null keeps coupons of any type.
            sql += @")
)
ORDER BY c.Name";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            if (couponTypeId.HasValue)
                cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);
            var list = new List<Customer>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapCustomer(r));
            return list;
        }

        /// <summary>
        /// Shared by GetAllAsync for queries that take no parameters; the SQL must return the eight
        /// columns MapCustomer expects.
        /// </summary>
        private async Task<List<Customer>> GetBySqlAsync(string sql)
        {
            var list = new List<Customer>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapCustomer(r));
            return list;
        }

        /// <summary>
        /// Reads by position, so column order in every SELECT matters. A NULL AmountDue becomes 0,
        /// and the value is read as double before being converted to decimal. The two dates are
        /// parsed from text with no null check.
        /// </summary>
        private static Customer MapCustomer(DbDataReader r) => new Customer
        {
            CustomerId = r.GetInt32(0),
            Name = r.GetString(1),
            Phone = r.IsDBNull(2) ? null : r.GetString(2),
            BlockNumber = r.IsDBNull(3) ? null : r.GetString(3),
            AlternateMobile = r.IsDBNull(4) ? null : r.GetString(4),
            AmountDue = r.IsDBNull(5) ? 0 : (decimal)r.GetDouble(5),
            CreatedDate = DateTime.Parse(r.GetString(6)),
            UpdatedDate = DateTime.Parse(r.GetString(7))
        };
    }
}
