/*
 * Checks what BackupService refuses, none of it by throwing. Restore returns false with a message
 * for a plain text file, for a file that begins with the SQLite header, and for a missing path.
 * Backup returns false with no file name when the folder is blank. A customer due of 12 is read
 * back afterwards to show the refused restores left the shop data unchanged.
 */
using BillingApp.Services;

namespace BillingApp.Tests.Services;

/// <summary>What BackupService refuses (the backup and restore themselves run from the backup screen's test).</summary>
[Collection(ShopDatabaseCollection.Name)]
public class BackupServiceTests : IDisposable
{
    /// <summary>
    /// A tagged folder under the temp path for this test instance; the test creates it, and Dispose
    /// removes it with all its files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "billingapp-backup-" + Shop.Tag());

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Restore_refuses_a_file_that_is_not_a_shop_backup_and_backup_needs_a_folder()
    {
        Directory.CreateDirectory(_folder);
        var text = Path.Combine(_folder, "notes.db");
        File.WriteAllText(text, "milk 2L, curd 1");
        var sqlite = Path.Combine(_folder, "old.db");
        // Starts with the standard SQLite header text, which RestoreAsync answers with its own
        // message, separate from other non-backup files.
        File.WriteAllText(sqlite, "SQLite format 3\0 old shop data");
        // A known due recorded before the restores, so any change in the database would show.
        var due = await Shop.CustomerAsync("Meena (refused restore)", due: 12m);

        Assert.Equal((false, "This file is not a CB Smart POS backup. Choose a .db backup file."), await BackupService.RestoreAsync(text));
        Assert.Equal((false, "This is an old SQLite backup and cannot be restored. Choose a CB Smart POS .db backup."), await BackupService.RestoreAsync(sqlite));
        Assert.Equal((false, "Backup file not found."), await BackupService.RestoreAsync(Path.Combine(_folder, "missing.db")));
        Assert.Equal(12m, await Shop.DueAsync(due.CustomerId));

        // A blank folder name is refused before any backup runs, so the file comes back null.
        var (ok, message, file) = await BackupService.BackupAsync(" ", uploadToServer: false);
        Assert.Equal((false, "Please choose a folder.", (string?)null), (ok, message, file));
    }
}
