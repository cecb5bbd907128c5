/*
 * Persists the single backup schedule as row 1 of PosBackupSchedule. GetAsync and Map read that
 * row back into a PosBackupSchedule and substitute defaults for NULL columns. UpsertAsync writes
 * the whole schedule, while SetLastRunSlotKeyAsync changes only the run marker. Because the
 * upsert's update branch leaves the marker alone, saving edited schedule settings does not disturb
 * the value SetLastRunSlotKeyAsync keeps. Each method opens and disposes its own connection, so
 * the calls share no transaction.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    /// <summary>
    /// Accesses the singleton <c>PosBackupSchedule</c> row (<c>ScheduleId = 1</c>).
    /// </summary>
    public class BackupScheduleRepository : IBackupScheduleRepository
    {
        /// <summary>Loads schedule row <c>1</c>, or null when it does not exist.</summary>
        public async Task<PosBackupSchedule> GetAsync()
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The column order here is the ordinal contract with Map, so moving a column means
            // changing the matching index there too.
            cmd.CommandText = "SELECT ScheduleId, InstallationId, ShopLabel, IsEnabled, Destination, Frequency,\r\n" +
                              "       RunAtTime, RunWeekday, TimezoneName, RetentionDays, LastRunSlotKey, LastSyncedUtc\r\n" +
                              "FROM PosBackupSchedule WHERE ScheduleId = 1 LIMIT 1";
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is mapped, and a missing row gives null; SetLastRunSlotKeyAsync
            // cannot create that row, only UpsertAsync can.
            return await r.ReadAsync() ? Map(r) : null;
        }

        /// <summary>
        /// Inserts or updates the schedule row; the PK is forced to <c>1</c>.
        /// <c>LastSyncedUtc</c> defaults to the current UTC time when unset.
        /// <c>LastRunSlotKey</c> is only written when the row is first inserted.
        /// </summary>
        public async Task UpsertAsync(PosBackupSchedule schedule)
        {
            // Both assignments change the caller's object, so after the call it carries ScheduleId
            // 1 and the timestamp that was written.
            schedule.ScheduleId = 1;
            schedule.LastSyncedUtc ??= DateTime.UtcNow;
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO PosBackupSchedule (\r\n" +
                              "    ScheduleId, InstallationId, ShopLabel, IsEnabled, Destination, Frequency,\r\n" +
                              "    RunAtTime, RunWeekday, TimezoneName, RetentionDays, LastRunSlotKey, LastSyncedUtc\r\n" +
                              ") VALUES (\r\n" +
                              "    1, @InstallationId, @ShopLabel, @IsEnabled, @Destination, @Frequency,\r\n" +
                              "    @RunAtTime, @RunWeekday, @TimezoneName, @RetentionDays, @LastRunSlotKey, @LastSyncedUtc\r\n" +
                              ")\r\n" +
                              "ON CONFLICT(ScheduleId) DO UPDATE SET\r\n" +
                              "    InstallationId = excluded.InstallationId,\r\n" +
                              "    ShopLabel = excluded.ShopLabel,\r\n" +
                              "    IsEnabled = excluded.IsEnabled,\r\n" +
                              "    Destination = excluded.Destination,\r\n" +
                              "    Frequency = excluded.Frequency,\r\n" +
                              "    RunAtTime = excluded.RunAtTime,\r\n" +
                              "    RunWeekday = excluded.RunWeekday,\r\n" +
                              "    TimezoneName = excluded.TimezoneName,\r\n" +
                              "    RetentionDays = excluded.RetentionDays,\r\n" +
                              "    LastSyncedUtc = excluded.LastSyncedUtc";
            cmd.Parameters.AddWithValue("@InstallationId", schedule.InstallationId);
            cmd.Parameters.AddWithValue("@ShopLabel", schedule.ShopLabel ?? "");
            // The flag is stored as the integer 1 or 0, and Map reads any non-zero value back as
            // enabled.
            cmd.Parameters.AddWithValue("@IsEnabled", schedule.IsEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@Destination", schedule.Destination);
            cmd.Parameters.AddWithValue("@Frequency", schedule.Frequency);
            cmd.Parameters.AddWithValue("@RunAtTime", schedule.RunAtTime);
            // A null weekday is stored as SQL NULL, which Map turns back into a null RunWeekday.
            cmd.Parameters.AddWithValue("@RunWeekday", schedule.RunWeekday.HasValue ? (object)schedule.RunWeekday.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@TimezoneName", schedule.TimezoneName);
            cmd.Parameters.AddWithValue("@RetentionDays", schedule.RetentionDays);
            // A null marker inserts SQL NULL, and Map returns that as null; on a conflict this
            // parameter is bound but not used.
            cmd.Parameters.AddWithValue("@LastRunSlotKey", (object)schedule.LastRunSlotKey ?? DBNull.Value);
            // The value was already filled above. It is written as text with no zone suffix, so
            // Map has to parse it as UTC to get the same instant back.
            cmd.Parameters.AddWithValue("@LastSyncedUtc", (schedule.LastSyncedUtc ?? DateTime.UtcNow).ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Dedupe sentinel after a scheduled auto-backup completes.
        /// </summary>
        public async Task SetLastRunSlotKeyAsync(string slotKey)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // When row 1 does not exist yet, the UPDATE affects zero rows, so the marker is
            // silently not stored.
            cmd.CommandText = "UPDATE PosBackupSchedule SET LastRunSlotKey = @Key WHERE ScheduleId = 1";
            cmd.Parameters.AddWithValue("@Key", slotKey);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads columns by ordinal in the order of the GetAsync SELECT.
        /// </summary>
        private static PosBackupSchedule Map(DbDataReader r)
        {
            // NULL ShopLabel becomes an empty string and NULL TimezoneName becomes Asia/Kolkata,
            // while NULL RunWeekday, LastRunSlotKey and LastSyncedUtc stay null. The stored
            // timestamp text is parsed with AssumeUniversal and AdjustToUniversal, so the result
            // has Kind Utc and no local offset is applied.
            return new PosBackupSchedule
            {
                ScheduleId = r.GetInt32(0),
                InstallationId = r.GetInt32(1),
                ShopLabel = r.IsDBNull(2) ? "" : r.GetString(2),
                IsEnabled = r.GetInt32(3) != 0,
                Destination = r.GetString(4),
                Frequency = r.GetString(5),
                RunAtTime = r.GetString(6),
                RunWeekday = r.IsDBNull(7) ? (int?)null : r.GetInt32(7),
                TimezoneName = r.IsDBNull(8) ? "Asia/Kolkata" : r.GetString(8),
                RetentionDays = r.GetInt32(9),
                LastRunSlotKey = r.IsDBNull(10) ? null : r.GetString(10),
                LastSyncedUtc = r.IsDBNull(11) ? (DateTime?)null : DateTime.Parse(r.GetString(11), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal),
            };
        }
    }
}
