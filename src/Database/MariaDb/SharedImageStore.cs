using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services.MultiSystem;
using System.Security.Cryptography;

namespace BillingApp.Database.MariaDb;

/// <summary>
/// The shop logo, the payment QR code and the receipt signature, kept in the one database every
/// machine shares.
///
/// A hash decides everything: the other machines only download again when a hash moves.
/// </summary>
internal static class SharedImageStore
{
    /// <summary>
    /// Maps each setting key to the fixed path on this PC where the shared image is written.
    /// </summary>
    private static readonly Dictionary<string, Func<string>> LocalFiles =
        new(StringComparer.Ordinal)
        {
            ["ShopLogoPath"] = static () => LocalDataPaths.ShopLogoPath,
            ["ShopQrCodePath"] = static () => LocalDataPaths.ShopQrCodePath,
            ["SignatureImagePath"] = static () => LocalDataPaths.SignaturePath,
        };

    public static IEnumerable<string> ImageKeys => LocalFiles.Keys;

    public static bool IsImageKey(string key) => LocalFiles.ContainsKey(key);

    private static string DataKey(string key) => "SharedImage_" + key;
    private static string HashKey(string key) => "SharedImageHash_" + key;
    /// <summary>Kept in the local settings, so it is per PC.</summary>
    private static string LocalHashKey(string key) => "MultiSystemImageHash_" + key;

    /// <summary>
    /// Shares the file AFTER it has been saved somewhere local. If the database is unreachable the
    /// operator still has their image on this PC and gets one line in the log.
    /// </summary>
    public static async Task PublishAsync(string key, string? path)
    {
        if (!DbProvider.IsMariaDb || !IsImageKey(key)) return;

        try
        {
            // A blank or missing path publishes an empty image and an empty hash, which other PCs
            // read as the image being cleared.
            string data = "", hash = "";
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                data = Convert.ToBase64String(bytes);
                // Hex SHA-256 of the raw bytes, 64 characters long.
                hash = Convert.ToHexString(SHA256.HashData(bytes));
            }

            using (var conn = DbConnectionFactory.CreateConnection())
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // The data is written before the hash, so a new hash is never visible ahead of its
                // bytes.
                await UpsertAsync(conn, DataKey(key), data).ConfigureAwait(false);
                await UpsertAsync(conn, HashKey(key), hash).ConfigureAwait(false);
            }

            // Marks this machine as already holding the bytes it is sharing, so it does not pull
            // them straight back down.
            LocalSettingsStore.Set(LocalHashKey(key), hash);
        }
        catch (Exception ex)
        {
            Logger.Error($"Could not share image {key} with the other PCs", ex);
        }
    }

    /// <summary>
    /// Pulls down a newer shared copy, or clears the local setting when the shared value is empty.
    /// Returns the local path that now resolves, or null when nothing changed.
    /// </summary>
    public static async Task<string?> RefreshAsync(string key, string? currentLocalValue)
    {
        if (!DbProvider.IsMariaDb || !IsImageKey(key)) return null;

        try
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync().ConfigureAwait(false);

            var sharedHash = await ReadAsync(conn, HashKey(key)).ConfigureAwait(false);
            // Null means the image was never shared.
            if (sharedHash is null) return null;
            var localHash = LocalSettingsStore.Get(LocalHashKey(key)) ?? "";

            string target = LocalFiles[key]();

            if (sharedHash.Length == 0)
            {
                // Cleared on another PC - forget it here too. The file on disk is left in place.
                if (localHash.Length == 0) return null;
                await WriteLocalAsync(key, "", "").ConfigureAwait(false);
                return "";
            }
            // Skips the download only when the hash matches, the file exists and the setting
            // points at it. A deleted file or a changed setting forces a fresh copy.
            if (sharedHash == localHash && File.Exists(target)
                && string.Equals(currentLocalValue, target, StringComparison.OrdinalIgnoreCase))
                return null;

            var data = await ReadAsync(conn, DataKey(key)).ConfigureAwait(false);
            // A hash with no data is left alone.
            if (string.IsNullOrEmpty(data)) return null;

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, Convert.FromBase64String(data)).ConfigureAwait(false);
            // The hash is recorded after the file is written, so a failed write is retried on the
            // next refresh.
            await WriteLocalAsync(key, target, sharedHash).ConfigureAwait(false);
            return target;
        }
        catch (Exception ex)
        {
            Logger.Error($"Could not refresh shared image {key}", ex);
            return null;
        }
    }

    private static async Task WriteLocalAsync(string key, string path, string hash)
    {
        // The per-PC setting needs a system name, but the local hash is always updated.
        if (SystemIdentity.Name.Length > 0)
            await AppSettingsRepository.SetPcValueAsync(SystemIdentity.Name, key, path)
                                       .ConfigureAwait(false);
        LocalSettingsStore.Set(LocalHashKey(key), hash);
    }

    private static async Task<string?> ReadAsync(System.Data.Common.DbConnection conn, string key)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SettingValue FROM AppSettings WHERE SettingKey=@Key";
        cmd.Parameters.AddWithValue("@Key", key);
        var value = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        // A NULL value counts the same as a missing row.
        return value is null or DBNull ? null : value.ToString();
    }

    private static async Task UpsertAsync(System.Data.Common.DbConnection conn, string key, string value)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value)"
                        + " ON CONFLICT(SettingKey) DO UPDATE SET SettingValue=@Value";
        cmd.Parameters.AddWithValue("@Key", key);
        cmd.Parameters.AddWithValue("@Value", value);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }
}
