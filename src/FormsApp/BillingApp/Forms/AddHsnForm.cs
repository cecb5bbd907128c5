/*
 * Collects one tax row (an HSN code, a description and three percentages) in a modal dialog, and
 * the caller reads the values back through the public properties after it closes with OK. The
 * constructor builds a header, a two-column field grid and a footer, and hooks resize handlers so
 * the hint and buttons stay right-aligned. IGST follows CGST + SGST until the user edits it,
 * tracked by one flag shared by the constructor and the value-changed handlers. Save closes the
 * dialog only once a non-blank code is entered.
 */
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Add or edit tax master row (HSN code, description, CGST/SGST/IGST %).</summary>
public class AddHsnForm : Form
{
    private readonly TextBox _txtCode;
    private readonly TextBox _txtDescription;
    private readonly NumericUpDown _numCgst, _numSgst, _numIgst;
    private readonly Button _btnSave, _btnCancel;
    private readonly Panel _pnlFooter;
    /// <summary>
    /// True once IGST no longer follows CGST + SGST; it is set whenever the IGST box changes and is
    /// seeded in the constructor from whether the initial IGST matches the clamped sum.
    /// </summary>
    private bool _igstManual;

    /// <summary>
    /// Trimmed, so a code of only spaces counts as empty in the Save check.
    /// </summary>
    public string HsnCodeValue => _txtCode.Text.Trim();
    public string Description => _txtDescription.Text.Trim();
    public decimal CgstPercent => _numCgst.Value;
    public decimal SgstPercent => _numSgst.Value;
    public decimal IgstPercent => _numIgst.Value;

    public AddHsnForm(
        string title,
        string? initialCode = null,
        string? initialDescription = null,
        decimal initialCgst = 0,
        decimal initialSgst = 0,
        decimal initialIgst = 0)
    {
        // Any non-blank initial code switches the header text to edit mode, while the caller's
        // title still goes on the window caption.
        var isEdit = !string.IsNullOrWhiteSpace(initialCode);
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(520, 440);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        var pnlHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 72,
            BackColor = BillingScreenTheme.HeaderBack,
        };

        var lblTitle = new Label
        {
            Text = isEdit ? "Edit HSN" : "Add HSN",
            AutoSize = false,
            Location = new Point(18, 8),
            Size = new Size(260, 32),
            Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
            UseCompatibleTextRendering = true,
        };

        var lblHeaderHint = new Label
        {
            Text = "IGST defaults to CGST + SGST",
            AutoSize = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new Point(pnlHeader.Width - 18 - 280, 40),
            Size = new Size(280, 24),
            Font = new Font("Segoe UI", 8.75f),
            ForeColor = BillingScreenTheme.HeaderMuted,
            TextAlign = ContentAlignment.MiddleRight,
            UseCompatibleTextRendering = true,
        };
        // The location given at creation uses the panel's construction-time width, so this
        // recomputes it from the client width: 18 px from the right edge, but never left of x =
        // 18. A 520 px header puts it at 520 - 18 - 280 = 222.
        void LayoutHeaderHint()
        {
            lblHeaderHint.Size = new Size(280, 24);
            lblHeaderHint.Location = new Point(Math.Max(18, pnlHeader.ClientSize.Width - 18 - 280), 40);
        }
        pnlHeader.Resize += (_, _) => LayoutHeaderHint();

        pnlHeader.Controls.Add(lblHeaderHint);
        pnlHeader.Controls.Add(lblTitle);
        LayoutHeaderHint();

        _pnlFooter = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            BackColor = Color.White,
            Padding = new Padding(16, 12, 16, 12),
        };
        // Draws a one-pixel separator along the footer's top edge on every paint.
        _pnlFooter.Paint += (_, e) =>
        {
            using (var accent = new Pen(BillingScreenTheme.BorderSoft))
                e.Graphics.DrawLine(accent, 0, 0, _pnlFooter.Width, 0);
        };

        _btnCancel = new Button
        {
            Text = "Cancel",
            Size = new Size(100, 38),
            DialogResult = DialogResult.Cancel,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        // Has no dialog result, so a click does not close the form by itself; the Click handler
        // below sets OK only after validation.
        _btnSave = new Button
        {
            Text = "Save",
            Size = new Size(110, 38),
            DialogResult = DialogResult.None,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };

        ManagementScreenTheme.StylePrimaryButton(_btnSave);
        ManagementScreenTheme.StyleSecondaryButton(_btnCancel);

        _pnlFooter.Controls.Add(_btnCancel);
        _pnlFooter.Controls.Add(_btnSave);

        _pnlFooter.Resize += (_, _) => LayoutFooterButtons();

        var pnlContent = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BillingScreenTheme.ContentBack,
            Padding = new Padding(24, 16, 24, 16),
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6,
            Padding = new Padding(20, 16, 20, 8),
            BackColor = BillingScreenTheme.ContentBack,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Six fixed 40 px rows: the section heading in row 0, then one field per row in rows 1 to
        // 5.
        for (var r = 0; r < 6; r++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        var lblSection = new Label
        {
            Text = "HSN details",
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = BillingScreenTheme.PrimaryBlue,
            Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
        };
        grid.SetColumnSpan(lblSection, 2);
        grid.Controls.Add(lblSection, 0, 0);

        var lblCode = MakeFieldLabel("HSN code *");
        _txtCode = new TextBox
        {
            Dock = DockStyle.Fill,
            MaxLength = 16,
            Text = initialCode ?? "",
            BackColor = Color.White,
            ForeColor = BillingScreenTheme.TextDark,
            Margin = new Padding(0, 6, 0, 6),
        };

        var lblDesc = MakeFieldLabel("Description");
        _txtDescription = new TextBox
        {
            Dock = DockStyle.Fill,
            MaxLength = 200,
            Text = initialDescription ?? "",
            BackColor = Color.White,
            ForeColor = BillingScreenTheme.TextDark,
            Margin = new Padding(0, 6, 0, 6),
        };

        var lblCgst = MakeFieldLabel("CGST %");
        _numCgst = MakePct(initialCgst);
        var lblSgst = MakeFieldLabel("SGST %");
        _numSgst = MakePct(initialSgst);
        var lblIgst = MakeFieldLabel("IGST %");
        _numIgst = MakePct(initialIgst);

        grid.Controls.Add(lblCode, 0, 1);
        grid.Controls.Add(_txtCode, 1, 1);
        grid.Controls.Add(lblDesc, 0, 2);
        grid.Controls.Add(_txtDescription, 1, 2);
        grid.Controls.Add(lblCgst, 0, 3);
        grid.Controls.Add(_numCgst, 1, 3);
        grid.Controls.Add(lblSgst, 0, 4);
        grid.Controls.Add(_numSgst, 1, 4);
        grid.Controls.Add(lblIgst, 0, 5);
        grid.Controls.Add(_numIgst, 1, 5);

        // Compares against the clamped sum because the IGST box cannot exceed 100. For example, 9
        // + 9 with IGST 18 stays automatic, while 9 + 9 with IGST 0 starts as manual.
        var sumCs = ClampPct(initialCgst + initialSgst);
        _igstManual = Math.Abs(initialIgst - sumCs) > 0.001m;

        // Handlers are attached after MakePct set the initial values, so building the controls
        // never syncs IGST or marks it manual.
        _numCgst.ValueChanged += (_, _) => SyncIgstFromCgstSgst();
        _numSgst.ValueChanged += (_, _) => SyncIgstFromCgstSgst();
        _numIgst.ValueChanged += (_, _) => _igstManual = true;

        pnlContent.Controls.Add(grid);

        // The fill panel is added first so the header and footer, added later, dock before it and
        // it takes only the space between them.
        Controls.Add(pnlContent);
        Controls.Add(_pnlFooter);
        Controls.Add(pnlHeader);

        // Enter runs the same validated Save handler as a click, and Escape triggers Cancel.
        AcceptButton = _btnSave;
        CancelButton = _btnCancel;

        LayoutFooterButtons();

        _btnSave.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(HsnCodeValue))
            {
                MessageBox.Show("Enter an HSN code.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtCode.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };

        // Buttons are laid out again once the form is shown, after autoscaling may have changed
        // sizes. Focus is posted with BeginInvoke so it runs after show processing, and the code
        // is selected for overwriting.
        Shown += (_, _) =>
        {
            LayoutFooterButtons();
            BeginInvoke(new Action(() =>
            {
                if (_txtCode.CanFocus)
                {
                    _txtCode.Focus();
                    _txtCode.SelectAll();
                }
            }));
        };
    }

    /// <summary>
    /// Right-aligns Cancel 16 px from the footer's edge with Save 10 px to its left; with a 520 px
    /// footer, Cancel sits at x = 404 and Save at 284.
    /// </summary>
    private void LayoutFooterButtons()
    {
        _btnCancel.Location = new Point(_pnlFooter.ClientSize.Width - 16 - _btnCancel.Width, 12);
        _btnSave.Location = new Point(_btnCancel.Left - 10 - _btnSave.Width, 12);
    }

    private static Label MakeFieldLabel(string text) =>
        new()
        {
            Text = text,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = BillingScreenTheme.TextDark,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
        };

    /// <summary>
    /// Does nothing once IGST is manual; otherwise it copies the clamped CGST + SGST into IGST, so
    /// 6 + 6 sets 12. An equal value is skipped to avoid a needless change event.
    /// </summary>
    private void SyncIgstFromCgstSgst()
    {
        if (_igstManual)
            return;
        var cgSgs = ClampPct(_numCgst.Value + _numSgst.Value);
        if (_numIgst.Value != cgSgs)
            _numIgst.Value = cgSgs;
        // Setting the IGST value above raises its ValueChanged, which marks IGST as manual;
        // resetting the flag here keeps automatic mode.
        _igstManual = false;
    }

    /// <summary>
    /// Builds a percent editor limited to 0 to 100 in 0.25 steps with two decimals. The initial
    /// value is clamped first, since NumericUpDown rejects values outside its range.
    /// </summary>
    private static NumericUpDown MakePct(decimal value) =>
        new()
        {
            Dock = DockStyle.Left,
            Width = 140,
            DecimalPlaces = 2,
            Minimum = 0,
            Maximum = 100,
            Increment = 0.25m,
            Value = ClampPct(value),
            BackColor = Color.White,
            ForeColor = BillingScreenTheme.TextDark,
            Margin = new Padding(0, 6, 0, 6),
        };

    /// <summary>
    /// Bounds a percentage to 0 to 100, so 60 + 60 = 120 becomes 100.
    /// </summary>
    private static decimal ClampPct(decimal v) => v < 0 ? 0 : v > 100 ? 100 : v;
}
