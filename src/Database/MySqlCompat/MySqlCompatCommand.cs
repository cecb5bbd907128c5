/*
 * Wraps a MySqlConnector command behind DbCommand so code written against the generic ADO.NET
 * types runs on the shared database. CommandText keeps the caller's text while the inner command
 * gets its translated form. Before each execute, parameter values are rewritten to types the
 * driver accepts, and results come back through SqliteValue.Normalize or MySqlCompatDataReader.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using MySqlConnector;

namespace BillingApp.Database.MySqlCompat;

public sealed class MySqlCompatCommand : DbCommand
{
    private MySqlCompatConnection? _connection;
    private MySqlCompatTransaction? _transaction;
    private string _commandText = "";


    internal MySqlCompatCommand(MySqlCompatConnection connection, MySqlCommand inner)
    {
        _connection = connection;
        Inner = inner;
    }

    public MySqlCommand Inner { get; }

    [AllowNull]
    public override string CommandText
    {
        get => _commandText;
        set
        {
            // Null is stored as an empty string, and translation runs on every set, so the inner
            // command always carries the latest text in translated form.
            _commandText = value ?? "";
            Inner.CommandText = SqliteToMySqlTranslator.Translate(_commandText);
        }
    }

    public override int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }
    public override CommandType CommandType { get => Inner.CommandType; set => Inner.CommandType = value; }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get => Inner.UpdatedRowSource; set => Inner.UpdatedRowSource = value; }

    protected override DbConnection? DbConnection
    {
        get => _connection;
        set
        {
            // Only a MySqlCompatConnection or null is accepted; any other DbConnection throws,
            // because the inner command needs that wrapper's MySqlConnection.
            _connection = value as MySqlCompatConnection
                ?? (value is null ? null : throw new ArgumentException("Use a shared-database connection.", nameof(value)));
            Inner.Connection = _connection?.Inner;
        }
    }

    protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

    protected override DbTransaction? DbTransaction
    {
        get => _transaction;
        set
        {
            // Setting null falls back to the connection's ambient transaction, so a command on a
            // unit-of-work connection stays in the shared transaction; a transaction that is not a
            // MySqlCompatTransaction throws.
            _transaction = value as MySqlCompatTransaction
                ?? (value is null ? _connection?.Ambient : throw new ArgumentException("Use a shared-database transaction.", nameof(value)));
            Inner.Transaction = _transaction?.Inner;
        }
    }

    public override void Cancel() => Inner.Cancel();
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => Inner.CreateParameter();

    public override int ExecuteNonQuery()
    {
        NormalizeParameters();
        return Inner.ExecuteNonQuery();
    }

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        NormalizeParameters();
        return await Inner.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public override object? ExecuteScalar()
    {
        NormalizeParameters();
        return SqliteValue.Normalize(Inner.ExecuteScalar());
    }

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        NormalizeParameters();
        return SqliteValue.Normalize(await Inner.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        NormalizeParameters();
        return new MySqlCompatDataReader(Inner.ExecuteReader(behavior));
    }

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        NormalizeParameters();
        return new MySqlCompatDataReader(await Inner.ExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Runs before every execute and rewrites parameter values in place: null becomes DBNull.Value,
    /// bool becomes 1L or 0L, enums their Int64 value, char and Guid strings, and date and time
    /// values invariant strings. A time of 14:05:09 with no fraction ends in 14:05:09, because
    /// FFFFFFF drops trailing zeros and the point; a TimeSpan of one day two hours gives
    /// 1.02:00:00. Converted values hit the pass-through arm on the next run, so re-executing is
    /// stable.
    /// </summary>
    private void NormalizeParameters()
    {
        foreach (MySqlParameter p in Inner.Parameters)
        {
            p.Value = p.Value switch
            {
                null => DBNull.Value,
                DateTime value => value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
                DateTimeOffset value => value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
                TimeSpan value => value.ToString("c", CultureInfo.InvariantCulture),
                bool value => value ? 1L : 0L,
                char value => value.ToString(),
                Guid value => value.ToString(),
                Enum value => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                var value => value,
            };
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner.Dispose();
        base.Dispose(disposing);
    }

    public async ValueTask DisposeAsync()
    {
        await Inner.DisposeAsync().ConfigureAwait(false);
        base.Dispose();
    }

}
