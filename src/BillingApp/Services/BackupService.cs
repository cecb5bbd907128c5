/*
 * Backs up and restores the signed-in MariaDB database by running the bundled mariadb-dump and
 * mariadb command-line tools as child processes. BackupAsync dumps to a timestamped file through
 * DumpAsync, which streams into a .partial file and renames it only after a zero exit code. It can
 * then upload that file using the stored license key and API secret. RestoreAsync checks the file
 * header, takes a server-wide named lock on its own connection and dumps a safety copy. It then
 * loads the chosen dump through LoadDump and reloads the safety copy if that load throws.
 * InProgressChanged is raised with false from finally blocks, so listeners see the busy state end
 * even when a step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace BillingApp.Services;

public static class BackupService
{
    /// <summary>
    /// Used for both user backups and safety copies; the content is plain SQL text from
    /// mariadb-dump, which DescribeBadBackup recognises by its header, not by this extension.
    /// </summary>
    public const string FileExtension = ".db";
    /// <summary>
    /// Passed to GET_LOCK and RELEASE_LOCK; MariaDB named locks are server-wide, so every client
    /// using the same name waits on the same lock.
    /// </summary>
    private const string SchemaLockName = "dorrevia_pos_schema";

    /// <summary>
    /// Static event with a null sender; the bool is true when a backup or restore starts and false
    /// when it ends.
    /// </summary>
    public static event EventHandler<bool>? InProgressChanged;

    private static void SetInProgress(bool busy) => InProgressChanged?.Invoke(null, busy);

    /// <summary>
    /// On Windows (backslash separator) the tool name is kept as given; elsewhere the extension is
    /// stripped, so "mariadb-dump.exe" becomes "mariadb-dump" inside the bundled bin folder.
    /// </summary>
    private static string ToolPath(string exe) =>
        Path.Combine(MultiSystem.MariaDbServerSetup.BundledMariaDbDir, "bin", Path.DirectorySeparatorChar == '\\' ? exe : Path.GetFileNameWithoutExtension(exe));

    // -------------------------------------------------------------- backup

    public static async Task<(bool ok, string message, string? filePath)> BackupAsync(
        string targetFolder, bool uploadToServer = true, bool manualUpload = true,
        IProgress<BackupProgressInfo>? progress = null, CancellationToken ct = default)
    {
        // These validation failures return before SetInProgress, so no busy event is raised for
        // them.
        if (string.IsNullOrWhiteSpace(targetFolder))
            return (false, "Please choose a folder.", null);
        var db = Database.DbProvider.MariaDb;
        if (db == null) return (false, "Sign in first, then back up.", null);

        SetInProgress(true);
        try
        {
            Directory.CreateDirectory(targetFolder);
            // The name carries local time to the second; two backups in the same second into the
            // same folder get the same name, and the move in DumpAsync overwrites the earlier
            // file.
            var fileName = $"QualaRix_backup_{DateTime.Now:yyyyMMdd_HHmmss}{FileExtension}";
            var destPath = Path.Combine(targetFolder, fileName);

            // Percent values are fixed stage markers (15, 55, 70, 100), not measured progress.
            progress?.Report(new BackupProgressInfo { Stage = "Creating backup file…", Percent = 15 });
            await DumpAsync(db, destPath, ct).ConfigureAwait(false);
            progress?.Report(new BackupProgressInfo { Stage = "Backup file ready", Percent = 55 });

            if (!uploadToServer)
            {
                progress?.Report(new BackupProgressInfo { Stage = "Backup complete", Percent = 100 });
                return (true, "Backup completed.", destPath);
            }

            progress?.Report(new BackupProgressInfo { Stage = "Uploading to DorreVia server…", Percent = 70 });
            // Both settings are trimmed. A blank license or secret stops before any upload, but
            // the local file remains and its path is still returned.
            var license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey").ConfigureAwait(false)).Trim();
            var secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret").ConfigureAwait(false)).Trim();
            if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
                return (false, "Local backup created but license/API secret not configured for server upload.", destPath);

            // manualUpload is passed through to the upload and also picks the wording of the log
            // line below.
            var (up, upMsg, _) = await Services.DorreviaPosApiClient
                .UploadBackupAsync("https://pos-server.example", license, secret, destPath, manualUpload, progress, ct)
                .ConfigureAwait(false);
            // On upload failure ok is false yet filePath is set, so callers can tell that a local
            // file exists.
            if (!up)
            {
                Helpers.Logger.Error((manualUpload ? "Manual" : "Scheduled") + " backup server copy failed: " + upMsg, null);
                return (false, "Local backup created but server upload failed: " + upMsg, destPath);
            }

            progress?.Report(new BackupProgressInfo { Stage = "Backup complete", Percent = 100 });
            return (true, "Backup completed.", destPath);
        }
        catch (Exception ex)
        {
            // Any exception, including OperationCanceledException from ct, is logged and turned
            // into a message; filePath is always null on this path.
            Helpers.Logger.Error("Backup failed", ex);
            return (false, "Backup failed: " + ex.Message, null);
        }
        finally
        {
            SetInProgress(false);
        }
    }

    // Synchronous wrapper over BackupAsync.
    public static (bool ok, string message) Backup(string targetFolder)
    {
        // Blocks until the async backup finishes, using its defaults: upload on, treated as
        // manual, no progress and no cancellation; the file path is dropped.
        var (ok, message, _) = BackupAsync(targetFolder).GetAwaiter().GetResult();
        return (ok, message);
    }

    // ------------------------------------------------------------- restore

    // Synchronous wrapper over RestoreAsync.
    public static (bool ok, string message) Restore(string backupFilePath) =>
        RestoreAsync(backupFilePath).GetAwaiter().GetResult();

    /// <summary>
    /// The steps run in a fixed order: file checks, lock, safety dump, load, schema Ensure and
    /// marker row, unlock, then pool clear.
    /// </summary>
    public static async Task<(bool ok, string message)> RestoreAsync(
        string backupFilePath, IProgress<BackupProgressInfo>? progress = null, CancellationToken ct = default)
    {
        try
        {
            // These early returns happen before SetInProgress(true), yet the outer finally still
            // raises false, so listeners can see false without a preceding true.
            if (!File.Exists(backupFilePath)) return (false, "Backup file not found.");
            var db = Database.DbProvider.MariaDb;
            if (db == null) return (false, "Sign in first, then restore.");

            // Only the file head is inspected, so a wrong file is rejected before the lock is
            // taken or any data changes.
            var problem = DescribeBadBackup(backupFilePath);
            if (problem != null) return (false, problem);

            SetInProgress(true);
            progress?.Report(new BackupProgressInfo { Stage = "Preparing restore…", Percent = 5 });

            // One operation at a time across every PC: take the shop schema
            // lock on a dedicated connection for the whole restore.
            using var lockConn = Database.DbProvider.OpenRawMariaDb(15);
            using (var lockCmd = lockConn.CreateCommand())
            {
                // GET_LOCK waits up to 120 seconds and returns 1 only when the lock is granted;
                // any other result returns here before the inner try, so no release is attempted
                // for a lock that was never held.
                lockCmd.CommandText = "SELECT GET_LOCK('" + SchemaLockName + "', 120)";
                if (Convert.ToInt64(lockCmd.ExecuteScalar() ?? 0L) != 1L)
                    return (false, "Another PC is updating the shop database. Try again in a minute.");
            }

            // The finally below releases the named lock on lockConn whatever happens inside,
            // including the early return after putting the safety copy back.
            try
            {
                // A current safety copy of the data we are about to replace.
                progress?.Report(new BackupProgressInfo { Stage = "Saving a safety copy…", Percent = 20 });
                // The safety copy goes to the auto-backup folder with a before_restore_ prefix and
                // is left there after a successful restore.
                var safetyPath = Path.Combine(GetAutoBackupLocalFolder(),
                    $"before_restore_{DateTime.Now:yyyyMMdd_HHmmss}{FileExtension}");
                // If this dump fails, its exception skips the load entirely, so the live data is
                // not touched.
                await DumpAsync(db, safetyPath, ct).ConfigureAwait(false);

                try
                {
                    progress?.Report(new BackupProgressInfo { Stage = "Restoring database…", Percent = 55 });
                    // LoadDump blocks on a child process, so it runs on a pool thread; ct only
                    // keeps the task from starting and does not stop a load already running.
                    await Task.Run(() => LoadDump(db, backupFilePath), ct).ConfigureAwait(false);
                }
                catch (Exception loadEx)
                {
                    // Put the safety copy back so nothing is left half-restored.
                    Helpers.Logger.Error("Restore failed; putting back the data from " + safetyPath, loadEx);
                    progress?.Report(new BackupProgressInfo { Stage = "Restore failed — putting data back…", Percent = 70 });
                    // If reloading the safety copy also throws, that exception reaches the outer
                    // catch and the loadEx message is not returned.
                    await Task.Run(() => LoadDump(db, safetyPath), ct).ConfigureAwait(false);
                    return (false, "Restore failed (your data was not changed): " + loadEx.Message);
                }

                progress?.Report(new BackupProgressInfo { Stage = "Finishing…", Percent = 90 });
                // Ensure is called on the lock connection while the lock is still held, after the
                // load has replaced the tables.
                Database.MariaDb.MariaDbSchema.Ensure(lockConn);
                using (var markCmd = lockConn.CreateCommand())
                {
                    // INSERT IGNORE leaves any clashing SharedDbInitialized row as it is, so the
                    // value '1' is written only when the restored data does not already have the
                    // row.
                    markCmd.CommandText = "INSERT IGNORE INTO `AppSettings` (SettingKey, SettingValue) VALUES ('SharedDbInitialized', '1')";
                    markCmd.ExecuteNonQuery();
                }
            }
            finally
            {
                using var unlockCmd = lockConn.CreateCommand();
                unlockCmd.CommandText = "DO RELEASE_LOCK('" + SchemaLockName + "')";
                unlockCmd.ExecuteNonQuery();
            }

            // Drop pooled connections so every PC sees the restored data.
            MySqlConnection.ClearAllPools();
            progress?.Report(new BackupProgressInfo { Stage = "Restore complete", Percent = 100 });
            return (true, "Data restored for all PCs. Please restart CB Smart POS on every PC.");
        }
        catch (Exception ex)
        {
            Helpers.Logger.Error("Restore failed", ex);
            return (false, "Restore failed: " + ex.Message);
        }
        finally
        {
            SetInProgress(false);
        }
    }

    /// Refuses to restore anything that is not a CB Smart POS dump.
    private static string? DescribeBadBackup(string path)
    {
        // A MariaDB dump starts with a comment; a stray SQLite file starts
        // with "SQLite format 3". Say so plainly instead of failing mid-way.
        var head = new byte[1024];
        int read;
        // A single Read can return fewer than 1024 bytes; only those bytes are decoded, and an
        // empty file gives empty text that fails the dump check below.
        using (var fs = File.OpenRead(path)) read = fs.Read(head, 0, head.Length);
        var text = Encoding.UTF8.GetString(head, 0, read);

        // The SQLite test is ordinal and only at the start, while the dump marker is matched
        // case-insensitively anywhere in the head.
        if (text.StartsWith("SQLite format 3", StringComparison.Ordinal))
            return "This is an old SQLite backup and cannot be restored. Choose a CB Smart POS .db backup.";
        if (!text.Contains("MariaDB dump", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("MySQL dump", StringComparison.OrdinalIgnoreCase))
            return "This file is not a CB Smart POS backup. Choose a .db backup file.";
        return null;
    }

    // ------------------------------------------------------------ helpers

    private static System.Collections.Generic.List<string> ConnectionArgs(Database.MariaDbConnectionInfo db) => new()
    {
        "--host=" + db.Host,
        "--port=" + db.Port,
        "--user=" + db.User,
        "--protocol=TCP",
        "--default-character-set=utf8mb4",
        // The server certificate is signed for its server name, so it never
        // matches an IP address — but the traffic is still encrypted.
        "--skip-ssl-verify-server-cert",
    };

    /// <summary>
    /// The process runs hidden with all three standard streams redirected and UTF-8 decoding;
    /// connection arguments come first, then the tool-specific ones.
    /// </summary>
    private static ProcessStartInfo StartInfo(string exe, Database.MariaDbConnectionInfo db,
        System.Collections.Generic.IEnumerable<string> extraArgs)
    {
        var path = ToolPath(exe);
        // Throws before anything starts if the bundled tool is absent; the catch blocks in
        // BackupAsync and RestoreAsync turn this into the returned message.
        if (!File.Exists(path))
            throw new FileNotFoundException("The backup tools are missing from this installation. Reinstall CB Smart POS.", path);

        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each item as a separate argument, so a value containing spaces stays
        // a single argument.
        foreach (var a in ConnectionArgs(db).Concat(extraArgs)) psi.ArgumentList.Add(a);
        // MYSQL_PWD keeps the account password off the command line.
        psi.Environment["MYSQL_PWD"] = db.Password;
        return psi;
    }

    /// <summary>
    /// --single-transaction dumps from one consistent snapshot, --quick streams rows instead of
    /// buffering whole tables, and --hex-blob writes binary columns as hex text; the database name
    /// is the last argument.
    /// </summary>
    private static async Task DumpAsync(Database.MariaDbConnectionInfo db, string destPath, CancellationToken ct)
    {
        var psi = StartInfo("mariadb-dump.exe", db, new[]
        {
            "--single-transaction",
            "--quick",
            "--hex-blob",
            "--routines",
            "--triggers",
            db.Database,
        });

        // destPath appears only after a clean exit, so an interrupted or failed dump never leaves
        // a truncated file under the final name.
        var tempPath = destPath + ".partial";
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start mariadb-dump.");
        // Closing stdin at once tells the tool that no input is coming.
        p.StandardInput.Close();
        // stderr is drained concurrently; reading only stdout could stall if the tool filled the
        // stderr pipe.
        var stderr = p.StandardError.ReadToEndAsync(ct);
        try
        {
            // UTF8Encoding(false) writes no byte order mark, and lines are rejoined with \n
            // whatever line endings the tool produced.
            using (var output = new StreamWriter(tempPath, append: false, new UTF8Encoding(false)))
            {
                var first = true;
                while (await p.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
                {
                    // Drop a leading /*M!999999 line so the file reads as plain SQL.
                    if (first && line.StartsWith("/*M!999999", StringComparison.Ordinal)) { first = false; continue; }
                    // first is cleared after line one whether or not it was skipped, so no later
                    // line is ever dropped.
                    first = false;
                    await output.WriteAsync(line.AsMemory(), ct).ConfigureAwait(false);
                    await output.WriteAsync("\n".AsMemory(), ct).ConfigureAwait(false);
                }
            }

            // Exit is awaited after stdout reaches end of stream; a non-zero code throws with the
            // stderr text, or with the code itself when stderr is empty.
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            var diag = (await stderr.ConfigureAwait(false)).Trim();
            if (p.ExitCode != 0)
                throw new InvalidOperationException(diag.Length > 0 ? diag : $"mariadb-dump exited with code {p.ExitCode}.");

            File.Move(tempPath, destPath, overwrite: true);
        }
        catch
        {
            // Each cleanup step swallows its own errors so that the original exception is rethrown
            // unchanged.
            try { if (!p.HasExited) p.Kill(); } catch { }
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Feeds the dump file to the mariadb client in batch mode against db.Database and blocks until
    /// it exits, which is why RestoreAsync wraps it in Task.Run.
    /// </summary>
    private static void LoadDump(Database.MariaDbConnectionInfo db, string dumpPath)
    {
        using var p = Process.Start(StartInfo("mariadb.exe", db, new[] { "--batch", db.Database }))
            ?? throw new InvalidOperationException("Could not start mariadb.");
        // Both output streams are read in the background while stdin is written, so neither pipe
        // can fill up and block the child.
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEndAsync();

        using (var file = File.OpenRead(dumpPath))
        {
            // Raw bytes go to BaseStream, bypassing the writer's encoding, so the file reaches the
            // client byte for byte.
            try { file.CopyTo(p.StandardInput.BaseStream); }
            catch (IOException) { /* mariadb closed the stream; exit code tells us */ }
            finally { try { p.StandardInput.Close(); } catch (IOException) { } }
        }

        p.WaitForExit();
        // stdout is read only to keep its pipe drained, and its content is discarded.
        _ = stdout.Result;
        var diag = stderr.Result.Trim();
        if (p.ExitCode != 0)
            throw new InvalidOperationException(diag.Length > 0 ? diag : $"mariadb exited with code {p.ExitCode}.");
    }

    public static string GetAutoBackupLocalFolder()
    {
        var folder = Path.Combine(Helpers.AppPaths.LocalDataRoot, "AutoBackups");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// Runs a scheduled backup; destination is "local", "server", or "both".
    public static async Task<(bool ok, string message, string? filePath)> RunScheduledBackupAsync(
        string destination, bool manualUpload = false, CancellationToken ct = default)
    {
        // Matching ignores case and surrounding spaces. An unrecognised value such as "cloud"
        // leaves both flags false, so the dump goes to the temp folder, is not uploaded and is
        // then deleted.
        var d = destination.Trim().ToLowerInvariant();
        var saveLocal = d == "local" || d == "both";
        var upload = d == "server" || d == "both";

        // The upload still needs a file on disk, so without a local copy the dump goes to a fixed
        // subfolder of the temp path.
        var folder = saveLocal ? GetAutoBackupLocalFolder() : Path.Combine(Path.GetTempPath(), "dorrevia_autobak");
        Directory.CreateDirectory(folder);

        var (ok, message, filePath) = await BackupAsync(folder, upload, manualUpload, null, ct).ConfigureAwait(false);

        // When no local copy is wanted, remove the temporary file made for the upload.
        if (!saveLocal && filePath != null)
        {
            // In this case the returned filePath still names a file that has just been deleted.
            try { File.Delete(filePath); } catch { /* temp copy for upload only */ }
        }

        return (ok, message, filePath);
    }
}
