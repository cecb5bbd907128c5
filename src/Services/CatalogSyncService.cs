/*
 * Keeps a local product catalog of categories, products, special price types and per-product
 * special prices in step with a remote sync API over HTTPS. It offers an on-demand two-way sync, a
 * force replace that purges the server copy and re-uploads every active local row, and a quiet
 * immediate upload of pending rows. Each entry point reads credentials from app settings, takes
 * the same named SharedLock, then uses shared helpers. Download applies server rows in one local
 * transaction, deciding by last_updated; upload posts rows whose sync_status is pending, checks
 * the server's applied counts, and only then marks them synced. The three snapshot dictionaries
 * hold server state read only to build the sync report, and the CatalogLastSyncUtc setting is the
 * download watermark.
 */
using System.Data.Common;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BillingApp.Database;
using BillingApp.Database.MariaDb;
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Services;

public sealed partial class CatalogSyncService
{
    /// <summary>
    /// Lock name requested by all three entry points (on-demand, force replicate and immediate
    /// upload), so at most one of them holds it at a time for as long as SharedLock enforces the
    /// name.
    /// </summary>
    private const string CatalogSyncLockName = "dorrevia_pos_catalog_sync";
    /// <summary>
    /// Returned as the result message whenever SharedLock.TryAcquireAsync gives back null.
    /// </summary>
    private const string CatalogSyncBusyMessage =
        "Another PC is syncing the catalog right now. Try again in a minute.";

    /// <summary>
    /// One HttpClient is reused for every request this service makes. The 15-minute Timeout is the
    /// upper bound for any call; PostJsonAsync can only shorten it per request through a linked
    /// cancellation token.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    /// <summary>
    /// Only PropertyNamingPolicy is set, so anonymous payload properties are written in lower
    /// snake_case, while dictionary keys (the row maps built by the Read helpers) are written
    /// exactly as stored.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Server product state keyed by barcode, in the FormatProductSnapshot text form. It is filled
    /// by ApplyProductsAsync and RefreshServerSnapshotsForUploadAsync and read by
    /// RecordLocalUploadReport as the "before" value. Keys ignore letter case.
    /// </summary>
    private readonly Dictionary<string, string> _serverProductSnapshotByBarcode =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Server category state keyed by name, ignoring case; each value is either the category name
    /// itself or the word "deleted".
    /// </summary>
    private readonly Dictionary<string, string> _serverCategorySnapshotByName =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Server special price type state keyed by code, ignoring case; each value has the form
    /// "name=…; deleted=0|1".
    /// </summary>
    private readonly Dictionary<string, string> _serverSpecialPriceTypeSnapshotByCode =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cloned so the element outlives the parsed document. ExtractTableArray returns it whenever a
    /// table is absent, so callers can enumerate without null checks and their loops simply run
    /// zero times.
    /// </summary>
    private static readonly JsonElement EmptyTableArray = JsonDocument.Parse("[]").RootElement.Clone();

    /// <summary>
    /// Reads the stored direction. Only two exact, case-sensitive values (after trimming) select a
    /// one-way direction; any other stored text falls through to BiDirectional.
    /// </summary>
    public async Task<CatalogSyncDirection> GetDirectionAsync()
    {
        string raw = (await AppServices.AppSettingsRepository.GetValueAsync("CatalogSyncDirection")).Trim();
        return raw switch
        {
            "SmartPOSToDorreVia" => CatalogSyncDirection.LocalToServer,
            "DorreViaToSmartPOS" => CatalogSyncDirection.ServerToLocal,
            _ => CatalogSyncDirection.BiDirectional
        };
    }

    public async Task SetDirectionAsync(CatalogSyncDirection direction)
    {
        // Inverse of GetDirectionAsync: BiDirectional and any other enum value are stored as
        // "BiDirectional", which the read side maps back through its default arm.
        string value = direction switch
        {
            CatalogSyncDirection.LocalToServer => "SmartPOSToDorreVia",
            CatalogSyncDirection.ServerToLocal => "DorreViaToSmartPOS",
            _ => "BiDirectional"
        };

        await AppServices.AppSettingsRepository.SetValueAsync("CatalogSyncDirection", value);
    }

    /// <summary>
    /// Asks the server whether this installation may replace the server catalog and caches the
    /// answer in the AllowReplaceServerCatalog setting for use when the server cannot be reached.
    /// </summary>
    public async Task<InstallationSyncOptions> GetInstallationSyncOptionsAsync(CancellationToken ct = default)
    {
        string license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        string secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
        // With either credential blank no request is made and the cached permission is not
        // consulted; the result carries only the error text.
        if (license == "" || secret == "")
            return new InstallationSyncOptions { Error = "License key and API secret are not configured." };

        var resp = await PostJsonAsync("/sync/get_installation_sync_options.php", new { }, license, secret, ct)
            .ConfigureAwait(false);

        // On a failed call or missing body, a cached "1" still grants permission but the result
        // also carries an error saying the value is the last known one. Any other cached value
        // returns only the error.
        if (!resp.Ok || resp.Root is null)
        {
            string cached = await AppServices.AppSettingsRepository.GetValueAsync("AllowReplaceServerCatalog");
            if (cached == "1")
                return new InstallationSyncOptions
                {
                    AllowReplaceServerCatalog = true,
                    Error = resp.Error ?? "Could not refresh permission from server (using last known allowed state)."
                };

            return new InstallationSyncOptions
            {
                Error = resp.Error
                    ?? "Could not load replace-catalog permission from server. Deploy sync/get_installation_sync_options.php and run the allow_replace_server_catalog migration."
            };
        }

        var root = resp.Root.Value;
        // Permission needs a JSON number equal to 1. A string "1", the literal true, or the number
        // 2 all leave allow false.
        bool allow = root.TryGetProperty("allow_replace_server_catalog", out JsonElement el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt32(out var flag)
            && flag == 1;

        string? warning = ExtractString(root, "warning");

        // The cache is rewritten after every successful response, including "0" when permission is
        // withdrawn, so the fallback above always reflects the last server answer.
        await AppServices.AppSettingsRepository.SetValueAsync(
            "AllowReplaceServerCatalog",
            allow ? "1" : "0");

        return new InstallationSyncOptions
        {
            AllowReplaceServerCatalog = allow,
            Warning = warning
        };
    }

/// <summary>
/// Opens one connection and reuses it for all four counts; each count excludes soft-deleted rows.
/// </summary>
public async Task<LocalCatalogSummary> GetLocalCatalogSummaryAsync(CancellationToken ct = default)
    {
        using DbConnection connection = DbConnectionFactory.CreateConnection();
        await connection.OpenAsync(ct);

        return new LocalCatalogSummary
        {
            DatabasePath = DbProvider.MariaDb is { } tenant
                ? $"Shared database {tenant.Database} on {tenant.Host}:{tenant.Port}"
                : "Not connected",
            Categories = await CountActiveAsync(connection, "Categories", ct),
            Products = await CountActiveAsync(connection, "Products", ct),
            SpecialPriceTypes = await CountActiveAsync(connection, "SpecialPriceTypes", ct),
            ProductSpecialPrices = await CountActiveAsync(connection, "ProductSpecialPrices", ct)
        };
    }

    /// <summary>
    /// Counts rows whose is_deleted is 0 or NULL; COALESCE turns a NULL flag into 0, so such rows
    /// count as active.
    /// </summary>
    private static async Task<int> CountActiveAsync(DbConnection connection, string table, CancellationToken ct)
    {
        using DbCommand cmd = connection.CreateCommand();
        // The table name is interpolated into the SQL, so callers pass only the fixed table names
        // written in this class.
        cmd.CommandText = $"SELECT COUNT(*) FROM {table} WHERE COALESCE(is_deleted,0)=0";
        object? v = await cmd.ExecuteScalarAsync(ct);
        // A null or DBNull scalar becomes 0; otherwise the provider's numeric type is converted to
        // int.
        return v is null or DBNull ? 0 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Runs the full two-way sync. It checks credentials, takes the lock, forces the stored
    /// direction to BiDirectional, and checks the slug. It then backs up, scans for missing
    /// barcodes, downloads and applies server changes, and uploads pending local rows. Last, it
    /// moves the watermark and uploads the report. Exceptions from download or upload propagate to
    /// the caller after the lock is released.
    /// </summary>
    public async Task<CatalogSyncResult> RunOnDemandSyncAsync(
        IProgress<CatalogSyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Progress percentages are fixed milestones reported before each phase starts, not
        // measured fractions of work.
        progress?.Report(new CatalogSyncProgress { Percent = 2, Message = "Preparing bi-directional sync..." });

        string license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        string secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();

        // Credentials are checked before the lock is requested, so a misconfigured install never
        // holds the lock.
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Online license settings are missing. Please set License Key and API Secret first."
            };
        }

        // await using releases the lock on every exit path, including the early returns below and
        // exceptions thrown by download or upload. A null result means the lock could not be taken
        // with 30 as the wait argument.
        await using SharedLock? syncLock = await SharedLock.TryAcquireAsync(
            CatalogSyncLockName,
            30);
        if (syncLock is null)
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = CatalogSyncBusyMessage
            };
        }

        // Overwrites whatever direction was stored, and does so before the slug check, so even a
        // run that stops at the slug check leaves BiDirectional saved.
        await SetDirectionAsync(CatalogSyncDirection.BiDirectional);

        // GetCategorySlugAsync returns a fixed value, so the blank-slug branch is reached only if
        // that method is changed to return blank text.
        string categorySlug = await GetCategorySlugAsync();
        if (string.IsNullOrWhiteSpace(categorySlug))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Catalog sync category slug is not configured in AppConstants.DefaultCatalogCategorySlug."
            };
        }

        var report = new CatalogSyncReport();
        // Snapshot dictionaries are instance state; clearing them stops server values from a
        // previous run on the same instance from appearing as "before" values in this report.
        ClearServerSnapshots();

        // Step 1: Mandatory backup before sync
        progress?.Report(new CatalogSyncProgress { Percent = 8, Message = "For safety, backing up local database to server..." });
        // A failed backup does not stop the sync; its message only becomes a warning in the
        // report.
        var backupResult = await BackupService.RunScheduledBackupAsync("server", manualUpload: true, ct).ConfigureAwait(false);
        report.BackupMessage = backupResult.ok ? "Local database backup uploaded to server." : $"Backup warning: {backupResult.message}";

        progress?.Report(new CatalogSyncProgress { Percent = 15, Message = "Checking local products for barcodes..." });
        // Only adds report rows for active products whose barcode is blank or matches the excluded
        // pattern; no data is changed.
        await ScanMissingLocalBarcodesAsync(report, ct).ConfigureAwait(false);

        // Download runs before upload. A failed download throws InvalidOperationException, which
        // leaves this method before any upload and before the watermark moves, so the next run
        // requests the same window again.
        progress?.Report(new CatalogSyncProgress { Percent = 35, Message = $"Downloading server changes ({categorySlug})..." });
        (int downloaded, string downloadServerTime) = await DownloadAndApplyServerChangesAsync(
            license,
            secret,
            categorySlug,
            report,
            ct).ConfigureAwait(false);

        // Uploads only rows still marked pending, including any whose timestamps the download has
        // not overwritten; a server error or an applied-count shortfall throws and leaves those
        // rows pending.
        progress?.Report(new CatalogSyncProgress { Percent = 65, Message = "Uploading local changes..." });
        (int uploaded, string uploadServerTime) = await UploadLocalChangesAsync(
            license,
            secret,
            categorySlug,
            report,
            uploadAllLocalRows: false,
            ct).ConfigureAwait(false);

        // Upload returns a null time when nothing was pending. Both times go to SyncTimeHelper,
        // and its result is stored as the value GetDownloadSinceUtc reads on the next run.
        string watermark = SyncTimeHelper.PickLatestServerTime(downloadServerTime, uploadServerTime);
        await AppServices.AppSettingsRepository.SetValueAsync("CatalogLastSyncUtc", watermark);

        report.SyncFinishedUtc = DateTime.UtcNow;
        progress?.Report(new CatalogSyncProgress { Percent = 90, Message = "Uploading sync report to server..." });
        // The report is uploaded after the watermark is saved, so a failure here does not undo the
        // sync already applied.
        string savedPath = await CatalogSyncReportWriter.UploadReportToServerAsync(report, ct).ConfigureAwait(false);
        report.SavedServerPath = savedPath;

        progress?.Report(new CatalogSyncProgress { Percent = 100, Message = "Sync completed." });
        // Example: 3 uploaded and 5 downloaded give "Sync finished. Uploaded: 3, Downloaded: 5."
        // followed by per-direction added (+), updated (~) and deleted (-) counts from the report
        // lists.
        string msg = $"Sync finished. Uploaded: {uploaded}, Downloaded: {downloaded}. " +
                     $"Local→Server: +{report.LocalAdded.Count} ~{report.LocalUpdated.Count} -{report.LocalDeleted.Count}. " +
                     $"Server→Local: +{report.ServerAdded.Count} ~{report.ServerUpdated.Count} -{report.ServerDeleted.Count}.";
        if (report.HasIssues)
            msg += $" Review report ({report.MissingBarcodes.Count} missing barcodes, {report.Duplicates.Count} duplicates).";

        return new CatalogSyncResult
        {
            Ok = true,
            Message = msg,
            UploadedRows = uploaded,
            DownloadedRows = downloaded,
            Report = report
        };
    }

    /// <summary>Replace server catalog for this store with local POS data (permanent purge on server).</summary>
    public async Task<CatalogSyncResult> RunForceReplicateToServerAsync(
        IProgress<CatalogSyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Unlike the on-demand run this never downloads. It backs up, permanently purges the
        // server catalog for the slug, re-marks every active local row as pending, and uploads
        // them all with replace_mode set, so the server ends up holding only the local active
        // rows.
        progress?.Report(new CatalogSyncProgress { Percent = 2, Message = "Preparing force replicate to server..." });

        string license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        string secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();

        // Same credential gate as the on-demand run, applied before any lock or network call.
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Online license settings are missing. Please set License Key and API Secret first."
            };
        }

        // Same lock name and wait argument as the on-demand run, so the two cannot run together
        // through this lock.
        await using SharedLock? syncLock = await SharedLock.TryAcquireAsync(
            CatalogSyncLockName,
            30);
        if (syncLock is null)
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = CatalogSyncBusyMessage
            };
        }

        // Slug check happens after the lock is taken; the early return still releases it through
        // await using.
        string categorySlug = await GetCategorySlugAsync();
        if (string.IsNullOrWhiteSpace(categorySlug))
        {
            return new CatalogSyncResult
            {
                Ok = false,
                Message = "Catalog sync category slug is not configured in AppConstants.DefaultCatalogCategorySlug."
            };
        }

        // The fixed backup text is set first and then extended below with the backup outcome, so
        // both parts appear in one message.
        var report = new CatalogSyncReport
        {
            BackupMessage = "Force replicate — server catalog replaced from local POS."
        };
        ClearServerSnapshots();

        progress?.Report(new CatalogSyncProgress { Percent = 8, Message = "Backing up local database before force replicate..." });
        // As in the on-demand run, a failed backup only adds a warning and does not stop the
        // purge.
        var backupResult = await BackupService.RunScheduledBackupAsync("server", manualUpload: true, ct).ConfigureAwait(false);
        report.BackupMessage = backupResult.ok
            ? $"{report.BackupMessage} Backup uploaded."
            : $"{report.BackupMessage} Backup warning: {backupResult.message}";

        progress?.Report(new CatalogSyncProgress { Percent = 28, Message = "Checking local products for barcodes..." });
        // The barcode scan is for the report only; products with invalid barcodes are also
        // filtered out again when the upload reads them.
        await ScanMissingLocalBarcodesAsync(report, ct).ConfigureAwait(false);

        progress?.Report(new CatalogSyncProgress { Percent = 20, Message = $"Permanently removing server catalog for \"{categorySlug}\"..." });
        // If the purge fails, the method returns before any local row is touched, so local sync
        // state is unchanged and no report is returned.
        PurgeServerResult purge = await PurgeServerTenantCatalogAsync(license, secret, categorySlug, ct)
            .ConfigureAwait(false);
        if (!purge.Ok)
            return new CatalogSyncResult { Ok = false, Message = purge.Error ?? "Server purge failed." };

        progress?.Report(new CatalogSyncProgress
        {
            Percent = 35,
            Message = $"Server purge done (categories: {purge.DeletedCategories}, products: {purge.DeletedProducts}, special prices: {purge.DeletedSpecialPrices}). Preparing local catalog..."
        });

        // Marks every active local row pending with one shared timestamp.
        // MarkAllPendingSyncedAsync flips only rows that are still pending and whose last_updated
        // matches what was read, so this step is what lets the uploaded rows become synced
        // afterwards.
        await RefreshLocalCatalogForForceUploadAsync(ct).ConfigureAwait(false);

        // uploadAllLocalRows reads every active row regardless of status, posts with replace_mode
        // true and uses the 10-minute request timeout.
        progress?.Report(new CatalogSyncProgress { Percent = 45, Message = "Uploading full local catalog to server..." });
        (int uploaded, string uploadServerTime) = await UploadLocalChangesAsync(
            license,
            secret,
            categorySlug,
            report,
            uploadAllLocalRows: true,
            ct).ConfigureAwait(false);

        report.SyncFinishedUtc = DateTime.UtcNow;
        // No download happened, so the watermark comes from the upload's server time alone.
        await AppServices.AppSettingsRepository.SetValueAsync(
            "CatalogLastSyncUtc",
            SyncTimeHelper.PickLatestServerTime(uploadServerTime));

        progress?.Report(new CatalogSyncProgress { Percent = 100, Message = "Force replicate completed." });
        // Reports the purge counts the server returned next to the number of rows uploaded;
        // DownloadedRows is always 0 in this mode.
        string msg = $"Force replicate finished for \"{categorySlug}\". Uploaded {uploaded} rows. " +
                     $"Server deleted: {purge.DeletedCategories} categories, {purge.DeletedProducts} products, {purge.DeletedSpecialPrices} special prices.";
        if (report.HasIssues)
            msg += $" Review report ({report.MissingBarcodes.Count} missing barcodes).";

        return new CatalogSyncResult
        {
            Ok = true,
            Message = msg,
            UploadedRows = uploaded,
            DownloadedRows = 0,
            Report = report
        };
    }

    /// <summary>
    /// Result of the purge call; the three counts keep their default 0 on failure and on a response
    /// that lacks them.
    /// </summary>
    private sealed record PurgeServerResult(
        bool Ok,
        string? Error,
        int DeletedCategories = 0,
        int DeletedProducts = 0,
        int DeletedSpecialPrices = 0);

    /// <summary>
    /// Posts confirm = true with the slug and allows up to 10 minutes for the server to finish.
    /// </summary>
    private async Task<PurgeServerResult> PurgeServerTenantCatalogAsync(
        string license,
        string secret,
        string categorySlug,
        CancellationToken ct)
    {
        var resp = await PostJsonAsync(
            "/sync/purge_tenant_catalog.php",
            new { category_slug = categorySlug, confirm = true },
            license,
            secret,
            ct,
            requestTimeout: TimeSpan.FromMinutes(10)).ConfigureAwait(false);

        if (!resp.Ok)
        {
            string err = resp.Error ?? "Purge failed.";
            // When the server's error text contains "not enabled" (any case), a hint about the
            // per-license setting is appended before returning.
            if (err.Contains("not enabled", StringComparison.OrdinalIgnoreCase))
                err += " Set allow_replace_server_catalog = 1 for this license on the server.";
            return new PurgeServerResult(false, err);
        }

        // Counts are read from the nested "deleted" object; any missing or non-numeric entry
        // yields 0 rather than failing the purge.
        int cats = ExtractNestedCount(resp.Root, "deleted", "categories");
        int prods = ExtractNestedCount(resp.Root, "deleted", "products");
        int prices = ExtractNestedCount(resp.Root, "deleted", "product_special_prices");
        return new PurgeServerResult(true, null, cats, prods, prices);
    }

    /// <summary>
    /// Prepares local rows for a full re-upload inside one transaction.
    /// </summary>
    private async Task RefreshLocalCatalogForForceUploadAsync(CancellationToken ct)
    {
        // One timestamp for all four tables, so every row read for the upload carries the same
        // last_updated that the later synced-marking compares against.
        string now = SyncTimeHelper.UtcNowString();
        using DbConnection connection = DbConnectionFactory.CreateConnection();
        await connection.OpenAsync(ct);
        using DbTransaction tx = connection.BeginTransaction();

        // Only active rows are touched; soft-deleted rows keep their old status and are excluded
        // from the full-upload reads anyway.
        string[] statements =
        {
            "UPDATE Categories SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0",
            "UPDATE Products SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0",
            "UPDATE SpecialPriceTypes SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0",
            "UPDATE ProductSpecialPrices SET sync_status='pending', last_updated=@Now WHERE COALESCE(is_deleted,0)=0"
        };

        foreach (string sql in statements)
        {
            using DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Now", now);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // If any update throws, Commit is never reached and disposing the transaction discards all
        // four updates together.
        tx.Commit();
    }

    /// <summary>
    /// Returns a completed task with a constant slug; every caller still treats a blank result as
    /// "not configured".
    /// </summary>
    public static Task<string> GetCategorySlugAsync()
    {
        return Task.FromResult("dev");
    }

    /// <summary>
    /// Background upload of pending rows that reports success as a bool. No report is built, so the
    /// server snapshot refresh and report rows are skipped.
    /// </summary>
    public async Task<bool> RunImmediateUploadAsync(CancellationToken ct = default)
    {
        string license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        string secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
        // Missing credentials or slug return false without touching the lock or the network.
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
            return false;

        string categorySlug = (await GetCategorySlugAsync()).Trim();
        if (string.IsNullOrWhiteSpace(categorySlug))
            return false;

        try
        {
            // Passes 0 as the wait argument where the interactive runs pass 30; a null lock
            // returns false without uploading.
            await using SharedLock? syncLock = await SharedLock
                .TryAcquireAsync(CatalogSyncLockName, 0)
                .ConfigureAwait(false);
            if (syncLock is null)
                return false;

            (_, string uploadServerTime) = await UploadLocalChangesAsync(
                license,
                secret,
                categorySlug,
                report: null,
                uploadAllLocalRows: false,
                ct).ConfigureAwait(false);

            // The watermark is written only when the upload returned a time, and it returns none
            // when nothing was pending, so an idle run leaves CatalogLastSyncUtc unchanged.
            if (!string.IsNullOrWhiteSpace(uploadServerTime))
                await AppServices.AppSettingsRepository.SetValueAsync(
                    "CatalogLastSyncUtc",
                    SyncTimeHelper.PickLatestServerTime(uploadServerTime)).ConfigureAwait(false);

            // true means the upload step completed, which includes the case where nothing was
            // pending and no request was sent.
            return true;
        }
        catch
        {
            // Every exception inside the try block becomes false, including upload errors,
            // applied-count shortfalls, HTTP failures and cancellation.
            return false;
        }
    }

    /// <summary>
    /// Reads local rows, posts them in one request, and verifies the server applied every row. It
    /// then marks exactly the sent rows synced and stamps local timestamps with the server time. It
    /// returns the number of rows sent and the server time, or (0, null) when nothing was read.
    /// </summary>
    private async Task<(int Count, string ServerTimeUtc)> UploadLocalChangesAsync(
        string license,
        string secret,
        string categorySlug,
        CatalogSyncReport? report,
        bool uploadAllLocalRows,
        CancellationToken ct)
    {
        using DbConnection connection = DbConnectionFactory.CreateConnection();
        await connection.OpenAsync(ct);

        // uploadAllLocalRows selects every active row (force replace); otherwise only rows with
        // sync_status pending or NULL are read, and those include soft-deleted rows so deletes
        // reach the server.
        List<Dictionary<string, object?>> categories =
            uploadAllLocalRows
                ? await ReadAllCategoriesAsync(connection, ct)
                : await ReadPendingCategoriesAsync(connection, ct);
        // Both product readers drop rows with an invalid barcode; dropped rows never enter the
        // sent list and therefore stay pending.
        List<Dictionary<string, object?>> products =
            uploadAllLocalRows
                ? await ReadAllProductsAsync(connection, report, ct)
                : await ReadPendingProductsAsync(connection, report, ct);
        List<Dictionary<string, object?>> specialPriceTypes =
            uploadAllLocalRows
                ? await ReadAllSpecialPriceTypesAsync(connection, ct)
                : await ReadPendingSpecialPriceTypesAsync(connection, ct);
        List<Dictionary<string, object?>> productSpecialPrices =
            uploadAllLocalRows
                ? await ReadAllProductSpecialPricesAsync(connection, ct)
                : await ReadPendingProductSpecialPricesAsync(connection, ct);

        int pendingCount = categories.Count + products.Count + specialPriceTypes.Count + productSpecialPrices.Count;
        // With nothing to send no request is made and the returned time is null, which callers
        // hand to SyncTimeHelper or check for blank.
        if (pendingCount == 0)
            return (0, null!);

        // Only report-building runs pay for the extra full server fetch that fills the snapshots
        // used as "before" values.
        if (report is not null)
        {
            await RefreshServerSnapshotsForUploadAsync(license, secret, categorySlug, ct).ConfigureAwait(false);
            RecordLocalUploadReport(report, categories, products, specialPriceTypes, productSpecialPrices);
        }

        // The row dictionaries already use snake_case keys; replace_mode tells the server whether
        // this is the full replace after a purge.
        var payload = new
        {
            category_slug = categorySlug,
            replace_mode = uploadAllLocalRows,
            categories,
            products,
            special_price_types = specialPriceTypes,
            product_special_prices = productSpecialPrices
        };

        // Only replace-mode uploads get the 10-minute limit; normal uploads rely on the client's
        // 15-minute timeout.
        var resp = await PostJsonAsync(
            "/sync/upload_catalog.php",
            payload,
            license,
            secret,
            ct,
            uploadAllLocalRows ? TimeSpan.FromMinutes(10) : null);

        // A non-ok response throws before anything is marked synced, so every read row stays
        // pending for the next attempt.
        if (!resp.Ok)
            throw new InvalidOperationException(resp.Error ?? "Upload failed.");

        // Throws when the server applied fewer rows of any table than were sent, again before any
        // local row is marked synced.
        EnsureServerAppliedCounts(
            resp.Root,
            sentCategories: categories.Count,
            sentProducts: products.Count,
            sentSpecialPriceTypes: specialPriceTypes.Count,
            sentProductSpecialPrices: productSpecialPrices.Count,
            report);

        // Falls back to local UTC now when the server omits server_time, so a watermark value is
        // always produced.
        string serverTimeUtc = resp.Root is { } root
            ? (ExtractString(root, "server_time") ?? SyncTimeHelper.UtcNowString())
            : SyncTimeHelper.UtcNowString();

        // Records table, key column, key and the exact last_updated that was sent for each row, so
        // marking can skip rows edited while the request was in flight.
        var sent = new List<(string Table, string KeyCol, int Key, string? Last)>();
        AddSentRows(sent, "Categories", "CategoryId", "category_id", categories);
        AddSentRows(sent, "Products", "ProductId", "product_id", products);
        AddSentRows(sent, "SpecialPriceTypes", "Id", "id", specialPriceTypes);
        AddSentRows(sent, "ProductSpecialPrices", "Id", "id", productSpecialPrices);
        // Marking and timestamp alignment share one transaction, so either both apply or neither
        // does.
        await FinalizeSuccessfulUploadAsync(connection, serverTimeUtc, sent, ct);

        // The count is rows sent, not rows the server reported as applied; the check above
        // guarantees applied is at least this many per table.
        return (pendingCount, serverTimeUtc);
    }

    /// <summary>
    /// Marking must run before alignment: marking matches each row on the last_updated value that
    /// was sent, and alignment then overwrites last_updated for every active row.
    /// </summary>
    private async Task FinalizeSuccessfulUploadAsync(
        DbConnection connection,
        string serverTimeUtc,
        List<(string Table, string KeyCol, int Key, string? Last)> sent,
        CancellationToken ct)
    {
        using DbTransaction tx = connection.BeginTransaction();
        await MarkAllPendingSyncedAsync(connection, tx, sent, ct);
        await AlignLocalCatalogTimestampsAsync(connection, tx, serverTimeUtc, ct);
        tx.Commit();
    }

    private static async Task MarkAllPendingSyncedAsync(DbConnection connection, DbTransaction tx,
        List<(string Table, string KeyCol, int Key, string? Last)> sent, CancellationToken ct)
    {
        // One UPDATE per sent row, all inside the caller's transaction.
        foreach (var row in sent)
        {
            using DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // Flips a row to synced only if it is still pending and its last_updated equals the
            // sent value. Example: a product sent with last_updated ending 10:00:00 but edited
            // locally to 10:00:05 during the upload stays pending and goes out on the next run.
            cmd.CommandText = $"UPDATE {row.Table} SET sync_status = 'synced' WHERE {row.KeyCol} = @Id AND (last_updated = @Last OR last_updated IS NULL) AND COALESCE(sync_status, 'pending') = 'pending'";
            cmd.Parameters.AddWithValue("@Id", row.Key);
            // A null sent value becomes DBNull; since "last_updated = NULL" is never true in SQL,
            // such rows match only through the IS NULL branch.
            cmd.Parameters.AddWithValue("@Last", (object?)row.Last ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Converts each row's key with Convert.ToInt32 because product rows carry product_id as a
    /// string; for example "12" becomes 12.
    /// </summary>
    private static void AddSentRows(List<(string Table, string KeyCol, int Key, string? Last)> sent,
        string table, string keyCol, string keyField, List<Dictionary<string, object?>> rows)
    {
        foreach (Dictionary<string, object?> row in rows)
            sent.Add((table, keyCol, Convert.ToInt32(row[keyField]), row["last_updated"]?.ToString()));
    }

    /// <summary>
    /// Align local last_updated to server_time after successful upload so Server→Local always sees
    /// server rows as newer, and manual server edits are detectable on the next inbound pass.
    /// </summary>
    private static async Task AlignLocalCatalogTimestampsAsync(
        DbConnection connection,
        DbTransaction tx,
        string serverTimeUtc,
        CancellationToken ct)
    {
        // Updates every active row in all four tables, not only the sent ones; soft-deleted rows
        // keep their own timestamps.
        string[] statements =
        {
            "UPDATE Categories SET last_updated=@T WHERE COALESCE(is_deleted,0)=0",
            "UPDATE Products SET last_updated=@T WHERE COALESCE(is_deleted,0)=0",
            "UPDATE SpecialPriceTypes SET last_updated=@T WHERE COALESCE(is_deleted,0)=0",
            "UPDATE ProductSpecialPrices SET last_updated=@T WHERE COALESCE(is_deleted,0)=0"
        };

        foreach (string sql in statements)
        {
            using DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            // The server time string is written as-is; ShouldApplyServerRowAsync normalizes it
            // before comparing.
            cmd.Parameters.AddWithValue("@T", serverTimeUtc);
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Called at the start of each on-demand and force run; immediate uploads build no report and
    /// leave the dictionaries untouched.
    /// </summary>
    private void ClearServerSnapshots()
    {
        _serverProductSnapshotByBarcode.Clear();
        _serverCategorySnapshotByName.Clear();
        _serverSpecialPriceTypeSnapshotByCode.Clear();
    }

    /// <summary>
    /// Fetches server changes since the stored watermark and applies the four tables in one
    /// transaction. It returns the number of rows applied and the server time for the watermark.
    /// </summary>
    private async Task<(int Count, string ServerTimeUtc)> DownloadAndApplyServerChangesAsync(
        string license,
        string secret,
        string categorySlug,
        CatalogSyncReport report,
        CancellationToken ct)
    {
        string sinceRaw = (await AppServices.AppSettingsRepository.GetValueAsync("CatalogLastSyncUtc")).Trim();
        // An empty or unparsable setting is handed to SyncTimeHelper, which produces the since
        // value actually sent.
        string sinceDownload = SyncTimeHelper.GetDownloadSinceUtc(sinceRaw);

        var requestPayload = new
        {
            since_utc = sinceDownload,
            category_slug = categorySlug
        };

        var resp = await PostJsonAsync("/sync/get_catalog_changes.php", requestPayload, license, secret, ct);
        // A non-ok response throws before any local change is made.
        if (!resp.Ok)
            throw new InvalidOperationException(resp.Error ?? "Download failed.");
        if (resp.Root is null)
            return (0, null!);

        using DbConnection connection = DbConnectionFactory.CreateConnection();
        await connection.OpenAsync(ct);
        using DbTransaction tx = connection.BeginTransaction();

        int total = 0;
        // Maps server category ids to local ids. ApplyCategoriesAsync fills it and
        // ApplyProductsAsync reads it, which is why categories must be applied first.
        var categoryIdMap = new Dictionary<int, int>();
        // Categories come before products, and types before prices, because products resolve
        // categories and prices resolve local product and type ids through rows written earlier in
        // this same transaction.
        total += await ApplyCategoriesAsync(connection, tx, resp.Root.Value, categoryIdMap, report, ct);
        total += await ApplyProductsAsync(connection, tx, resp.Root.Value, categoryIdMap, report, ct);
        total += await ApplySpecialPriceTypesAsync(connection, tx, resp.Root.Value, report, ct);
        total += await ApplyProductSpecialPricesAsync(connection, tx, resp.Root.Value, report, ct);
        // If any apply step throws, Commit is skipped and disposal discards the changes to all
        // four tables together.
        tx.Commit();

        string? serverTime = ExtractString(resp.Root.Value, "server_time");
        // A blank server_time falls back to local UTC now so the caller always gets a time.
        return (total, string.IsNullOrWhiteSpace(serverTime) ? SyncTimeHelper.UtcNowString() : serverTime!);
    }

    #region Read/write helpers

    /// <summary>
    /// Pending categories include soft-deleted rows so deletes are uploaded; a NULL sync_status
    /// counts as pending.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingCategoriesAsync(DbConnection conn, CancellationToken ct)
    {
        return await ReadRowsAsync(conn, """
            SELECT CategoryId, CategoryName, CreatedDate,
                   COALESCE(last_updated, datetime('now')) AS last_updated,
                   COALESCE(is_deleted, 0) AS is_deleted
            FROM Categories
            WHERE COALESCE(sync_status, 'pending') = 'pending'
            ORDER BY CategoryId
            """,
            row => new Dictionary<string, object?>
            {
                ["category_id"] = row.GetInt32(0),
                ["category_name"] = row.GetString(1),
                ["created_at"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["last_updated"] = row.IsDBNull(3) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(3),
                ["is_deleted"] = row.GetInt32(4)
            },
            ct);
    }

    /// <summary>
    /// Pending products are read with their category name through a LEFT JOIN, so a product whose
    /// category row is missing is still read, with a null category_name.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingProductsAsync(
        DbConnection conn,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        var all = await ReadRowsAsync(conn, """
            SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId,
                   c.CategoryName, p.MRP, p.PurchasePrice, p.SellingPrice, p.StockQuantity,
                   p.CreatedDate,
                   COALESCE(p.last_updated, p.LastUpdated, datetime('now')) AS last_updated,
                   COALESCE(p.is_deleted, 0) AS is_deleted
            FROM Products p
            LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
            WHERE COALESCE(p.sync_status, 'pending') = 'pending'
            ORDER BY p.ProductId
            """,
            row => new Dictionary<string, object?>
            {
                ["product_id"] = row.GetInt32(0).ToString(),
                ["barcode"] = row.IsDBNull(1) ? null : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["category_id"] = row.GetInt32(3),
                ["category_name"] = row.IsDBNull(4) ? null : row.GetString(4),
                ["standard_price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["purchase_price"] = row.IsDBNull(6) ? 0m : (decimal)row.GetDouble(6),
                ["offer_price"] = row.IsDBNull(7) ? 0m : (decimal)row.GetDouble(7),
                ["stock_quantity"] = row.IsDBNull(8) ? 0 : (int)Math.Round(row.GetDouble(8)),
                ["created_at"] = row.IsDBNull(9) ? null : row.GetString(9),
                ["last_updated"] = row.IsDBNull(10) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(10),
                ["is_deleted"] = row.GetInt32(11)
            },
            ct);

        // Invalid barcodes are removed here and reported under MissingBarcodes when a report
        // exists.
        return FilterValidUploadProducts(all, report);
    }

    /// <summary>
    /// Reads only active categories, so deleted categories are not sent in replace mode.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> ReadAllCategoriesAsync(DbConnection conn, CancellationToken ct) =>
        ReadRowsAsync(conn, """
            SELECT CategoryId, CategoryName, CreatedDate,
                   COALESCE(last_updated, datetime('now')) AS last_updated,
                   COALESCE(is_deleted, 0) AS is_deleted
            FROM Categories
            WHERE COALESCE(is_deleted, 0) = 0
            ORDER BY CategoryId
            """,
            row => new Dictionary<string, object?>
            {
                ["category_id"] = row.GetInt32(0),
                ["category_name"] = row.GetString(1),
                ["created_at"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["last_updated"] = row.IsDBNull(3) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(3),
                ["is_deleted"] = row.GetInt32(4)
            },
            ct);

    /// <summary>
    /// Same columns and mapping as ReadPendingProductsAsync, but it selects every active product
    /// regardless of sync_status.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadAllProductsAsync(
        DbConnection conn,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        var all = await ReadRowsAsync(conn, """
            SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId,
                   c.CategoryName, p.MRP, p.PurchasePrice, p.SellingPrice, p.StockQuantity,
                   p.CreatedDate,
                   COALESCE(p.last_updated, p.LastUpdated, datetime('now')) AS last_updated,
                   COALESCE(p.is_deleted, 0) AS is_deleted
            FROM Products p
            LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
            WHERE COALESCE(p.is_deleted, 0) = 0
            ORDER BY p.ProductId
            """,
            row => new Dictionary<string, object?>
            {
                ["product_id"] = row.GetInt32(0).ToString(),
                ["barcode"] = row.IsDBNull(1) ? null : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["category_id"] = row.GetInt32(3),
                ["category_name"] = row.IsDBNull(4) ? null : row.GetString(4),
                ["standard_price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["purchase_price"] = row.IsDBNull(6) ? 0m : (decimal)row.GetDouble(6),
                ["offer_price"] = row.IsDBNull(7) ? 0m : (decimal)row.GetDouble(7),
                ["stock_quantity"] = row.IsDBNull(8) ? 0 : (int)Math.Round(row.GetDouble(8)),
                ["created_at"] = row.IsDBNull(9) ? null : row.GetString(9),
                ["last_updated"] = row.IsDBNull(10) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(10),
                ["is_deleted"] = row.GetInt32(11)
            },
            ct);

        return FilterValidUploadProducts(all, report);
    }

    /// <summary>
    /// Every active special price type, with the same mapping as the pending reader.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> ReadAllSpecialPriceTypesAsync(DbConnection conn, CancellationToken ct) =>
        ReadRowsAsync(conn, """
            SELECT Id, Code, Name, Description, IsActive,
                   COALESCE(last_updated, UpdatedAt, datetime('now')) AS last_updated,
                   COALESCE(is_deleted, 0) AS is_deleted
            FROM SpecialPriceTypes
            WHERE COALESCE(is_deleted, 0) = 0
            ORDER BY Id
            """,
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["code"] = row.IsDBNull(1) ? "" : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["description"] = row.IsDBNull(3) ? null : row.GetString(3),
                ["is_active"] = row.GetInt32(4),
                ["last_updated"] = row.IsDBNull(5) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(5),
                ["is_deleted"] = row.GetInt32(6)
            },
            ct);

    /// <summary>
    /// The INNER JOINs drop prices whose product or type row is missing, and the filter also drops
    /// prices that belong to deleted products.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> ReadAllProductSpecialPricesAsync(DbConnection conn, CancellationToken ct) =>
        ReadRowsAsync(conn, """
            SELECT psp.Id, psp.ProductId, p.BarcodeId, psp.SpecialPriceTypeId, spt.Code, psp.Price,
                   COALESCE(psp.last_updated, psp.UpdatedAt, datetime('now')) AS last_updated,
                   COALESCE(psp.is_deleted, 0) AS is_deleted
            FROM ProductSpecialPrices psp
            INNER JOIN Products p ON p.ProductId = psp.ProductId
            INNER JOIN SpecialPriceTypes spt ON spt.Id = psp.SpecialPriceTypeId
            WHERE COALESCE(psp.is_deleted, 0) = 0 AND COALESCE(p.is_deleted, 0) = 0
            ORDER BY psp.Id
            """,
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["product_id"] = row.GetInt32(1).ToString(),
                ["product_barcode"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["special_price_type_id"] = row.GetInt32(3),
                ["special_price_type_code"] = row.IsDBNull(4) ? "" : row.GetString(4),
                ["price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["last_updated"] = row.IsDBNull(6) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(6),
                ["is_deleted"] = row.GetInt32(7)
            },
            ct);

    /// <summary>
    /// Splits rows by barcode validity: valid rows are returned for upload and the others become
    /// MissingBarcodes report rows. When report is null the others are dropped silently.
    /// </summary>
    private List<Dictionary<string, object?>> FilterValidUploadProducts(
        List<Dictionary<string, object?>> all,
        CatalogSyncReport? report)
    {
        var list = new List<Dictionary<string, object?>>();
        foreach (Dictionary<string, object?> row in all)
        {
            string? barcode = row["barcode"]?.ToString();
            if (IsValidSyncBarcode(barcode))
            {
                list.Add(row);
                continue;
            }

            // In the report row, BeforeValue holds the product name, Field holds the category name
            // and AfterValue holds the rejected barcode.
            report?.MissingBarcodes.Add(new SyncReportRow
            {
                EntityType = "Product",
                Source = "Local",
                Action = "Skipped upload",
                Key = row["product_id"]?.ToString() ?? "",
                BeforeValue = row["name"]?.ToString(),
                Field = row["category_name"]?.ToString(),
                AfterValue = barcode,
                Notes = "Missing or invalid barcode — not uploaded."
            });
        }

        return list;
    }

    /// <summary>
    /// Pending special price types include soft-deleted rows so deletes are uploaded.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingSpecialPriceTypesAsync(DbConnection conn, CancellationToken ct)
    {
        return await ReadRowsAsync(conn, """
            SELECT Id, Code, Name, Description, IsActive,
                   COALESCE(last_updated, UpdatedAt, datetime('now')) AS last_updated,
                   COALESCE(is_deleted, 0) AS is_deleted
            FROM SpecialPriceTypes
            WHERE COALESCE(sync_status, 'pending') = 'pending'
            ORDER BY Id
            """,
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["code"] = row.IsDBNull(1) ? "" : row.GetString(1),
                ["name"] = row.IsDBNull(2) ? "" : row.GetString(2),
                ["description"] = row.IsDBNull(3) ? null : row.GetString(3),
                ["is_active"] = row.GetInt32(4),
                ["last_updated"] = row.IsDBNull(5) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(5),
                ["is_deleted"] = row.GetInt32(6)
            },
            ct);
    }

    /// <summary>
    /// Pending prices are filtered by the price row's own status only. The inner joins leave out
    /// prices whose product or type row is missing; those are never sent and stay pending.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadPendingProductSpecialPricesAsync(DbConnection conn, CancellationToken ct)
    {
        return await ReadRowsAsync(conn, """
            SELECT psp.Id, psp.ProductId, p.BarcodeId, psp.SpecialPriceTypeId, spt.Code, psp.Price,
                   COALESCE(psp.last_updated, psp.UpdatedAt, datetime('now')) AS last_updated,
                   COALESCE(psp.is_deleted, 0) AS is_deleted
            FROM ProductSpecialPrices psp
            INNER JOIN Products p ON p.ProductId = psp.ProductId
            INNER JOIN SpecialPriceTypes spt ON spt.Id = psp.SpecialPriceTypeId
            WHERE COALESCE(psp.sync_status, 'pending') = 'pending'
            ORDER BY psp.Id
            """,
            row => new Dictionary<string, object?>
            {
                ["id"] = row.GetInt32(0),
                ["product_id"] = row.GetInt32(1).ToString(),
                ["product_barcode"] = row.IsDBNull(2) ? null : row.GetString(2),
                ["special_price_type_id"] = row.GetInt32(3),
                ["special_price_type_code"] = row.IsDBNull(4) ? "" : row.GetString(4),
                ["price"] = row.IsDBNull(5) ? 0m : (decimal)row.GetDouble(5),
                ["last_updated"] = row.IsDBNull(6) ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") : row.GetString(6),
                ["is_deleted"] = row.GetInt32(7)
            },
            ct);
    }

    /// <summary>
    /// Runs the query without a transaction and calls map once per row while the reader is on that
    /// row, so map must read columns immediately.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(
        DbConnection conn,
        string sql,
        Func<DbDataReader, Dictionary<string, object?>> map,
        CancellationToken ct)
    {
        var list = new List<Dictionary<string, object?>>();
        using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using DbDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(map(r));
        return list;
    }

    /// <summary>
    /// Applies server categories. A name that already exists locally under another id is merged
    /// into the local row, and the server id is remapped to the local id. Otherwise the row is
    /// upserted by id when the server timestamp is newer. It returns the number of rows written.
    /// </summary>
    private async Task<int> ApplyCategoriesAsync(
        DbConnection conn,
        DbTransaction tx,
        JsonElement root,
        Dictionary<int, int> categoryIdMap,
        CatalogSyncReport report,
        CancellationToken ct)
    {
        JsonElement arr = ExtractTableArray(root, "categories");
        int count = 0;

        foreach (JsonElement item in arr.EnumerateArray())
        {
            int id = ExtractInt(item, "category_id");
            // Rows with a missing or non-positive id are ignored and do not enter the id map.
            if (id <= 0) continue;

            string name = (ExtractString(item, "category_name") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // An unparsable or missing server timestamp normalizes to now, which makes it newer
            // than most local rows.
            string incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));
            int isDeleted = ExtractInt(item, "is_deleted") > 0 ? 1 : 0;
            // The snapshot is recorded before the timestamp decision, so server rows that are
            // later skipped still appear as "before" values in the report.
            _serverCategorySnapshotByName[name] = isDeleted > 0 ? "deleted" : name;

            // Name matching is case-insensitive and ignores surrounding spaces, so "Snacks "
            // matches "snacks".
            int existingByNameId = await GetCategoryIdByNameAsync(conn, tx, name, ct);
            if (existingByNameId > 0 && existingByNameId != id)
            {
                // The timestamp comparison uses the local row found by name, not the server id.
                bool shouldApplyByName = await ShouldApplyServerRowAsync(conn, tx, "Categories", "CategoryId", existingByNameId, incoming, ct);
                if (!shouldApplyByName)
                {
                    // Keep local category shape; remap server id to local id.
                    categoryIdMap[id] = existingByNameId;
                    continue;
                }

                using DbCommand mergeCmd = conn.CreateCommand();
                mergeCmd.Transaction = tx;
                // The merge keeps the local CategoryId and CreatedDate and copies only the name,
                // timestamp and deleted flag from the server.
                mergeCmd.CommandText = """
                    UPDATE Categories
                    SET CategoryName = @Name,
                        last_updated = @Last,
                        is_deleted = @Del,
                        sync_status = 'synced'
                    WHERE CategoryId = @ExistingId
                    """;
                mergeCmd.Parameters.AddWithValue("@Name", name);
                mergeCmd.Parameters.AddWithValue("@Last", incoming);
                mergeCmd.Parameters.AddWithValue("@Del", isDeleted);
                mergeCmd.Parameters.AddWithValue("@ExistingId", existingByNameId);
                await mergeCmd.ExecuteNonQueryAsync(ct);

                // Products that reference the server id will resolve to this local id through the
                // map.
                categoryIdMap[id] = existingByNameId;
                report.ServerUpdated.Add(MakeReportRow("Category", "Server→Local", name, "Merged by name", incoming, isDeleted > 0 ? "deleted" : "active"));
                count++;
                continue;
            }

            bool shouldApply = await ShouldApplyServerRowAsync(conn, tx, "Categories", "CategoryId", id, incoming, ct);
            if (!shouldApply)
            {
                // A skipped row still maps id to itself so later product rows referencing it
                // resolve to the same local id.
                categoryIdMap[id] = id;
                report.Skipped.Add(MakeReportRow("Category", "Server→Local", name, incoming, "Local kept", "Kept local version (last_updated)."));
                continue;
            }

            // Checked before the upsert so the report can tell an update from an insert.
            bool existed = await RowExistsAsync(conn, tx, "Categories", "CategoryId", id, ct);
            using DbCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // CreatedDate is used only on insert; on conflict the existing CreatedDate stays and
            // the other columns take the server values.
            cmd.CommandText = """
                INSERT INTO Categories (CategoryId, CategoryName, CreatedDate, last_updated, is_deleted, sync_status)
                VALUES (@Id, @Name, COALESCE(@CreatedDate, datetime('now')), @Last, @Del, 'synced')
                ON CONFLICT(CategoryId) DO UPDATE SET
                    CategoryName = excluded.CategoryName,
                    last_updated = excluded.last_updated,
                    is_deleted = excluded.is_deleted,
                    sync_status = 'synced'
                """;
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@CreatedDate", (object?)ExtractString(item, "created_at") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Last", incoming);
            cmd.Parameters.AddWithValue("@Del", isDeleted);
            await cmd.ExecuteNonQueryAsync(ct);
            categoryIdMap[id] = id;

            // Deleted takes precedence in the report over updated and added.
            if (isDeleted > 0)
                report.ServerDeleted.Add(MakeReportRow("Category", "Server→Local", name, existed ? "Was active" : "", "Deleted", "Marked deleted from server."));
            else if (existed)
                report.ServerUpdated.Add(MakeReportRow("Category", "Server→Local", name, "Existing", name, "Applied server change."));
            else
                report.ServerAdded.Add(MakeReportRow("Category", "Server→Local", name, "", name, "New category from server."));

            count++;
        }

        return count;
    }

    /// <summary>
    /// Applies server products matched by barcode, not by product id. New barcodes are inserted
    /// with a local auto id, and existing ones are updated when the server timestamp is newer.
    /// Duplicate-key failures are reported instead of aborting the sync.
    /// </summary>
    private async Task<int> ApplyProductsAsync(
        DbConnection conn,
        DbTransaction tx,
        JsonElement root,
        Dictionary<int, int> categoryIdMap,
        CatalogSyncReport? report,
        CancellationToken ct)
    {
        JsonElement arr = ExtractTableArray(root, "products");
        int count = 0;

        foreach (JsonElement item in arr.EnumerateArray())
        {
            string barcode = (ExtractString(item, "barcode") ?? "").Trim();
            string name = ExtractString(item, "name") ?? "";
            string categoryName = (ExtractString(item, "category_name") ?? "").Trim();
            decimal mrp = ExtractDecimal(item, "standard_price");
            decimal selling = ExtractDecimal(item, "offer_price");
            decimal purchase = ExtractDecimal(item, "purchase_price");
            int stock = ExtractInt(item, "stock_quantity");
            bool isDeleted = ExtractInt(item, "is_deleted") > 0;

            if (IsValidSyncBarcode(barcode))
            {
                // Only rows with a valid barcode are recorded as snapshots; the others are
                // reported just below.
                _serverProductSnapshotByBarcode[barcode] =
                    FormatProductSnapshot(name, barcode, categoryName, mrp, selling, purchase, stock, isDeleted);
            }

            // Blank barcodes and barcodes matching the excluded pattern are never applied locally.
            if (!IsValidSyncBarcode(barcode))
            {
                report?.MissingBarcodes.Add(new SyncReportRow
                {
                    EntityType = "Product",
                    Source = "Server",
                    Action = "Skipped",
                    Key = ExtractString(item, "product_id") ?? "",
                    BeforeValue = ExtractString(item, "name"),
                    Field = ExtractString(item, "category_name"),
                    AfterValue = barcode,
                    Notes = "Missing or invalid barcode on server — not applied locally."
                });
                continue;
            }

            string incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));
            int existingId = await GetProductIdByBarcodeAsync(conn, tx, barcode, ct);
            // A barcode with no local row is always inserted; an existing one is skipped when the
            // local last_updated is equal or newer.
            if (existingId > 0 && !await ShouldApplyServerRowAsync(conn, tx, "Products", "ProductId", existingId, incoming, ct))
            {
                report.Skipped.Add(MakeReportRow("Product", "Server→Local", barcode, incoming, "Local kept", "Kept local version (last_updated)."));
                continue;
            }

            int serverCategoryId = ExtractInt(item, "category_id");
            // Category resolution order: the mapped id from ApplyCategoriesAsync, then a local
            // category with the same name, then the server id, then 1. Example: server category 7
            // merged into local 3 by name gives 3; an unmapped id 9 whose name has no local match
            // gives 9.
            int categoryId = 1;
            if (serverCategoryId > 0 && categoryIdMap.TryGetValue(serverCategoryId, out var mapped))
                categoryId = mapped;
            else if (!string.IsNullOrWhiteSpace(categoryName))
            {
                int byName = await GetCategoryIdByNameAsync(conn, tx, categoryName, ct);
                categoryId = byName > 0
                    ? byName
                    : (serverCategoryId > 0 ? serverCategoryId : 1);
            }
            else if (serverCategoryId > 0)
                categoryId = serverCategoryId;

            // INSERT OR IGNORE makes sure the chosen category row exists so the product insert has
            // a target; an existing row with that id is left unchanged even if its name differs.
            using (DbCommand ensureCat = conn.CreateCommand())
            {
                ensureCat.Transaction = tx;
                ensureCat.CommandText = """
                    INSERT OR IGNORE INTO Categories (CategoryId, CategoryName, CreatedDate, last_updated, is_deleted, sync_status)
                    VALUES (@Id, @Name, datetime('now'), @Last, 0, 'synced')
                    """;
                ensureCat.Parameters.AddWithValue("@Id", categoryId);
                // With no category name from the server, the placeholder name is "Category "
                // followed by the id, for example "Category 9".
                ensureCat.Parameters.AddWithValue("@Name", string.IsNullOrWhiteSpace(categoryName) ? $"Category {categoryId}" : categoryName);
                ensureCat.Parameters.AddWithValue("@Last", incoming);
                await ensureCat.ExecuteNonQueryAsync(ct);
            }

            // The local state is captured before the update so the report can show before and
            // after.
            string? before = existingId > 0 ? await ReadProductSnapshotAsync(conn, tx, existingId, ct) : null;

            try
            {
                if (existingId > 0)
                {
                    using DbCommand ensureCat = conn.CreateCommand();
                    ensureCat.Transaction = tx;
                    // Both LastUpdated and last_updated are set so either column feeds the
                    // COALESCE used by the product readers.
                    ensureCat.CommandText = """
                        UPDATE Products SET
                            ProductName = @Name,
                            CategoryId = @CategoryId,
                            MRP = @Mrp,
                            SellingPrice = @Selling,
                            PurchasePrice = @Purchase,
                            StockQuantity = @Stock,
                            LastUpdated = @Last,
                            last_updated = @Last,
                            is_deleted = @Del,
                            sync_status = 'synced'
                        WHERE ProductId = @Id
                        """;
                    ensureCat.Parameters.AddWithValue("@Id", existingId);
                    ensureCat.Parameters.AddWithValue("@Name", name);
                    ensureCat.Parameters.AddWithValue("@CategoryId", categoryId);
                    ensureCat.Parameters.AddWithValue("@Mrp", mrp);
                    ensureCat.Parameters.AddWithValue("@Selling", selling);
                    ensureCat.Parameters.AddWithValue("@Purchase", purchase);
                    ensureCat.Parameters.AddWithValue("@Stock", stock);
                    ensureCat.Parameters.AddWithValue("@Last", incoming);
                    ensureCat.Parameters.AddWithValue("@Del", isDeleted ? 1 : 0);
                    await ensureCat.ExecuteNonQueryAsync(ct);

                    string after = FormatProductSnapshot(name, barcode, categoryName, mrp, selling, purchase, stock, isDeleted);
                    if (isDeleted)
                        report.ServerDeleted.Add(MakeReportRow("Product", "Server→Local", barcode, before, after, "Marked deleted from server."));
                    else
                        report.ServerUpdated.Add(MakeReportRow("Product", "Server→Local", barcode, before, after, "Updated from server (matched by barcode)."));
                }
                else
                {
                    using DbCommand ensureCat = conn.CreateCommand();
                    ensureCat.Transaction = tx;
                    // ProductId comes from the database; fields the server does not send get fixed
                    // defaults such as IsBranded 1, zero tax percents and an empty HSN code.
                    ensureCat.CommandText = """
                        INSERT INTO Products (
                            BarcodeId, ProductName, CategoryId, IsBranded, IsBarcodeGenerated, Unit, PackedDate, ExpiryDate,
                            MRP, SellingPrice, PurchasePrice, StockQuantity, CgstPercent, SgstPercent, HsnCode, CreatedDate, LastUpdated,
                            last_updated, is_deleted, sync_status
                        )
                        VALUES (
                            @Barcode, @Name, @CategoryId, 1, 0, NULL, NULL, NULL,
                            @Mrp, @Selling, @Purchase, @Stock, 0, 0, '', COALESCE(@CreatedDate, datetime('now')), @Last,
                            @Last, @Del, 'synced'
                        )
                        """;
                    ensureCat.Parameters.AddWithValue("@Barcode", barcode);
                    ensureCat.Parameters.AddWithValue("@Name", name);
                    ensureCat.Parameters.AddWithValue("@CategoryId", categoryId);
                    ensureCat.Parameters.AddWithValue("@Mrp", mrp);
                    ensureCat.Parameters.AddWithValue("@Selling", selling);
                    ensureCat.Parameters.AddWithValue("@Purchase", purchase);
                    ensureCat.Parameters.AddWithValue("@Stock", stock);
                    ensureCat.Parameters.AddWithValue("@CreatedDate", (object?)ExtractString(item, "created_at") ?? DBNull.Value);
                    ensureCat.Parameters.AddWithValue("@Last", incoming);
                    ensureCat.Parameters.AddWithValue("@Del", isDeleted ? 1 : 0);
                    await ensureCat.ExecuteNonQueryAsync(ct);

                    string after = FormatProductSnapshot(name, barcode, categoryName, mrp, selling, purchase, stock, isDeleted);
                    report.ServerAdded.Add(MakeReportRow("Product", "Server→Local", barcode, "", after, "New product from server."));
                }

                count++;
            }
            catch (Exception ex) when (DbErrors.IsConstraintViolation(ex))
            {
                // A constraint violation is reported as a duplicate and the loop moves on; count
                // is not increased for that row.
                report.Duplicates.Add(MakeReportRow(
                    "Product",
                    "Server→Local",
                    barcode,
                    before,
                    FormatProductSnapshot(name, barcode, categoryName, mrp, selling, purchase, stock, isDeleted),
                    "Duplicate barcode conflict while applying server row."));
            }
        }

        return count;
    }

    /// <summary>
    /// Case-insensitive, trimmed match on CategoryName; returns the first match's id, or 0 when
    /// none exists.
    /// </summary>
    private static async Task<int> GetCategoryIdByNameAsync(
        DbConnection conn,
        DbTransaction tx,
        string name,
        CancellationToken ct)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT CategoryId
            FROM Categories
            WHERE lower(trim(CategoryName)) = lower(trim(@Name))
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@Name", name);
        object? v = await cmd.ExecuteScalarAsync(ct);
        return v is null or DBNull ? 0 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Applies server special price types. The timestamp check uses the local row with the same
    /// code when one exists, while the upsert is keyed on the server id. It returns the number of
    /// rows written.
    /// </summary>
    private async Task<int> ApplySpecialPriceTypesAsync(
        DbConnection conn,
        DbTransaction tx,
        JsonElement root,
        CatalogSyncReport report,
        CancellationToken ct)
    {
        JsonElement arr = ExtractTableArray(root, "special_price_types");
        int count = 0;

        foreach (JsonElement item in arr.EnumerateArray())
        {
            int id = ExtractInt(item, "id");
            if (id <= 0) continue;

            // A missing code falls back to "TYPE" plus the id, for example "TYPE4" for id 4.
            string code = ExtractString(item, "code") ?? $"TYPE{id}";
            string incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));
            bool isDeleted = ExtractInt(item, "is_deleted") > 0;
            _serverSpecialPriceTypeSnapshotByCode[code] =
                $"name={ExtractString(item, "name") ?? ""}; deleted={(isDeleted ? 1 : 0)}";

            int localId = await GetSpecialPriceTypeIdByCodeAsync(conn, tx, code, ct);
            // When no local row has this code, the comparison falls back to the server id; with no
            // row there either, ShouldApplyServerRowAsync returns true.
            int applyKey = localId > 0 ? localId : id;

            if (!await ShouldApplyServerRowAsync(conn, tx, "SpecialPriceTypes", "Id", applyKey, incoming, ct))
            {
                report.Skipped.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, incoming, "Local kept", "Kept local version."));
                continue;
            }

            bool isDeleteApply = ExtractInt(item, "is_deleted") > 0;
            // A code match or an id match counts as existing, for report classification only.
            bool existed = localId > 0 || await RowExistsAsync(conn, tx, "SpecialPriceTypes", "Id", id, ct);
            using DbCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The conflict target is Id alone; CreatedAt is set only on insert, and UpdatedAt and
            // last_updated both take the server timestamp.
            cmd.CommandText = """
                INSERT INTO SpecialPriceTypes (Id, Code, Name, Description, IsActive, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status)
                VALUES (@Id, @Code, @Name, @Desc, @IsActive, datetime('now'), @Last, @Last, @Del, 'synced')
                ON CONFLICT(Id) DO UPDATE SET
                    Code = excluded.Code,
                    Name = excluded.Name,
                    Description = excluded.Description,
                    IsActive = excluded.IsActive,
                    UpdatedAt = excluded.UpdatedAt,
                    last_updated = excluded.last_updated,
                    is_deleted = excluded.is_deleted,
                    sync_status = 'synced'
                """;
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@Code", code);
            cmd.Parameters.AddWithValue("@Name", ExtractString(item, "name") ?? "");
            cmd.Parameters.AddWithValue("@Desc", (object?)ExtractString(item, "description") ?? DBNull.Value);
            // A deleted type is always written inactive, whatever is_active the server sent.
            cmd.Parameters.AddWithValue("@IsActive", !isDeleteApply && ExtractInt(item, "is_active") > 0 ? 1 : 0);
            cmd.Parameters.AddWithValue("@Last", incoming);
            cmd.Parameters.AddWithValue("@Del", isDeleteApply ? 1 : 0);
            await cmd.ExecuteNonQueryAsync(ct);

            if (isDeleteApply)
                report.ServerDeleted.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, "Active", "Deleted", "From server."));
            else if (existed)
                report.ServerUpdated.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, "Existing", ExtractString(item, "name") ?? "", "Applied server change."));
            else
                report.ServerAdded.Add(MakeReportRow("SpecialPriceType", "Server→Local", code, "", ExtractString(item, "name") ?? "", "New from server."));

            count++;
        }

        return count;
    }

    /// <summary>
    /// Applies server product special prices by resolving the product through its barcode and the
    /// type through its code to local ids. It then upserts on that id pair when the server
    /// timestamp is newer, and returns the number of rows written.
    /// </summary>
    private async Task<int> ApplyProductSpecialPricesAsync(
        DbConnection conn,
        DbTransaction tx,
        JsonElement root,
        CatalogSyncReport report,
        CancellationToken ct)
    {
        JsonElement arr = ExtractTableArray(root, "product_special_prices");
        int count = 0;

        foreach (JsonElement item in arr.EnumerateArray())
        {
            string barcode = (ExtractString(item, "product_barcode") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(barcode))
            {
                // With no barcode in the row, the server's product_id is looked up as a local
                // ProductId to borrow that product's barcode.
                barcode = await ResolveBarcodeForServerProductIdAsync(conn, tx, ExtractString(item, "product_id"), ct);
            }

            string typeCode = (ExtractString(item, "special_price_type_code") ?? "").Trim();
            // A barcode still blank or matching the excluded pattern, or a blank type code, skips
            // the row with a report entry keyed "product_id:type_id".
            if (!IsValidSyncBarcode(barcode) || string.IsNullOrWhiteSpace(typeCode))
            {
                report.Skipped.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", $"{ExtractString(item, "product_id")}:{ExtractInt(item, "special_price_type_id")}", barcode, typeCode, "Missing barcode or type code."));
                continue;
            }

            // Both lookups read rows written earlier in this transaction, so products and types
            // applied in this pass are found.
            int productId = await GetProductIdByBarcodeAsync(conn, tx, barcode, ct);
            int typeId = await GetSpecialPriceTypeIdByCodeAsync(conn, tx, typeCode, ct);
            if (productId <= 0 || typeId <= 0)
            {
                report.Skipped.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", barcode + ":" + typeCode, "", "", "Product or special price type not found locally."));
                continue;
            }

            string incoming = NormalizeTimestamp(ExtractString(item, "last_updated"));
            // The key is built as "productId:typeId", for example "12:3", and parsed back by
            // ShouldApplyCompositeServerRowAsync.
            if (!await ShouldApplyCompositeServerRowAsync(conn, tx, incoming, $"{productId}:{typeId}", ct))
            {
                report.Skipped.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", barcode + ":" + typeCode, incoming, "Local kept", "Kept local."));
                continue;
            }

            bool isDeleted = ExtractInt(item, "is_deleted") > 0;
            decimal price = ExtractDecimal(item, "price");
            // Checked before the upsert so the report can tell an update from an insert.
            bool existed = await ProductSpecialPriceExistsAsync(conn, tx, productId, typeId, ct);
            using DbCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The conflict target is the (ProductId, SpecialPriceTypeId) pair, so server row ids
            // play no part locally.
            cmd.CommandText = """
                INSERT INTO ProductSpecialPrices (ProductId, SpecialPriceTypeId, Price, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status)
                VALUES (@Pid, @Tid, @Price, datetime('now'), @Last, @Last, @Del, 'synced')
                ON CONFLICT(ProductId, SpecialPriceTypeId) DO UPDATE SET
                    Price = excluded.Price,
                    UpdatedAt = excluded.UpdatedAt,
                    last_updated = excluded.last_updated,
                    is_deleted = excluded.is_deleted,
                    sync_status = 'synced'
                """;
            cmd.Parameters.AddWithValue("@Pid", productId);
            cmd.Parameters.AddWithValue("@Tid", typeId);
            cmd.Parameters.AddWithValue("@Price", ExtractDecimal(item, "price"));
            cmd.Parameters.AddWithValue("@Last", incoming);
            cmd.Parameters.AddWithValue("@Del", isDeleted ? 1 : 0);
            await cmd.ExecuteNonQueryAsync(ct);

            // Report keys use barcode and type code, for example "8901234:VIP", which stay stable
            // across installs unlike local ids.
            string key = barcode + ":" + typeCode;
            if (isDeleted)
                report.ServerDeleted.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", key, price.ToString("0.##"), "Deleted", "From server."));
            else if (existed)
                report.ServerUpdated.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", key, "Existing", price.ToString("0.##"), "Applied server change."));
            else
                report.ServerAdded.Add(MakeReportRow("ProductSpecialPrice", "Server→Local", key, "", price.ToString("0.##"), "New from server."));

            count++;
        }

        return count;
    }

    /// <summary>
    /// Returns true when no local row has this key or when the incoming timestamp is strictly
    /// later. A local NULL last_updated is treated as the Unix epoch, so any server value beats it.
    /// </summary>
    private async Task<bool> ShouldApplyServerRowAsync(
        DbConnection conn,
        DbTransaction tx,
        string table,
        string keyCol,
        int key,
        string incomingLast,
        CancellationToken ct)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Table and key column are interpolated, so callers pass only the fixed names written in
        // this class.
        cmd.CommandText = $"""
            SELECT COALESCE(last_updated, '1970-01-01 00:00:00')
            FROM {table}
            WHERE {keyCol} = @Id
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@Id", key);
        object? v = await cmd.ExecuteScalarAsync(ct);
        if (v is null || v is DBNull) return true;
        string localLast = NormalizeTimestamp(v.ToString());
        // Both sides are in the fixed-width yyyy-MM-dd HH:mm:ss form, so ordinal order matches
        // time order. Example: incoming 10:00:05 against local 10:00:00 gives true; equal strings
        // give false and the local row is kept.
        return string.CompareOrdinal(incomingLast, localLast) > 0;
    }

    private async Task<bool> ShouldApplyCompositeServerRowAsync(
        DbConnection conn,
        DbTransaction tx,
        string incomingLast,
        string key,
        CancellationToken ct)
    {
        string[] parts = key.Split(':');
        // A key that does not split into exactly two parts, or whose parts are not integers, is
        // treated as "apply".
        if (parts.Length != 2) return true;
        if (!int.TryParse(parts[0], out int productId) || !int.TryParse(parts[1], out int typeId)) return true;

        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT COALESCE(last_updated, '1970-01-01 00:00:00')
            FROM ProductSpecialPrices
            WHERE ProductId = @Pid AND SpecialPriceTypeId = @Tid
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@Pid", productId);
        cmd.Parameters.AddWithValue("@Tid", typeId);
        object? v = await cmd.ExecuteScalarAsync(ct);
        if (v is null || v is DBNull) return true;
        string localLast = NormalizeTimestamp(v.ToString());
        return string.CompareOrdinal(incomingLast, localLast) > 0;
    }

    /// <summary>
    /// A barcode is valid when it is not blank and, after trimming, does not match the excluded
    /// pattern. Example: "8901234567890" is valid while "P1023" is rejected.
    /// </summary>
    private static bool IsValidSyncBarcode(string? barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
            return false;
        string b = barcode.Trim();
        return !GeneratedBarcodeRegex().IsMatch(b);
    }

    /// <summary>
    /// Reads root.applied[table] as an int; a missing object, a missing table or a non-integer
    /// value gives 0, which counts as a shortfall when rows were sent.
    /// </summary>
    private static int ExtractAppliedCount(JsonElement? root, string table)
    {
        if (root is not { } el
            || !el.TryGetProperty("applied", out JsonElement applied)
            || applied.ValueKind != JsonValueKind.Object)
            return 0;
        if (!applied.TryGetProperty(table, out JsonElement count))
            return 0;
        return count.ValueKind == JsonValueKind.Number && count.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>
    /// Reads root[parent][child] as an int with the same zero fallback as ExtractAppliedCount.
    /// </summary>
    private static int ExtractNestedCount(JsonElement? root, string parent, string child)
    {
        if (root is not { } el
            || !el.TryGetProperty(parent, out JsonElement parentObj)
            || parentObj.ValueKind != JsonValueKind.Object)
            return 0;
        if (!parentObj.TryGetProperty(child, out JsonElement count))
            return 0;
        return count.ValueKind == JsonValueKind.Number && count.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>
    /// Formats the server's "skipped" array for the shortfall message, listing at most eight
    /// entries. Example: ten entries yield eight "entity [key]: reason" parts followed by an
    /// ellipsis.
    /// </summary>
    private static string FormatUploadSkippedDetails(JsonElement? root)
    {
        if (root is not { } el
            || !el.TryGetProperty("skipped", out JsonElement skipped)
            || skipped.ValueKind != JsonValueKind.Array)
            return string.Empty;

        var parts = new List<string>();
        foreach (JsonElement item in skipped.EnumerateArray())
        {
            // Missing entity, key or reason properties show as "?".
            string? entity = item.TryGetProperty("entity", out var e) ? e.GetString() : "?";
            string? key = item.TryGetProperty("key", out var k) ? k.GetString() : "?";
            string? reason = item.TryGetProperty("reason", out var r) ? r.GetString() : "?";
            parts.Add($"{entity} [{key}]: {reason}");
            if (parts.Count >= 8)
            {
                parts.Add("…");
                break;
            }
        }

        return parts.Count > 0
            ? " Skipped on server: " + string.Join("; ", parts) + "."
            : string.Empty;
    }

    /// <summary>
    /// Throws when the server applied fewer rows of any table than were sent, so that the caller
    /// never marks those rows synced. A report row is added first so the shortfall also appears in
    /// the sync report.
    /// </summary>
    private static void EnsureServerAppliedCounts(
        JsonElement? root,
        int sentCategories,
        int sentProducts,
        int sentSpecialPriceTypes,
        int sentProductSpecialPrices,
        CatalogSyncReport? report)
    {
        // Nothing sent means nothing to verify.
        if (sentCategories + sentProducts + sentSpecialPriceTypes + sentProductSpecialPrices == 0)
            return;

        int appliedC = ExtractAppliedCount(root, "categories");
        int appliedP = ExtractAppliedCount(root, "products");
        int appliedS = ExtractAppliedCount(root, "special_price_types");
        int appliedPsp = ExtractAppliedCount(root, "product_special_prices");

        var shortfalls = new List<string>();
        // Only an applied count below the sent count is a shortfall. Example: 5 products sent and
        // 3 applied gives "products: server applied 3 of 5"; applying more than was sent passes.
        if (sentCategories > 0 && appliedC < sentCategories)
            shortfalls.Add($"categories: server applied {appliedC} of {sentCategories}");
        if (sentProducts > 0 && appliedP < sentProducts)
            shortfalls.Add($"products: server applied {appliedP} of {sentProducts}");
        if (sentSpecialPriceTypes > 0 && appliedS < sentSpecialPriceTypes)
            shortfalls.Add($"special price types: server applied {appliedS} of {sentSpecialPriceTypes}");
        if (sentProductSpecialPrices > 0 && appliedPsp < sentProductSpecialPrices)
            shortfalls.Add($"product special prices: server applied {appliedPsp} of {sentProductSpecialPrices}");

        if (shortfalls.Count == 0)
            return;

        string skippedDetails = FormatUploadSkippedDetails(root);
        // The message combines every shortfall with the server's skipped details and states that
        // pending rows were left pending.
        string message = "Upload incomplete — " + string.Join("; ", shortfalls) + "." + skippedDetails
            + " Pending rows were not marked synced.";
        report?.Skipped.Add(MakeReportRow(
            "Upload",
            "Local→Server",
            "catalog",
            "",
            "",
            message + " Check DorreVia SmartPOSAPI/logs/api.log on the server for details."));

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Builds a report row; Action and Field are left unset.
    /// </summary>
    private static SyncReportRow MakeReportRow(
        string entity,
        string source,
        string key,
        string? before,
        string? after,
        string? notes = null)
    {
        return new SyncReportRow
        {
            EntityType = entity,
            Source = source,
            Key = key,
            BeforeValue = before,
            AfterValue = after,
            Notes = notes
        };
    }

    /// <summary>
    /// Classifies each row being uploaded as added, updated or deleted by looking it up in the
    /// server snapshots, and records before and after values. A missing snapshot entry makes a row
    /// count as added.
    /// </summary>
    private void RecordLocalUploadReport(
        CatalogSyncReport report,
        List<Dictionary<string, object?>> categories,
        List<Dictionary<string, object?>> products,
        List<Dictionary<string, object?>> specialPriceTypes,
        List<Dictionary<string, object?>> productSpecialPrices)
    {
        foreach (Dictionary<string, object?> row in categories)
        {
            string name = row["category_name"]?.ToString() ?? "";
            // is_deleted is an int in these dictionaries (read with GetInt32), so the pattern
            // match is enough.
            bool isDeleted = row["is_deleted"] is int d && d > 0;
            if (isDeleted)
            {
                // The before value is the server snapshot for that name, or "Was active" when the
                // server did not report it.
                report.LocalDeleted.Add(MakeReportRow("Category", "Local→Server", name,
                    _serverCategorySnapshotByName.GetValueOrDefault(name, "Was active"),
                    "Deleted",
                    "Uploaded delete."));
                continue;
            }

            string after = $"name={name}; last_updated={row["last_updated"]}";
            // A name the server reported as deleted still counts as an update here, with "deleted"
            // as its before value.
            if (_serverCategorySnapshotByName.ContainsKey(name))
            {
                report.LocalUpdated.Add(MakeReportRow("Category", "Local→Server", name,
                    _serverCategorySnapshotByName.GetValueOrDefault(name),
                    after,
                    "Uploaded update."));
            }
            else
            {
                report.LocalAdded.Add(MakeReportRow("Category", "Local→Server", name, "", after, "Uploaded new category."));
            }
        }

        foreach (Dictionary<string, object?> row in products)
        {
            string barcode = row["barcode"]?.ToString() ?? "";
            string name = row["name"]?.ToString() ?? "";
            string category = row["category_name"]?.ToString() ?? "";
            // Values are normally already decimal and int from the readers; the Convert calls
            // cover any other boxed type.
            decimal mrp = row["standard_price"] is decimal m ? m : Convert.ToDecimal(row["standard_price"] ?? 0m);
            decimal selling = row["offer_price"] is decimal s ? s : Convert.ToDecimal(row["offer_price"] ?? 0m);
            decimal purchase = row["purchase_price"] is decimal p ? p : Convert.ToDecimal(row["purchase_price"] ?? 0m);
            int stock = row["stock_quantity"] is int st ? st : Convert.ToInt32(row["stock_quantity"] ?? 0);
            bool isDeleted = row["is_deleted"] is int d && d > 0;
            string after = FormatProductSnapshot(name, barcode, category, mrp, selling, purchase, stock, isDeleted);

            // The snapshot lookup ignores case, matching how the dictionary was built.
            string before = _serverProductSnapshotByBarcode.GetValueOrDefault(barcode, "(not on server / unknown)");
            if (isDeleted)
            {
                report.LocalDeleted.Add(MakeReportRow("Product", "Local→Server", barcode, before, after, "Uploaded delete."));
            }
            else if (_serverProductSnapshotByBarcode.ContainsKey(barcode))
            {
                // Existing server products are reported field by field rather than as one row.
                AddLocalProductFieldChanges(report, barcode, before, after);
            }
            else
            {
                report.LocalAdded.Add(MakeReportRow("Product", "Local→Server", barcode, "", after, "Uploaded new product."));
            }
        }

        foreach (Dictionary<string, object?> row in specialPriceTypes)
        {
            string code = row["code"]?.ToString() ?? "";
            bool isDeleted = row["is_deleted"] is int d && d > 0;
            string after = $"name={row["name"]}; active={row["is_active"]}; deleted={(isDeleted ? 1 : 0)}";
            string before = _serverSpecialPriceTypeSnapshotByCode.GetValueOrDefault(code, "(not on server / unknown)");

            if (isDeleted)
            {
                report.LocalDeleted.Add(MakeReportRow("SpecialPriceType", "Local→Server", code, before, after, "Uploaded delete."));
            }
            else if (_serverSpecialPriceTypeSnapshotByCode.ContainsKey(code))
            {
                report.LocalUpdated.Add(MakeReportRow("SpecialPriceType", "Local→Server", code, before, after, "Uploaded update."));
            }
            else
            {
                report.LocalAdded.Add(MakeReportRow("SpecialPriceType", "Local→Server", code, "", after, "Uploaded new type."));
            }
        }

        // Server prices are not snapshotted, so every non-deleted price is reported as an update
        // with an unknown before value, never as added.
        foreach (Dictionary<string, object?> row in productSpecialPrices)
        {
            string productBarcode = row["product_barcode"]?.ToString() ?? "";
            string typeCode = row["special_price_type_code"]?.ToString() ?? "";
            string key = productBarcode + ":" + typeCode;
            decimal price = row["price"] is decimal p ? p : Convert.ToDecimal(row["price"] ?? 0m);
            bool isDeleted = row["is_deleted"] is int d && d > 0;
            string afterPrice = isDeleted ? "Deleted" : price.ToString("0.##");

            if (isDeleted)
                report.LocalDeleted.Add(MakeReportRow("ProductSpecialPrice", "Local→Server", key, "", afterPrice, "Uploaded delete."));
            else
                report.LocalUpdated.Add(MakeReportRow("ProductSpecialPrice", "Local→Server", key, "(server price unknown)", afterPrice, "Uploaded price."));
        }
    }

    /// <summary>
    /// Compares two snapshot strings field by field and adds one LocalUpdated row per differing
    /// field. Example: before "mrp=50; sell=45" and after "mrp=55; sell=45" give one row for field
    /// mrp, from 50 to 55.
    /// </summary>
    private static void AddLocalProductFieldChanges(CatalogSyncReport report, string barcode, string before, string after)
    {
        var beforeFields = ParseSnapshotFields(before);
        var afterFields = ParseSnapshotFields(after);
        bool anyField = false;

        // barcode is left out of the list because it is the row's key.
        foreach (string field in new[] { "name", "category", "mrp", "sell", "buy", "stock", "deleted" })
        {
            string bv = beforeFields.GetValueOrDefault(field, "");
            string av = afterFields.GetValueOrDefault(field, "");
            if (string.Equals(bv, av, StringComparison.Ordinal))
                continue;

            anyField = true;
            report.LocalUpdated.Add(new SyncReportRow
            {
                EntityType = "Product",
                Source = "Local→Server",
                Key = barcode,
                Field = field,
                BeforeValue = bv,
                AfterValue = av,
                Notes = "Uploaded field change."
            });
        }

        // When no listed field differs, one row holding both whole snapshots is added so the
        // upload still appears in the report.
        if (!anyField)
        {
            report.LocalUpdated.Add(MakeReportRow("Product", "Local→Server", barcode, before, after, "Uploaded update."));
        }
    }

    /// <summary>
    /// Splits on ';', then at each part's first '='; parts with no key before '=' are skipped. Keys
    /// ignore case. Example: "name=Tea; stock=4" gives name to Tea and stock to 4.
    /// </summary>
    private static Dictionary<string, string> ParseSnapshotFields(string snapshot)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in snapshot.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int idx = part.IndexOf('=');
            if (idx <= 0) continue;
            dict[part[..idx].Trim()] = part[(idx + 1)..].Trim();
        }

        return dict;
    }

    /// <summary>
    /// Fetches the full server catalog for the slug, since the epoch, only to fill the snapshots. A
    /// failed call returns quietly, leaving the snapshots as they are, so uploaded rows may then be
    /// reported as new.
    /// </summary>
    private async Task RefreshServerSnapshotsForUploadAsync(
        string license,
        string secret,
        string categorySlug,
        CancellationToken ct)
    {
        var requestPayload = new { since_utc = "1970-01-01 00:00:00", category_slug = categorySlug };
        var resp = await PostJsonAsync("/sync/get_catalog_changes.php", requestPayload, license, secret, ct)
            .ConfigureAwait(false);
        if (!resp.Ok || resp.Root is null)
            return;

        foreach (JsonElement item in ExtractTableArray(resp.Root.Value, "categories").EnumerateArray())
        {
            string name = (ExtractString(item, "category_name") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            bool isDeleted = ExtractInt(item, "is_deleted") > 0;
            _serverCategorySnapshotByName[name] = isDeleted ? "deleted" : name;
        }

        foreach (JsonElement item in ExtractTableArray(resp.Root.Value, "products").EnumerateArray())
        {
            string barcode = (ExtractString(item, "barcode") ?? "").Trim();
            // Invalid barcodes are left out, matching the rule ApplyProductsAsync uses.
            if (!IsValidSyncBarcode(barcode)) continue;
            _serverProductSnapshotByBarcode[barcode] = FormatProductSnapshot(
                ExtractString(item, "name") ?? "",
                barcode,
                ExtractString(item, "category_name") ?? "",
                ExtractDecimal(item, "standard_price"),
                ExtractDecimal(item, "offer_price"),
                ExtractDecimal(item, "purchase_price"),
                ExtractInt(item, "stock_quantity"),
                ExtractInt(item, "is_deleted") > 0);
        }

        foreach (JsonElement item in ExtractTableArray(resp.Root.Value, "special_price_types").EnumerateArray())
        {
            string code = ExtractString(item, "code") ?? "";
            if (string.IsNullOrWhiteSpace(code)) continue;
            bool isDeleted = ExtractInt(item, "is_deleted") > 0;
            _serverSpecialPriceTypeSnapshotByCode[code] =
                $"name={ExtractString(item, "name") ?? ""}; deleted={(isDeleted ? 1 : 0)}";
        }
    }

    /// <summary>
    /// Reports every active local product whose barcode is blank or matches the excluded pattern;
    /// it reads only and changes nothing.
    /// </summary>
    private async Task ScanMissingLocalBarcodesAsync(CatalogSyncReport report, CancellationToken ct)
    {
        using DbConnection connection = DbConnectionFactory.CreateConnection();
        await connection.OpenAsync(ct);

        using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT p.ProductId, p.BarcodeId, p.ProductName, c.CategoryName
            FROM Products p
            LEFT JOIN Categories c ON c.CategoryId = p.CategoryId
            WHERE COALESCE(p.is_deleted, 0) = 0
            """;

        using DbDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            string barcode = r.IsDBNull(1) ? "" : r.GetString(1);
            if (!IsValidSyncBarcode(barcode))
            {
                report?.MissingBarcodes.Add(new SyncReportRow
                {
                    EntityType = "Product",
                    Source = "Local",
                    Action = "Missing barcode",
                    Key = r.GetInt32(0).ToString(),
                    BeforeValue = r.IsDBNull(2) ? "" : r.GetString(2),
                    Field = r.IsDBNull(3) ? "" : r.GetString(3),
                    AfterValue = barcode,
                    Notes = "Assign a barcode before this product can sync."
                });
            }
        }
    }

    /// <summary>
    /// Only the parameter is trimmed; stored barcodes are compared as they are, so a stored value
    /// with surrounding spaces does not match.
    /// </summary>
    private static async Task<int> GetProductIdByBarcodeAsync(DbConnection conn, DbTransaction tx, string barcode, CancellationToken ct)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT ProductId FROM Products WHERE BarcodeId = @B LIMIT 1";
        cmd.Parameters.AddWithValue("@B", barcode.Trim());
        object? v = await cmd.ExecuteScalarAsync(ct);
        return v is null or DBNull ? 0 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Case-insensitive, trimmed match on Code; returns 0 when no row matches.
    /// </summary>
    private static async Task<int> GetSpecialPriceTypeIdByCodeAsync(DbConnection conn, DbTransaction tx, string code, CancellationToken ct)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Id FROM SpecialPriceTypes WHERE lower(trim(Code)) = lower(trim(@C)) LIMIT 1";
        cmd.Parameters.AddWithValue("@C", code);
        object? v = await cmd.ExecuteScalarAsync(ct);
        return v is null or DBNull ? 0 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Table and key column are interpolated; callers pass fixed names.
    /// </summary>
    private static async Task<bool> RowExistsAsync(DbConnection conn, DbTransaction tx, string table, string keyCol, int key, CancellationToken ct)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT 1 FROM {table} WHERE {keyCol} = @Id LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", key);
        object? v = await cmd.ExecuteScalarAsync(ct);
        return v is not null and not DBNull;
    }

    private static async Task<bool> ProductSpecialPriceExistsAsync(DbConnection conn, DbTransaction tx, int productId, int typeId, CancellationToken ct)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1 FROM ProductSpecialPrices WHERE ProductId = @P AND SpecialPriceTypeId = @T LIMIT 1";
        cmd.Parameters.AddWithValue("@P", productId);
        cmd.Parameters.AddWithValue("@T", typeId);
        object? v = await cmd.ExecuteScalarAsync(ct);
        return v is not null and not DBNull;
    }

    /// <summary>
    /// Treats the server's product id as a local ProductId and returns that product's barcode, or
    /// an empty string when the id is not a positive integer or no row matches.
    /// </summary>
    private static async Task<string> ResolveBarcodeForServerProductIdAsync(
        DbConnection conn,
        DbTransaction tx,
        string? productId,
        CancellationToken ct)
    {
        if (!int.TryParse(productId, out int id) || id <= 0)
            return "";

        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT BarcodeId FROM Products WHERE ProductId = @Id LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", id);
        object? v = await cmd.ExecuteScalarAsync(ct);
        return v is null or DBNull ? "" : v.ToString() ?? "";
    }

    /// <summary>
    /// Returns the local product in the same snapshot format as the server snapshots, or null when
    /// no row exists; the download report uses it as the before value.
    /// </summary>
    private static async Task<string?> ReadProductSnapshotAsync(
        DbConnection conn,
        DbTransaction tx,
        int productId,
        CancellationToken ct)
    {
        using DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT p.ProductName, p.BarcodeId, c.CategoryName, p.MRP, p.SellingPrice, p.PurchasePrice, p.StockQuantity, COALESCE(p.is_deleted,0)
            FROM Products p
            LEFT JOIN Categories c ON c.CategoryId = p.CategoryId
            WHERE p.ProductId = @Id
            """;
        cmd.Parameters.AddWithValue("@Id", productId);
        using DbDataReader r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;

        return FormatProductSnapshot(
            r.GetString(0),
            r.IsDBNull(1) ? "" : r.GetString(1),
            r.IsDBNull(2) ? "" : r.GetString(2),
            (decimal)r.GetDouble(3),
            (decimal)r.GetDouble(4),
            (decimal)r.GetDouble(5),
            (int)Math.Round(r.GetDouble(6)),
            r.GetInt32(7) > 0);
    }

    /// <summary>
    /// Produces the text that AddLocalProductFieldChanges and ParseSnapshotFields split apart
    /// again. Prices use "0.##", so 50.00 prints as 50 and 12.345 as 12.35.
    /// </summary>
    private static string FormatProductSnapshot(
        string name,
        string barcode,
        string category,
        decimal mrp,
        decimal selling,
        decimal purchase,
        int stock,
        bool deleted)
    {
        return $"name={name}; barcode={barcode}; category={category}; mrp={mrp:0.##}; sell={selling:0.##}; buy={purchase:0.##}; stock={stock}; deleted={(deleted ? 1 : 0)}";
    }

    /// <summary>
    /// Matches an uppercase "P" followed only by digits, such as "P12"; "P12A" and "p12" do not
    /// match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BarcodeRegex = new("^P\\d+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static System.Text.RegularExpressions.Regex GeneratedBarcodeRegex() => BarcodeRegex;

    #endregion

    #region HTTP/JSON

    /// <summary>
    /// Posts JSON with license, secret and machine-id headers. It returns Ok only when the body
    /// parses and its "ok" property is JSON true; a parsed error body also comes back as Root.
    /// Exceptions from sending the request, including cancellation and timeout, propagate to the
    /// caller.
    /// </summary>
    private async Task<(bool Ok, string? Error, JsonElement? Root)> PostJsonAsync(
        string relativePath,
        object payload,
        string license,
        string secret,
        CancellationToken ct,
        TimeSpan? requestTimeout = null)
    {
        // A linked source is created only when a per-request timeout is given; it then cancels on
        // either the caller's token or the timeout.
        using var timeoutCts = requestTimeout.HasValue
            ? CancellationTokenSource.CreateLinkedTokenSource(ct)
            : null;
        if (timeoutCts is not null)
            timeoutCts.CancelAfter(requestTimeout!.Value);
        CancellationToken token = timeoutCts?.Token ?? ct;

        // The base address has any trailing slash trimmed before the relative path, which starts
        // with '/', is appended.
        string url = "https://sync.pos-vendor.example".TrimEnd('/') + relativePath;
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-License", license);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Secret", secret);
        req.Headers.TryAddWithoutValidation("X-Dorrevia-Machine-Id", MachineIdProvider.GetMachineId());
        // Accept and content type are both JSON; the body goes through the snake_case serializer
        // options.
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Content = new StringContent(JsonSerializer.Serialize(payload, _json), Encoding.UTF8, "application/json");

        using HttpResponseMessage resp = await _http.SendAsync(req, token);

        // The HTTP status code is not checked; the body is read whatever the status, and the
        // outcome comes only from its "ok" property.
        string raw = await resp.Content.ReadAsStringAsync(token);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Cloned so the root stays usable after the JsonDocument is disposed at the end of
            // this block.
            JsonElement root = doc.RootElement.Clone();
            // Only the literal true passes; "ok": 1 or the string "true" counts as failure.
            if (!(root.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True))
            {
                // Uses the server's error text, or "HTTP" plus the status code when there is none.
                string err = ExtractString(root, "error") ?? $"HTTP {(int)resp.StatusCode}";
                return (false, err, root);
            }

            return (true, null, root);
        }
        catch
        {
            // A body that is not valid JSON returns a generic error with a null root.
            return (false, $"Unexpected response from server (HTTP {(int)resp.StatusCode}).", null);
        }
    }

    /// <summary>
    /// Returns root.tables[tableName] when both levels exist with the right kinds; otherwise it
    /// returns the shared empty array.
    /// </summary>
    private static JsonElement ExtractTableArray(JsonElement root, string tableName)
    {
        if (!root.TryGetProperty("tables", out JsonElement tables) || tables.ValueKind != JsonValueKind.Object)
            return EmptyTableArray;
        if (!tables.TryGetProperty(tableName, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
            return EmptyTableArray;
        return arr;
    }

    /// <summary>
    /// Strings come back unquoted, null or a missing property gives null, and any other kind comes
    /// back as its raw JSON text. Example: the number 42 gives "42".
    /// </summary>
    private static string? ExtractString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string; anything else gives 0. Example: 3.5 gives 0 and
    /// "7" gives 7.
    /// </summary>
    private static int ExtractInt(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i)) return i;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var i2)) return i2;
        return 0;
    }

    /// <summary>
    /// Accepts a JSON number or a string that decimal.TryParse can read; anything else, including a
    /// missing property, gives 0.
    /// </summary>
    private static decimal ExtractDecimal(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value)) return 0m;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var d)) return d;
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), out var d2)) return d2;
        return 0m;
    }

    /// <summary>
    /// Parses with AssumeUniversal and AdjustToUniversal, so a value without a zone is taken as UTC
    /// and one with an offset is converted. Example: "10:00:00+05:30" becomes 04:30:00. Null or
    /// unparsable input yields the current UTC time.
    /// </summary>
    private static string NormalizeTimestamp(string? raw)
    {
        if (DateTime.TryParse(raw, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt))
            return dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
        return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
    }

    #endregion
}
