namespace BillingApp.Repositories
{
    public sealed record SystemPrinter(string SystemName, string PrinterRole, string PrinterName);
}
