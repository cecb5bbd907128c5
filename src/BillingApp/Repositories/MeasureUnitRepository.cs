/*
 * Reads and writes rows of the MeasureUnits table, turning each row into a MeasureUnit. Every
 * method opens its own connection from CreateConnection and disposes it before returning, so calls
 * share no state. Lists come back sorted by SortOrder and then Code. Inserts and updates trim the
 * code and name and upper-case the code. Times are stamped as local-time text in "yyyy-MM-dd
 * HH:mm:ss", which Map later parses back into DateTime values.
 */
using BillingApp.Database;
using BillingApp.Models;
using static BillingApp.Database.DbConnectionFactory;

namespace BillingApp.Repositories;

public class MeasureUnitRepository : IMeasureUnitRepository
{
    /// <summary>
    /// Only rows with IsActive = 1 are returned. Ties on SortOrder are broken by Code, so two units
    /// that both have SortOrder 1, "KG" and "BOX", come back as BOX and then KG.
    /// </summary>
    public async Task<List<MeasureUnit>> GetActiveOrderedAsync()
    {
        var list = new List<MeasureUnit>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UnitId, Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated
FROM MeasureUnits WHERE IsActive = 1 ORDER BY SortOrder, Code";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Uses the same column list and ordering as the active list, but inactive units are included.
    /// </summary>
    public async Task<List<MeasureUnit>> GetAllOrderedAsync()
    {
        var list = new List<MeasureUnit>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UnitId, Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated
FROM MeasureUnits ORDER BY SortOrder, Code";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public async Task<MeasureUnit?> GetByIdAsync(int id)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UnitId, Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated
FROM MeasureUnits WHERE UnitId = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<int> InsertAsync(MeasureUnit unit)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        // One timestamp feeds both CreatedDate and LastUpdated, so a new row starts with equal
        // values.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated)
VALUES (@Code, @Name, @Sort, @Active, @Created, @Updated)";
        // Code is stored trimmed and upper-cased, so " kg " becomes "KG". Code must not be null
        // here, while a null Name is stored as an empty string.
        cmd.Parameters.AddWithValue("@Code", unit.Code.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@Name", unit.Name?.Trim() ?? "");
        cmd.Parameters.AddWithValue("@Sort", unit.SortOrder);
        cmd.Parameters.AddWithValue("@Active", unit.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Created", now);
        cmd.Parameters.AddWithValue("@Updated", now);
        await cmd.ExecuteNonQueryAsync();
        // The new id is read from the same connection the insert ran on, before that connection is
        // disposed.
        return (int)GetLastInsertRowId(conn);
    }

    /// <summary>
    /// Rewrites every editable column of the row matching UnitId and refreshes LastUpdated, leaving
    /// CreatedDate unchanged. If no row has that id, nothing changes.
    /// </summary>
    public async Task UpdateAsync(MeasureUnit unit)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE MeasureUnits SET Code=@Code, Name=@Name, SortOrder=@Sort, IsActive=@Active, LastUpdated=@Updated
WHERE UnitId=@Id";
        cmd.Parameters.AddWithValue("@Id", unit.UnitId);
        cmd.Parameters.AddWithValue("@Code", unit.Code.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@Name", unit.Name?.Trim() ?? "");
        cmd.Parameters.AddWithValue("@Sort", unit.SortOrder);
        cmd.Parameters.AddWithValue("@Active", unit.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Updated", now);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Changes only IsActive and LastUpdated, so the unit drops out of (or returns to)
    /// GetActiveOrderedAsync without being deleted.
    /// </summary>
    public async Task SetActiveAsync(int id, bool active)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE MeasureUnits SET IsActive=@A, LastUpdated=@U WHERE UnitId=@Id";
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@A", active ? 1 : 0);
        cmd.Parameters.AddWithValue("@U", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads columns by position, so each SELECT must list UnitId, Code, Name, SortOrder, IsActive,
    /// CreatedDate and LastUpdated in that order. IsActive is stored as an integer, and any nonzero
    /// value maps to true.
    /// </summary>
    private static MeasureUnit Map(System.Data.Common.DbDataReader r) => new()
    {
        UnitId = r.GetInt32(0),
        Code = r.GetString(1),
        Name = r.GetString(2),
        SortOrder = r.GetInt32(3),
        IsActive = r.GetInt32(4) != 0,
        CreatedDate = DateTime.Parse(r.GetString(5)),
        LastUpdated = DateTime.Parse(r.GetString(6))
    };
}
