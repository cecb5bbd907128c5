/*
 * Data shapes for portal login: optional device fields, the login outcome with session,
 * subscription and shop details, and the shared database description. FromJson builds that
 * description from the login JSON's database object, reading every field leniently.
 * IsSharedDatabase links the two, treating a login as shared only when the engine is "mariadb" and
 * a database object is present.
 */
using System.Text.Json;

namespace BillingApp.Services;

/// <summary>Optional laptop/desktop fields after DB is configured.</summary>
public sealed class PortalLoginDevice
{
    public string? SystemRole { get; init; }
    public string? SystemName { get; init; }
    public string? LanHost { get; init; }
    public List<string>? LanIps { get; init; }
    /// <summary>
    /// Zero when not supplied, since it is a plain int with no default.
    /// </summary>
    public int ServerDbPort { get; init; }
}

/// <summary>Portal login outcome (separate from DB connection: user still supplies MySQL later for POS data).</summary>
public sealed class PortalLoginResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    public string? SessionToken { get; set; }
    public string? ExpiresAtUtc { get; set; }
    public string? SubscriptionValidTo { get; set; }
    public string? Role { get; set; }
    public string? ShopName { get; set; }
    public string? ShopAddress { get; set; }
    public string? ShopPhone { get; set; }
    /// <summary>
    /// Defaults to "mariadb", so an unset engine still allows a shared database.
    /// </summary>
    public string DbEngine { get; set; } = "mariadb";
    /// <summary>Shared MySQL target for POS cross-system queries when system_role is server / both.</summary>
    public SharedDatabaseInfo? Database { get; set; }
    /// <summary>
    /// An exact, case-sensitive match: "MariaDB" would make this false even when Database is set.
    /// </summary>
    public bool IsSharedDatabase => DbEngine == "mariadb" && Database != null;
    /// <summary>
    /// Builds a failed result carrying only the error text and optional code. All other fields keep
    /// their defaults.
    /// </summary>
    public static PortalLoginResult Fail(string? error, string? errorCode = null) => new() { Ok = false, Error = error, ErrorCode = errorCode };
}

/// <summary>MariaDB server from login JSON (<c>database</c>). Null if server did not send DB.</summary>
public sealed class SharedDatabaseInfo
{
    /// <summary>From <c>system_role</c>: <c>server</c> | <c>pos</c> | <c>both</c>.</summary>
    public string SystemRole { get; init; } = "";

    /// <summary>Server host name from <c>server_host</c>.</summary>
    public string? ServerHost { get; init; }

    /// <summary>LAN IPs for MySQL when hostname fails.</summary>
    public List<string> ServerIps { get; init; } = new();

    /// <summary>Server name saved for this POS.</summary>
    public string? ServerName { get; init; }

    /// <summary>Full server machine id.</summary>
    public string? ServerMachineId { get; init; }
    /// <summary>
    /// The usual MySQL/MariaDB port, used when the JSON omits or mangles "port".
    /// </summary>
    public int Port { get; init; } = 3306;
    public string Name { get; init; } = "";
    public string User { get; init; } = "";
    public string Password { get; init; } = "";
    public int MaxSystems { get; init; }
    public int SystemsInUse { get; init; }

    /// <summary>
    /// Missing fields never throw. Text fields become null or empty, and numbers fall back to
    /// defaults.
    /// </summary>
    internal static SharedDatabaseInfo FromJson(JsonElement el)
    {
        static string? S(JsonElement e, string name)
        {
            // A missing or JSON-null property yields null.
            if (!e.TryGetProperty(name, out var p) || p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return null;
            // Non-string values come back as their raw JSON text, so a number 3307 becomes "3307"
            // and can still be parsed by I.
            return p.ValueKind == JsonValueKind.String ? p.GetString() : p.ToString();
        }

        static int I(JsonElement e, string name, int def)
        {
            var s = S(e, name);
            // Any unparsable value uses the default, for example "abc" for port gives 3306.
            return int.TryParse(s, out var n) ? n : def;
        }

        var ips = new List<string>();
        if (el.TryGetProperty("server_ips", out var multi))
        {
            if (multi.ValueKind == JsonValueKind.Array)
            {
                foreach (var ip in multi.EnumerateArray())
                {
                    // Non-string and blank array items are skipped, and kept items are trimmed.
                    if (ip.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(ip.GetString()))
                    {
                        ips.Add(ip.GetString()!.Trim());
                    }
                }
            }
            else if (multi.ValueKind == JsonValueKind.String)
            {
                // A single string is split on commas, semicolons and spaces, dropping empty
                // pieces, so "a, b;c" gives a, b and c.
                ips.AddRange((multi.GetString() ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        return new SharedDatabaseInfo
        {
            SystemRole = (S(el, "system_role") ?? "").Trim().ToLowerInvariant(),
            ServerHost = S(el, "server_host"),
            ServerIps = ips,
            ServerName = S(el, "server_name"),
            ServerMachineId = S(el, "server_machine_id"),
            Port = I(el, "port", 3306),
            Name = S(el, "name") ?? "",
            User = S(el, "user") ?? "",
            Password = S(el, "password") ?? "",
            MaxSystems = I(el, "max_systems", 0),
            SystemsInUse = I(el, "systems_in_use", 0),
        };
    }
}
