/*
 * Lists the special price types that can be chosen: only rows with IsActive = 1 that are not
 * soft-deleted, in Id order.
 */
using BillingApp.Database;
using BillingApp.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Repository for SpecialPriceTypes table.
    /// </summary>
    public class SpecialPriceTypeRepository : ISpecialPriceTypeRepository
    {
        /// <summary>
        /// Returns all active special price types.
        /// </summary>
        public async Task<List<SpecialPriceType>> GetAllActiveAsync()
        {
            var result = new List<SpecialPriceType>();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            // COALESCE lets rows with a NULL is_deleted count as live. If no rows match, an empty
            // list is returned.
            cmd.CommandText = "SELECT Id, Code, Name, Description, IsActive FROM SpecialPriceTypes WHERE IsActive = 1 AND COALESCE(is_deleted, 0) = 0 ORDER BY Id";

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // A NULL Description maps to null. IsActive is true only for the value 1, which
                // the WHERE clause already requires.
                result.Add(new SpecialPriceType
                {
                    Id = r.GetInt32(0),
                    Code = r.GetString(1),
                    Name = r.GetString(2),
                    Description = r.IsDBNull(3) ? null : r.GetString(3),
                    IsActive = r.GetInt32(4) == 1
                });
            }

            return result;
        }
    }
}
