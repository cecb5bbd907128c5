/*
 * Reads and writes the Users table. Each method opens its own connection and disposes it before
 * returning. Every query selects Columns, and Map turns each row into a User by column position.
 * Bind sets the parameters that insert and update share, and it trims the username the same way
 * the lookup by name does. Times are stored as text in the form yyyy-MM-dd HH:mm:ss.
 */
using System.Data.Common;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories;

/// <summary>The shop's users: sign-in names with their role and approval, one row each.</summary>
public class UserRepository : IUserRepository
{
    /// <summary>
    /// Map reads these columns by position, 0 to 6, so changing this order or adding a column in
    /// the middle means changing Map's indices as well.
    /// </summary>
    private const string Columns = "UserId, Username, PasswordHash, Role, IsActive, IsApproved, CreatedDate";

    /// <summary>
    /// The name is trimmed here as Bind trims it on write, so " admin " finds the row stored as
    /// "admin". With duplicate names, LIMIT 1 returns a single row.
    /// </summary>
    public Task<User?> GetByUsernameAsync(string username) =>
        GetOneAsync($"SELECT {Columns} FROM Users WHERE Username = @Value LIMIT 1", username.Trim());

    public Task<User?> GetByIdAsync(int userId) =>
        GetOneAsync($"SELECT {Columns} FROM Users WHERE UserId = @Value", userId);

    public async Task<List<User>> GetAllUsersAsync()
    {
        var list = new List<User>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM Users ORDER BY Username";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    public async Task<int> InsertAsync(User user)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Users (Username, PasswordHash, Role, IsActive, IsApproved, CreatedDate)
VALUES (@Username, @Hash, @Role, @Active, @Approved, @Created)";
        Bind(cmd, user);
        // Only insert writes CreatedDate; UpdateAsync leaves it as stored. Map parses this text
        // back with DateTime.Parse.
        cmd.Parameters.AddWithValue("@Created", user.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
        // Reads the new row's id on the same connection, before the connection is disposed.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    public async Task<int> UpdateAsync(User user)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Every column in Bind is overwritten, PasswordHash included, so the caller must pass the
        // current hash unless it means to change it. Returns the number of rows changed, which is
        // 0 when no row has this UserId.
        cmd.CommandText = @"UPDATE Users SET Username=@Username, PasswordHash=@Hash, Role=@Role, IsActive=@Active, IsApproved=@Approved
WHERE UserId=@Id";
        Bind(cmd, user);
        cmd.Parameters.AddWithValue("@Id", user.UserId);
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Uses local time (DateTime.Now), not UTC.
    /// </summary>
    public Task<int> UpdateLastLoginAsync(int userId) =>
        ExecuteAsync("UPDATE Users SET LastLoginDate=@Value WHERE UserId=@Id", userId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

    public Task<int> UpdatePasswordHashAsync(int userId, string passwordHash) =>
        ExecuteAsync("UPDATE Users SET PasswordHash=@Value WHERE UserId=@Id", userId, passwordHash);

    private static async Task<User?> GetOneAsync(string sql, object value)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@Value", value);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    private static async Task<int> ExecuteAsync(string sql, int userId, string value)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@Id", userId);
        cmd.Parameters.AddWithValue("@Value", value);
        return await cmd.ExecuteNonQueryAsync();
    }

    private static void Bind(DbCommand cmd, User user)
    {
        cmd.Parameters.AddWithValue("@Username", user.Username.Trim());
        cmd.Parameters.AddWithValue("@Hash", user.PasswordHash);
        cmd.Parameters.AddWithValue("@Role", user.Role);
        // Flags are stored as 1 or 0, and Map reads any non-zero value back as true.
        cmd.Parameters.AddWithValue("@Active", user.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Approved", user.IsApproved ? 1 : 0);
    }

    private static User Map(DbDataReader r) => new()
    {
        UserId = r.GetInt32(0),
        Username = r.GetString(1),
        PasswordHash = r.GetString(2),
        Role = r.GetString(3),
        IsActive = r.GetInt32(4) != 0,
        IsApproved = r.GetInt32(5) != 0,
        CreatedDate = DateTime.Parse(r.GetString(6)),
    };
}
