/*
 * A modal dialog for editing the free-text note on the current bill. The caller passes the
 * existing note to the constructor, shows the dialog, and reads NotesText after an OK result. It
 * has a docked header, a filling text area and a footer whose buttons stay right-aligned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>F11 — free-text note for the current bill.</summary>
public sealed class BillingNoteForm : Form
{
    private readonly TextBox _txtNotes = new();

    /// <summary>
    /// Returns the text trimmed, so a box holding only whitespace yields an empty string.
    /// </summary>
    public string NotesText => (_txtNotes.Text ?? "").Trim();

    public BillingNoteForm(string? existingNotes = null)
    {
        Text = "Bill note";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(480, 280);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = BillingScreenTheme.HeaderBack,
            Padding = new Padding(14, 10, 14, 10)
        };
        header.Controls.Add(new Label
        {
            Text = "Bill note (F11)",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(14, 12)
        });

        _txtNotes.Multiline = true;
        _txtNotes.ScrollBars = ScrollBars.Vertical;
        _txtNotes.Dock = DockStyle.Fill;
        _txtNotes.Font = new Font("Segoe UI", 10.5f);
        _txtNotes.Margin = new Padding(16);
        _txtNotes.Text = existingNotes ?? "";
        var notesPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8) };
        notesPad.Controls.Add(_txtNotes);

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = Color.White
        };
        // Draws a one-pixel separator along the footer's top edge.
        footer.Paint += (_, e) =>
        {
            using var line = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawLine(line, 0, 0, footer.Width, 0);
        };

        var btnOk = new Button { Text = "Save note", Size = new Size(120, 36), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Size = new Size(100, 36), DialogResult = DialogResult.Cancel };
        ManagementScreenTheme.StylePrimaryButton(btnOk);
        ManagementScreenTheme.StyleSecondaryButton(btnCancel);
        footer.Controls.Add(btnOk);
        footer.Controls.Add(btnCancel);

        // Right-aligns the buttons: Cancel sits 14 px from the right edge and Save note 10 px to
        // its left. With a 480 px footer, Cancel starts at x=366 and Save note at x=236.
        void LayoutFooterButtons()
        {
            const int pad = 14;
            btnCancel.Location = new Point(footer.ClientSize.Width - btnCancel.Width - pad, 10);
            btnOk.Location = new Point(btnCancel.Left - 10 - btnOk.Width, 10);
        }

        // The layout is rerun on resize so the buttons stay in place once docking gives the footer
        // its real width.
        footer.Resize += (_, _) => LayoutFooterButtons();
        LayoutFooterButtons();

        // The multiline box keeps the default AcceptsReturn of false, so Enter triggers Save note
        // instead of adding a line, and Escape cancels.
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        // Docked controls added later are laid out first. Adding the fill panel before the footer
        // and header lets it take only the space left between them.
        Controls.Add(notesPad);
        Controls.Add(footer);
        Controls.Add(header);

        Shown += (_, _) =>
        {
            _txtNotes.Focus();
            // Places the caret after any existing text so typing continues the note.
            _txtNotes.SelectionStart = _txtNotes.TextLength;
        };
    }
}
