/*
 * A modal prompt with one multi-line box. OK and Cancel both close it through their DialogResult.
 * The caller then reads the trimmed text and applies its own rule about whether it may be empty.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Asks for the reason of a bill change (edit of a saved bill, sales return); the caller decides whether it may be empty.</summary>
public sealed class EditInvoiceReasonForm : Form
{
    private readonly TextBox _txtReason;

    /// <summary>
    /// Trimmed on every read. With nothing typed, it is an empty string rather than null.
    /// </summary>
    public string? ReasonText => _txtReason.Text.Trim();

    public EditInvoiceReasonForm(string title, string? prompt = null)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(460, 230);
        Font = new Font("Segoe UI", 9.5f);

        // Without a prompt, the label is the title plus a colon: "Edit bill" shows "Edit bill:".
        var lblPrompt = new Label { Text = prompt ?? title + ":", Location = new Point(16, 16), AutoSize = true };
        _txtReason = new TextBox
        {
            Name = "txtReason",
            Location = new Point(16, 44),
            Size = new Size(428, 110),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical
        };
        // OK closes with DialogResult.OK whatever the box holds, because no check is done here.
        var btnOk = new Button { Name = "btnOk", Text = "OK", Location = new Point(244, 176), Size = new Size(96, 36), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Cancel", Location = new Point(348, 176), Size = new Size(96, 36), DialogResult = DialogResult.Cancel };
        ManagementScreenTheme.StylePrimaryButton(btnOk);
        ManagementScreenTheme.StyleSecondaryButton(btnCancel);

        Controls.Add(lblPrompt);
        Controls.Add(_txtReason);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
        // Focus is set once the window is shown, so typing goes straight into the box.
        Shown += (_, _) => _txtReason.Focus();
    }
}
