using System.Text.Json;

namespace BillingApp.Helpers;

/// <summary>
/// Settings that belong to this PC alone, kept in a JSON file in the per-user data folder instead of the
/// shared shop database.
/// </summary>
public static class LocalSettingsStore
{
    /// <summary>
    /// One lock around load, change and write, so concurrent Set calls in this process do not drop
    /// each other's keys.
    /// </summary>
    private static readonly object Gate = new();

    // Which copy of each shared image this PC already holds (SharedImageStore).
    private static readonly string[] DevicePrefixes = ["MultiSystemImageHash_"];

    // The portal credentials, this PC's role, name and server address: read and written before the shop database is reachable.
    private static readonly string[] DeviceKeys =
    [
        Services.AppSettingsKeys.DorreViaLicenseKey, Services.AppSettingsKeys.DorreViaApiSecret,
        Services.MultiSystem.MultiSystemConfig.LocalRoleSettingKey, Services.MultiSystem.MultiSystemConfig.ServerHostOverrideSettingKey,
        Services.MultiSystem.SystemIdentity.NameSettingKey
    ];

    public static string FilePath => Path.Combine(AppPaths.LocalDataRoot, "local-settings.json");

    /// <summary>
    /// Key and prefix matching ignore case, like the stored dictionary.
    /// </summary>
    public static bool IsDeviceSetting(string key) =>
        DeviceKeys.Contains(key, StringComparer.OrdinalIgnoreCase)
        || DevicePrefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public static string? Get(string key)
    {
        lock (Gate)
            return Load().TryGetValue(key, out var value) ? value : null;
    }

    public static void Set(string key, string? value)
    {
        lock (Gate)
        {
            var all = Load();
            // A null value removes the key instead of storing null.
            if (value is null) all.Remove(key);
            else all[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole file is rewritten on every Set.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private static Dictionary<string, string> Load()
    {
        if (!File.Exists(FilePath)) return new(StringComparer.OrdinalIgnoreCase);
        var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
        // A file holding JSON null gives an empty set. The read dictionary is copied into one that
        // ignores case, so key lookup does not depend on stored casing.
        return new(saved ?? new(), StringComparer.OrdinalIgnoreCase);
    }
}
