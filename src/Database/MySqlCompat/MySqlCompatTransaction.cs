/*
 * Wraps a MySqlTransaction behind DbTransaction; a nested wrapper shares the unit of work's
 * transaction and leaves commit, rollback and disposal to that unit.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace BillingApp.Database.MySqlCompat;

public sealed class MySqlCompatTransaction : DbTransaction
{
    private readonly MySqlCompatConnection _connection;
    private readonly bool _nested;


    internal MySqlCompatTransaction(MySqlCompatConnection connection, MySqlTransaction inner, bool nested = false)
    {
        _connection = connection;
        Inner = inner;
        _nested = nested;
    }

    public MySqlTransaction Inner { get; }
    protected override DbConnection DbConnection => _connection;
    public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

    /// <summary>
    /// A nested commit does nothing, so changes are only committed when the enclosing DbUnitOfWork
    /// commits.
    /// </summary>
    public override void Commit() { if (!_nested) Inner.Commit(); }
    /// <summary>
    /// A nested rollback cannot undo work alone; it marks the current unit rollback-only so
    /// RunAsync throws and rolls back everything instead of committing.
    /// </summary>
    public override void Rollback() { if (_nested) DbUnitOfWork.MarkRollbackOnly(); else Inner.Rollback(); }
    public Task CommitAsync(CancellationToken cancellationToken = default) =>
        _nested ? Task.CompletedTask : Inner.CommitAsync(cancellationToken);
    public Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        if (!_nested) return Inner.RollbackAsync(cancellationToken);
        DbUnitOfWork.MarkRollbackOnly();
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_nested) Inner.Dispose();
        base.Dispose(disposing);
    }

    public async ValueTask DisposeAsync()
    {
        if (!_nested) await Inner.DisposeAsync().ConfigureAwait(false);
        base.Dispose();
    }
}
