/*
 * Builds a fixed-size dialog in code where a new business enters its shop details and an admin
 * login, then registers them with a remote licensing API. The constructor puts a header panel
 * above a two-column TableLayoutPanel. Local helpers fill that panel row by row and share its
 * growing RowCount. The register button, which Enter also triggers, runs RegisterAsync: it
 * validates the fields in order, asks before overwriting a stored license key, calls the API and,
 * on success, saves the returned key and secret to app settings, exposes the username and closes
 * with DialogResult.OK.
 */
using System.Drawing.Drawing2D;
using BillingApp.Helpers;
using BillingApp.Repositories;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Public self-service onboarding: a shop signs up for the free trial on its own PC and
/// comes away with an admin account and its own license key, created on the licensing server.
/// </summary>
public sealed class BusinessRegistrationForm : Form
{
    /// <summary>Username the shop registered - offered to the login screen after success.</summary>
    public string? RegisteredUsername { get; private set; }

    /// <summary>
    /// HeaderTop and HeaderBottom feed the header's diagonal gradient, Accent colours section
    /// titles, and TextDark and TextMid colour captions, the Cancel button and the show-password
    /// checkbox.
    /// </summary>
    private static readonly Color HeaderTop = Color.FromArgb(13, 30, 77), HeaderBottom = Color.FromArgb(22, 52, 120), Accent = Color.FromArgb(0, 112, 200), TextDark = Color.FromArgb(40, 45, 58), TextMid = Color.FromArgb(100, 110, 130);

    /// <summary>
    /// These boxes are created here but sized, styled and placed by FieldRow in the constructor;
    /// RegisterAsync reads them by field, not by layout position.
    /// </summary>
    private readonly TextBox _txtShop = new(), _txtOwner = new(), _txtPhone = new(), _txtEmail = new(), _txtAddress = new(), _txtUsername = new(), _txtPassword = new(), _txtConfirm = new();
    private readonly CheckBox _chkShowPassword = new();
    /// <summary>
    /// Stays hidden until ShowError sets its text; RegisterAsync hides it again once validation
    /// passes.
    /// </summary>
    private readonly Label _lblError = new();
    private readonly Button _btnRegister = new();
    private readonly Button _btnCancel = new();

    public BusinessRegistrationForm()
    {
        Text = "Register your business";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        UITheme.ApplyForm(this);
        UITheme.ApplyIcon(this);
        BackColor = Color.White;

        // D returns its input unchanged, so P is 28, gap 18, half 290 and full = 290*2+18 = 598,
        // two half-width boxes plus the gap; the header gets 598+2*28 = 654 so it covers the body
        // and its side padding.
        int P = D(28), gap = D(18), half = D(290), full = half * 2 + gap;
        var outer = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.White };
        outer.Controls.Add(BuildHeader(full + P * 2), 0, 0);

        // Both columns auto-size, so their widths come from the text box widths FieldRow sets, and
        // full-width controls span the two.
        var body = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(P, D(4), P, D(18)), Margin = Padding.Empty };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // ---------------- Business details ----------------
        Section("Business details");
        // MaxLength caps what can be typed; validation only checks lower bounds and the phone
        // digit count, so these are the only length limits on shop, owner, email, address and
        // username.
        _txtShop.MaxLength = 120;
        FieldRow(("Business / shop name *", _txtShop, "e.g. Sri Murugan Stores"));
        _txtOwner.MaxLength = 120;
        _txtPhone.MaxLength = 20;
        // Two tuples put owner and phone side by side, each 290 wide, in columns 0 and 1.
        FieldRow(("Owner / contact name *", _txtOwner, "Full name"), ("Mobile number *", _txtPhone, "10-digit mobile number"));
        _txtEmail.MaxLength = 255;
        _txtAddress.MaxLength = 500;
        FieldRow(("Email", _txtEmail, "Optional"), ("Address / city", _txtAddress, "Optional (printed on bills)"));

        // ---------------- Login credentials ----------------
        Section("Admin sign-in");
        _txtUsername.MaxLength = 64;
        FieldRow(("Username *", _txtUsername, "Used to sign in to CB Smart POS"));
        // Both password boxes start masked, and the checkbox handler below toggles them together.
        _txtPassword.UseSystemPasswordChar = true;
        _txtConfirm.UseSystemPasswordChar = true;
        FieldRow(("Password *", _txtPassword, "At least 6 characters"), ("Confirm password *", _txtConfirm, "Type the password again"));
        _chkShowPassword.Text = "Show password";
        _chkShowPassword.AutoSize = true;
        _chkShowPassword.ForeColor = TextMid;
        _chkShowPassword.Margin = new Padding(0, D(8), 0, 0);
        // Masking follows the checkbox, so ticking it shows both the password and its confirmation
        // as plain text.
        _chkShowPassword.CheckedChanged += (_, _) =>
        {
            _txtPassword.UseSystemPasswordChar = !_chkShowPassword.Checked;
            _txtConfirm.UseSystemPasswordChar = !_chkShowPassword.Checked;
        };
        FullRow(_chkShowPassword);

        // ---------------- Trial note ----------------
        FullRow(new Label
        {
            Text = "ⓘ  The free trial is linked to this computer and can be taken only once. To buy a license any time, call DorreVia at +91 90000 00000.",
            AutoSize = true,
            MaximumSize = new Size(full, 0),
            MinimumSize = new Size(full, 0),
            BackColor = Color.FromArgb(234, 243, 253),
            ForeColor = Color.FromArgb(20, 70, 130),
            Padding = new Padding(D(12), D(8), D(12), D(8)),
            Margin = new Padding(0, D(12), 0, 0),
        });

        // A maximum width with height 0 lets the auto-sized label wrap long messages at the body
        // width instead of widening the form.
        _lblError.AutoSize = true;
        _lblError.MaximumSize = new Size(full, 0);
        _lblError.ForeColor = Color.FromArgb(200, 40, 40);
        _lblError.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _lblError.Margin = new Padding(0, D(12), 0, 0);
        _lblError.Visible = false;
        FullRow(_lblError);

        // ---------------- Buttons ----------------
        _btnRegister.Text = "Start free trial";
        _btnRegister.AutoSize = true;
        _btnRegister.MinimumSize = new Size(D(170), D(42));
        _btnRegister.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        _btnRegister.Margin = new Padding(D(12), 0, 0, 0);
        UITheme.ApplyPrimaryButton(_btnRegister);
        // The lambda is async void; RegisterAsync resumes on the UI thread after each await, so it
        // can update controls directly.
        _btnRegister.Click += async (_, _) => await RegisterAsync();

        _btnCancel.Text = "Cancel";
        // This DialogResult closes the modal dialog without a handler, and as the form's
        // CancelButton the Escape key does the same.
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.AutoSize = true;
        _btnCancel.MinimumSize = new Size(D(110), D(42));
        _btnCancel.Margin = Padding.Empty;
        _btnCancel.FlatStyle = FlatStyle.Flat;
        _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 215);
        _btnCancel.BackColor = Color.White;
        _btnCancel.ForeColor = TextDark;

        // RightToLeft flow puts the first-added Register button at the right edge with Cancel to
        // its left.
        FullRow(new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, D(14), 0, 0),
            Controls = { _btnRegister, _btnCancel },
        });

        outer.Controls.Add(body, 0, 1);
        Controls.Add(outer);

        // The form sizes itself to the outer panel, which grows to fit the header and body.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CancelButton = _btnCancel;
        // Enter triggers the register click and so runs the same validation as clicking.
        AcceptButton = _btnRegister;
        // Focus goes to the shop name once the dialog is on screen.
        Shown += (_, _) => _txtShop.Focus();

        // Adds a control spanning both columns.
        void FullRow(Control c)
        {
            // RowCount++ hands out the next free row and reserves it, so rows appear in the order
            // the helpers are called.
            body.Controls.Add(c, 0, body.RowCount++);
            body.SetColumnSpan(c, 2);
        }

        // Adds an uppercase, accent-coloured title row whose Paint handler draws a thin rule
        // across its full width.
        void Section(string title)
        {
            var section = new Label { Text = title.ToUpperInvariant(), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Accent, AutoSize = false, Size = new Size(full, D(28)), TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0, D(6), 0, 0) };
            section.Paint += (_, e) =>
            {
                using var line = new Pen(Color.FromArgb(220, 228, 240));
                // Height - 1 is the label's last visible pixel row; a line at Height would fall
                // outside it.
                e.Graphics.DrawLine(line, 0, section.Height - 1, section.Width, section.Height - 1);
            };
            FullRow(section);
        }

        // Adds one labelled text box (full width) or two side by side (half width).
        void FieldRow(params (string Label, TextBox TextBox, string Placeholder)[] fields)
        {
            // Each call takes two rows, captions above inputs; field i goes into column i.
            int rowLabel = body.RowCount, rowInput = rowLabel + 1;
            body.RowCount += 2;
            for (int i = 0; i < fields.Length; i++)
            {
                var (caption, textBox, placeholder) = fields[i];
                var label = new Label { Text = caption, AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = TextDark, Margin = new Padding(0, D(8), 0, D(3)) };
                textBox.Font = new Font("Segoe UI", 10.5F);
                // One field is 598 wide and spans both columns; with two, each is 290 and the
                // first gets an 18-pixel right margin as the gap.
                textBox.Width = fields.Length == 1 ? full : half;
                textBox.Margin = new Padding(0, 0, (fields.Length > 1 && i == 0) ? gap : 0, 0);
                body.Controls.Add(label, i, rowLabel);
                body.Controls.Add(textBox, i, rowInput);
                if (fields.Length == 1)
                {
                    body.SetColumnSpan(label, 2);
                    body.SetColumnSpan(textBox, 2);
                }
            }
        }
    }

    // ------------------------------------------------------------------ theming helpers

    private int D(int logicalPixels) => logicalPixels;

    /// <summary>
    /// Width is passed in so the banner matches the body's padded width; logo, title and subtitle
    /// are placed at fixed offsets.
    /// </summary>
    private Panel BuildHeader(int width)
    {
        var header = new Panel { Size = new Size(width, D(88)), Margin = Padding.Empty };
        header.Paint += (_, e) =>
        {
            using var brush = new LinearGradientBrush(header.ClientRectangle, HeaderTop, HeaderBottom, LinearGradientMode.ForwardDiagonal);
            e.Graphics.FillRectangle(brush, header.ClientRectangle);
            using var glow = new Pen(Color.FromArgb(25, 255, 255, 255));
            // A faint white circle sits partly off the top-right corner: 200 wide, starting 130
            // left of the right edge, so 70 pixels run past it, and 60 above the top.
            e.Graphics.DrawEllipse(glow, header.Width - D(130), -D(60), D(200), D(200));
        };
        int x = D(28);
        // If the image does not load as a Bitmap, the logo is skipped and the title starts at x =
        // 28 instead of 28+60+18 = 106.
        if (UITheme.LoadImage("CB SmartPOS.png") is Bitmap logo)
        {
            int logoSize = D(60);
            // The box background takes the logo's pixel (2,2), so the empty margins left by Zoom
            // match the image's edge colour.
            var logoBox = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(logoSize, logoSize), Location = new Point(x, (header.Height - logoSize) / 2), BackColor = logo.GetPixel(2, 2) };
            // Clipping to a rounded region with radius 12 rounds the logo's corners over the
            // gradient.
            logoBox.Region = UITheme.RoundedRegion(logoBox.Size, D(12));
            header.Controls.Add(logoBox);
            x += logoSize + D(18);
        }
        var title = new Label { Text = "Register your business", Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent, AutoSize = true, Location = new Point(x, D(14)) };
        var subtitle = new Label { Text = "7-day free trial   •   2 PCs   •   2 users   •   No payment needed", Font = new Font("Segoe UI", 10F), ForeColor = Color.FromArgb(170, 200, 255), BackColor = Color.Transparent, AutoSize = true, Location = new Point(x + D(2), D(52)) };
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        return header;
    }

    /// <summary>
    /// Shows the message and, when a control is given, focuses it and selects its text for
    /// retyping; server errors pass no control.
    /// </summary>
    private void ShowError(string message, Control? focus = null)
    {
        _lblError.Text = message;
        _lblError.Visible = true;
        if (focus != null)
        {
            focus.Focus();
            if (focus is TextBox tb) tb.SelectAll();
        }
    }

    private async Task RegisterAsync()
    {
        // Every field but the password is trimmed; the password is compared with the confirmation
        // untrimmed, so surrounding spaces count.
        string shop = _txtShop.Text.Trim();
        string owner = _txtOwner.Text.Trim();
        string phone = _txtPhone.Text.Trim();
        string email = _txtEmail.Text.Trim();
        string address = _txtAddress.Text.Trim();
        string username = _txtUsername.Text.Trim();
        string password = _txtPassword.Text;

        // ------------------------------------------------------------- validation
        string? problem = null;
        Control? focus = null;
        // Only digits are counted, so a 10-digit number typed with spaces, dashes or a leading +
        // still passes the 10 to 15 digit range.
        string digits = new(phone.Where(char.IsDigit).ToArray());
        // Checks run in form order and stop at the first failure, so one message shows and focus
        // lands on the earliest bad field; email needs an '@' only when filled in.
        if (shop.Length == 0) { problem = "Please enter the business name."; focus = _txtShop; }
        else if (owner.Length == 0) { problem = "Please enter the owner / contact name."; focus = _txtOwner; }
        else if (digits.Length is < 10 or > 15) { problem = "Please enter a valid mobile number."; focus = _txtPhone; }
        else if (email.Length > 0 && !email.Contains('@')) { problem = "Please enter a valid email address, or leave it empty."; focus = _txtEmail; }
        else if (username.Length < 3) { problem = "The username must be at least 3 characters."; focus = _txtUsername; }
        else if (password.Length < 6) { problem = "The password must be at least 6 characters."; focus = _txtPassword; }
        else if (password != _txtConfirm.Text) { problem = "The two passwords do not match."; focus = _txtConfirm; }
        if (problem != null)
        {
            ShowError(problem, focus);
            return;
        }
        // Clears a message left over from an earlier failed attempt.
        _lblError.Visible = false;

        // ---------------------------------------------------- replacing a stored license?
        var settings = AppServices.AppSettingsRepository;
        // A non-empty stored key means registering would overwrite it, so the user must answer
        // Yes; any other answer returns with nothing changed.
        string existingKey = (await settings.GetValueAsync("DorreviaLicenseKey")).Trim();
        if (existingKey.Length > 0)
        {
            var replace = MessageBox.Show(this,
                "This PC already has a license saved. Registering a new business replaces it on this PC.\r\n\r\nContinue?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (replace != DialogResult.Yes) return;
        }

        // The caption is saved for the finally block; controls are locked only after validation
        // and the prompt, so those early returns leave them enabled.
        string buttonText = _btnRegister.Text;
        _btnRegister.Enabled = false;
        _btnCancel.Enabled = false;
        _btnRegister.Text = "Registering…";
        UseWaitCursor = true;
        try
        {
            const string server = "https://pos-server.example";
            // A null result means failure and the dialog stays open for another try; the phone is
            // sent as typed, not as the digit-only copy used for validation.
            var (result, error) = await DorreviaPosApiClient.RegisterBusinessAsync(server,
                new DorreviaPosApiClient.BusinessRegistration(shop, owner, phone, email, address, username, password));
            if (result == null)
            {
                ShowError(error ?? "Registration failed. Please try again.");
                // Returning inside try still runs finally, which re-enables the buttons.
                return;
            }

            // Key and secret are saved before the success message, so they persist however that
            // message is dismissed.
            await settings.SetValueAsync("DorreviaLicenseKey", result.LicenseKey);
            await settings.SetValueAsync("DorreviaApiSecret", result.ApiSecret);
            // Taken from the server's reply, not the text box, so the login screen gets the name
            // the server actually registered.
            RegisteredUsername = result.Username;

            // ValidTo is a string: if it parses as a date it is shown as day, short month and
            // year, otherwise the raw text is shown.
            string trialUntil = DateTime.TryParse(result.ValidTo, out var validTo) ? validTo.ToString("dd MMM yyyy") : result.ValidTo;
            MessageBox.Show(this,
                $"Welcome to CB Smart POS, {shop}!\r\n\r\n" +
                $"Your free trial is active until {trialUntil}: up to {result.MaxSystems} PCs and {result.MaxUsers} users.\r\n" +
                $"License key: {result.LicenseKey}\r\n\r\n" +
                $"Sign in now with username \"{result.Username}\". This PC becomes the shop's main (server) PC.\r\n" +
                "To buy a license, call DorreVia at +91 90000 00000.",
                "Registration successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting OK ends the modal dialog, after which the caller can read
            // RegisteredUsername.
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            // Runs after every outcome, including exceptions from the API or settings calls, which
            // still propagate to the caller.
            UseWaitCursor = false;
            _btnRegister.Text = buttonText;
            _btnRegister.Enabled = true;
            _btnCancel.Enabled = true;
        }
    }
}
