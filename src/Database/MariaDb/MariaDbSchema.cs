using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace BillingApp.Database.MariaDb;

/// <summary>
/// The MariaDB schema - the same tables with the same names and the same columns as on SQLite, so
/// every query works unchanged.
///
/// The scripts run first and the version stamp is written last - a run that dies part way through
/// is simply run again.
///
/// The script files ship inside the assembly rather than beside the executable.
/// </summary>
public static class MariaDbSchema
{
    /// <summary>
    /// MariaDbSchema.sql, then MariaDbUpgrades.sql, then MariaDbDefaultSettings.sql. The version below
    /// is hashed out of exactly these files.
    /// </summary>
    private static readonly string[] EnsureScripts = ["MariaDbSchema.sql", "MariaDbUpgrades.sql", "MariaDbDefaultSettings.sql"];

    /// <summary>
    /// The AppSettings key under which the hash of the scripts that were last run is stamped.
    /// </summary>
    public const string VersionSettingKey = "SchemaScriptsVersion";

    /// <summary>
    /// The hash is over MariaDbSchema.sql, MariaDbUpgrades.sql and MariaDbDefaultSettings.sql, all
    /// three shipped embedded rather than beside the executable.
    /// </summary>
    public static string ScriptsVersion => ScriptsVersionLazy.Value;

    /// <summary>
    /// Hash of the three scripts' text joined in order, computed once per process. Any edit to any
    /// script changes it, so IsUpToDate turns false.
    /// </summary>
    private static readonly Lazy<string> ScriptsVersionLazy = new(() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Concat(EnsureScripts.Select(ReadScript)))))); // embedded, so this never touches the disk

    /// <summary>
    /// True only when the stamped hash equals the current one. The query throws on a database that
    /// has no AppSettings table yet.
    /// </summary>
    public static bool IsUpToDate(MySqlConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SettingValue FROM `AppSettings` WHERE SettingKey=@k";
        cmd.Parameters.AddWithValue("@k", VersionSettingKey);
        // A missing row gives null, which never matches the hash and so reads as out of date.
        return cmd.ExecuteScalar()?.ToString() == ScriptsVersion;
    }

    /// <summary>
    /// Every script must tolerate being run again. A failure before the stamp leaves the old stamp
    /// in place, and the next run repeats all three scripts.
    /// </summary>
    public static void Ensure(MySqlConnection conn)
    {
        foreach (var file in EnsureScripts)
            RunScript(conn, file);

        // Stamp only after every script has succeeded. Stamping first would mark a half-applied
        // schema as current.
        using var stamp = conn.CreateCommand();
        stamp.CommandText = "INSERT INTO `AppSettings` (SettingKey, SettingValue) VALUES (@k, @v)"
                          + " ON DUPLICATE KEY UPDATE SettingValue=@v";
        stamp.Parameters.AddWithValue("@k", VersionSettingKey);
        stamp.Parameters.AddWithValue("@v", ScriptsVersion);
        stamp.ExecuteNonQuery();
    }

    /// <summary>Runs the embedded seed script.</summary>
    public static void Seed(MySqlConnection conn) => RunScript(conn, "MariaDbSeed.sql");

    /// <summary>
    /// Reads a script embedded in the assembly. Embedded rather than read from disk: updates are a
    /// plain overwrite of the application files, and a script beside the executable could be missed.
    /// </summary>
    public static string ReadScript(string fileName)
    {
        // The resource name is "Scripts." plus the file name. Renaming the folder or the file
        // changes that name, and this line then throws.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Scripts." + fileName)
            ?? throw new InvalidOperationException($"Database script {fileName} is missing from the app.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Runs a whole embedded script as one command.
    /// </summary>
    private static void RunScript(MySqlConnection conn, string fileName)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ReadScript(fileName);
        // 600 seconds, because a whole script runs as one command and schema changes on large
        // tables can take minutes.
        cmd.CommandTimeout = 600;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Prefers MariaDB's newest collation. Falls back to utf8mb4_unicode_520_nopad_ci,
    /// then utf8mb4_unicode_ci, then utf8mb4_general_ci if the server knows none of them.</summary>
    public static string ChooseCollation(MySqlConnection conn)
    {
        string[] preference =
        [
            "utf8mb4_uca1400_nopad_as_ci",
            "utf8mb4_unicode_520_nopad_ci",
            "utf8mb4_unicode_ci"
        ];
        foreach (var name in preference)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT _utf8mb4'a' COLLATE " + name;
                cmd.ExecuteScalar();
                return name;
            }
            catch (MySqlException)
            {
                // Collation not recognised by this server - keep falling through.
            }
        }
        // The last fallback is returned without being probed.
        return "utf8mb4_general_ci";
    }

    /// <summary>
    /// Wraps an identifier in backquotes and doubles any backquote inside it, e.g. a`b becomes
    /// `a``b`.
    /// </summary>
    public static string Q(string identifier) => "`" + identifier.Replace("`", "``") + "`";
}
