/*
 * Modal dialog shown when a searched code has no catalogue match, letting the user choose Quick
 * Add, the full product form, or Close. The caller shows it with ShowDialog and, on an OK result,
 * reads OpenQuickAdd or OpenAddProduct to decide which form to open next, with SearchedCode
 * available to pass along. Choices arrive from the buttons, the Q and F keys via the form-level
 * KeyDown, Enter via AcceptButton and Esc via CancelButton, all ending in the two private Choose
 * methods or the Cancel result.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms;

public class BarcodeNotFoundForm : Form
{
    /// <summary>
    /// Both flags start false and stay false when the dialog is dismissed with Close or Esc.
    /// </summary>
    public bool OpenAddProduct { get; private set; }
    public bool OpenQuickAdd { get; private set; }
    public string SearchedCode { get; }
    private readonly Button _btnQuickAdd;
    private readonly Button _btnFullAdd;

    public BarcodeNotFoundForm(string searchedCode)
    {
        // A null argument becomes an empty string and surrounding whitespace is trimmed before
        // display.
        SearchedCode = searchedCode?.Trim() ?? "";
        Text = "Product not found";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(540, 340);
        MinimumSize = new Size(520, 320);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5F);
        // Needed so the form's KeyDown sees Q and F even while a button has focus.
        KeyPreview = true;

        var pnlHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = BillingScreenTheme.HeaderBack,
            Padding = new Padding(18, 10, 18, 10)
        };
        var lblTitle = new Label
        {
            Text = "Product not found",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(18, 8)
        };
        var lblSub = new Label
        {
            Text = "No catalogue match · Quick Add (Q) or Full product (F)",
            AutoSize = true,
            Font = new Font("Segoe UI", 8.75F),
            ForeColor = BillingScreenTheme.HeaderMuted,
            Location = new Point(20, 36)
        };
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Controls.Add(lblSub);

        var pnlFooter = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            BackColor = Color.White,
            Padding = new Padding(16, 12, 16, 12)
        };
        // Draws a one-pixel separator line along the top edge of the footer.
        pnlFooter.Paint += (_, e) =>
        {
            using var pen = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawLine(pen, 0, 0, pnlFooter.Width, 0);
        };

        // Its Cancel result closes the dialog without setting either flag.
        var btnClose = new Button { Text = "Close", Size = new Size(100, 38), DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _btnFullAdd = new Button { Text = "Full product (F)", Size = new Size(150, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _btnQuickAdd = new Button { Text = "Quick Add (Q)", Size = new Size(140, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };

        ManagementScreenTheme.StyleSecondaryButton(btnClose);
        ManagementScreenTheme.StyleSecondaryButton(_btnFullAdd);
        ManagementScreenTheme.StylePrimaryButton(_btnQuickAdd);

        _btnQuickAdd.Click += (_, _) => ChooseQuickAdd();
        _btnFullAdd.Click += (_, _) => ChooseFullAdd();

        pnlFooter.Controls.Add(btnClose);
        pnlFooter.Controls.Add(_btnFullAdd);
        pnlFooter.Controls.Add(_btnQuickAdd);
        // Buttons are positioned by hand, so layout runs now and again whenever docking or
        // resizing changes the footer size.
        pnlFooter.Resize += (_, _) => LayoutFooterButtons();
        LayoutFooterButtons();

        var pnlBody = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BillingScreenTheme.ContentBack,
            Padding = new Padding(24, 20, 24, 16)
        };
        var lblLabel = new Label
        {
            Text = "Searched code",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark,
            Location = new Point(24, 24)
        };
        var txtCode = new TextBox
        {
            Text = SearchedCode,
            ReadOnly = true,
            Font = new Font("Consolas", 11F),
            Location = new Point(24, 48),
            Size = new Size(480, 28),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            TabStop = false
        };
        var lblHint = new Label
        {
            Text = "Q = Quick Add (barcode, item code, prices only)\nF = Full product form (category, GST, HSN, stock, all special prices)\nEsc = Close",
            AutoSize = false,
            Location = new Point(24, 92),
            Size = new Size(480, 80),
            ForeColor = Color.FromArgb(80, 90, 110),
            Font = new Font("Segoe UI", 9.25F),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        pnlBody.Controls.Add(lblLabel);
        pnlBody.Controls.Add(txtCode);
        pnlBody.Controls.Add(lblHint);
        // Keeps the text box and hint inside the 24-pixel margins on each side, with a 200-pixel
        // floor; at a 540-wide client area both become 492 wide.
        pnlBody.Resize += (_, _) =>
        {
            lblHint.Width = txtCode.Width = Math.Max(200, pnlBody.ClientSize.Width - 48);
        };

        // WinForms docks the last-added control first, so the header and footer take their edges
        // before the Fill body receives the remaining space.
        Controls.Add(pnlBody);
        Controls.Add(pnlFooter);
        Controls.Add(pnlHeader);
        CancelButton = btnClose;
        // Enter picks Quick Add, matching the primary button styling.
        AcceptButton = _btnQuickAdd;
        ManagementScreenTheme.Apply(this);

        // SuppressKeyPress keeps the letter from reaching the focused control as a keystroke once
        // the choice is made.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Q)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ChooseQuickAdd();
                return;
            }

            if (e.KeyCode == Keys.F)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                ChooseFullAdd();
            }
        };

        // Lays the buttons out right to left with a 16-pixel right margin and 10-pixel gaps,
        // centred vertically. With a 540×64 footer, top is (64 − 38) / 2 = 13, Close sits at x
        // 424, Full product at 264 and Quick Add at 114.
        void LayoutFooterButtons()
        {
            var top = (pnlFooter.ClientSize.Height - btnClose.Height) / 2;
            btnClose.Location = new Point(pnlFooter.ClientSize.Width - btnClose.Width - 16, top);
            _btnFullAdd.Location = new Point(btnClose.Left - 10 - _btnFullAdd.Width, top);
            _btnQuickAdd.Location = new Point(_btnFullAdd.Left - 10 - _btnQuickAdd.Width, top);
        }
    }

    /// <summary>
    /// Setting DialogResult before Close makes ShowDialog return OK, which tells the caller to
    /// check the flags.
    /// </summary>
    private void ChooseQuickAdd()
    {
        OpenQuickAdd = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Same sequence as ChooseQuickAdd, but marks the full product form as the choice.
    /// </summary>
    private void ChooseFullAdd()
    {
        OpenAddProduct = true;
        DialogResult = DialogResult.OK;
        Close();
    }
}
