/*
 * Stores and reads the default printer name for each workstation and print role in the
 * SystemPrinters table. Each async method opens its own connection from DbConnectionFactory and
 * disposes it before returning, so calls share no state and need no set order. The two mapping
 * helpers translate between the BillingPrinterName/BarcodePrinterName setting keys and the role
 * constants. SetAsync inserts or overwrites the row for a (SystemName, PrinterRole) pair.
 */
using BillingApp.Database;

namespace BillingApp.Repositories;

/// <summary>One workstation + print role's printer name.</summary>
public sealed record SystemPrinter(string SystemName, string PrinterRole, string PrinterName);

/// <summary>Default printers: one row per (SystemName, PrinterRole).</summary>
public static class SystemPrinterRepository
{
    public const string RoleBill = "Bill";
    public const string RoleBarcode = "Barcode";

    /// <summary>Maps the printer settings (BillingPrinterName/BarcodePrinterName) onto a printer role.
    /// Returns null for keys that aren't one of the two printer settings.</summary>
    public static string? RoleForSettingKey(string key) => key switch
    {
        "BillingPrinterName" => RoleBill,
        "BarcodePrinterName" => RoleBarcode,
        _ => null,
    };

    /// <summary>
    /// Any role other than RoleBill, including an unknown one, yields "BarcodePrinterName"; for
    /// both printer keys SettingKeyForRole(RoleForSettingKey(k)) returns k.
    /// </summary>
    public static string SettingKeyForRole(string role) =>
        role == RoleBill ? "BillingPrinterName" : "BarcodePrinterName";

    public static async Task<List<SystemPrinter>> GetAllAsync()
    {
        var list = new List<SystemPrinter>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SystemName, PrinterRole, PrinterName FROM SystemPrinters ORDER BY SystemName, PrinterRole";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new SystemPrinter(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2)));
        return list;
    }

    public static async Task<string?> GetAsync(string systemName, string role)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT PrinterName FROM SystemPrinters WHERE SystemName=@Sys AND PrinterRole=@Role";
        cmd.Parameters.AddWithValue("@Sys", systemName);
        cmd.Parameters.AddWithValue("@Role", role);
        var o = await cmd.ExecuteScalarAsync();
        // Null covers both cases: no row for the pair, and a row whose PrinterName is NULL.
        return o is null or DBNull ? null : o.ToString();
    }

    public static async Task SetAsync(string systemName, string role, string printerName)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO SystemPrinters (SystemName, PrinterRole, PrinterName, LastUpdated)
            VALUES (@Sys, @Role, @Printer, @Now)
            ON CONFLICT(SystemName, PrinterRole) DO UPDATE SET PrinterName=@Printer, LastUpdated=@Now
            """;
        cmd.Parameters.AddWithValue("@Sys", systemName);
        cmd.Parameters.AddWithValue("@Role", role);
        // Only the printer name is trimmed, so " HP " is stored as "HP"; system name and role are
        // stored as given.
        cmd.Parameters.AddWithValue("@Printer", printerName.Trim());
        // Local time as text with seconds and no time zone.
        cmd.Parameters.AddWithValue("@Now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
    }
}
