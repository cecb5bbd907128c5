/*
 * Collects the catalog sync's changes and issues as rows in nine category lists, plus start and
 * finish times, a backup message and where the report workbook was saved; CatalogSyncReportWriter
 * reads these to build its sheets.
 */
namespace BillingApp.Services;

/// <summary>Changes and issues collected during a catalog sync.</summary>
public sealed class CatalogSyncReport
{
    /// <summary>
    /// Stamped when the object is created, so build the report when the sync starts; if
    /// SyncFinishedUtc is still null, the writer shows the write time as the finish.
    /// </summary>
    public DateTime SyncStartedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? SyncFinishedUtc { get; set; }
    public string? BackupMessage { get; set; }
    public string? SavedLocalPath { get; set; }
    public string? SavedServerPath { get; set; }

    /// <summary>
    /// The lists are get-only, so callers add rows to them but cannot replace them, and every
    /// holder of the report sees the same rows.
    /// </summary>
    public List<SyncReportRow> MissingBarcodes { get; } = new();
    public List<SyncReportRow> LocalAdded { get; } = new();
    public List<SyncReportRow> LocalUpdated { get; } = new();
    public List<SyncReportRow> LocalDeleted { get; } = new();
    public List<SyncReportRow> ServerAdded { get; } = new();
    public List<SyncReportRow> ServerUpdated { get; } = new();
    public List<SyncReportRow> ServerDeleted { get; } = new();
    public List<SyncReportRow> Duplicates { get; } = new();
    public List<SyncReportRow> Skipped { get; } = new();

    /// <summary>
    /// Only missing barcodes, duplicates and skipped rows count as issues, while HasChanges covers
    /// the six added, updated and deleted lists, so a report can have both, either or neither.
    /// </summary>
    public bool HasIssues =>
        MissingBarcodes.Count > 0 || Duplicates.Count > 0 || Skipped.Count > 0;

    public bool HasChanges =>
        LocalAdded.Count > 0 || LocalUpdated.Count > 0 || LocalDeleted.Count > 0
        || ServerAdded.Count > 0 || ServerUpdated.Count > 0 || ServerDeleted.Count > 0;
}

/// <summary>One line of a sync report sheet.</summary>
public sealed class SyncReportRow
{
    public string EntityType { get; init; } = "";
    /// <summary>
    /// Written under the "Direction" header in the workbook.
    /// </summary>
    public string Source { get; init; } = "";
    public string Action { get; init; } = "";
    public string Key { get; init; } = "";
    /// <summary>
    /// Written only on the two Updated sheets, because only those have a Field column.
    /// </summary>
    public string? Field { get; init; }
    public string? BeforeValue { get; init; }
    public string? AfterValue { get; init; }
    public string? Notes { get; init; }
}
