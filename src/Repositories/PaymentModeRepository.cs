/*
 * Manages payment modes: it lists all modes or only active ones in display order, fetches one by
 * id, inserts, edits and toggles the active flag. Every method opens and disposes its own
 * connection. All reads go through Map, which expects each SELECT to name the same seven columns
 * in the same order. Timestamps use local time written as yyyy-MM-dd HH:mm:ss text, fee
 * percentages are stored as doubles and read back as decimals, and names are trimmed before every
 * write.
 */
using BillingApp.Database;
using BillingApp.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace BillingApp.Repositories;

public class PaymentModeRepository : IPaymentModeRepository
{
    /// <summary>
    /// Returns only rows whose IsActive is 1, ordered by SortOrder and then by Name, so Cash (1),
    /// Card (1) and Cheque (2) come back as Card, Cash, Cheque.
    /// </summary>
    public async Task<List<PaymentMode>> GetActiveOrderedAsync()
    {
        var list = new List<PaymentMode>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT PaymentModeId, Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated\r\nFROM PaymentModes WHERE IsActive = 1 ORDER BY SortOrder, Name";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Uses the same ordering as the active list but includes inactive modes.
    /// </summary>
    public async Task<List<PaymentMode>> GetAllOrderedAsync()
    {
        var list = new List<PaymentMode>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT PaymentModeId, Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated\r\nFROM PaymentModes ORDER BY SortOrder, Name";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    public async Task<PaymentMode?> GetByIdAsync(int id)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT PaymentModeId, Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated\r\nFROM PaymentModes WHERE PaymentModeId = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        using var r = await cmd.ExecuteReaderAsync();
        // Returns null when no mode has the id.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<int> InsertAsync(PaymentMode mode)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        // One timestamp feeds both CreatedDate and LastUpdated, so a new row starts with the two
        // equal.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO PaymentModes (Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated)\r\nVALUES (@Name, @Fee, @Sort, @Active, @Created, @Updated)";
        // Trim throws if Name is null, and a name made only of spaces is stored as an empty
        // string.
        cmd.Parameters.AddWithValue("@Name", mode.Name.Trim());
        cmd.Parameters.AddWithValue("@Fee", (double)mode.FeePercent);
        cmd.Parameters.AddWithValue("@Sort", mode.SortOrder);
        cmd.Parameters.AddWithValue("@Active", mode.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Created", now);
        cmd.Parameters.AddWithValue("@Updated", now);
        await cmd.ExecuteNonQueryAsync();
        // Returns the new PaymentModeId, read from the connection that ran the INSERT before that
        // connection is disposed.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    /// <summary>
    /// Overwrites the name, fee, sort order and active flag and refreshes LastUpdated, but never
    /// CreatedDate; an unknown id changes nothing and raises no error.
    /// </summary>
    public async Task UpdateAsync(PaymentMode mode)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE PaymentModes SET Name=@Name, FeePercent=@Fee, SortOrder=@Sort, IsActive=@Active, LastUpdated=@Updated\r\nWHERE PaymentModeId=@Id";
        cmd.Parameters.AddWithValue("@Id", mode.PaymentModeId);
        cmd.Parameters.AddWithValue("@Name", mode.Name.Trim());
        cmd.Parameters.AddWithValue("@Fee", (double)mode.FeePercent);
        cmd.Parameters.AddWithValue("@Sort", mode.SortOrder);
        cmd.Parameters.AddWithValue("@Active", mode.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Updated", now);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Changes only the active flag and LastUpdated, so a deactivated mode drops out of
    /// GetActiveOrderedAsync but GetAllOrderedAsync still returns it.
    /// </summary>
    public async Task SetActiveAsync(int id, bool active)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE PaymentModes SET IsActive=@A, LastUpdated=@U WHERE PaymentModeId=@Id";
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@A", active ? 1 : 0);
        cmd.Parameters.AddWithValue("@U", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads columns by ordinal, so every SELECT above must keep the order PaymentModeId, Name,
    /// FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated; any nonzero IsActive counts as
    /// active.
    /// </summary>
    private static PaymentMode Map(DbDataReader r) => new PaymentMode
    {
        PaymentModeId = r.GetInt32(0),
        Name = r.GetString(1),
        FeePercent = (decimal)r.GetDouble(2),
        SortOrder = r.GetInt32(3),
        IsActive = r.GetInt32(4) != 0,
        CreatedDate = DateTime.Parse(r.GetString(5)),
        LastUpdated = DateTime.Parse(r.GetString(6))
    };
}
