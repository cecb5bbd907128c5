// Stand-in for the TaskDialog of newer Windows Forms (.NET 5+), which net48 and Mono do not have.
// Only the members the program calls: a page with a heading, text and buttons, shown as a plain modal form.
namespace System.Windows.Forms;

public enum TaskDialogIcon
{
    None,
    Information,
}

public class TaskDialogButton
{
    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
    }

    public string Text { get; }
    public bool Enabled { get; set; }

    public static TaskDialogButton Cancel { get; } = new("Cancel");
}

public class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
}

public static class TaskDialog
{
    public static TaskDialogButton ShowDialog(TaskDialogPage page) => ShowDialog(null, page);

    /// <summary>Shows the page and returns the button that closed it; closing the window counts as Cancel.</summary>
    public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page)
    {
        var chosen = TaskDialogButton.Cancel;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16),
        };
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
        layout.Controls.Add(new Label { Text = page.Heading ?? "", AutoSize = true, Font = new Font(form.Font.FontFamily, 11f, System.Drawing.FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = page.Text ?? "", AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0) });
        var row = new FlowLayoutPanel { AutoSize = true };
        foreach (var button in page.Buttons)
        {
            var b = new Button { Text = button.Text, Enabled = button.Enabled, AutoSize = true };
            b.Click += (_, _) => { chosen = button; form.Close(); };
            row.Controls.Add(b);
            if (button == page.DefaultButton) form.AcceptButton = b;
        }
        layout.Controls.Add(row);
        form.Controls.Add(layout);
        if (owner is null) form.ShowDialog(); else form.ShowDialog(owner);
        return chosen;
    }
}
