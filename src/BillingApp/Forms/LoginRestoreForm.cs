/*
 * Lists this shop's backups on the server and restores the one the user picks. Listing and
 * downloading both sign in with the license key and API secret that CredentialsAsync reads from
 * app settings. On Load, ListAsync fills the list box with backup DTOs, and selecting one enables
 * Restore. RestoreSelectedAsync asks for confirmation, downloads the file to the temp folder and,
 * only if that succeeds, passes it to BackupService.RestoreAsync. A single Progress object reports
 * both stages to the status label.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// "Restore database from DorreVia" of the sign-in screen: lists this shop's backups on the DorreVia server,
/// downloads the chosen one and restores it into the shop database through <see cref="BackupService"/>.
/// </summary>
public class LoginRestoreForm : Form
{
    /// <summary>
    /// Base address used for both the list call and the download call.
    /// </summary>
    private const string BackupApiBase = "https://pos-server.example";

    private readonly ListBox _lstBackups;
    private readonly Label _lblStatus;
    private readonly Button _btnRestore;

    public LoginRestoreForm()
    {
        Text = "Restore database from DorreVia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 340);
        BackColor = Color.FromArgb(240, 242, 245);

        // The items are the DTOs themselves, displayed by FileName, so SelectedItem returns the
        // whole DTO with its path and folder.
        _lstBackups = new ListBox { Location = new Point(16, 16), Size = new Size(488, 220), DisplayMember = nameof(DorreviaPosApiClient.ServerBackupFileDto.FileName) };
        _lblStatus = new Label { Location = new Point(16, 244), Size = new Size(488, 40), Text = "Reading the backups on the server…" };
        _btnRestore = new Button { Text = "Restore", Location = new Point(314, 292), Size = new Size(90, 32), Enabled = false };
        var btnClose = new Button { Text = "Close", Location = new Point(414, 292), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
        UITheme.ApplyPrimaryButton(_btnRestore);
        UITheme.ApplyStandardButton(btnClose);
        Controls.AddRange(new Control[] { _lstBackups, _lblStatus, _btnRestore, btnClose });
        CancelButton = btnClose;

        // Restore is enabled only while an item is selected.
        _lstBackups.SelectedIndexChanged += (_, _) => _btnRestore.Enabled = _lstBackups.SelectedItem != null;
        _btnRestore.Click += async (_, _) => await RestoreSelectedAsync();
        Load += async (_, _) => await ListAsync();
    }

    /// <summary>
    /// Reads the settings saved by the license settings dialog. The key is trimmed and the secret
    /// is passed as read.
    /// </summary>
    private static async Task<(string LicenseKey, string ApiSecret)> CredentialsAsync() =>
        ((await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey)).Trim(),
         await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaApiSecret));

    private async Task ListAsync()
    {
        var (licenseKey, apiSecret) = await CredentialsAsync();
        // Only the success flag, error text and file list of the six-part result are used.
        var (ok, error, files, _, _, _) = await DorreviaPosApiClient.ListBackupsAsync(BackupApiBase, licenseKey, apiSecret);
        if (!ok)
        {
            _lblStatus.Text = error ?? "Could not list backups.";
            return;
        }
        // Items are appended rather than replaced. The list is filled only on Load.
        _lstBackups.Items.AddRange(files.Cast<object>().ToArray());
        _lblStatus.Text = files.Count == 0 ? "There are no backups of this shop on the server." : "Choose a backup, then Restore.";
    }

    private async Task RestoreSelectedAsync()
    {
        if (_lstBackups.SelectedItem is not DorreviaPosApiClient.ServerBackupFileDto file) return;
        if (MessageBox.Show(this, $"Replace the shop's data with {file.FileName}?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        // Restore stays disabled while the download and restore run, and is re-enabled afterwards
        // whatever the outcome.
        _btnRestore.Enabled = false;
        // Progress<T> captures the UI synchronization context when it is created here, so stage
        // reports from the download and the restore update the label on the UI thread.
        var progress = new Progress<BackupProgressInfo>(p => _lblStatus.Text = p.Stage);
        // The download is written to the temp folder under the server's file name.
        var localPath = Path.Combine(Path.GetTempPath(), file.FileName);
        var (licenseKey, apiSecret) = await CredentialsAsync();
        var (ok, message) = await DorreviaPosApiClient.DownloadBackupAsync(BackupApiBase, licenseKey, apiSecret,
            file.RelativePath, file.ShopFolder, localPath, progress);
        // The restore runs only after a successful download. Its result replaces the download's,
        // so ok and message describe the last step that ran.
        if (ok)
            (ok, message) = await BackupService.RestoreAsync(localPath, progress);
        _lblStatus.Text = message ?? "";
        // With no message, the text shown depends on ok: "Restored." or "Restore failed."
        MessageBox.Show(this, message ?? (ok ? "Restored." : "Restore failed."), Text, MessageBoxButtons.OK,
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        _btnRestore.Enabled = true;
    }
}
