/*
 * Init-only snapshot of backup progress: a percentage and a stage label.
 */
namespace BillingApp.Services;

public sealed class BackupProgressInfo
{
    public int Percent { get; init; }
    public string Stage { get; init; } = "";
}
