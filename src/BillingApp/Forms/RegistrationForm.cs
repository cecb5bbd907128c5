/*
 * Collects a username, password, confirmation and role and passes all four to
 * AuthService.RegisterAsync. The form itself checks nothing. The returned message is always shown,
 * as information on success and as a warning otherwise. The form closes with DialogResult.OK only
 * on success, so on failure the user can correct the input and try again.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>"Create new user" of the sign-in screen: registers a user on the portal for a SuperAdmin to approve.</summary>
public class RegistrationForm : Form
{
    private readonly TextBox _txtUsername, _txtPassword, _txtConfirm;
    private readonly ComboBox _cmbRole;

    public RegistrationForm()
    {
        Text = "Create new user";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 236);
        BackColor = Color.FromArgb(240, 242, 245);

        _txtUsername = new TextBox { Location = new Point(160, 20), Size = new Size(240, 28) };
        _txtPassword = new TextBox { Location = new Point(160, 58), Size = new Size(240, 28), UseSystemPasswordChar = true };
        _txtConfirm = new TextBox { Location = new Point(160, 96), Size = new Size(240, 28), UseSystemPasswordChar = true };
        _cmbRole = new ComboBox { Location = new Point(160, 134), Size = new Size(160, 28), DropDownStyle = ComboBoxStyle.DropDownList };
        // The role list is fixed to Admin and SuperAdmin, with Admin preselected. DropDownList
        // blocks free text, so SelectedItem is one of these two strings.
        _cmbRole.Items.AddRange(new object[] { "Admin", "SuperAdmin" });
        _cmbRole.SelectedIndex = 0;
        var btnOk = new Button { Text = "Register", Location = new Point(210, 186), Size = new Size(90, 32) };
        var btnCancel = new Button { Text = "Cancel", Location = new Point(310, 186), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
        UITheme.ApplyPrimaryButton(btnOk);
        UITheme.ApplyStandardButton(btnCancel);

        Controls.Add(new Label { Text = "Username:", Location = new Point(16, 24), AutoSize = true });
        Controls.Add(_txtUsername);
        Controls.Add(new Label { Text = "Password:", Location = new Point(16, 62), AutoSize = true });
        Controls.Add(_txtPassword);
        Controls.Add(new Label { Text = "Confirm password:", Location = new Point(16, 100), AutoSize = true });
        Controls.Add(_txtConfirm);
        Controls.Add(new Label { Text = "Role:", Location = new Point(16, 138), AutoSize = true });
        Controls.Add(_cmbRole);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        btnOk.Click += async (_, _) =>
        {
            // The texts go to RegisterAsync exactly as typed, without trimming.
            var (ok, message) = await AppServices.AuthService.RegisterAsync(
                _txtUsername.Text, _txtPassword.Text, _txtConfirm.Text, (string)_cmbRole.SelectedItem!);
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // On failure the dialog stays open with the input kept.
            if (!ok) return;
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
