using BillingApp.Database;
using BillingApp.Database.MariaDb;
using MySqlConnector;

// The tests share one shop database and one UI marshaling control: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BillingApp.Tests;

/// <summary>
/// A fresh shop database, with the schema and seed of MariaDbSchema, on the MariaDB that scripts/test.sh starts
/// on this machine; BILLINGAPP_TEST_DB_PORT points at it. Every test in the collection shares it, as the PCs of a shop do.
/// </summary>
public sealed class ShopDatabase
{
    public ShopDatabase()
    {
        // Unset means 3306; a value that is not a number throws here.
        var port = int.Parse(Environment.GetEnvironmentVariable("BILLINGAPP_TEST_DB_PORT") ?? "3306");
        var name = Environment.GetEnvironmentVariable("BILLINGAPP_TEST_DB_NAME") ?? "billing_test";
        // Connects to the server only, because the test database is dropped and recreated below.
        var server = new MariaDbConnectionInfo("127.0.0.1", port, "", "root", "");
        using (var conn = new MySqlConnection(DbProvider.BuildConnectionString(server)))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Dropping first means every run starts from the seed alone, not from rows an earlier
            // run left.
            cmd.CommandText = $"DROP DATABASE IF EXISTS {name}; CREATE DATABASE {name} CHARACTER SET utf8mb4";
            cmd.ExecuteNonQuery();
        }
        // Must follow the CREATE: from here on Exec and OpenRawMariaDb reach the new database.
        DbProvider.UseMariaDb(server with { Database = name });
        using var shop = DbProvider.OpenRawMariaDb();
        MariaDbSchema.Ensure(shop);
        MariaDbSchema.Seed(shop);
    }

    /// <summary>Runs plain MariaDB SQL, bypassing the app's translator (test set-up only).</summary>
    public static void Exec(string sql)
    {
        // Valid only after the fixture's constructor has set DbProvider.MariaDb.
        using var conn = new MySqlConnection(DbProvider.BuildConnectionString(DbProvider.MariaDb!));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}

[CollectionDefinition(Name)]
public sealed class ShopDatabaseCollection : ICollectionFixture<ShopDatabase>
{
    public const string Name = "Shop database";
}
