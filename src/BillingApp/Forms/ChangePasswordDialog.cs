/*
 * Collects the current password and a new one typed twice, checks them locally, then sends the
 * change for the given user to the remote portal. The dialog stays open on any failure. It closes
 * with OK only after the portal accepts, so the caller can tell a real change from a cancel.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Changes a user's sign-in password on the portal (the sign-in screen's "Change password").</summary>
public class ChangePasswordDialog : Form
{
    private readonly string _username;
    private readonly TextBox _txtCurrent, _txtNew, _txtConfirm;

    public ChangePasswordDialog(string username)
    {
        _username = username;
        Text = "Change password – " + username;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 200);
        BackColor = Color.FromArgb(240, 242, 245);

        _txtCurrent = new TextBox { Location = new Point(160, 20), Size = new Size(240, 28), UseSystemPasswordChar = true };
        _txtNew = new TextBox { Location = new Point(160, 58), Size = new Size(240, 28), UseSystemPasswordChar = true };
        _txtConfirm = new TextBox { Location = new Point(160, 96), Size = new Size(240, 28), UseSystemPasswordChar = true };
        var btnOk = new Button { Text = "Change", Location = new Point(210, 150), Size = new Size(90, 32) };
        // Only Cancel carries a DialogResult. Change has none, so pressing it or Enter runs
        // ChangeAsync without closing the dialog by itself.
        var btnCancel = new Button { Text = "Cancel", Location = new Point(310, 150), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
        UITheme.ApplyPrimaryButton(btnOk);
        UITheme.ApplyStandardButton(btnCancel);

        Controls.Add(new Label { Text = "Current password:", Location = new Point(16, 24), AutoSize = true });
        Controls.Add(_txtCurrent);
        Controls.Add(new Label { Text = "New password:", Location = new Point(16, 62), AutoSize = true });
        Controls.Add(_txtNew);
        Controls.Add(new Label { Text = "Confirm password:", Location = new Point(16, 100), AutoSize = true });
        Controls.Add(_txtConfirm);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        btnOk.Click += async (_, _) => await ChangeAsync();
    }

    private async Task ChangeAsync()
    {
        // The confirm box is not checked for emptiness here. When a new password is typed, an
        // empty confirm fails the match test below.
        if (_txtCurrent.Text.Length == 0 || _txtNew.Text.Length == 0)
        {
            MessageBox.Show(this, "Enter the current and the new password.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The comparison is exact and case-sensitive with nothing trimmed, so a trailing space
        // makes the two differ.
        if (_txtNew.Text != _txtConfirm.Text)
        {
            MessageBox.Show(this, "The new passwords do not match.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var settings = AppServices.AppSettingsRepository;
        // Sends the base URL, the shop's trimmed licence key, the API secret, the user name and
        // both passwords. The result is a success flag plus optional error text.
        var (ok, error) = await DorreviaPosApiClient.PortalChangePasswordAsync(AppConstants.DorreviaApiBaseUrl,
            (await settings.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey)).Trim(),
            await settings.GetValueAsync(AppSettingsKeys.DorreViaApiSecret), _username, _txtCurrent.Text, _txtNew.Text);
        if (!ok)
        {
            // Falls back to a fixed message when the portal gives no error text.
            MessageBox.Show(this, error ?? "The password could not be changed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        MessageBox.Show(this, "Password changed. Sign in with the new password.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Setting DialogResult before Close lets ShowDialog return OK to the caller.
        DialogResult = DialogResult.OK;
        Close();
    }
}
