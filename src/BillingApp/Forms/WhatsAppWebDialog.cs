/*
 * Shows a URL inside an embedded WebView2 browser in a sizable tool window, with a top bar that
 * holds an instruction label and a Close button. The constructor builds the layout. The
 * asynchronous Load handler creates a WebView2 environment tied to a fixed folder under local
 * application data and only then sets the source URL. Shown stretches the window to the full width
 * of the current screen's working area. If set-up throws, the message is shown and the dialog
 * closes; closing the form disposes the web view.
 */
namespace BillingApp.Forms;

/// <summary>Embedded WhatsApp Web (WebView2) — same flow as web.whatsapp.com instead of launching a browser tab.</summary>
public sealed class WhatsAppWebDialog : Form
{
    private readonly string _url;
    private readonly string _dialogTitle;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView = new() { Dock = DockStyle.Fill };

    public WhatsAppWebDialog(string url, string? dialogTitle = null)
    {
        _url = url;
        // A null, empty or whitespace-only title falls back to "WhatsApp", which is used for both
        // the caption and the stored title.
        _dialogTitle = string.IsNullOrWhiteSpace(dialogTitle) ? "WhatsApp" : dialogTitle;
        Text = _dialogTitle;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        Width = 900;
        Height = 720;
        MaximizeBox = false;
        MinimizeBox = true;
        Helpers.UITheme.ApplyForm(this);

        var bar = new Panel
        {
            Height = 44,
            Dock = DockStyle.Top,
            BackColor = Helpers.UITheme.PanelBackColor,
            Padding = new Padding(10, 8, 10, 8),
        };

        var lbl = new Label
        {
            Text = "WhatsApp Web will open here. If needed, scan QR once. Then click Send in WhatsApp.",
            AutoSize = false,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
            ForeColor = Color.FromArgb(70, 70, 70),
        };

        var close = new Button
        {
            Text = "Close",
            Width = 90,
            Dock = DockStyle.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(220, 220, 220),
        };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => Close();

        bar.Controls.Add(lbl);
        bar.Controls.Add(close);
        // The Fill web view is added before the Top bar because docking is laid out from the
        // last-added control first, so the bar claims its 44-pixel strip and the web view fills
        // what is left.
        Controls.Add(_webView);
        Controls.Add(bar);

        Load += WhatsAppWebDialog_Load;
        Shown += WhatsAppWebDialog_Shown;
        // The web view is disposed explicitly on close so its browser process is released along
        // with the form.
        FormClosed += (_, _) => _webView.Dispose();
    }

    private void WhatsAppWebDialog_Shown(object? sender, EventArgs e)
    {
        var wa = Screen.FromControl(this).WorkingArea;
        // The height is kept at the current Height but never more than the working area less 24
        // pixels, with 480 as a floor on that cap; with a 1040-pixel working area, h = min(720,
        // 1016) = 720, and the window is placed (1040 - 720) / 2 = 160 pixels down.
        var h = Math.Min(Height, Math.Max(480, wa.Height - 24));
        Bounds = new Rectangle(wa.Left, wa.Top + Math.Max(0, (wa.Height - h) / 2), wa.Width, h);
    }

    /// <summary>
    /// async void is the event-handler form; every await sits inside the try, so failures end in
    /// the message box rather than escaping the handler.
    /// </summary>
    private async void WhatsAppWebDialog_Load(object? sender, EventArgs e)
    {
        try
        {
            var userData = GetUserDataFolder();
            // CreateDirectory does nothing if the folder already exists, so repeated openings
            // reuse the same browser profile, including its cookies.
            Directory.CreateDirectory(userData);
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userData,
                options: null);
            // The core has to be initialised with the custom environment before Source is set,
            // because setting Source first would start an implicit initialisation with the default
            // environment.
            await _webView.EnsureCoreWebView2Async(env);
            _webView.Source = new Uri(_url);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to load WhatsApp Web inside the app.\n\n" + ex.Message,
                "WhatsApp Web",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Close();
        }
    }

    private static string GetUserDataFolder() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BillingApp",
            "WebView2",
            "WhatsAppWeb");
}
