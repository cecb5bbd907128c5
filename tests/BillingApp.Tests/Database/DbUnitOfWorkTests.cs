/*
 * Tests DbUnitOfWork.RunAsync against the shared shop database. Each test starts from a freshly
 * created uow_items table and writes through helpers that each open their own connection from
 * DbConnectionFactory. After the unit ends, the table is read back on another connection. The
 * tests expect the unit to commit writes from those separate connections when the body returns,
 * and to keep none of them when the body throws or a transaction inside it is rolled back.
 */
using System.Data.Common;
using BillingApp.Database;

namespace BillingApp.Tests.Database;

[Collection(ShopDatabaseCollection.Name)]
public class DbUnitOfWorkTests
{
    public DbUnitOfWorkTests()
    {
        // xUnit creates a new instance for each test, so the table is dropped and recreated before
        // every one. The UNIQUE Name is what makes a second insert of the same name conflict.
        ShopDatabase.Exec("DROP TABLE IF EXISTS uow_items; CREATE TABLE uow_items (Id INT AUTO_INCREMENT PRIMARY KEY, " +
                          "Name VARCHAR(50) NOT NULL UNIQUE, Price DECIMAL(18,2) NOT NULL, CreatedDate DATETIME NOT NULL)");
    }

    private static async Task<int> InsertAsync(string name, decimal price)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Written in SQLite's upsert form: a repeated name updates only Price and keeps Id and
        // CreatedDate.
        cmd.CommandText = "INSERT INTO uow_items (Name, Price, CreatedDate) VALUES (@Name, @Price, @Date) " +
                          "ON CONFLICT(Name) DO UPDATE SET Price = excluded.Price";
        cmd.Parameters.AddWithValue("@Name", name);
        cmd.Parameters.AddWithValue("@Price", price);
        // A fixed date lets the read-back compare its exact text.
        cmd.Parameters.AddWithValue("@Date", new DateTime(2024, 3, 5, 10, 20, 30));
        await cmd.ExecuteNonQueryAsync();
        // The id is read on the same connection that inserted; on the conflict path the tests do
        // not use it.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    private static List<(int Id, string Name, double Price, string Created)> ReadAll()
    {
        using var conn = DbConnectionFactory.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, Price, CreatedDate FROM uow_items ORDER BY Id";
        using DbDataReader r = cmd.ExecuteReader();
        var rows = new List<(int, string, double, string)>();
        while (r.Read()) rows.Add((r.GetInt32(0), r.GetString(1), r.GetDouble(2), r.GetString(3)));
        return rows;
    }

    [Fact]
    public async Task A_sqlite_form_upsert_commits_in_a_unit_and_reads_back_in_sqlite_shapes()
    {
        var id = await DbUnitOfWork.RunAsync(async () =>
        {
            var first = await InsertAsync("Milk 500ml", 24.50m);
            await InsertAsync("Milk 500ml", 26m); // conflict: updates the price
            return first;
        });

        // Exactly one row remains: the second insert of "Milk 500ml" changed 24.50 to 26 in place,
        // so the row keeps the first insert's id.
        var row = Assert.Single(ReadAll());
        Assert.Equal((id, "Milk 500ml", 26d, "2024-03-05 10:20:30"), row);
    }

    [Fact]
    public async Task A_failure_inside_the_unit_rolls_back_everything_it_wrote()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => DbUnitOfWork.RunAsync<int>(async () =>
        {
            await InsertAsync("Bread", 40m);
            throw new InvalidOperationException("printer jam");
        }));

        // RunAsync lets the body's exception through with its own message.
        Assert.Equal("printer jam", ex.Message);
        // The Bread row written before the throw is gone.
        Assert.Empty(ReadAll());
    }

    [Fact]
    public async Task A_nested_rollback_makes_the_outer_unit_save_nothing()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => DbUnitOfWork.RunAsync(async () =>
        {
            await InsertAsync("Curd", 30m);
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var tx = conn.BeginTransaction();
            await InsertAsync("Butter", 55m);
            tx.Rollback(); // a checkout step gives up inside the enclosing bill save
            return 0;
        }));

        // Neither Curd, written before the inner transaction, nor Butter is kept, and the unit
        // reports the cancel with its own message.
        Assert.Equal("The changes were cancelled and nothing was saved.", ex.Message);
        Assert.Empty(ReadAll());
    }
}
