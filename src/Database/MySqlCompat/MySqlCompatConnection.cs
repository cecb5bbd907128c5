/*
 * Wraps a MySqlConnection behind DbConnection in two modes. Built from a connection string, it
 * owns its connection, sets the session SQL mode on each open and starts real transactions. Built
 * by a unit of work, it wraps an already open connection plus an ambient transaction: Open, Close
 * and Dispose leave that connection alone, new transactions are nested wrappers and new commands
 * join the ambient transaction.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace BillingApp.Database.MySqlCompat;

public sealed class MySqlCompatConnection : DbConnection
{
    /// <summary>
    /// PIPES_AS_CONCAT makes || concatenate strings instead of acting as logical OR; both owned
    /// Open paths apply this mode.
    /// </summary>
    internal const string SessionSqlMode = "PIPES_AS_CONCAT,NO_ENGINE_SUBSTITUTION";

    private readonly MySqlConnection _inner;

    public MySqlCompatConnection(string connectionString)
    {
        _inner = new MySqlConnection(connectionString);
        // Only this owning constructor forwards the inner StateChange event; the ambient one does
        // not subscribe.
        _inner.StateChange += (_, e) => OnStateChange(e);
    }

    /// <summary>
    /// The caller keeps ownership of openConnection and its transaction, so disposing this wrapper
    /// never closes them.
    /// </summary>
    internal MySqlCompatConnection(MySqlConnection openConnection, MySqlCompatTransaction ambient)
    {
        _inner = openConnection;
        Ambient = ambient;
    }

    public MySqlConnection Inner => _inner;
    internal MySqlCompatTransaction? Ambient { get; }

    public override string? ConnectionString { get => _inner.ConnectionString; set => _inner.ConnectionString = value; }
    public override string Database => _inner.Database;
    public override string DataSource => _inner.DataSource;
    public override string ServerVersion => _inner.ServerVersion;
    public override ConnectionState State => _inner.State;
    public override int ConnectionTimeout => _inner.ConnectionTimeout;

    public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);
    public override void Close() { if (Ambient is null) _inner.Close(); }

    public override void Open()
    {
        // An ambient connection is already open with its session mode set, so the usual Open call
        // from existing code is skipped.
        if (Ambient is not null) return;
        _inner.Open();
        using var cmd = _inner.CreateCommand();
        cmd.CommandText = $"SET SESSION sql_mode = '{SessionSqlMode}'";
        cmd.ExecuteNonQuery();
    }

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        if (Ambient is not null) return;
        await _inner.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = _inner.CreateCommand();
        cmd.CommandText = $"SET SESSION sql_mode = '{SessionSqlMode}'";
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With an ambient transaction nothing starts on the server: the nested wrapper shares
    /// Ambient.Inner, so its commit waits for the unit and its rollback marks the unit.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
        Ambient is null
            ? new MySqlCompatTransaction(this, _inner.BeginTransaction(isolationLevel))
            : new MySqlCompatTransaction(this, Ambient.Inner, nested: true);

    public async ValueTask<DbTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default) =>
        Ambient is null
            ? new MySqlCompatTransaction(this, await _inner.BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false))
            : new MySqlCompatTransaction(this, Ambient.Inner, nested: true);

    protected override DbCommand CreateDbCommand()
    {
        var command = new MySqlCompatCommand(this, _inner.CreateCommand());
        // Commands on a unit-of-work connection join its ambient transaction, so existing call sites
        // do not need to pass the transaction themselves.
        if (Ambient is not null) command.Transaction = Ambient;
        return command;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Ambient is null) _inner.Dispose();
        base.Dispose(disposing);
    }

    public async ValueTask DisposeAsync()
    {
        if (Ambient is null) await _inner.DisposeAsync().ConfigureAwait(false);
        base.Dispose();
    }


}
