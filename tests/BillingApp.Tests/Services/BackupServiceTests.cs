using BillingApp.Services;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Tests.Services;

/// <summary>Backing up and restoring the shop database with BackupService (mariadb-dump / mariadb of the PC).</summary>
[Collection(ShopDatabaseCollection.Name)]
public class BackupServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "billingapp-backup-" + Guid.NewGuid().ToString("N"));
    private readonly DateTime _started = DateTime.Now.AddSeconds(-1);

    public void Dispose()
    {
        try { Directory.Delete(_folder, recursive: true); } catch (DirectoryNotFoundException) { }
        // Restore keeps a safety copy of the replaced data in the per-user folder; drop the ones this test made.
        var safetyCopies = Path.Combine(BillingApp.Helpers.AppPaths.LocalDataRoot, "AutoBackups");
        if (!Directory.Exists(safetyCopies)) return;
        foreach (var f in Directory.GetFiles(safetyCopies, "before_restore_*" + BackupService.FileExtension))
            if (File.GetCreationTime(f) >= _started) File.Delete(f);
    }

    [Fact]
    public async Task A_backup_of_the_shop_database_restores_the_data_as_it_was()
    {
        Assert.True(File.Exists(Path.Combine(MariaDbServerSetup.BundledMariaDbDir, "bin", "mariadb-dump")));
        var kept = await Shop.CustomerAsync("Kannan (backup)", due: 75m);

        var (ok, message, file) = await BackupService.BackupAsync(_folder, uploadToServer: false);

        Assert.True(ok, message);
        Assert.Equal(_folder, Path.GetDirectoryName(file));
        Assert.EndsWith(BackupService.FileExtension, file);

        await AppServices.CustomerRepository.UpdateAmountDueAsync(kept, 999m);
        var added = await Shop.CustomerAsync("Added after backup");

        var (restored, restoreMessage) = await BackupService.RestoreAsync(file!);

        Assert.True(restored, restoreMessage);
        Assert.Equal(75m, await Shop.DueAsync(kept));
        Assert.Null(await AppServices.CustomerRepository.GetByIdAsync(added));
    }

    [Fact]
    public async Task Restore_refuses_a_file_that_is_not_a_shop_backup_and_backup_needs_a_folder()
    {
        Directory.CreateDirectory(_folder);
        var text = Path.Combine(_folder, "notes.db");
        File.WriteAllText(text, "milk 2L, curd 1");
        var sqlite = Path.Combine(_folder, "old.db");
        File.WriteAllText(sqlite, "SQLite format 3\0 old shop data");
        var due = await Shop.CustomerAsync("Meena (refused restore)", due: 12m);

        Assert.Equal((false, "This file is not a CB Smart POS backup. Choose a .db backup file."), await BackupService.RestoreAsync(text));
        Assert.Equal((false, "This is an old SQLite backup and cannot be restored. Choose a CB Smart POS .db backup."), await BackupService.RestoreAsync(sqlite));
        Assert.Equal((false, "Backup file not found."), await BackupService.RestoreAsync(Path.Combine(_folder, "missing.db")));
        Assert.Equal(12m, await Shop.DueAsync(due));

        var (ok, message, file) = await BackupService.BackupAsync(" ", uploadToServer: false);
        Assert.Equal((false, "Please choose a folder.", (string?)null), (ok, message, file));
    }
}
