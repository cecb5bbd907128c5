/*
 * Builds a borderless start-up window, centred on screen and hidden from the taskbar. It shows the
 * logo if UITheme.FindImage finds the logo file, the app's display name, and a fixed "Starting…"
 * line.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>The start-up screen Program shows before the sign-in: the app's name and logo.</summary>
public class SplashForm : Form
{
    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        ClientSize = new Size(480, 260);
        BackColor = Color.FromArgb(13, 30, 77);
        UITheme.ApplyIcon(this);

        // When FindImage returns null, the picture box is skipped and both labels keep their fixed
        // positions.
        var logoPath = UITheme.FindImage(AppConstants.LogoFileName);
        if (logoPath != null)
            Controls.Add(new PictureBox { ImageLocation = logoPath, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(190, 30, 100, 100) });

        Controls.Add(new Label
        {
            Text = AppConstants.AppDisplayName,
            Font = new Font("Segoe UI", 24F, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(0, 140, 480, 50),
        });
        Controls.Add(new Label
        {
            Text = "Starting…",
            ForeColor = Color.FromArgb(190, 205, 230),
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(0, 195, 480, 30),
        });
    }
}
