using System;
using MySqlConnector;

namespace BillingApp.Services.MultiSystem;

/// <summary>
/// Fills a newly created shop database with a starting catalog, after <c>MariaDbSchema.Seed</c>.
/// The app ships no catalog seed (no seed file or embedded script is named anywhere), so there is
/// nothing to import: the catalog arrives through catalog sync instead.
/// </summary>
public static class CatalogSeedImporter
{
    /// <summary>Imports the catalog seed into <paramref name="conn"/>. Returns an error message, or null.</summary>
    public static string? TryImport(MySqlConnection conn, IProgress<string>? progress) => null;
}
