using System.Data;
using BillingApp.Database.MySqlCompat;

namespace BillingApp.Database;

/// <summary>
/// Ambient unit of work: code run inside RunAsync shares one connection + transaction through the async local.
/// RunAsync commits or rolls back as a unit and retries transient failures up to maxAttempts times.
/// </summary>
public sealed partial class DbUnitOfWork
{
    /// <summary>
    /// Work awaited inside RunOnceAsync sees this value, so nested code finds the unit without
    /// being passed it.
    /// </summary>
    static readonly AsyncLocal<DbUnitOfWork?> CurrentUnit = new();


    readonly MySqlCompatConnection _connection;
    readonly MySqlCompatTransaction _transaction;
    /// <summary>
    /// Set by a nested rollback and checked once `work` returns. After that, the unit can only end
    /// in a rollback.
    /// </summary>
    bool _rollbackOnly;

    DbUnitOfWork(MySqlCompatConnection connection, MySqlCompatTransaction transaction)
    {
        _connection = connection;
        _transaction = transaction;
    }

    internal static DbUnitOfWork? Current => CurrentUnit.Value;

    /// <summary>
    /// Open, Close and Dispose on this wrapper do nothing, so the unit alone decides when the
    /// shared connection closes.
    /// </summary>
    internal MySqlCompatConnection CreateConnection() =>
        new(_connection.Inner, _transaction);

    // A nested "transaction" abort ran inside someone else's unit of work (e.g. a checkout step shared with
    // an enclosing bill save). Re-throw the original error, but make the OUTER unit roll back too, so we
    // never silently commit contradictory state (bill saved without its payments). No-op outside a unit.
    internal static void MarkRollbackOnly()
    {
        if (CurrentUnit.Value is { } u) u._rollbackOnly = true;
    }

    /// <summary>
    /// `work` may run up to maxAttempts times and must be safe to repeat. With 3 attempts the waits
    /// are 60 ms, then 120 ms. A value of 1 or less means one try with no retry.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> work, int maxAttempts = 3)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await RunOnceAsync(work);
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransientFailure(ex))
            {
                // The transaction was rolled back, so the whole unit can be retried. Back off briefly.
                await Task.Delay(60 * attempt);
            }
        }
    }

    static async Task<T> RunOnceAsync<T>(Func<Task<T>> work)
    {
        // Uses the pooled, cached string and throws before `work` runs if there is no connection
        // yet.
        await using var conn = new MySqlCompatConnection(DbProvider.MariaDbConnectionString);
        await conn.OpenAsync();

        await using var tx = (MySqlCompatTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);

        var unit = new DbUnitOfWork(conn, tx);
        CurrentUnit.Value = unit;
        try
        {
            var result = await work();
            // A nested rollback inside `work` marked this unit; roll back here so the outer commit can't
            // persist half a sale.
            if (unit._rollbackOnly)
                throw new InvalidOperationException("The changes were cancelled and nothing was saved.");
            await tx.CommitAsync();
            return result;
        }
        catch
        {
            // A failed rollback is swallowed so that the retry filter and the caller see the first
            // error.
            try { await tx.RollbackAsync(); } catch { /* prefer the original error */ }
            throw;
        }
        finally
        {
            // Cleared before the transaction and connection are disposed, so nothing can reach a
            // disposed unit through Current.
            CurrentUnit.Value = null;
        }
    }
}
