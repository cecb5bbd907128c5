using MySqlConnector;

namespace BillingApp.Database.MariaDb;

/// <summary>
/// A named MariaDB lock - every process, on every machine, that connects to the same database sees the
/// same one. A named mutex is per-machine: two PCs running the same job could both win theirs.
///
/// GET_LOCK is tied to the CONNECTION, not to a transaction. Dispose releases explicitly rather than
/// relying on the connection closing.
/// </summary>
public sealed class SharedLock : IAsyncDisposable
{
    private readonly MySqlConnection? _conn;
    private readonly string _name;

    private SharedLock(MySqlConnection? conn, string name)
    {
        _conn = conn;
        _name = name;
    }

    /// <summary>
    /// Null if held by another process - skip this cycle and try again next tick.
    /// On SQLite there is no second writer to guard against, so this hands back a non-null guard
    /// whose DisposeAsync does nothing, keeping the call site identical on both providers.
    /// </summary>
    public static async Task<SharedLock?> TryAcquireAsync(string name, int waitSeconds = 0)
    {
        if (!DbProvider.IsMariaDb)
            return new SharedLock(null, name);

        // Uses its own connection because the lock lasts as long as this connection stays open, so
        // the connection is kept until DisposeAsync.
        var conn = await Task.Run(() => DbProvider.OpenRawMariaDb(15)).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT GET_LOCK(@n, @t)";
            cmd.Parameters.AddWithValue("@n", name);
            cmd.Parameters.AddWithValue("@t", waitSeconds);
            var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // GET_LOCK returns 1 when acquired, 0 on timeout and NULL on error. Only 1 keeps the
            // connection.
            if (result is not null and not DBNull && Convert.ToInt64(result) == 1)
                return new SharedLock(conn, name);
        }
        catch
        {
            // Close the connection before rethrowing so a failed attempt leaves nothing open.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Not acquired: close the connection and report null.
        await conn.DisposeAsync().ConfigureAwait(false);
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // A null connection is the SQLite guard, which holds nothing to release.
        if (_conn is null) return;
        try
        {
            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = "DO RELEASE_LOCK(@n)";
            cmd.Parameters.AddWithValue("@n", _name);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch
        {
            // The connection closes on the next line regardless, and that releases the lock too.
        }
        await _conn.DisposeAsync().ConfigureAwait(false);
    }
}
