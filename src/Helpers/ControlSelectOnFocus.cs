/*
 * Makes text boxes, numeric up-downs and editable combo boxes select their whole text when they
 * gain focus, so typing replaces it. Attach walks a control tree and subscribes Enter on each
 * editable control once. It also hooks ControlAdded on every control, so children added later are
 * wired too. Selection is posted with BeginInvoke so it runs after the focus change finishes.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace BillingApp.Helpers;

/// <summary>
/// When editable controls receive keyboard focus (Tab or click), select their current text so the
/// next typed character replaces it.
/// </summary>
public static class ControlSelectOnFocus
{
    /// <summary>
    /// Weak keys let disposed controls be collected; the stored value is only a non-null marker.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> Attached = new();

    public static void Attach(Control? root)
    {
        if (root == null)
            return;
        AttachRecursive(root);
    }

    private static void OnControlAdded(object? sender, ControlEventArgs e)
    {
        if (e.Control != null)
            AttachRecursive(e.Control);
    }

    private static void AttachRecursive(Control root)
    {
        WireIfEditable(root);
        // Removing before adding keeps repeated Attach calls from subscribing ControlAdded twice
        // on the same control.
        root.ControlAdded -= OnControlAdded;
        root.ControlAdded += OnControlAdded;
        foreach (Control child in root.Controls)
            AttachRecursive(child);
    }

    private static void WireIfEditable(Control c)
    {
        if (c is not TextBox and not NumericUpDown and not ComboBox)
            return;
        if (Attached.TryGetValue(c, out _))
            return;
        Attached.Add(c, Attached);

        c.Enter += OnEnter;
    }

    private static void OnEnter(object? sender, EventArgs e)
    {
        if (sender is not Control c)
            return;
        try
        {
            // Deferring lets the selection run after a click's own caret placement; if BeginInvoke
            // throws, for example before the handle exists, the text is selected immediately.
            c.BeginInvoke(() => SelectValue(c));
        }
        catch
        {
            SelectValue(c);
        }
    }

    private static void SelectValue(Control c)
    {
        // Skips the deferred call if the control was disposed or focus moved away before it ran.
        if (c.IsDisposed || !c.Focused)
            return;
        try
        {
            switch (c)
            {
                case TextBox tb when !tb.ReadOnly:
                    tb.SelectAll();
                    break;
                case NumericUpDown nud when nud.Enabled:
                    nud.Select(0, nud.Text.Length);
                    break;
                // Only DropDown style has editable text; DropDownList and Simple are left alone.
                case ComboBox cb when cb.DropDownStyle == ComboBoxStyle.DropDown:
                    cb.SelectAll();
                    break;
            }
        }
        catch
        {
            /* ignore */
        }
    }
}
