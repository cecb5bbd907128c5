/*
 * Plain init-only records that carry sync progress, the sync outcome with row counts and an
 * optional report, installation options with an error or warning, and local catalog counts to and
 * from the catalog sync code.
 */
namespace BillingApp.Services;

public sealed class CatalogSyncProgress
{
    public int Percent { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a reader gets "" rather than null unless a caller sets it
    /// otherwise.
    /// </summary>
    public string Message { get; init; } = "";
}

public sealed class CatalogSyncResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public int UploadedRows { get; init; }
    public int DownloadedRows { get; init; }
    public CatalogSyncReport? Report { get; init; }
}

public sealed class InstallationSyncOptions
{
    public bool AllowReplaceServerCatalog { get; init; }
    public string? Error { get; init; }
    public string? Warning { get; init; }
}

public sealed class LocalCatalogSummary
{
    public int Categories { get; init; }
    public int Products { get; init; }
    public int SpecialPriceTypes { get; init; }
    public int ProductSpecialPrices { get; init; }
    public string DatabasePath { get; init; } = "";
}
