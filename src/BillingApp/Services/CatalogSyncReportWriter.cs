/*
 * Turns a CatalogSyncReport into an Excel workbook with ClosedXML, made of a summary sheet
 * followed by one sheet per row list. The workbook is either saved to a chosen path or written to
 * a temp file and uploaded. SaveToPathAsync runs the write on a worker thread and then records the
 * path on the report. UploadReportToServerAsync writes the file, hands it to UploadToServerAsync,
 * and deletes it whatever the outcome. The upload reads a license key and secret from app settings
 * and returns null when either is blank.
 */
using ClosedXML.Excel;
using static BillingApp.Services.AppServices;

namespace BillingApp.Services;

/// <summary>Excel workbook for admin catalog sync results.</summary>
public static class CatalogSyncReportWriter
{
    /// <summary>
    /// The timestamp is UTC to the second, so two builds in the same second produce the same name.
    /// </summary>
    public static string BuildFileName() =>
        $"catalog_sync_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx";

    /// <summary>Run heavy Excel I/O off the UI thread.</summary>
    public static async Task SaveToPathAsync(
        CatalogSyncReport report,
        string path,
        CancellationToken ct = default)
    {
        // The token only stops the task if cancellation comes before it starts, since
        // WriteWorkbook itself never checks it; SavedLocalPath is set only after the write
        // finishes without throwing.
        await Task.Run(() => WriteWorkbook(report, path), ct).ConfigureAwait(false);
        report.SavedLocalPath = path;
    }

    /// <summary>Saves workbook to a temp file and uploads to the license server.</summary>
    public static async Task<string?> UploadReportToServerAsync(
        CatalogSyncReport report,
        CancellationToken ct = default)
    {
        // A GUID in "N" format, 32 hex digits, gives each upload its own temp file.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            "dorrevia_sync_" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            // Unlike SaveToPathAsync, this write runs on the calling thread.
            WriteWorkbook(report, tempPath);
            return await UploadToServerAsync(tempPath, ct).ConfigureAwait(false);
        }
        finally
        {
            // Deletion errors are swallowed so they cannot replace the upload result or an
            // exception already in flight.
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
                /* best-effort */
            }
        }
    }

    /// <summary>
    /// Sheet order is fixed: Summary first, then the nine lists as listed here. Excel sheet names
    /// must be unique, so each name must differ. Only the Updated sheets get a Field column.
    /// </summary>
    public static void WriteWorkbook(CatalogSyncReport report, string path)
    {
        using var wb = new XLWorkbook();
        WriteSummarySheet(wb, report);
        WriteDetailSheet(wb, "Local Added", report.LocalAdded, includeField: false);
        WriteDetailSheet(wb, "Local Updated", report.LocalUpdated, includeField: true);
        WriteDetailSheet(wb, "Local Deleted", report.LocalDeleted, includeField: false);
        WriteDetailSheet(wb, "Server Added", report.ServerAdded, includeField: false);
        WriteDetailSheet(wb, "Server Updated", report.ServerUpdated, includeField: true);
        WriteDetailSheet(wb, "Server Deleted", report.ServerDeleted, includeField: false);
        WriteDetailSheet(wb, "Missing Barcodes", report.MissingBarcodes, includeField: false);
        WriteDetailSheet(wb, "Duplicates", report.Duplicates, includeField: false);
        WriteDetailSheet(wb, "Skipped", report.Skipped, includeField: false);

        // Nothing reaches disk until every sheet is built, so a failure while building writes no
        // file.
        wb.SaveAs(path);
    }

    private static void WriteSummarySheet(XLWorkbook wb, CatalogSyncReport report)
    {
        var ws = wb.Worksheets.Add("Summary");
        ws.Cell(1, 1).Value = "Catalog sync report (all times UTC)";
        ws.Cell(2, 1).Value = "Started (UTC)";
        ws.Cell(2, 2).Value = report.SyncStartedUtc.ToString("yyyy-MM-dd HH:mm:ss");
        ws.Cell(3, 1).Value = "Finished (UTC)";
        // Falls back to the current time when the sync has not set a finish time.
        ws.Cell(3, 2).Value = (report.SyncFinishedUtc ?? DateTime.UtcNow).ToString("yyyy-MM-dd HH:mm:ss");
        ws.Cell(4, 1).Value = "Backup";
        ws.Cell(4, 2).Value = report.BackupMessage ?? "";
        // Row 5 is left blank as a gap. Rows 6–8 count the Local lists and rows 9–11 the Server
        // lists.
        ws.Cell(6, 1).Value = "Local → Server added";
        ws.Cell(6, 2).Value = report.LocalAdded.Count;
        ws.Cell(7, 1).Value = "Local → Server updated";
        ws.Cell(7, 2).Value = report.LocalUpdated.Count;
        ws.Cell(8, 1).Value = "Local → Server deleted";
        ws.Cell(8, 2).Value = report.LocalDeleted.Count;
        ws.Cell(9, 1).Value = "Server → Local added";
        ws.Cell(9, 2).Value = report.ServerAdded.Count;
        ws.Cell(10, 1).Value = "Server → Local updated";
        ws.Cell(10, 2).Value = report.ServerUpdated.Count;
        ws.Cell(11, 1).Value = "Server → Local deleted";
        ws.Cell(11, 2).Value = report.ServerDeleted.Count;
        ws.Cell(12, 1).Value = "Missing barcodes";
        ws.Cell(12, 2).Value = report.MissingBarcodes.Count;
        ws.Cell(13, 1).Value = "Duplicates";
        ws.Cell(13, 2).Value = report.Duplicates.Count;
        ws.Cell(14, 1).Value = "Skipped";
        ws.Cell(14, 2).Value = report.Skipped.Count;
        ws.Columns().AdjustToContents();
    }

    private static void WriteDetailSheet(
        XLWorkbook wb,
        string name,
        IReadOnlyList<SyncReportRow> rows,
        bool includeField)
    {
        var ws = wb.Worksheets.Add(name);
        // col moves on after each header, so with includeField the headers fill columns 1 to 7 and
        // without it 1 to 6. Notes takes the last column without moving col on.
        var col = 1;
        ws.Cell(1, col++).Value = "Entity";
        ws.Cell(1, col++).Value = "Direction";
        ws.Cell(1, col++).Value = "Key";
        if (includeField)
            ws.Cell(1, col++).Value = "Field";
        ws.Cell(1, col++).Value = "Before";
        ws.Cell(1, col++).Value = "After";
        ws.Cell(1, col).Value = "Notes";

        // Data starts on row 2 under the header, and an empty list yields a sheet with headers
        // only.
        var r = 2;
        foreach (var row in rows)
        {
            // col is reset for each row and follows the same includeField branch, so values stay
            // under their headers.
            col = 1;
            ws.Cell(r, col++).Value = row.EntityType;
            ws.Cell(r, col++).Value = row.Source;
            ws.Cell(r, col++).Value = row.Key;
            if (includeField)
                ws.Cell(r, col++).Value = row.Field ?? "";
            ws.Cell(r, col++).Value = row.BeforeValue ?? "";
            ws.Cell(r, col++).Value = row.AfterValue ?? "";
            ws.Cell(r, col).Value = row.Notes ?? "";
            r++;
        }

        ws.Columns().AdjustToContents();
    }

    public static async Task<string?> UploadToServerAsync(string localPath, CancellationToken ct = default)
    {
        // Both settings are trimmed before the check, so a value of only spaces counts as blank
        // and skips the upload.
        var license = (await AppSettingsRepository.GetValueAsync("DorreviaLicenseKey").ConfigureAwait(false)).Trim();
        var secret = (await AppSettingsRepository.GetValueAsync("DorreviaApiSecret").ConfigureAwait(false)).Trim();
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
            return null;

        // Only the success flag and the returned path are used; the middle element is discarded.
        var (ok, _, path) = await DorreviaPosApiClient
            .UploadSyncReportAsync(
                "https://billing-server.example",
                license,
                secret,
                localPath,
                ct)
            .ConfigureAwait(false);
        // Null covers both missing credentials and a failed upload, so callers cannot tell these
        // apart from the result.
        return ok ? path : null;
    }
}
