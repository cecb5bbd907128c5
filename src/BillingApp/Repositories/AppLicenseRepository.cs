/*
 * Reads, updates and creates the license row in the AppLicense table. GetCurrentLicenseAsync loads
 * the row with the highest Id and parses its dates, which are stored as yyyy-MM-dd text.
 * UpdateLicenseAsync writes a row back by Id. EnsureDefaultLicenseAsync uses both: it fills in a
 * missing LastCheckedDate, or inserts a 14-day trial row when no license is found. Read and insert
 * failures are logged and swallowed, while update errors propagate to the caller.
 */
using System.Data.Common;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Helpers;
using BillingApp.Models;
using static BillingApp.Database.DbParameterCollectionExtensions;

namespace BillingApp.Repositories;

public class AppLicenseRepository : IAppLicenseRepository
{
    /// <summary>
    /// Returns null both when the table is empty and when the query or a date parse fails, so
    /// callers cannot tell the two apart.
    /// </summary>
    public async Task<AppLicense?> GetCurrentLicenseAsync()
    {
        try
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            // ORDER BY Id DESC LIMIT 1 picks the newest row when several exist.
            cmd.CommandText = "SELECT Id, ValidFromDate, ValidToDate, TrialDays, IsTrialExpired, LastCheckedDate FROM AppLicense ORDER BY Id DESC LIMIT 1";

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // IsTrialExpired is stored as an integer, and any nonzero value counts as true. A
                // NULL LastCheckedDate maps to null.
                return new AppLicense
                {
                    Id = r.GetInt32(0),
                    ValidFromDate = System.DateTime.Parse(r.GetString(1)),
                    ValidToDate = System.DateTime.Parse(r.GetString(2)),
                    TrialDays = r.GetInt32(3),
                    IsTrialExpired = r.GetInt32(4) != 0,
                    LastCheckedDate = r.IsDBNull(5) ? null : System.DateTime.Parse(r.GetString(5))
                };
            }
        }
        catch (System.Exception ex)
        {
            Logger.Error("GetCurrentLicenseAsync failed", ex);
        }
        return null;
    }

    /// <summary>
    /// Returns the number of rows affected, which is 0 when no row has license.Id. Dates are
    /// written as yyyy-MM-dd with the time dropped, matching what the read path parses back.
    /// </summary>
    public async Task<int> UpdateLicenseAsync(AppLicense license)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE AppLicense SET
            ValidFromDate=@ValidFromDate,
            ValidToDate=@ValidToDate,
            TrialDays=@TrialDays,
            IsTrialExpired=@IsTrialExpired,
            LastCheckedDate=@LastCheckedDate
        WHERE Id=@Id";

        cmd.Parameters.AddWithValue("@Id", license.Id);
        cmd.Parameters.AddWithValue("@ValidFromDate", license.ValidFromDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@ValidToDate", license.ValidToDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@TrialDays", license.TrialDays);
        cmd.Parameters.AddWithValue("@IsTrialExpired", license.IsTrialExpired ? 1 : 0);
        // The cast to object? lets ?? fall back to DBNull, so a null date is stored as SQL NULL.
        cmd.Parameters.AddWithValue("@LastCheckedDate", (object?)license.LastCheckedDate?.ToString("yyyy-MM-dd") ?? System.DBNull.Value);

        return await cmd.ExecuteNonQueryAsync();
    }

    public async Task EnsureDefaultLicenseAsync()
    {
        var current = await GetCurrentLicenseAsync();
        // GetCurrentLicenseAsync also returns null on a read error, so a failed read leads to
        // inserting a new trial row.
        if (current != null)
        {
            // Ensure LastCheckedDate is set for existing installations
            if (!current.LastCheckedDate.HasValue)
            {
                current.LastCheckedDate = System.DateTime.Now.Date;
                await UpdateLicenseAsync(current);
            }
            return;
        }
        
        try
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            
            var now = System.DateTime.Now;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO AppLicense (ValidFromDate, ValidToDate, TrialDays, IsTrialExpired, LastCheckedDate) VALUES (@ValidFromDate, @ValidToDate, @TrialDays, 0, @LastChecked)";
            cmd.Parameters.AddWithValue("@ValidFromDate", now.ToString("yyyy-MM-dd"));
            // The trial ends 14 days after today's date, and IsTrialExpired is fixed to 0 in the
            // SQL text.
            cmd.Parameters.AddWithValue("@ValidToDate", now.AddDays(14).ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@TrialDays", 14);
            cmd.Parameters.AddWithValue("@LastChecked", now.ToString("yyyy-MM-dd"));
            
            await cmd.ExecuteNonQueryAsync();
        }
        catch (System.Exception ex)
        {
            Logger.Error("EnsureDefaultLicenseAsync failed", ex);
        }
    }
}
