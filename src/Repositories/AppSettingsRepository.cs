/*
 * Resolves and stores application settings by routing each key to one store: the device-local
 * store, a per-PC printer table, the per-PC settings table, or the shared settings table.
 * GetValueAsync tries these stores in priority order and moves to the next one whenever a store
 * yields null. SetValueAsync writes to exactly one of them, chosen by the same key and
 * machine-name tests. Both methods identify the current machine through SystemIdentity.Name, and
 * an empty name skips the printer and per-PC stores. Image keys are also synchronised through
 * SharedImageStore once the value is settled, and each database access opens its own connection
 * through ReadAsync or WriteAsync.
 */
using BillingApp.Database;
using BillingApp.Database.MariaDb;
using BillingApp.Helpers;
using System;
using System.Data.Common;
using System.Threading.Tasks;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Database-backed app settings.
    /// <para>
    /// Device-local keys: <see cref="LocalSettingsStore"/> only.
    /// When not in MariaDB mode, every other key reads as <c>"0"</c>.
    /// In MariaDB (hub) mode:
    ///   - printer keys: resolve from <see cref="SystemPrinterRepository"/> for <b>this</b> PC.
    ///   - per-PC keys: the <c>PcSettings</c> row overrides the shared
    ///     <c>AppSettings</c> value when present.
    ///   - everything else: shared <c>AppSettings</c> row.
    /// </para>
    /// </summary>
    public class AppSettingsRepository : IAppSettingsRepository
    {
        /// <summary>
        /// Returned for any non-device key outside MariaDB mode, and when neither PcSettings nor
        /// AppSettings yields a value, so callers get "0" rather than null for an unset key.
        /// </summary>
        private const string MissingValue = "0";

        public async Task<string> GetValueAsync(string key)
        {
            if (DbProvider.IsDeviceSetting(key))
                return LocalSettingsStore.Get(key) ?? "";

            if (!DbProvider.IsMariaDb) return MissingValue;

            // An empty machine name turns off both the printer lookup and the per-PC lookup below,
            // which leaves only the shared row.
            string pcName = SystemIdentity.Name;
            if (pcName.Length > 0)
            {
                string role = SystemPrinterRepository.RoleForSettingKey(key);
                if (role != null)
                {
                    // A non-null printer value returns at once, so it skips both the
                    // PcSettings/AppSettings lookup and the image refresh at the end; a null value
                    // falls through to the normal lookup for the same key.
                    string perPc = await SystemPrinterRepository.GetAsync(pcName, role);
                    if (perPc != null) return perPc;
                }
            }

            string value = null;
            // A null here means this PC has no PcSettings row, or its value is NULL, and the
            // shared row below then supplies the value.
            if (pcName.Length > 0 && DbProvider.IsPerPcSetting(key))
                value = await GetPcValueAsync(pcName, key);

            if (value == null)
                value = await ReadAsync("SELECT SettingValue FROM AppSettings WHERE SettingKey=@Key", key)
                        ?? MissingValue;

            // For image keys the settled value is passed to SharedImageStore, and a non-null
            // result replaces it; a null result keeps the database value.
            if (SharedImageStore.IsImageKey(key))
            {
                string local = await SharedImageStore.RefreshAsync(key, value);
                value = local ?? value;
            }

            return value;
        }

        public async Task SetValueAsync(string key, string value)
        {
            if (DbProvider.IsDeviceSetting(key))
            {
                LocalSettingsStore.Set(key, value);
                return;
            }

            string pcName = SystemIdentity.Name;
            bool savedAsPrinter = false;
            // Routing mirrors GetValueAsync: a printer role takes precedence, then a per-PC key
            // when the machine name is known, then the shared row.
            if (pcName.Length > 0)
            {
                string role = SystemPrinterRepository.RoleForSettingKey(key);
                if (role != null)
                {
                    await SystemPrinterRepository.SetAsync(pcName, role, value);
                    savedAsPrinter = true;
                }
            }

            if (!savedAsPrinter)
            {
                if (pcName.Length > 0 && DbProvider.IsPerPcSetting(key))
                    await SetPcValueAsync(pcName, key, value);
                else
                    await WriteAsync("INSERT INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value) " +
                                     "ON CONFLICT(SettingKey) DO UPDATE SET SettingValue=@Value", key, value, null);
            }

            // Publishing runs after whichever store was written, including the printer store, so
            // every save of an image key publishes it.
            if (SharedImageStore.IsImageKey(key))
                await SharedImageStore.PublishAsync(key, value);
        }

        /// <summary>
        /// Arguments reach ReadAsync in key, pcName order, which is the reverse of this method's
        /// own parameter order.
        /// </summary>
        internal static Task<string> GetPcValueAsync(string pcName, string key)
            => ReadAsync(
                "SELECT SettingValue FROM PcSettings WHERE SystemName=@Sys AND SettingKey=@Key",
                key, pcName);

        internal static Task SetPcValueAsync(string pcName, string key, string value)
            => WriteAsync(
                "INSERT INTO PcSettings (SystemName, SettingKey, SettingValue) VALUES (@Sys, @Key, @Value) " +
                "ON CONFLICT(SystemName, SettingKey) DO UPDATE SET SettingValue=@Value",
                key, value, pcName);

        // `pcName == null` reads the shared AppSettings row.
        private static async Task<string> ReadAsync(string sql, string key, string pcName = null)
        {
            // ExecuteScalarAsync yields the first column of the first row; a missing row and a
            // NULL column both come back as null, so callers can fall back to the next store.
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Key", key);
            // @Sys is bound only when a PC name is given, which matches the shared queries having
            // no @Sys placeholder.
            if (pcName != null) cmd.Parameters.AddWithValue("@Sys", pcName);
            object result = await cmd.ExecuteScalarAsync();
            return result == null || result is DBNull ? null : result.ToString();
        }

        // `pcName == null` writes the shared AppSettings row.
        private static async Task WriteAsync(string sql, string key, string value, string pcName)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Key", key);
            // @Value is bound once by name and fills both the VALUES list and the conflict update
            // clause of the upsert.
            cmd.Parameters.AddWithValue("@Value", value);
            if (pcName != null) cmd.Parameters.AddWithValue("@Sys", pcName);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
