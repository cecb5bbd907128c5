using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static BillingApp.Services.AppServices;
using BillingApp.Database;
using BillingApp.Database.MariaDb;
using BillingApp.Helpers;

namespace BillingApp.Services.MultiSystem;

/// <summary>
/// Connects this PC to the shared database of a multi-system license and prepares its schema.
///
/// The server PC connects to its own local MariaDB. It starts the service, or creates the shop
/// database and its user, when that is needed.
/// A client looks for the server on the network and asks for its address
/// (<see cref="IPrompts"/>) when it cannot find it.
/// </summary>
public static class SharedDatabaseConnector
{
    private const string InitializedMarkerKey = "SharedDbInitialized";
    private const string SchemaLockName = "dorrevia_pos_schema";

    /// <summary>True while this PC is the shared-DB server (its own localhost connection).</summary>
    public static bool IsServerSession { get; private set; }

    /// <summary>UI prompts at connect-time.</summary>
    public interface IPrompts
    {
        /// <summary>
        /// Ask for the server PC's address to retry the connection. Returns the entered text, or null/empty to give up.
        /// <paramref name="current"/> is the address to fill in; <paramref name="suggested"/> are addresses to offer as quick picks.
        /// </summary>
        string? AskServerAddress(string message, string current, IReadOnlyList<string>? suggested = null);
    }

    /// <summary>
    /// Connect this PC to the shared database for its multi-system role and prepare the schema.
    /// On success the hub runs in provider mode (<see cref="DbProvider.UseMariaDb"/>).
    /// </summary>
    public static async Task<(bool ok, string? error)> ConnectAsync(
        SharedDatabaseInfo db, IPrompts prompts, IProgress<string>? progress = null)
    {
        // All three credentials are required. Any SystemRole other than "server" takes the client
        // path.
        if (string.IsNullOrWhiteSpace(db.Name) || string.IsNullOrWhiteSpace(db.User) || string.IsNullOrWhiteSpace(db.Password))
            return (false, "This license is not fully set up yet. Contact support.");

        (MariaDbConnectionInfo? info, string? error) =
            db.SystemRole == "server"
                ? await ConnectServerAsync(db, progress)
                : await ConnectClientAsync(db, prompts, progress);
        if (info is null)
            return (false, error);

        try
        {
            var prepError = await PrepareAsync(info, isServer: db.SystemRole == "server", progress);
            if (prepError is not null) return (false, prepError);
        }
        catch (Exception ex)
        {
            Logger.Error("Shared database preparation failed", ex);
            return (false, "Setup could not be completed. Try signing in again. If it keeps happening, contact support.");
        }

        // Switch to the provider only after preparation succeeded, so a failed sign-in leaves the
        // previous provider in place.
        DbProvider.UseMariaDb(info);
        IsServerSession = db.SystemRole == "server";
        // Drops pooled connections left by the probes, the provisioning and the preparation, so
        // later work opens fresh ones.
        MySqlConnection.ClearAllPools();
        return (true, null);
    }

    // ---------------------------------------------------------------- server

    private static async Task<(MariaDbConnectionInfo? info, string? error)> ConnectServerAsync(
        SharedDatabaseInfo db, IProgress<string>? progress)
    {
        var cfg = MultiSystemConfig.Load();
        if (!cfg.IsServer)
            return (null, "This PC is the server for this license but is not set up as the server. " +
                          "Reinstall GALRANIA Smart POS on this PC and choose \"Server\".");

        // The server connects to its own MariaDB over 127.0.0.1.
        var info = new MariaDbConnectionInfo("127.0.0.1", cfg.Port, db.Name, db.User, db.Password);
        progress?.Report("Starting the server…");

        var (ok, lastEx) = await TryOpenAsync(info, timeoutSeconds: 8);
        if (ok) return (info, null);

        // Service not running: start it and retry.
        if (lastEx is MySqlException { ErrorCode: MySqlErrorCode.UnableToConnectToHost })
        {
            // An UnableToConnectToHost error means nothing answered on the port. The retry gets 15
            // seconds instead of 8 because the service may still be starting.
            await Task.Run(MariaDbServerSetup.TryStartService);
            (ok, lastEx) = await TryOpenAsync(info, timeoutSeconds: 15);
            if (ok) return (info, null);
        }

        // Database or user not there yet (first start, or lost since): provision it.
        // Provisioning is idempotent, so running it again only heals the missing pieces.
        if (lastEx is MySqlException { ErrorCode: MySqlErrorCode.DatabaseAccessDenied
                                            or MySqlErrorCode.AccessDenied
                                            or MySqlErrorCode.UnknownDatabase })
        {
            // Only access and unknown-database errors lead here. Any other failure goes straight
            // to the service-status report below.
            progress?.Report("Setting up the server…");
            var provisionError = await Task.Run(() => ProvisionDatabase(cfg, db));
            if (provisionError is not null) return (null, provisionError);

            (ok, lastEx) = await TryOpenAsync(info, timeoutSeconds: 8);
            if (ok) return (info, null);
        }

        // A null status means the service is not installed, which gets the reinstall message
        // rather than the restart one.
        var status = MariaDbServerSetup.GetServiceStatus();
        Logger.Error($"Server PC cannot open the shared database (service status: {status?.ToString() ?? "not installed"})", lastEx);
        return (null, status is null
            ? "This PC is not set up as the server. Reinstall GALRANIA Smart POS on this PC and choose \"Server\"."
            : "The server could not be started on this PC. Restart the PC and try again. If it keeps happening, contact support.");
    }

    /// <summary>
    /// Create the shop database and the app user scoped to it on this PC's server, using the
    /// locally saved root password, and grant the user the database. Safe to run again.
    /// </summary>
    private static string? ProvisionDatabase(MultiSystemConfig cfg, SharedDatabaseInfo db)
    {
        var root = cfg.GetRootPassword();
        if (root is null)
        {
            Logger.Error("Shared database provisioning failed: root password missing in multi-system.json", null);
            return "The server setup on this PC is incomplete. Reinstall GALRANIA Smart POS on this PC and choose \"Server\".";
        }
        try
        {
            // An empty database name lets root connect before the shop database exists.
            var rootInfo = new MariaDbConnectionInfo("127.0.0.1", cfg.Port, Database: "", "root", root);
            using var conn = new MySqlConnection(DbProvider.BuildConnectionString(rootInfo, connectTimeoutSeconds: 15));
            conn.Open();
            var collation = MariaDbSchema.ChooseCollation(conn);
            var dbName = MariaDbSchema.Q(db.Name);
            // Backslashes are doubled before quotes, so the added characters are not escaped
            // again. For example, O'B\x becomes 'O''B\\x'. Host '%' lets the client PCs log in
            // from other machines.
            var user = $"'{db.User.Replace("\\", "\\\\").Replace("'", "''")}'@'%'";
            var pass = $"'{db.Password.Replace("\\", "\\\\").Replace("'", "''")}'";
            // No-ops on repeat runs (the healing path above re-runs this when the user or
            // grant goes missing); ALTER USER keeps the user's password in sync with the
            // one the license carries.
            Exec(conn, $"CREATE DATABASE IF NOT EXISTS {dbName} CHARACTER SET utf8mb4 COLLATE {collation}");
            Exec(conn, $"CREATE USER IF NOT EXISTS {user} IDENTIFIED BY {pass}");
            // CREATE USER IF NOT EXISTS leaves an existing user's old password alone, so this
            // forces it to match the license.
            Exec(conn, $"ALTER USER {user} IDENTIFIED BY {pass}");
            Exec(conn, $"GRANT ALL PRIVILEGES ON {dbName}.* TO {user}");
            Exec(conn, "FLUSH PRIVILEGES");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error("Shared database provisioning failed", ex);
            return "This PC could not be set up as the server. Restart the PC and try again. If it keeps happening, contact support.";
        }
    }

    // ---------------------------------------------------------------- client

    private static async Task<(MariaDbConnectionInfo? info, string? error)> ConnectClientAsync(
        SharedDatabaseInfo db, IPrompts prompts, IProgress<string>? progress)
    {
        // The manually entered server address first, then the license's server addresses,
        // then the server's host name.
        var manual = (await AppSettingsRepository.GetValueAsync("MultiSystemServerHost")).Trim();
        // A saved "0" counts as no saved address.
        if (manual == "0") manual = "";
        var candidates = new List<string>();
        // AddCandidate skips repeats case-insensitively, so an address keeps the earliest position
        // it was added at.
        AddCandidate(manual);

        // Servers on our own subnet first — the one at this shop, not one reached over a VPN/tunnel.
        foreach (var ip in db.ServerIps.Where(MultiSystemConfig.IsOnLocalSubnet)) AddCandidate(ip);
        // Then the rest.
        foreach (var ip in db.ServerIps) AddCandidate(ip);
        AddCandidate(db.ServerHost);
        // The server's PC name, when known, for the messages.
        var serverLabel = string.IsNullOrWhiteSpace(db.ServerName) ? "the server PC" : $"the server PC ({db.ServerName})";

        Exception? lastError = null;
        while (true)
        {
            progress?.Report($"Looking for {serverLabel} on the network…");
            // The probe runs again every round, so a server switched on while the prompt was open
            // is found next time.
            var reachable = await ProbeReachableAsync(candidates, db.Port);
            // Reachable hosts are tried in candidate order, not in the order the probes finished.
            foreach (var host in candidates.Where(reachable.Contains))
            {
                progress?.Report($"Connecting to {serverLabel}…");
                var info = new MariaDbConnectionInfo(host, db.Port, db.Name, db.User, db.Password);
                var (ok, ex) = await TryOpenAsync(info, timeoutSeconds: 5);
                if (ok)
                {
                    // Forget a saved address that was not the one that worked.
                    if (!host.Equals(manual, StringComparison.OrdinalIgnoreCase) && manual.Length > 0)
                        await AppSettingsRepository.SetValueAsync("MultiSystemServerHost", "");
                    return (info, null);
                }
                // Any other error, such as a timeout, moves on to the next reachable host.
                lastError = ex;
                // Reachable but rejected: the server has not set up the database yet — retrying won't help.
                if (ex is MySqlException { ErrorCode: MySqlErrorCode.AccessDenied
                                                    or MySqlErrorCode.UnknownDatabase })
                    return (null, $"{Capitalize(serverLabel)} is not ready yet. " +
                                  $"Sign in on the server PC first, then try again here.");
            }
            var picks = candidates.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var hint = picks.Count == 0
                ? ""
                : $"\r\n\r\nServer address from portal: {string.Join(", ", picks)}" +
                  (picks.Count == 1
                      ? "\r\nThis is filled in below — click \"Try again\" if the server is on, or change it if needed."
                      : "\r\nPick one from the list below, or type a different address.");
            var message =
                $"Cannot connect to {serverLabel}.\r\n\r\n" +
                "Make sure the server PC is switched on, GALRANIA Smart POS has been opened on it, " +
                "and both PCs are connected to the same shop Wi-Fi or network." + hint;

            // Prefer an address on this subnet, then any literal IP, then the first pick, which
            // may be a host name.
            var suggestedCurrent = picks.FirstOrDefault(MultiSystemConfig.IsOnLocalSubnet)
                                   ?? picks.FirstOrDefault(h => System.Net.IPAddress.TryParse(h, out _))
                                   ?? picks.FirstOrDefault();
            var typed = prompts.AskServerAddress(message, suggestedCurrent, picks)?.Trim();
            // Null, empty or all-whitespace input means the user gave up. The error is logged only
            // when a host was actually tried and failed.
            if (string.IsNullOrEmpty(typed))
            {
                if (lastError is not null)
                    Logger.Error($"Cannot reach {serverLabel} (tried {string.Join(", ", candidates)})", lastError);
                return (null, $"Cannot connect to {serverLabel}.");
            }

            // The typed address is saved and moved to the front for the next round. Setting manual
            // to it means a success on it keeps the saved value.
            await AppSettingsRepository.SetValueAsync("MultiSystemServerHost", typed);
            manual = typed;
            candidates.Remove(typed);
            candidates.Insert(0, typed);
        }

        // Trims the entry and ignores empty values and case-insensitive duplicates.
        void AddCandidate(string? h)
        {
            h = h?.Trim();
            if (string.IsNullOrEmpty(h)) return;
            if (candidates.Contains(h, StringComparer.OrdinalIgnoreCase)) return;
            candidates.Add(h);
        }
    }

    /// <summary>
    /// For example, "the server PC" becomes "The server PC".
    /// </summary>
    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Cheap reachability probe (TCP connect) for a batch of candidate hosts, in parallel:
    /// hosts that don't answer on <paramref name="port"/> within a second and a half can't be
    /// the server, so we skip the slow MariaDB connect (multi-second timeout) for them.
    /// </summary>
    private static async Task<HashSet<string>> ProbeReachableAsync(IReadOnlyList<string> hosts, int port)
    {
        // All hosts are probed at once, so a round takes about 1.5 seconds no matter how many
        // candidates there are. Any failure, whether DNS, refused or timeout, yields null and the
        // host is dropped.
        var probes = hosts.Select(async host =>
        {
            try
            {
                using var tcp = new TcpClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
                await tcp.ConnectAsync(host, port, cts.Token);
                return host;
            }
            catch { return null; }
        });
        var results = await Task.WhenAll(probes);
        return new HashSet<string>(results.Where(h => h is not null)!, StringComparer.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------- schema

    /// <summary>
    /// Make sure the shared database has the POS tables. The first launch (marker setting
    /// absent) builds the schema and seeds the default data and catalog; every later launch
    /// only upgrades the schema when it is out of date. The <c>dorrevia_pos_schema</c> lock
    /// serialises this against the other PCs when several start at once.
    /// </summary>
    private static async Task<string?> PrepareAsync(
        MariaDbConnectionInfo info, bool isServer, IProgress<string>? progress)
    {
        progress?.Report("Getting things ready…");
        // GET_LOCK belongs to this session, so every step up to the release must use this one
        // connection.
        await using var conn = new MySqlConnection(DbProvider.BuildConnectionString(info, connectTimeoutSeconds: 15));
        await conn.OpenAsync();

        // Portable SQL: || concatenates strings.
        Exec(conn, "SET SESSION sql_mode='PIPES_AS_CONCAT,NO_ENGINE_SUBSTITUTION'");

        await using (var lockCmd = conn.CreateCommand())
        {
            // Waits up to 120 seconds. A result of 0 means timeout, and a NULL result means error;
            // NULL is read as 0, so both mean the lock was not taken.
            lockCmd.CommandText = $"SELECT GET_LOCK('{SchemaLockName}', 120)";
            if (Convert.ToInt64(await lockCmd.ExecuteScalarAsync() ?? 0L) != 1)
                return "Another PC is being set up right now. Wait a minute and sign in again.";
        }

        try
        {
            // The marker is written only after seeding and the catalog import both succeed. After
            // a failed import the next launch runs the whole first-launch path again.
            var isNew = TableMissing(conn, "AppSettings") || ReadSetting(conn, InitializedMarkerKey) != "1";
            // Only the server builds the shared schema; a client waits until it has.
            if (isNew && !isServer)
                return "The server PC is not ready yet. Sign in on the server PC first, then try again here.";
            // An up-to-date schema returns here without calling Ensure.
            if (!isNew && MariaDbSchema.IsUpToDate(conn)) return null;

            if (isNew) progress?.Report("Creating shop database tables…");
            string? seedError = null;
            // The schema and seed calls are synchronous, so they run off the caller's thread.
            // seedError carries the import result out of the lambda.
            await Task.Run(() =>
            {
                MariaDbSchema.Ensure(conn);
                if (isNew)
                {
                    progress?.Report("Applying default settings…");
                    MariaDbSchema.Seed(conn);
                    seedError = CatalogSeedImporter.TryImport(conn, progress);
                    if (seedError is null)
                        WriteSetting(conn, InitializedMarkerKey, "1");
                }
            });

            return seedError;
        }
        finally
        {
            // Runs on every exit from the try, including the early returns for a client that is
            // not ready and for an up-to-date schema.
            Exec(conn, "DO RELEASE_LOCK('" + SchemaLockName + "')");
        }
    }

    // ---------------------------------------------------------------- helpers

    private static bool TableMissing(MySqlConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(*) FROM information_schema.TABLES " +
            "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t";
        cmd.Parameters.AddWithValue("@t", table);
        // DATABASE() is the database this connection opened, so only the shop's own tables are
        // counted.
        return Convert.ToInt64(cmd.ExecuteScalar()) == 0;
    }

    private static string? ReadSetting(MySqlConnection conn, string key)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SettingValue FROM `AppSettings` WHERE SettingKey=@k";
        cmd.Parameters.AddWithValue("@k", key);
        // Null when the key has no row.
        return cmd.ExecuteScalar()?.ToString();
    }

    private static void WriteSetting(MySqlConnection conn, string key, string value)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO `AppSettings` (SettingKey, SettingValue) VALUES (@k, @v) " +
                          "ON DUPLICATE KEY UPDATE SettingValue=@v";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    private static async Task<(bool ok, Exception? error)> TryOpenAsync(MariaDbConnectionInfo info, int timeoutSeconds)
    {
        try
        {
            // The connection is opened only as a test and disposed at once. The exception is
            // returned so the caller can decide by its error code.
            await using var conn = new MySqlConnection(DbProvider.BuildConnectionString(info, timeoutSeconds));
            await conn.OpenAsync();
            return (true, null);
        }
        catch (Exception ex) { return (false, ex); }
    }

    private static void Exec(MySqlConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Five minutes per statement, for schema and provisioning statements that can run long.
        cmd.CommandTimeout = 300;
        cmd.ExecuteNonQuery();
    }
}
