/*
 * Creates, reads, updates and deletes coupon type rows, opening a fresh connection from
 * DbConnectionFactory for each call. Reads select nine columns in a fixed order that MapType reads
 * by position. MapType turns the integer IsActive back into a bool and a NULL Description into
 * null. Insert returns the new id, while update and delete return the number of rows affected, so
 * callers can tell whether the id existed.
 */
using BillingApp.Database;
using BillingApp.Models;
using System.Data.Common;

namespace BillingApp.Repositories
{
    public class MilkCouponTypeRepository : IMilkCouponTypeRepository
    {
        /// <summary>
        /// Lists all types, active or not, with the highest CouponTypeId first; returns an empty
        /// list when the table has no rows.
        /// </summary>
        public async Task<List<MilkCouponType>> GetAllAsync()
        {
            var result = new List<MilkCouponType>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT CouponTypeId, Code, Name, Description, MilkProductId,
                       MilkPricePerPacket, FrequencyDays, DurationDays, IsActive
                FROM MilkCouponTypes ORDER BY CouponTypeId DESC
                """;
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) result.Add(MapType(r));
            return result;
        }

        /// <summary>
        /// Reads at most one row and returns null when no type has this id.
        /// </summary>
        public async Task<MilkCouponType?> GetByIdAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT CouponTypeId, Code, Name, Description, MilkProductId,
                       MilkPricePerPacket, FrequencyDays, DurationDays, IsActive
                FROM MilkCouponTypes WHERE CouponTypeId=@Id
                """;
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            return MapType(r);
        }

        /// <summary>
        /// Returns the new CouponTypeId, read through the same connection right after the insert,
        /// so both steps must share conn.
        /// </summary>
        public async Task<int> InsertAsync(MilkCouponType type)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO MilkCouponTypes (Code, Name, Description, MilkProductId, MilkPricePerPacket, FrequencyDays, DurationDays, IsActive)
                VALUES (@Code, @Name, @Desc, @MilkProdId, @MilkPrice, @Freq, @Dur, @Active)
                """;
            cmd.Parameters.AddWithValue("@Code", type.Code);
            cmd.Parameters.AddWithValue("@Name", type.Name);
            // A null Description is stored as SQL NULL. The cast to object lets ?? combine a
            // string with DBNull.Value.
            cmd.Parameters.AddWithValue("@Desc", type.Description ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MilkProdId", type.MilkProductId);
            cmd.Parameters.AddWithValue("@MilkPrice", type.MilkPricePerPacket);
            cmd.Parameters.AddWithValue("@Freq", type.FrequencyDays);
            cmd.Parameters.AddWithValue("@Dur", type.DurationDays);
            // IsActive is stored as the integer 1 or 0 rather than as a boolean value.
            cmd.Parameters.AddWithValue("@Active", type.IsActive ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        /// <summary>
        /// Rewrites every column of the type with this CouponTypeId and returns the affected row
        /// count, which is 0 when no such id exists.
        /// </summary>
        public async Task<int> UpdateAsync(MilkCouponType type)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE MilkCouponTypes
                SET Code=@Code, Name=@Name, Description=@Desc, MilkProductId=@MilkProdId,
                    MilkPricePerPacket=@MilkPrice, FrequencyDays=@Freq, DurationDays=@Dur, IsActive=@Active
                WHERE CouponTypeId=@Id
                """;
            cmd.Parameters.AddWithValue("@Id", type.CouponTypeId);
            cmd.Parameters.AddWithValue("@Code", type.Code);
            cmd.Parameters.AddWithValue("@Name", type.Name);
            cmd.Parameters.AddWithValue("@Desc", type.Description ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@MilkProdId", type.MilkProductId);
            cmd.Parameters.AddWithValue("@MilkPrice", type.MilkPricePerPacket);
            cmd.Parameters.AddWithValue("@Freq", type.FrequencyDays);
            cmd.Parameters.AddWithValue("@Dur", type.DurationDays);
            cmd.Parameters.AddWithValue("@Active", type.IsActive ? 1 : 0);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns 1 when the type row was deleted and 0 when the id was not found. Coupons that
        /// reference this type are not touched by this statement.
        /// </summary>
        public async Task<int> DeleteAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM MilkCouponTypes WHERE CouponTypeId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Maps by column position, so the SELECT lists above must keep this order.
        /// MilkPricePerPacket is read as a double and cast to decimal, and IsActive is true only
        /// for the value 1, so any other stored number reads as false.
        /// </summary>
        private static MilkCouponType MapType(DbDataReader r) => new()
        {
            CouponTypeId         = r.GetInt32(0),
            Code                 = r.GetString(1),
            Name                 = r.GetString(2),
            Description          = r.IsDBNull(3) ? null : r.GetString(3),
            MilkProductId        = r.GetInt32(4),
            MilkPricePerPacket   = (decimal)r.GetDouble(5),
            FrequencyDays        = r.GetInt32(6),
            DurationDays         = r.GetInt32(7),
            IsActive             = r.GetInt32(8) == 1,
        };
    }
}
