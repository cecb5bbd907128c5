/*
 * Keeps the HsnCodes table of tax codes, each row holding CGST, SGST and IGST percentages and an
 * active flag. Every read selects the same column list and turns rows into HsnCode objects through
 * Map. InsertAsync and UpdateAsync fill their parameters through Bind, which writes percentages as
 * doubles and the flag as 1/0. FindByCodeAsync, with an id to exclude, lets a caller check for a
 * duplicate code before saving an edited row.
 */
using System.Data.Common;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    public class HsnCodeRepository : IHsnCodeRepository
    {
        public async Task<List<HsnCode>> GetAllOrderedAsync()
        {
            var list = new List<HsnCode>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Returns every row, active or not, ordered by Code.
            cmd.CommandText = @"SELECT HsnId, Code, Description, CgstPercent, SgstPercent, IgstPercent, IsActive, CreatedDate, LastUpdated
FROM HsnCodes ORDER BY Code";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(Map(r));
            return list;
        }

        public async Task<List<HsnCode>> GetActiveOrderedAsync()
        {
            var list = new List<HsnCode>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Matches the 1 that Bind writes for active codes.
            cmd.CommandText = @"SELECT HsnId, Code, Description, CgstPercent, SgstPercent, IgstPercent, IsActive, CreatedDate, LastUpdated
FROM HsnCodes WHERE IsActive = 1 ORDER BY Code";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(Map(r));
            return list;
        }

        public async Task<HsnCode?> GetByIdAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT HsnId, Code, Description, CgstPercent, SgstPercent, IgstPercent, IsActive, CreatedDate, LastUpdated
FROM HsnCodes WHERE HsnId = @Id";
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            // Returns null when no row has that id.
            return await r.ReadAsync() ? Map(r) : null;
        }

        /// <summary>
        /// The code is trimmed the same way Bind stores it, so " 0401 " matches a stored "0401".
        /// With the default excludeId of 0, no row with a positive id is skipped. When editing,
        /// pass the row's own id so it does not match itself.
        /// </summary>
        public async Task<HsnCode?> FindByCodeAsync(string code, int excludeId = 0)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT HsnId, Code, Description, CgstPercent, SgstPercent, IgstPercent, IsActive, CreatedDate, LastUpdated
FROM HsnCodes WHERE Code = @Code AND HsnId <> @ExcludeId LIMIT 1";
            cmd.Parameters.AddWithValue("@Code", code.Trim());
            cmd.Parameters.AddWithValue("@ExcludeId", excludeId);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? Map(r) : null;
        }

        public async Task<int> InsertAsync(HsnCode hsn)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO HsnCodes (Code, Description, CgstPercent, SgstPercent, IgstPercent, IsActive, CreatedDate, LastUpdated)
VALUES (@Code, @Desc, @Cgst, @Sgst, @Igst, @Active, @Created, @Updated)";
            // Passing now for both timestamps makes CreatedDate equal LastUpdated on a new row.
            Bind(cmd, hsn, created: now, updated: now);
            await cmd.ExecuteNonQueryAsync();
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        public async Task UpdateAsync(HsnCode hsn)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE HsnCodes SET Code=@Code, Description=@Desc, CgstPercent=@Cgst, SgstPercent=@Sgst,
IgstPercent=@Igst, IsActive=@Active, LastUpdated=@Updated WHERE HsnId=@Id";
            // @Id is added outside Bind. Bind adds no @Created here because created stays null, so
            // the UPDATE leaves CreatedDate unchanged.
            cmd.Parameters.AddWithValue("@Id", hsn.HsnId);
            Bind(cmd, hsn, updated: now);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM HsnCodes WHERE HsnId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            // Deleting an id that does not exist changes nothing and reports nothing.
            await cmd.ExecuteNonQueryAsync();
        }

        private static void Bind(DbCommand cmd, HsnCode hsn, string? created = null, string? updated = null)
        {
            cmd.Parameters.AddWithValue("@Code", hsn.Code.Trim());
            cmd.Parameters.AddWithValue("@Desc", hsn.Description?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@Cgst", (double)hsn.CgstPercent);
            cmd.Parameters.AddWithValue("@Sgst", (double)hsn.SgstPercent);
            cmd.Parameters.AddWithValue("@Igst", (double)hsn.IgstPercent);
            cmd.Parameters.AddWithValue("@Active", hsn.IsActive ? 1 : 0);
            if (created != null) cmd.Parameters.AddWithValue("@Created", created);
            if (updated != null) cmd.Parameters.AddWithValue("@Updated", updated);
        }

        /// <summary>
        /// Convert.ToInt32 and Convert.ToDecimal accept whichever numeric type the provider
        /// returns, such as a long id or a double rate. Code and both dates are read without NULL
        /// checks, while a NULL Description becomes "". A nonzero IsActive value means active.
        /// </summary>
        private static HsnCode Map(DbDataReader r) => new()
        {
            HsnId = Convert.ToInt32(r.GetValue(0)),
            Code = r.GetString(1),
            Description = r.IsDBNull(2) ? "" : r.GetString(2),
            CgstPercent = Convert.ToDecimal(r.GetValue(3)),
            SgstPercent = Convert.ToDecimal(r.GetValue(4)),
            IgstPercent = Convert.ToDecimal(r.GetValue(5)),
            IsActive = Convert.ToInt32(r.GetValue(6)) != 0,
            CreatedDate = DateTime.Parse(r.GetString(7)),
            LastUpdated = DateTime.Parse(r.GetString(8))
        };
    }
}
