/*
 * Backs up the shop database to a chosen folder, with an optional uploaded copy. It restores
 * either a local backup file or one downloaded from the remote server, and shows the locally
 * stored backup schedule. Every long task goes through RunWithProgressAsync, which opens a
 * progress window, gives the work an IProgress that updates it, and closes the window when the
 * work finishes or throws. Both restore paths check write permission and ask for confirmation
 * first. The server path also needs a licence key and API secret before it can list, download and
 * then restore a file. The schedule text is rebuilt from the schedule repository on load and after
 * each server refresh.
 */
using BillingApp.Helpers;
using BillingApp.Services;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Forms;

/// <summary>
/// BackUp: backs up the shop database to a folder (and the DorreVia server), restores a backup file or a
/// server backup, and shows the scheduled backup that <see cref="AutoBackupScheduler"/> runs on the server PC.
/// </summary>
public sealed class DatabaseForm : Form
{
    /// <summary>
    /// The backup and restore text boxes share a location because each sits inside its own group
    /// box, and positions are relative to that box.
    /// </summary>
    private readonly TextBox _txtFolder = new() { Location = new Point(130, 30), Width = 470 };
    private readonly CheckBox _chkUpload = new() { Text = "Also send a copy to the DorreVia server", AutoSize = true, Location = new Point(130, 64), Checked = true };
    private readonly Button _btnBackup = new() { Text = "Back up now", Location = new Point(130, 96), Size = new Size(160, 38) };
    private readonly TextBox _txtRestoreFile = new() { Location = new Point(130, 30), Width = 470 };
    private readonly Button _btnRestore = new() { Text = "Restore", Location = new Point(130, 96), Size = new Size(160, 38) };
    private readonly Button _btnRestoreServer = new() { Text = "Restore from server…", Location = new Point(300, 96), Size = new Size(200, 38) };
    private readonly Label _lblSchedule = new() { AutoSize = false, Location = new Point(16, 28), Size = new Size(720, 104), Font = new Font("Segoe UI", 9.5f) };
    private readonly Button _btnSyncSchedule = new() { Text = "Refresh from server", Location = new Point(16, 138), Size = new Size(190, 36) };

    public DatabaseForm()
    {
        Text = "BackUp";
        Width = 820;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = BillingScreenTheme.PanelCard };
        header.Controls.Add(new Label
        {
            Text = "Backup and restore",
            AutoSize = true,
            Location = new Point(20, 14),
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark
        });

        var btnBrowseFolder = new Button { Text = "Browse…", Location = new Point(610, 28), Size = new Size(110, 30) };
        var backup = new GroupBox { Text = "Back up", Location = new Point(20, 16), Size = new Size(750, 150) };
        backup.Controls.Add(new Label { Text = "Folder:", AutoSize = true, Location = new Point(16, 34) });
        backup.Controls.Add(_txtFolder);
        backup.Controls.Add(btnBrowseFolder);
        backup.Controls.Add(_chkUpload);
        backup.Controls.Add(_btnBackup);

        var btnBrowseFile = new Button { Text = "Browse…", Location = new Point(610, 28), Size = new Size(110, 30) };
        var restore = new GroupBox { Text = "Restore", Location = new Point(20, 180), Size = new Size(750, 150) };
        restore.Controls.Add(new Label { Text = "Backup file:", AutoSize = true, Location = new Point(16, 34) });
        restore.Controls.Add(_txtRestoreFile);
        restore.Controls.Add(btnBrowseFile);
        restore.Controls.Add(new Label
        {
            Text = "Restore replaces the shop data on every PC with the backup. A safety copy of the current data is kept first.",
            AutoSize = false,
            Location = new Point(130, 62),
            Size = new Size(600, 32),
            ForeColor = Color.FromArgb(90, 90, 90)
        });
        restore.Controls.Add(_btnRestore);
        restore.Controls.Add(_btnRestoreServer);

        var schedule = new GroupBox { Text = "Scheduled backup (set on the DorreVia portal)", Location = new Point(20, 344), Size = new Size(750, 190) };
        schedule.Controls.Add(_lblSchedule);
        schedule.Controls.Add(_btnSyncSchedule);

        // The three group boxes have fixed positions inside a scrolling panel. On a small window
        // the panel scrolls instead of squeezing them.
        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        body.Controls.Add(backup);
        body.Controls.Add(restore);
        body.Controls.Add(schedule);
        // The Fill body is added before the Top header, so the header is docked first and the body
        // takes the space below it.
        Controls.Add(body);
        Controls.Add(header);

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
        ManagementScreenTheme.StylePrimaryButton(_btnBackup);
        ManagementScreenTheme.StyleDangerButton(_btnRestore);
        ManagementScreenTheme.StyleSecondaryButton(_btnRestoreServer);
        ManagementScreenTheme.StyleSecondaryButton(_btnSyncSchedule);
        ManagementScreenTheme.StyleSecondaryButton(btnBrowseFolder);
        ManagementScreenTheme.StyleSecondaryButton(btnBrowseFile);

        btnBrowseFolder.Click += (_, _) =>
        {
            // Starts from the current folder text. The box changes only when the user confirms
            // with OK.
            using var dlg = new FolderBrowserDialog { SelectedPath = _txtFolder.Text };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                _txtFolder.Text = dlg.SelectedPath;
        };
        btnBrowseFile.Click += (_, _) =>
        {
            // The filter lists only files with the backup extension, and browsing begins in the
            // backup folder.
            using var dlg = new OpenFileDialog
            {
                Filter = "CB Smart POS backup (*" + BackupService.FileExtension + ")|*" + BackupService.FileExtension,
                InitialDirectory = _txtFolder.Text
            };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                _txtRestoreFile.Text = dlg.FileName;
        };
        _btnBackup.Click += async (_, _) => await BackupNowAsync();
        _btnRestore.Click += async (_, _) => await RestoreAsync();
        _btnRestoreServer.Click += async (_, _) => await RestoreFromServerAsync();
        // Reloads the schedule text even when the sync fails, so the label shows the copy held
        // locally. It then warns about the failure.
        _btnSyncSchedule.Click += async (_, _) =>
        {
            var synced = await BackupScheduleSyncService.SyncFromServerAsync();
            await LoadScheduleAsync();
            if (!synced)
                MessageBox.Show(this, "The backup schedule could not be read from the DorreVia server.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };

        Load += async (_, _) =>
        {
            // Only the two restore buttons are given to the permission service. Back up now is not
            // passed.
            PermissionService.ApplyWriteUi("Database", null, _btnRestore, _btnRestoreServer);
            // Defaults the folder to the one that automatic backups use.
            _txtFolder.Text = BackupService.GetAutoBackupLocalFolder();
            await LoadScheduleAsync();
        };
    }

    private async Task BackupNowAsync()
    {
        // The folder and upload flag are read before any await, so the backup uses what was on
        // screen at the click.
        var folder = _txtFolder.Text.Trim();
        var upload = _chkUpload.Checked;
        // Disabling the button blocks a second backup while one runs. The finally block turns it
        // back on even if the backup throws.
        _btnBackup.Enabled = false;
        try
        {
            var (ok, message, filePath) = await RunWithProgressAsync("Back up",
                p => BackupService.BackupAsync(folder, upload, true, p));
            // A new backup's path goes into the restore box so it can be restored at once without
            // browsing.
            if (filePath != null)
                _txtRestoreFile.Text = filePath;
            // The path is added under the message when a file was written. The icon follows the
            // success flag.
            MessageBox.Show(this, filePath == null ? message : message + "\n\n" + filePath, Text, MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            _btnBackup.Enabled = true;
        }
    }

    private async Task RestoreAsync()
    {
        // Permission is checked first, so a user without write access never sees the confirm box.
        if (!PermissionService.EnsureCanWrite("Database", this))
            return;

        var file = _txtRestoreFile.Text.Trim();
        if (!ConfirmRestore(file))
            return;

        var (ok, message) = await RunWithProgressAsync("Restore", p => BackupService.RestoreAsync(file, p));
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private async Task RestoreFromServerAsync()
    {
        if (!PermissionService.EnsureCanWrite("Database", this))
            return;

        // Both values are trimmed, and listing is not tried unless both are present.
        var license = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaLicenseKey")).Trim();
        var secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(secret))
        {
            MessageBox.Show(this, "The licence key and API secret of this shop are not set, so the server backups cannot be read.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var (ok, error, files, _, _, _) = await DorreviaPosApiClient.ListBackupsAsync(AppConstants.DorreviaApiBaseUrl, license, secret);
        // A successful call with an empty list and a failed call share one exit, each with its own
        // message.
        if (!ok || files.Count == 0)
        {
            MessageBox.Show(this, ok ? "There are no backups of this shop on the server." : error, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The file list is non-empty here, which PickServerBackup needs because it preselects the
        // first item.
        var pick = PickServerBackup(files);
        if (pick == null || !ConfirmRestore(pick.FileName))
            return;

        // Downloads into a fixed folder under the temp path, keeping the server's file name.
        var dest = Path.Combine(Path.GetTempPath(), "dorrevia_restore", pick.FileName);
        // Download and restore run as one unit of work under one progress window. T is inferred as
        // the (ok, message) pair that RestoreAsync returns.
        var (restored, message) = await RunWithProgressAsync("Restore", async p =>
        {
            var (down, downError) = await DorreviaPosApiClient.DownloadBackupAsync(AppConstants.DorreviaApiBaseUrl, license, secret,
                pick.RelativePath, pick.ShopFolder, dest, p);
            // The restore runs only if the download succeeded. Otherwise the download error, or a
            // fixed message, becomes the result.
            return down ? await BackupService.RestoreAsync(dest, p) : (false, downError ?? "Download failed.");
        });
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, restored ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// MessageBoxDefaultButton.Button2 makes No the default, so pressing Enter cancels the restore.
    /// </summary>
    private bool ConfirmRestore(string what) =>
        MessageBox.Show(this,
            "Restore replaces the shop data on every PC with this backup:\n\n" + what + "\n\nContinue?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    private DorreviaPosApiClient.ServerBackupFileDto? PickServerBackup(List<DorreviaPosApiClient.ServerBackupFileDto> files)
    {
        using var dlg = new Form
        {
            Text = "Server backups",
            ClientSize = new Size(560, 380),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent
        };
        // FormattingEnabled lets the Format handler below supply each item's text. The items stay
        // the backup objects that the method returns.
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, FormattingEnabled = true };
        list.Format += (_, e) =>
        {
            if (e.ListItem is DorreviaPosApiClient.ServerBackupFileDto f)
                e.Value = $"{f.BackupDate}   {f.FileName}   ({f.SizeBytes / 1024:N0} KB)";
        };
        // Lists the newest backup first, and index 0 preselects it. On an empty list this
        // assignment would throw, so callers pass at least one file.
        foreach (var f in files.OrderByDescending(f => f.BackupDate))
            list.Items.Add(f);
        list.SelectedIndex = 0;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var btnOk = new Button { Text = "Restore", DialogResult = DialogResult.OK, Size = new Size(100, 32) };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(100, 32) };
        // With right-to-left flow, the first button added (Cancel) sits at the far right, and
        // Restore sits to its left.
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnOk);
        dlg.Controls.Add(list);
        dlg.Controls.Add(buttons);
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;
        // The selected item is read before the using block disposes the dialog. Cancel, Esc or
        // closing the window returns null.
        return dlg.ShowDialog(this) == DialogResult.OK ? list.SelectedItem as DorreviaPosApiClient.ServerBackupFileDto : null;
    }

    private async Task<T> RunWithProgressAsync<T>(string title, Func<IProgress<BackupProgressInfo>, Task<T>> work)
    {
        // The progress form is shown modeless, owned by this form, so the async work can keep
        // updating it while this method awaits.
        using var dlg = new BackupProgressForm(title);
        dlg.Show(this);
        try
        {
            // Progress<T> captures the UI synchronization context where it is created.
            // ShowProgress therefore runs on the UI thread even when the work reports from another
            // thread.
            return await work(new Progress<BackupProgressInfo>(dlg.ShowProgress));
        }
        finally
        {
            // The window closes on success and on exceptions, and the exception still reaches the
            // caller.
            dlg.Close();
        }
    }

    private async Task LoadScheduleAsync()
    {
        var s = await AppServices.BackupScheduleRepository.GetAsync();
        // Null means no schedule has been stored on this PC yet.
        if (s == null)
        {
            _lblSchedule.Text = "No backup schedule has come from the DorreVia server yet.";
            return;
        }

        // A weekly schedule with a weekday names the day: a RunWeekday of 1 casts to
        // DayOfWeek.Monday and reads "weekly on Monday". Any other frequency is shown as stored.
        var when = s.Frequency.Equals("weekly", StringComparison.OrdinalIgnoreCase) && s.RunWeekday.HasValue
            ? $"weekly on {(DayOfWeek)s.RunWeekday.Value}"
            : s.Frequency;
        _lblSchedule.Text =
            $"Scheduled backup: {(s.IsEnabled ? "on" : "off")}\n" +
            $"When: {when} at {s.RunAtTime} ({s.TimezoneName})\n" +
            $"Where: {s.Destination}    Kept for {s.RetentionDays} day(s)\n" +
            $"Last synced: {(s.LastSyncedUtc.HasValue ? s.LastSyncedUtc.Value.ToLocalTime().ToString("dd-MM-yyyy HH:mm") : "never")}    " +
            $"Last run: {s.LastRunSlotKey ?? "not yet"}\n" +
            (SharedDatabaseConnector.IsServerSession
                ? "This PC is the database server: it runs the scheduled backup."
                : "The database server PC runs the scheduled backup.");
    }
}
