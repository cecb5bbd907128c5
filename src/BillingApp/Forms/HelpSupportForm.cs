/*
 * A fixed dialog that shows the support phone number and a button that opens a WhatsApp chat with
 * that number through the system's default handler. If the handler cannot be started, it shows a
 * message with the number to call instead.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Help — how to reach support (phone and WhatsApp).</summary>
public sealed class HelpSupportForm : Form
{
    public HelpSupportForm()
    {
        Text = "Help";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 230);
        UITheme.ApplyForm(this);

        Controls.Add(new Label
        {
            Text = AppConstants.AppDisplayName + " support",
            AutoSize = true,
            Location = new Point(24, 20),
            Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark
        });
        Controls.Add(new Label
        {
            Text = "For help with billing, licences, backups or printing, call or WhatsApp us:",
            AutoSize = false,
            Size = new Size(392, 40),
            Location = new Point(24, 60),
            Font = new Font("Segoe UI", 9.5f)
        });
        // Shows the display form of the number. The chat address is built from a separate
        // digits-only constant.
        Controls.Add(new Label
        {
            Text = AppConstants.SupportPhoneDisplay,
            AutoSize = true,
            Location = new Point(24, 104),
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.PrimaryBlue
        });

        var btnWhatsApp = new Button { Text = "WhatsApp support", Location = new Point(24, 170), Size = new Size(160, 36) };
        btnWhatsApp.Click += (_, _) => OpenWhatsApp();
        ManagementScreenTheme.StylePrimaryButton(btnWhatsApp);

        // The Cancel result plus CancelButton let both this button and Esc close the dialog.
        var btnClose = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(328, 170), Size = new Size(88, 36) };
        ManagementScreenTheme.StyleSecondaryButton(btnClose);

        Controls.Add(btnWhatsApp);
        Controls.Add(btnClose);
        CancelButton = btnClose;
    }

    private void OpenWhatsApp()
    {
        try
        {
            // UseShellExecute must be true for a web address to open in the shell's default
            // handler. With it false, Process.Start tries to run the address as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wa.me/" + AppConstants.SupportPhoneDigits)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Any failure to start the handler is reported with its message and the number to call
            // instead.
            MessageBox.Show(this, "WhatsApp could not be opened.\n\n" + ex.Message + "\n\nCall " + AppConstants.SupportPhoneDisplay + ".",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
