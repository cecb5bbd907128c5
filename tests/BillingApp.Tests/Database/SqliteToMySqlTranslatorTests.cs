/*
 * Runs SQLite-form statements through ordinary connections from DbConnectionFactory and asserts
 * the values SQLite would give, so each test checks one group of translator rules end to end. The
 * last assert calls SqliteToMySqlTranslator.Translate directly, without a database.
 */
using BillingApp.Database;
using BillingApp.Database.MySqlCompat;

namespace BillingApp.Tests.Database;

/// <summary>Each rule of the translator, run as the repositories run it: SQLite text in, MariaDB's answer out.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class SqliteToMySqlTranslatorTests
{
    /// <summary>
    /// Binds each (name, value) pair and returns the first column of the first row.
    /// </summary>
    private static object? Scalar(string sqliteSql, params (string Name, object Value)[] args)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sqliteSql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// The result is discarded; used for statements that only write.
    /// </summary>
    private static void Exec(string sqliteSql) => Scalar(sqliteSql);

    [Fact]
    public void Insert_or_ignore_replace_and_on_conflict_become_mariadb_upserts()
    {
        ShopDatabase.Exec("DROP TABLE IF EXISTS tr_settings; CREATE TABLE tr_settings (SettingKey VARCHAR(50) PRIMARY KEY, SettingValue TEXT, Hits INT DEFAULT 0)");

        Exec("INSERT OR IGNORE INTO tr_settings (SettingKey, SettingValue) VALUES ('a', 'first')");
        // The second OR IGNORE insert hits the existing key 'a' and leaves 'first'.
        Exec("INSERT OR IGNORE INTO tr_settings (SettingKey, SettingValue) VALUES ('a', 'second')");
        Assert.Equal("first", Scalar("SELECT SettingValue FROM tr_settings WHERE SettingKey='a'"));

        // OR REPLACE overwrites the whole row, which also puts Hits back to its default 0.
        Exec("INSERT OR REPLACE INTO tr_settings (SettingKey, SettingValue) VALUES ('a', 'replaced')");
        Assert.Equal("replaced", Scalar("SELECT SettingValue FROM tr_settings WHERE SettingKey='a'"));

        Exec("INSERT INTO tr_settings (SettingKey, SettingValue) VALUES ('a', 'ignored') ON CONFLICT(SettingKey) DO NOTHING");
        Assert.Equal("replaced", Scalar("SELECT SettingValue FROM tr_settings WHERE SettingKey='a'"));

        // On the existing key the VALUES row is not inserted. SettingValue takes
        // excluded.SettingValue, and Hits goes from 0 to 1, so 1 is read back.
        const string upsert = "INSERT INTO tr_settings (SettingKey, SettingValue, Hits) VALUES (@k, @v, 1) " +
                              "ON CONFLICT(SettingKey) DO UPDATE SET SettingValue = excluded.SettingValue, Hits = (Hits + 1)";
        Scalar(upsert, ("@k", "a"), ("@v", "upserted"));
        // The WHERE uses SQLite's == equality, which must also translate.
        Assert.Equal("upserted", Scalar("SELECT SettingValue FROM tr_settings WHERE SettingKey == 'a'"));
        Assert.Equal(1L, Scalar("SELECT Hits FROM tr_settings WHERE SettingKey='a'"));
    }

    [Fact]
    public void Date_functions_with_modifiers_compute_as_sqlite_does()
    {
        // Adding a day to 23:10 on the 5th gives the 6th, and date() drops the time.
        Assert.Equal("2024-03-06", Scalar("SELECT date('2024-03-05 23:10:00', '+1 day')"));
        Assert.Equal("2024-03-01 00:00:00", Scalar("SELECT datetime('2024-03-17 08:00:00', 'start of month')"));
        // Fractional modifiers count: 10:00 minus 1.5 hours is 08:30.
        Assert.Equal("2024-03-05 08:30:00", Scalar("SELECT datetime('2024-03-05 10:00:00', '-1.5 hours')"));
        Assert.Equal("05/03/2024 14", Scalar("SELECT strftime('%d/%m/%Y %H', '2024-03-05 14:07:00')"));
        // From 1 March to 5 March the julianday difference is 4.0, cast to the integer 4.
        Assert.Equal(4L, Scalar("SELECT CAST(julianday('2024-03-05') - julianday('2024-03-01') AS INTEGER)"));
        // SQLite's 'now' is UTC, hence the UTC date.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), Scalar("SELECT date('now')"));
        // %s gives seconds since 1970-01-01, so one day later is 86400.
        Assert.Equal(86400L, Scalar("SELECT strftime('%s', '1970-01-02 00:00:00')"));
    }

    [Fact]
    public void Scalar_functions_casts_and_operators_map_to_their_mariadb_forms()
    {
        // length counts characters, not UTF-8 bytes.
        Assert.Equal(5L, Scalar("SELECT length('தமிழ்')"));
        // With several arguments, max and min are scalar functions over them, not aggregates.
        Assert.Equal(9L, Scalar("SELECT max(3, 9, 4)"));
        Assert.Equal(3L, Scalar("SELECT min(3, 9)"));
        Assert.Equal("yes", Scalar("SELECT iif(2 > 1, 'yes', 'no')"));
        // The cast truncates 12.7 to 12.
        Assert.Equal(12L, Scalar("SELECT CAST('12.7' AS INTEGER)"));
        // || is string concatenation, not logical OR.
        Assert.Equal("ab", Scalar("SELECT 'a' || 'b'"));
        // Backslashes stay literal, as in SQLite string literals.
        Assert.Equal(@"C:\bills\today", Scalar(@"SELECT 'C:\bills\today'"));
        Assert.Equal(1L, Scalar("SELECT 'Rice' = 'RICE' COLLATE NOCASE"));
        Assert.Equal(0L, Scalar("SELECT 'Rice' = 'RICE' COLLATE BINARY"));
        Assert.Equal("1|2|3", Scalar("SELECT group_concat(n, '|') FROM (SELECT 1 AS n UNION SELECT 2 UNION SELECT 3) t"));
        // LIMIT -1 means no limit, so OFFSET 2 leaves only the third value, 3.
        Assert.Equal(3L, Scalar("SELECT n FROM (SELECT 1 AS n UNION SELECT 2 UNION SELECT 3) t ORDER BY n LIMIT -1 OFFSET 2"));
        Assert.Equal("DO 0", SqliteToMySqlTranslator.Translate("PRAGMA foreign_keys = ON"));
    }
}
