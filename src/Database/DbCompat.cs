/*
 * Small database helpers. The connection factory takes a connection from the current unit of work
 * when one exists and otherwise creates a MySqlCompatConnection on the MariaDB connection string.
 * Other helpers read the last inserted id through a caller's connection, classify MySqlConnector
 * exceptions as constraint violations, and add parameters to generic parameter collections backed
 * by MySqlConnector.
 */
using BillingApp.Database.MySqlCompat;
using MySqlConnector;

namespace BillingApp.Database;

public static class DbConnectionFactory
{
    public static System.Data.Common.DbConnection CreateConnection()
    {
        // When DbUnitOfWork.Current is null, or its CreateConnection returns null, a new
        // standalone connection is created instead.
        return DbUnitOfWork.Current?.CreateConnection() ?? new MySqlCompatConnection(DbProvider.MariaDbConnectionString);
    }

    public static int GetLastInsertRowId(System.Data.Common.DbConnection conn)
    {
        // The query runs on the connection passed in, so callers should pass the connection that
        // executed the INSERT.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_insert_rowid()";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}

public static class DbErrors
{
    /// <summary>
    /// True only for four MySQL error codes: a NULL in a NOT NULL column, a duplicate key, deleting
    /// a referenced parent row, and a missing referenced parent row; any other exception type or
    /// code gives false.
    /// </summary>
    public static bool IsConstraintViolation(Exception ex) =>
        ex is MySqlException mySql && mySql.ErrorCode is MySqlErrorCode.ColumnCannotBeNull or MySqlErrorCode.DuplicateKeyEntry
            or MySqlErrorCode.RowIsReferenced2 or MySqlErrorCode.NoReferencedRow2;
}

public static class DbParameterCollectionExtensions
{
    public static System.Data.Common.DbParameter AddWithValue(
        this System.Data.Common.DbParameterCollection parameters,
        string parameterName,
        object value)
    {
        // A null value is stored as DBNull.Value; any collection that is not a
        // MySqlParameterCollection throws NotSupportedException.
        return parameters switch
        {
            MySqlParameterCollection mariaParameters => mariaParameters.AddWithValue(parameterName, value ?? DBNull.Value),
            _ => throw new NotSupportedException($"Unsupported parameter collection: {parameters.GetType().Name}"),
        };
    }
}
