/*
 * Shows one stage text and a 0–100 bar in a fixed window with no close box. The caller creates it,
 * shows it, passes each progress report to ShowProgress, and closes it when the work ends.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Shows the stage and percent that <see cref="BackupService"/> reports while a backup or restore runs.</summary>
public sealed class BackupProgressForm : Form
{
    private readonly Label _lblStage;
    private readonly ProgressBar _bar;

    public BackupProgressForm(string title)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 110);
        UITheme.ApplyForm(this);

        _lblStage = new Label
        {
            Text = "Starting…",
            AutoSize = false,
            Location = new Point(20, 20),
            Size = new Size(380, 24),
            Font = new Font("Segoe UI", 10f)
        };
        _bar = new ProgressBar { Location = new Point(20, 56), Size = new Size(380, 24), Minimum = 0, Maximum = 100 };
        Controls.Add(_lblStage);
        Controls.Add(_bar);
    }

    public void ShowProgress(BackupProgressInfo info)
    {
        // Reports can still arrive after the window has closed and been disposed. Late reports are
        // dropped here so they never touch disposed controls.
        if (IsDisposed) return;
        _lblStage.Text = info.Stage;
        // ProgressBar.Value throws outside Minimum..Maximum, so the percent is clamped first: 130
        // shows as 100 and -5 as 0.
        _bar.Value = Math.Clamp(info.Percent, 0, 100);
    }
}
