namespace BillingApp.Database;

// Connection details for the shared shop database.
public sealed record MariaDbConnectionInfo(string Host, int Port, string Database, string User, string Password);

/// <summary>
/// Central place that tracks the shared shop database the app is connected to, so call sites stay
/// backend-agnostic.
/// </summary>
public static class DbProvider
{
    static volatile MariaDbConnectionInfo? _mariaDb;
    static volatile string? _mariaDbConnectionString;

    public static bool IsMariaDb => _mariaDb is not null;

    public static MariaDbConnectionInfo? MariaDb => _mariaDb;


    internal static string MariaDbConnectionString =>
        _mariaDbConnectionString ?? throw new InvalidOperationException("Not connected to the shop database. Sign in again.");

    public static void UseMariaDb(MariaDbConnectionInfo info)
    {
        // Build once here so every unit of work reuses the same connection string.
        _mariaDbConnectionString = BuildConnectionString(info);
        _mariaDb = info;
    }

    // A fresh, unpooled connection with the session SQL mode already set.
    internal static MySqlConnector.MySqlConnection OpenRawMariaDb(int connectTimeoutSeconds = 15)
    {
        var conn = new MySqlConnector.MySqlConnection(BuildConnectionString(
            _mariaDb ?? throw new InvalidOperationException("Not connected to the shop database. Sign in again."),
            connectTimeoutSeconds, pooling: false));
        conn.Open();
        using var m = conn.CreateCommand();
        m.CommandText = "SET SESSION sql_mode='PIPES_AS_CONCAT,NO_ENGINE_SUBSTITUTION'";
        m.ExecuteNonQuery();
        return conn;
    }

    public static string BuildConnectionString(MariaDbConnectionInfo info, int connectTimeoutSeconds = 8, bool pooling = true)
    {
        return new MySqlConnector.MySqlConnectionStringBuilder
        {
            Server = info.Host,
            Port = (uint)info.Port,
            Database = info.Database,
            UserID = info.User,
            Password = info.Password,
            CharacterSet = "utf8mb4",
            ConnectionTimeout = (uint)connectTimeoutSeconds,
            DefaultCommandTimeout = 120,
            Pooling = pooling,
            MinimumPoolSize = 0,
            MaximumPoolSize = 50,
            IgnoreCommandTransaction = true,
            AllowUserVariables = true,
            ConvertZeroDateTime = true,
            // Encrypt wire traffic when the server has TLS configured; allow plain fallback for non-TLS servers.
            SslMode = MySqlConnector.MySqlSslMode.Preferred,
            // Never asks the server for its RSA key: an impostor server could send its own and read the password.
            AllowPublicKeyRetrieval = false,
        }.ConnectionString;
    }

    /// <summary>Settings specific to this device that must stay local instead of syncing through shared data.</summary>
    public static bool IsDeviceSetting(string? key) =>
        !string.IsNullOrEmpty(key) && BillingApp.Helpers.LocalSettingsStore.IsDeviceSetting(key);

    /// <summary>Settings that describe this device's hardware (printers, layout widths, sticker labels, branding images).</summary>
    public static bool IsPerPcSetting(string? key)
    {
        if (string.IsNullOrEmpty(key) || IsDeviceSetting(key)) return false;
        return key.Contains("Printer", StringComparison.OrdinalIgnoreCase)
            || key.Contains("ColWidth", StringComparison.OrdinalIgnoreCase)
            || (key.StartsWith("Sticker", StringComparison.OrdinalIgnoreCase) && !key.Equals("StickerCodeType", StringComparison.OrdinalIgnoreCase))
            || key == "ShopLogoPath" || key == "ShopQrCodePath" || key == "SignatureImagePath";
    }
}
