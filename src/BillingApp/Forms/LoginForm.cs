/*
 * Builds and runs the sign-in dialog entirely in code: InitializeComponent fixes an 820×500 client
 * area first, then BuildModernUi sizes and positions every panel from that ClientSize, so the two
 * calls must stay in this order. Pressing SIGN IN or Enter validates the two fields, raises a
 * full-form loading overlay and awaits AppServices.AuthService.LoginAsync. The progress strings
 * from that call flow through UpdateLoadingStatus into the overlay card. On success the
 * authenticated user is stored in LoggedInUser and the form closes with DialogResult.OK; failures
 * and exceptions end in a warning box. The links below the button open other dialogs modally,
 * while SetLoading switches the spinner timer, the overlay and the status text on and off around
 * each attempt.
 */
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using BillingApp.Services.MultiSystem;
using Drawing2D = System.Drawing.Drawing2D;
using Timer = System.Windows.Forms.Timer;

namespace BillingApp.Forms
{
    /// <summary>
    /// Split-screen login: dark navy left panel with branding, white right panel with fields.
    /// </summary>
    public class LoginForm : Form
    {
        // ── Colour palette ────────────────────────────────────────────────
        static readonly Color LeftBg        = Color.FromArgb(13, 30, 77);   // #0D1E4D
        /// <summary>
        /// LeftBg and LeftAccent are the two ends of the left panel's diagonal gradient in
        /// PaintLeftPanel; FocusBorder repeats the AccentBlue value, so a focused field's border
        /// matches the sign-in button.
        /// </summary>
        static readonly Color LeftAccent    = Color.FromArgb(22, 52, 120);
        static readonly Color AccentBlue    = Color.FromArgb(0, 112, 200);  // #0070C8
        static readonly Color AccentHover   = Color.FromArgb(0, 88, 160);
        static readonly Color InputBorder   = Color.FromArgb(210, 215, 225);
        static readonly Color FocusBorder   = Color.FromArgb(0, 112, 200);
        static readonly Color TextDark      = Color.FromArgb(30, 35, 48);
        static readonly Color TextMid       = Color.FromArgb(100, 110, 130);

        // ── Controls ──────────────────────────────────────────────────────
        private System.ComponentModel.IContainer
            components = null;

        private Panel pnlLeft, pnlRight;
        private Label lblAppName, lblAppSub, lblTagline;
        private Label lblWelcome, lblSubtitle;
        private Panel pnlUser, pnlPass;
        private TextBox txtUsername, txtPassword;
        private Button btnShowPass;
        private Button btnLogin;
        private LinkLabel lnkChangePassword;
        private LinkLabel? lnkRegister;
        private LinkLabel? lnkPortalApi;
        /// <summary>
        /// A hidden label one pixel high, placed under the button; the visible progress display is
        /// the overlay card, not this label.
        /// </summary>
        private Label lblSpinner;
        private Panel pnlOverlay;
        private Panel pnlLoadingCard;
        private Label lblLoadingTitle, lblLoadingStatus;
        /// <summary>
        /// The timer advances _spinIdx through SpinFrames; _spinIdx is not reset between attempts,
        /// so each new loading session resumes at the frame where the previous one stopped.
        /// </summary>
        private Timer _spinTimer;
        private int _spinIdx = 0;
        /// <summary>
        /// Holds the status line last shown in the overlay; SetLoading resets it to the default
        /// text at both the start and the end of an attempt.
        /// </summary>
        private string _loadingStatus = "Signing in…";
        private static readonly string[] SpinFrames = { "◐","◓","◑","◒" };

        /// <summary>
        /// Set just before the form closes with DialogResult.OK after a successful login; it stays
        /// null if the form closes any other way.
        /// </summary>
        public User? LoggedInUser { get; private set; }

        public LoginForm()
        {
            // Must run first: BuildModernUi reads ClientSize (820×500) to size the panels and
            // overlay, and would otherwise lay them out against whatever size the form had before.
            InitializeComponent();
            BuildModernUi();
            UITheme.ApplyIcon(this);
            // Clear any leftover pre-filled text
            txtUsername.Text = "";
            txtPassword.Text = "";
        }

        // ── Build the modern split-screen layout ──────────────────────────
        private void BuildModernUi()
        
        {
            // ── LEFT PANEL (branding) ──────────────────────────────────────
            pnlLeft = new Panel
            {
                Size     = new Size(310, ClientSize.Height),
                Location = Point.Empty,
                BackColor = LeftBg,
            };
            // PaintLeftPanel fills the whole client rectangle with a gradient and two faint
            // circles, so LeftBg as BackColor is painted over.
            pnlLeft.Paint += PaintLeftPanel;

            // Centered branding container
            var inner = new Panel
            {
                Size = new Size(262, 342),
                Location = new Point((pnlLeft.Width - 262) / 2, (ClientSize.Height - 342) / 2),
                BackColor = Color.Transparent,
            };

            // Holds either a PictureBox with the logo image or a drawn monogram Label; its type
            // later decides whether the app name labels are added and whether the text below is
            // shifted.
            Control logoCtrl;
            // Falls back to the monogram when UITheme.LoadImage does not yield a Bitmap.
            if (UITheme.LoadImage("CB SmartPOS.png") is Bitmap logo)
            {
                // The 176×176 image sits at x 43, which is (262 − 176) / 2, so it is centred in
                // the 262-pixel container. The pixel at (2, 2) becomes BackColor, so any margin
                // Zoom leaves around a non-square image matches the image's own corner colour.
                var logoPic = new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(176, 176),
                    Location = new Point(43, 0),
                    BackColor = logo.GetPixel(2, 2),
                };
                // Clips the picture box to the rounded region UITheme.RoundedRegion builds for its
                // size.
                logoPic.Region = UITheme.RoundedRegion(logoPic.Size, 18);
                logoCtrl = logoPic;
            }
            else
            {
                // Fallback monogram: an 88×88 label centred horizontally at x (262 − 88) / 2 = 87.
                var logoMon = new Label
                {
                    Text = "CB",
                    Font = new Font("Segoe UI", 20, FontStyle.Bold),
                    Size = new Size(88, 88),
                    Location = new Point((262 - 88) / 2, 0),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent,
                };
                // Paint runs after the label's own text rendering, so this handler fills a white
                // circle over it and redraws the text in LeftBg, giving dark letters on a white
                // disc.
                logoMon.Paint += (_, e) =>
                {
                    e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                    using var b = new SolidBrush(Color.White);
                    // Width − 1 and Height − 1 keep the anti-aliased edge inside the client area.
                    e.Graphics.FillEllipse(b, 0, 0, logoMon.Width - 1, logoMon.Height - 1);
                    TextRenderer.DrawText(e.Graphics, logoMon.Text, logoMon.Font,
                        logoMon.ClientRectangle, LeftBg,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };
                logoCtrl = logoMon;
            }

            // Sits at y 92, just below the 88-pixel monogram; it is added only in the monogram
            // branch.
            lblAppName = new Label
            {
                Text = "CB",
                Font = new Font("Segoe UI", 22, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(262, 54),
                Location = new Point(0, 92),
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // Placed at y 148, directly under the 54-pixel name label that ends at 146.
            lblAppSub = new Label
            {
                Text = "Smart POS",
                Font = new Font("Segoe UI", 13f),
                ForeColor = Color.FromArgb(170, 200, 255),
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(262, 32),
                Location = new Point(0, 148),
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // Its default y of 180 suits the monogram layout; the image branch moves it to y 184,
            // under the taller logo.
            lblTagline = new Label
            {
                Text = "Smart Retail Management",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(130, 160, 210),
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(262, 22),
                Location = new Point(0, 180),
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // Horizontal rule
            var rule = new Panel
            {
                BackColor = Color.FromArgb(60, 255, 255, 255),
                Size = new Size(242, 1),
                Location = new Point(10, 210),
            };

            // Bullet features
            string[] bullets = {
                "✓  Billing & Invoicing",
                "✓  Inventory Management",
                "✓  Customer Rewards",
                "✓  Reports & Analytics",
            };
            // Bullets start at y 218 and step 26 pixels, giving rows at 218, 244, 270 and 296; the
            // last 24-pixel row ends at 320, inside the 342-pixel container.
            int by = 218;
            foreach (var b in bullets)
            {
                inner.Controls.Add(new Label
                {
                    Text = b,
                    UseMnemonic = false, // treat '&' in bullets as a literal character, not a mnemonic.
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(160, 195, 250),
                    BackColor = Color.Transparent,
                    AutoSize = false,
                    Size = new Size(262, 24),
                    Location = new Point(0, by),
                    TextAlign = ContentAlignment.MiddleLeft,
                });
                by += 26;
            }

            // Logo; the app name labels are shown only when no logo image is available
            inner.Controls.Add(logoCtrl);
            // Only the monogram path adds the name and subtitle labels; the image path leaves them
            // out.
            if (logoCtrl is Label)
            {
                inner.Controls.Add(lblAppName);
                inner.Controls.Add(lblAppSub);
            }
            else
            {
                // Reposition tagline/rule under the full logo
                lblTagline.Location = new Point(0, 184);
                // With the 176-pixel logo, the tagline moves to y 184 and the rule to 214, each 4
                // pixels lower than in the monogram layout.
                rule.Location = new Point(10, 214);
                // Shift the feature bullets down
                int shift = 4;
                // At this point inner holds just the four bullets and logoCtrl, because the
                // tagline and rule are added afterwards. So only the bullets move, for example
                // from 218 to 222, which keeps their spacing to the moved rule the same.
                foreach (Control ctl in inner.Controls)
                {
                    if (ctl is Label && ctl != logoCtrl)
                        ctl.Top += shift;
                }
            }
            inner.Controls.Add(lblTagline);
            inner.Controls.Add(rule);
            pnlLeft.Controls.Add(inner);
            Controls.Add(pnlLeft);

            // ── RIGHT PANEL (login form) ───────────────────────────────────
            pnlRight = new Panel
            {
                Size = new Size(ClientSize.Width - pnlLeft.Width, ClientSize.Height),
                Location = new Point(pnlLeft.Width, 0),
                BackColor = Color.White,
            };
            // The right panel takes the remaining width, 820 − 310 = 510 pixels, at full height.
            Controls.Add(pnlRight);

            // A fixed 360×472 column centred in the right panel: in a 510×500 panel it lands at
            // ((510 − 360) / 2, (500 − 472) / 2) = (75, 14). Every control below is positioned in
            // this column's coordinates.
            var rightInner = new Panel
            {
                BackColor = Color.White,
                Size = new Size(360, 472),
                Location = new Point((pnlRight.Width - 360) / 2, (pnlRight.Height - 472) / 2),
            };
            pnlRight.Controls.Add(rightInner);

            lblWelcome = new Label
            {
                Text = "Welcome Back!",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = TextDark,
                AutoSize = false,
                Size = new Size(360, 44),
                Location = new Point(0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            lblSubtitle = new Label
            {
                Text = "Sign in to your account",
                Font = new Font("Segoe UI", 10f),
                ForeColor = TextMid,
                AutoSize = false,
                Size = new Size(360, 28),
                Location = new Point(0, 46),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // Username field
            var lblUser = new Label
            {
                Text = "Username",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = TextMid,
                AutoSize = false,
                Size = new Size(360, 22),
                Location = new Point(0, 92),
            };
            // MakeInputPanel assigns txtUsername through its out parameter and returns the
            // bordered 360×44 panel that hosts it; the icon label is then added into the same
            // panel at its left edge.
            pnlUser = MakeInputPanel(out txtUsername, "Enter your username");
            pnlUser.Location = new Point(0, 116);
            MakeFieldIcon("👤", pnlUser);

            // Password field
            var lblPass = new Label
            {
                Text = "Password",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = TextMid,
                AutoSize = false,
                Size = new Size(360, 22),
                Location = new Point(0, 170),
            };
            // The password box starts masked; btnShowPass toggles the mask.
            pnlPass = MakeInputPanel(out txtPassword, "Enter your password", isPassword: true);
            pnlPass.Location = new Point(0, 194);
            MakeFieldIcon("🔒", pnlPass);

            // Show/hide password
            btnShowPass = new Button
            {
                Text = "👁",
                Font = new Font("Segoe UI", 12),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TextMid,
                Cursor = Cursors.Hand,
                Size = new Size(36, 36),
                TabStop = false,
            };
            btnShowPass.FlatAppearance.BorderSize = 0;
            // Places the eye button at x 320 and y (44 − 36) / 2 = 4 inside the password panel,
            // clear of the text box, which ends at x 312.
            btnShowPass.Location = new Point(pnlPass.Width - 40, (pnlPass.Height - 36) / 2);
            btnShowPass.Click += (_, _) =>
            {
                // '\0' means no mask, so each click flips between masked and plain text, and the
                // eye turns AccentBlue while the password is visible. Focus returns to the text
                // box so typing can continue.
                txtPassword.PasswordChar = txtPassword.PasswordChar == '\0' ? '●' : '\0';
                btnShowPass.ForeColor = txtPassword.PasswordChar == '\0' ? AccentBlue : TextMid;
                txtPassword.Focus();
            };
            pnlPass.Controls.Add(btnShowPass);

            // Sign in button
            btnLogin = new Button
            {
                Text = "SIGN IN",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = AccentBlue,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Size = new Size(360, 48),
                Location = new Point(0, 256),
                TabIndex = 3,
            };
            btnLogin.FlatAppearance.BorderSize = 0;
            // StyleButton reads BackColor at the moment of the call to derive its hover shade, so
            // BackColor must be set before it.
            StyleButton(btnLogin);
            btnLogin.Click += btnLogin_Click;

            // Inline spinner (hidden)
            lblSpinner = new Label
            {
                Text = "",
                AutoSize = false,
                Size = new Size(320, 1),
                Location = new Point(20, 260),
                Visible = false,
            };

            // Ticks every 120 ms, so the four frames cycle once every 480 ms.
            _spinTimer = new Timer { Interval = 120 };
            _spinTimer.Tick += (_, _) =>
            {
                _spinIdx = (_spinIdx + 1) % SpinFrames.Length;
                // The frame index keeps advancing on each tick, but the title text changes only
                // while the overlay is visible.
                if (lblLoadingTitle != null && pnlOverlay.Visible)
                    lblLoadingTitle.Text = SpinFrames[_spinIdx] + "  Please wait";
            };

            // Divider
            var div = new Panel
            {
                BackColor = Color.FromArgb(220, 225, 240),
                Size = new Size(360, 1),
                Location = new Point(0, 318),
            };

            // Change password link (bottom-left)
            lnkChangePassword = new LinkLabel
            {
                Text = "Change password",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = AccentBlue,
                LinkColor = AccentBlue,
                ActiveLinkColor = AccentHover,
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                Location = new Point(0, 333),
                TabStop = true,
            };
            lnkChangePassword.LinkClicked += lnkChangePassword_LinkClicked;

            // Create new user link (bottom-right)
            lnkRegister = new LinkLabel
            {
                Text = "Create new user",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = TextMid,
                LinkColor = AccentBlue,
                ActiveLinkColor = AccentHover,
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                TabStop = true,
            };
            lnkRegister.LinkClicked += lnkRegister_LinkClicked;
            // Right-aligns the link in the 360-pixel column; PreferredWidth is read after Text and
            // Font are set, so it reflects the final text.
            lnkRegister.Location = new Point(360 - lnkRegister.PreferredWidth, 333);

            // Online license settings link
            lnkPortalApi = new LinkLabel
            {
                Text = "Online license settings",
                Font = new Font("Segoe UI", 9.5f),
                LinkColor = AccentBlue,
                ActiveLinkColor = AccentHover,
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                TabStop = true,
            };
            lnkPortalApi.LinkClicked += LnkPortalApi_LinkClicked;
            // Centred horizontally at (360 − PreferredWidth) / 2, at y 359.
            lnkPortalApi.Location = new Point(
                (360 - lnkPortalApi.PreferredWidth) / 2,
                359);

            var lnkRestore = new LinkLabel
            {
                Text = "Restore database from DorreVia",
                Font = new Font("Segoe UI", 9.5f),
                LinkColor = AccentBlue,
                ActiveLinkColor = AccentHover,
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                TabStop = true,
            };
            lnkRestore.Location = new Point((360 - lnkRestore.PreferredWidth) / 2, 381);
            // Opens LoginRestoreForm modally; the using declaration disposes it once ShowDialog
            // returns.
            lnkRestore.LinkClicked += (_, _) =>
            {
                using var f = new LoginRestoreForm();
                f.ShowDialog(this);
            };

            // Register new business (7-day trial)
            var lnkRegisterBiz = new LinkLabel
            {
                Text = "Register new business (7-day free trial)",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                LinkColor = AccentBlue,
                ActiveLinkColor = AccentHover,
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = false,
                Size = new Size(360, 24),
                Location = new Point(0, 405),
                TextAlign = ContentAlignment.MiddleCenter,
                TabStop = true,
            };
            // After a successful business registration, the new username is copied into the
            // username field and the password is cleared and focused. Nothing changes when the
            // dialog is cancelled or returns an empty username.
            lnkRegisterBiz.LinkClicked += (_, _) =>
            {
                using var f = new BusinessRegistrationForm();
                if (f.ShowDialog(this) == DialogResult.OK &&
                    !string.IsNullOrEmpty(f.RegisteredUsername))
                {
                    txtUsername.Text = f.RegisteredUsername;
                    txtPassword.Clear();
                    txtPassword.Focus();
                }
            };

            var helpLbl = new Label
            {
                Text = "Help: +91 55555 01234",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = TextMid,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            // Centred with the same (360 − PreferredWidth) / 2 formula as the links, at y 433.
            helpLbl.Location = new Point((360 - helpLbl.PreferredWidth) / 2, 433);

            // All right-column controls are added in one call; their TabIndex values are
            // reassigned just below.
            rightInner.Controls.AddRange(new Control[] {
                lblWelcome, lblSubtitle, lblUser, pnlUser, lblPass, pnlPass,
                btnLogin, lblSpinner, div, lnkChangePassword, lnkRegister, lnkPortalApi, lnkRestore, lnkRegisterBiz, helpLbl,
            });

            // Explicit tab order
            var orderedFields = new Control[]
            {
                pnlUser, pnlPass, btnLogin, lnkChangePassword, lnkRegister, lnkPortalApi, lnkRestore, lnkRegisterBiz,
            };
            // Tab moves from the username panel to the password panel, then SIGN IN, then the five
            // links. Each text box lives inside its panel, so the panel's index decides when the
            // box is reached. btnLogin's earlier TabIndex of 3 becomes 2 here.
            for (int i = 0; i < orderedFields.Length; i++)
                orderedFields[i].TabIndex = i;
            // The non-interactive controls all share index 8, after the eight ordered fields.
            foreach (var c in new Control[] { lblWelcome, lblSubtitle, lblUser, lblPass, lblSpinner, div, helpLbl })
                c.TabIndex = orderedFields.Length;

            // ── LOADING OVERLAY ────────────────────────────────────────────
            pnlOverlay = new Panel
            {
                Size = ClientSize,
                Location = Point.Empty,
                BackColor = Color.FromArgb(210, 248, 250, 252),
                Visible = false,
            };

            // The 420×140 card is centred in the 820×500 client area at (200, 180); the overlay's
            // Resize handler recentres it if the overlay's size changes.
            pnlLoadingCard = new Panel
            {
                Size = new Size(420, 140),
                Location = new Point((ClientSize.Width - 420) / 2, (ClientSize.Height - 140) / 2),
                BackColor = Color.White,
            };
            // Draws a one-pixel grey frame just inside the card's edge.
            pnlLoadingCard.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(200, 210, 225));
                e.Graphics.DrawRectangle(pen, 0, 0, pnlLoadingCard.Width - 1, pnlLoadingCard.Height - 1);
            };

            lblLoadingTitle = new Label
            {
                Text = "◐  Please wait",
                Font = new Font("Segoe UI Semibold", 12, FontStyle.Bold),
                ForeColor = AccentBlue,
                AutoSize = false,
                Size = new Size(400, 28),
                Location = new Point(10, 18),
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // Sized 72 pixels tall with AutoSize off and top-centre alignment, so longer progress
            // messages wrap over several lines.
            lblLoadingStatus = new Label
            {
                Text = "Signing in…",
                Font = new Font("Segoe UI", 10f),
                ForeColor = TextDark,
                AutoSize = false,
                Size = new Size(400, 72),
                Location = new Point(10, 52),
                TextAlign = ContentAlignment.TopCenter,
            };

            pnlLoadingCard.Controls.Add(lblLoadingTitle);
            pnlLoadingCard.Controls.Add(lblLoadingStatus);
            pnlOverlay.Controls.Add(pnlLoadingCard);
            // Keeps the card centred in the overlay, with a margin of at least 8 pixels if the
            // overlay is smaller than the card.
            pnlOverlay.Resize += (_, _) =>
            {
                pnlLoadingCard.Location = new Point(
                    Math.Max(8, (pnlOverlay.ClientSize.Width - pnlLoadingCard.Width) / 2),
                    Math.Max(8, (pnlOverlay.ClientSize.Height - pnlLoadingCard.Height) / 2));
            };

            // The overlay covers the whole client area but stays hidden until SetLoading shows it
            // and brings it to the front over both panels.
            Controls.Add(pnlOverlay);

            // Wire up Enter-key
            AcceptButton = btnLogin;

            // Allow Enter in password to login
            txtUsername.KeyDown += (_, e) =>
            {
                // SuppressKeyPress stops the Enter key from reaching the text box as a key press;
                // the login then starts just as a button click would.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; btnLogin.PerformClick(); }
            };
            txtPassword.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; btnLogin.PerformClick(); }
            };
        }

        // ── Helpers ───────────────────────────────────────────────────────

        private Panel MakeInputPanel(out TextBox txt, string placeholder,
                                      bool isPassword = false)
        {
            // Builds one bordered input field: a 360×44 panel with a borderless text box inset at
            // x 42, leaving room for the icon on the left.
            var pnl = new Panel
            {
                BackColor = Color.White,
                Size = new Size(360, 44),
            };
            // Each call gets its own focused flag, captured by the focus handlers and the Paint
            // handler below, so the two fields track focus independently.
            bool focused = false;

            // TabIndex 1 or 2 applies only within the panel; the panel's own TabIndex, set in
            // BuildModernUi, decides the form-wide order.
            txt = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 11f),
                BackColor = Color.White,
                Location = new Point(42, 10),
                Size = new Size(270, 24),
                TabIndex = isPassword ? 2 : 1,
            };
            if (isPassword) txt.PasswordChar = '●';

            // Changing focus invalidates the panel so that Paint redraws the border in the new
            // state.
            txt.GotFocus  += (_, _) => { focused = true;  pnl.Invalidate(); };
            txt.LostFocus += (_, _) => { focused = false; pnl.Invalidate(); };

            pnl.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                // Focused fields get a 2-pixel FocusBorder; otherwise the border is a 1.5-pixel
                // InputBorder.
                using var pen = new Pen(focused ? FocusBorder : InputBorder,
                                        focused ? 2f : 1.5f);
                var r = new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1);
                e.Graphics.DrawRectangle(pen, r);
            };

            pnl.Controls.Add(txt);
            return pnl;
        }

        /// <summary>
        /// Adds a non-focusable icon label spanning x 4 to 38 of the input panel at its full
        /// height, left of the text box that starts at x 42.
        /// </summary>
        private static Label MakeFieldIcon(string icon, Panel parent)
        {
            var lbl = new Label
            {
                Text = icon,
                Font = new Font("Segoe UI Emoji", 13),
                AutoSize = false,
                Size = new Size(34, parent.Height),
                Location = new Point(4, 0),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(150, 160, 180),
                BackColor = Color.White,
                TabStop = false,
            };
            parent.Controls.Add(lbl);
            return lbl;
        }

        private static void StyleButton(Button btn)
        {
            // normal and hover are captured once, here; hover is normal darkened by
            // ControlPaint.Dark with a factor of 0.12.
            var normal = btn.BackColor;
            var hover  = ControlPaint.Dark(normal, 0.12f);
            btn.MouseEnter += (_, _) => btn.BackColor = hover;
            btn.MouseLeave += (_, _) => btn.BackColor = normal;
            // Custom paint draws over the flat button: a rounded shape built from four 12×12
            // corner arcs, filled with the current BackColor, with the button text centred on top.
            btn.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                using var b = new SolidBrush(btn.BackColor);
                using var path = new Drawing2D.GraphicsPath();
                var r = btn.ClientRectangle;
                // Offsets of 13 from r.Right and r.Bottom make each 12-pixel corner square end on
                // the last pixel column or row; on the 360-wide button the right corners span x
                // 347 to 359.
                path.AddArc(r.X, r.Y, 12, 12, 180, 90); path.AddArc(r.Right - 13, r.Y, 12, 12, 270, 90);
                path.AddArc(r.Right - 13, r.Bottom - 13, 12, 12, 0, 90); path.AddArc(r.X, r.Bottom - 13, 12, 12, 90, 90);
                e.Graphics.FillPath(b, path);
                TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font, r, btn.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        }

        // ── Left panel gradient paint ─────────────────────────────────────
        private void PaintLeftPanel(object? sender, PaintEventArgs e)
        {
            var r = pnlLeft.ClientRectangle;
            // ForwardDiagonal runs the gradient from LeftBg at the top-left to LeftAccent at the
            // bottom-right.
            using var b = new Drawing2D.LinearGradientBrush(r, LeftBg, LeftAccent,
                Drawing2D.LinearGradientMode.ForwardDiagonal);
            e.Graphics.FillRectangle(b, r);

            // Decorative circle
            using var pen = new Pen(Color.FromArgb(25, 255, 255, 255), 1f);
            // Two faint outlines that lie partly outside the panel: a 240-pixel circle whose box
            // starts at x −80 and 160 pixels above the bottom, and a 160-pixel circle straddling
            // the top-right corner; the panel clips the parts outside.
            e.Graphics.DrawEllipse(pen, -80, r.Height - 160, 240, 240);
            e.Graphics.DrawEllipse(pen, r.Width - 60, -60, 160, 160);
        }

        private void LnkPortalApi_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the portal settings dialog modally and disposes it on return.
            using var f = new LoginPortalSettingsDialog();
            f.ShowDialog(this);
        }

        // ── Login logic ───────────────────────────────────────────────────
        private async void btnLogin_Click(object? sender, EventArgs e)
        {
            // The username is trimmed but the password is passed as typed, so leading or trailing
            // spaces in a password count.
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Text;

            // Empty fields stop here with a warning, before the overlay is shown or any service is
            // called.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ShowError("Please enter your username and password.");
                return;
            }

            // The overlay is raised before the await, and the finally block lowers it after
            // success, a failure message or an exception alike.
            SetLoading(true);
            try
            {
                // A Progress<string> created on the UI thread posts each report back to that
                // thread, where UpdateLoadingStatus replaces the overlay's status text.
                var loginProgress = new Progress<string>(status =>
                {
                    UpdateLoadingStatus(status);
                });
                // LoginAsync returns a tuple; success needs both ok and a non-null user, and
                // otherwise msg is shown as the error.
                var (ok, msg, user) = await AppServices.AuthService.LoginAsync(username, password, loginProgress);
                if (ok && user != null)
                {
                    // Set before Close so the caller can read it once ShowDialog returns OK.
                    LoggedInUser = user;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                    ShowError(msg);
            }
            catch (Exception ex)
            {
                // The exception is logged, then a diagnostic report is built from it and copied to
                // the clipboard for support.
                BillingApp.Helpers.Logger.Error("Login failed with exception", ex);
                var diag = FormatLoginException(ex);
                // Clipboard access can throw, for example when another process holds the
                // clipboard; that failure is ignored so the error message still appears.
                try
                {
                    Clipboard.SetText(diag);
                }
                catch
                {
                    // ignore
                }
                // The message box shows at most 1800 characters of the report, with a note when it
                // was cut.
                ShowError("Login error (full details copied to clipboard for support):\n\n" +
                    TruncateForMessageBox(diag, 1800));
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Builds a plain-text report: a header, the current UTC time in round-trip format, the API
        /// address, and the settings and data paths. After these come one line per exception in the
        /// InnerException chain, outermost first, and finally the full ToString with stack traces.
        /// </summary>
        private static string FormatLoginException(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== CB Smart POS login exception ===");
            sb.AppendLine("UTC: " + DateTime.UtcNow.ToString("o"));
            sb.AppendLine("API: https://pos-api.example");
            sb.AppendLine("ExeDir: " + BillingApp.Helpers.AppPaths.ExecutableDirectory);
            sb.AppendLine("LocalSettings: " + BillingApp.Helpers.LocalSettingsStore.FilePath);
            sb.AppendLine("LocalData: " + BillingApp.Helpers.AppPaths.LocalDataRoot);
            sb.AppendLine("ProgramData: " + BillingApp.Helpers.AppPaths.CommonDataRoot);
            sb.AppendLine("MultiSystemConfig: " + MultiSystemConfig.FilePath);
            sb.AppendLine();
            for (var e = ex; e != null; e = e.InnerException)
                sb.AppendLine($"{e.GetType().FullName}: {e.Message}");
            sb.AppendLine();
            sb.AppendLine("--- ToString ---");
            sb.AppendLine(ex.ToString());
            return sb.ToString();
        }

        private static string TruncateForMessageBox(string text, int maxChars)
        {
            // Null, empty or short-enough text is returned unchanged; longer text is cut to
            // maxChars and a note is appended. For example, a 2500-character report becomes its
            // first 1800 characters plus the note.
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars) return text;
            return text[..maxChars] + "\n\n…(truncated; full text is on the clipboard)";
        }

        private void lnkChangePassword_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            string username = txtUsername.Text.Trim();
            // Change password needs a username; with none entered, the user is told so and focus
            // moves to the username box without the dialog opening.
            if (string.IsNullOrEmpty(username))
            {
                MessageBox.Show(this, "Enter your username above, then use Change password.",
                    "Change password", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtUsername.Focus();
                return;
            }
            // The trimmed username is handed to ChangePasswordDialog.
            using var f = new ChangePasswordDialog(username);
            f.ShowDialog(this);
        }

        // ── Registration ──────────────────────────────────────────────────
        private void lnkRegister_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens RegistrationForm modally; unlike the business registration link, nothing is
            // copied back into the fields afterwards.
            using var f = new RegistrationForm();
            f.ShowDialog(this);
        }

        /// <summary>
        /// Shows or hides the loading overlay on top of the login form.
        /// The overlay covers everything with a frosted tint and shows a
        /// spinner card in the centre — exactly like a modal loading dialog.
        /// </summary>
        private void SetLoading(bool loading)
        {
            // btnLogin is hidden for the duration of the attempt. The title is set at once from
            // the current frame, rather than waiting 120 ms for the first tick.
            if (loading)
            {
                _loadingStatus = "Signing in…";
                btnLogin.Visible = false;
                lblLoadingTitle.Text  = SpinFrames[_spinIdx] + "  Please wait";
                lblLoadingStatus.Text = _loadingStatus;
                pnlOverlay.Visible    = true;
                pnlOverlay.BringToFront();
                pnlLoadingCard.BringToFront();
                _spinTimer.Start();
            }
            else
            {
                // Stopping the timer first means no later tick touches the title once the overlay
                // is hidden.
                _spinTimer.Stop();
                pnlOverlay.Visible = false;
                btnLogin.Visible   = true;
                _loadingStatus = "Signing in…";
            }
        }

        private void UpdateLoadingStatus(string status)
        {
            // A report can arrive after the form has closed and been disposed; it is then dropped.
            if (IsDisposed)
            {
                return;
            }
            // Calls from another thread are re-posted to the UI thread through BeginInvoke and
            // handled there by this same method.
            if (InvokeRequired)
            {
                BeginInvoke(() => UpdateLoadingStatus(status));
                return;
            }
            // Blank or whitespace-only reports leave the current status in place.
            if (string.IsNullOrWhiteSpace(status))
            {
                return;
            }
            _loadingStatus = status.Trim();
            if (lblLoadingStatus != null)
            {
                lblLoadingStatus.Text = _loadingStatus;
            }
        }

        /// <summary>
        /// Warnings appear in a message box with no owner window, titled Sign In.
        /// </summary>
        private static void ShowError(string message)
            => MessageBox.Show(message, "Sign In",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // ── Boilerplate ───────────────────────────────────────────────────
        protected override void Dispose(bool disposing)
        {
            // components is never assigned here, so in practice only the base disposal runs.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a fixed, non-resizable 820×500 window centred on screen; KeyPreview lets the form
        /// see key events before the focused control does.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode       = AutoScaleMode.Font;
            ClientSize          = new Size(820, 500);
            FormBorderStyle     = FormBorderStyle.FixedSingle;
            MaximizeBox         = false;
            MinimizeBox         = false;
            StartPosition       = FormStartPosition.CenterScreen;
            Text                = "CB Smart POS  –  Sign In";
            BackColor           = Color.White;
            AcceptButton        = null; // set after btnLogin exists
            KeyPreview          = true;
            ResumeLayout(false);
        }
    }
}
