using MySqlConnector;

namespace BillingApp.Database;

public sealed partial class DbUnitOfWork
{
    // Deadlocks, lock wait timeouts and dropped connections: the server rolled the unit back, so it can run again.
    static bool IsTransientFailure(Exception ex) => ex is MySqlException { IsTransient: true };
}
