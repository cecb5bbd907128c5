/*
 * Lets the user view and change the license key and API secret kept in the app settings
 * repository. On Load both boxes are filled from the repository. Save requires both values to be
 * non-blank, writes them back trimmed and closes with DialogResult.OK. Cancel closes without
 * writing anything.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>"Online license settings" of the sign-in screen: the license key and API secret this PC signs in with.</summary>
public class LoginPortalSettingsDialog : Form
{
    private readonly TextBox _txtLicenseKey, _txtApiSecret;

    public LoginPortalSettingsDialog()
    {
        Text = "Online license settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 160);
        BackColor = Color.FromArgb(240, 242, 245);

        _txtLicenseKey = new TextBox { Location = new Point(130, 20), Size = new Size(310, 28) };
        // The secret is masked on screen but is loaded into the box in full.
        _txtApiSecret = new TextBox { Location = new Point(130, 58), Size = new Size(310, 28), UseSystemPasswordChar = true };
        var btnSave = new Button { Text = "Save", Location = new Point(250, 110), Size = new Size(90, 32) };
        var btnCancel = new Button { Text = "Cancel", Location = new Point(350, 110), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
        UITheme.ApplyPrimaryButton(btnSave);
        UITheme.ApplyStandardButton(btnCancel);

        Controls.Add(new Label { Text = "License key:", Location = new Point(16, 24), AutoSize = true });
        Controls.Add(_txtLicenseKey);
        Controls.Add(new Label { Text = "API secret:", Location = new Point(16, 62), AutoSize = true });
        Controls.Add(_txtApiSecret);
        Controls.Add(btnSave);
        Controls.Add(btnCancel);
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        Load += async (_, _) =>
        {
            // Each setting is awaited in turn, and the repository's value goes into its box as
            // returned.
            _txtLicenseKey.Text = await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey);
            _txtApiSecret.Text = await AppServices.AppSettingsRepository.GetValueAsync(AppSettingsKeys.DorreViaApiSecret);
        };
        btnSave.Click += async (_, _) =>
        {
            // Whitespace-only input counts as missing, and the dialog stays open.
            if (string.IsNullOrWhiteSpace(_txtLicenseKey.Text) || string.IsNullOrWhiteSpace(_txtApiSecret.Text))
            {
                MessageBox.Show(this, "Enter the license key and the API secret.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The key is written first and the secret second, both trimmed, under the same
            // settings keys that Load reads.
            await AppServices.AppSettingsRepository.SetValueAsync(AppSettingsKeys.DorreViaLicenseKey, _txtLicenseKey.Text.Trim());
            await AppServices.AppSettingsRepository.SetValueAsync(AppSettingsKeys.DorreViaApiSecret, _txtApiSecret.Text.Trim());
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
