/*
 * Implements the shared-database connector's prompts with WinForms dialogs, each shown modally and
 * each returning null or false unless the user confirms. The server address and PC name prompts
 * are hand-built forms. The name form stays open until its optional async check accepts the name.
 * The role choice and the offer to become the server are TaskDialog pages whose result is the
 * button that closed them. The only state they share is the optional owner window, set once in the
 * constructor.
 */
using BillingApp.Helpers;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Forms;

/// <summary>
/// Bridges the pure-logic pairing/role services to this WinForms app's dialog style.
/// The server choice uses a TaskDialog; the name and address prompts are plain dialogs.
/// </summary>
public sealed class MultiSystemPrompts : SharedDatabaseConnector.IPrompts
{
    /// <summary>
    /// Owner for every dialog this class shows; when null, each dialog is shown through the
    /// overload without an owner.
    /// </summary>
    private readonly IWin32Window? _owner;

    public MultiSystemPrompts(IWin32Window? owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Returns the trimmed text of the address box when Try again (or Enter) closes the form, and
    /// null on Cancel, Escape or closing the window. The text can be empty if the user cleared the
    /// box.
    /// </summary>
    public string? AskServerAddress(
        string message,
        string current,
        IReadOnlyList<string>? suggested = null)
    {
        using var dialog = new Form
        {
            Text = "Connect to server PC",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(520, 250),
            Font = new Font("Segoe UI", 9.5F)
        };

        var prompt = new Label { Text = message, AutoSize = false, Bounds = new Rectangle(16, 12, 488, 140) };
        var addressLabel = new Label { Text = "Server PC name or IP address:", AutoSize = true, Location = new Point(16, 158) };

        // A dropdown (not a plain textbox) so shops can pick a PC found on the network
        // without typing.
        var address = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            Bounds = new Rectangle(16, 180, 488, 28),
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems
        };

        // Suggestions are trimmed, blank or null ones are skipped, and duplicates are dropped
        // ignoring case. For example "pc1", " PC1 " and null give the single item "pc1", because
        // "PC1" matches the item already added.
        if (suggested is not null)
        {
            foreach (var entry in suggested)
            {
                var name = entry?.Trim();
                if (!string.IsNullOrEmpty(name)
                    && !address.Items.Cast<object>().Any(item =>
                        string.Equals(item.ToString(), name, StringComparison.OrdinalIgnoreCase)))
                {
                    address.Items.Add(name);
                }
            }
        }

        // The current value leads the list and is left in the box for a quick
        // correction; otherwise the first suggested PC is pre-selected.
        var seed = (current ?? "").Trim();
        if (seed.Length > 0)
        {
            // The current value is inserted at the top only if no suggestion already matches it
            // ignoring case. With suggestions "A" and "B" and a current value of "b", the list
            // stays A, B while the box shows "b".
            if (!address.Items.Cast<object>().Any(item =>
                    string.Equals(item.ToString(), seed, StringComparison.OrdinalIgnoreCase)))
            {
                address.Items.Insert(0, seed);
            }

            address.Text = seed;
        }
        else if (address.Items.Count > 0)
        {
            // Only reached when the current value is blank; selecting index 0 puts the first
            // suggestion into the editable box.
            address.SelectedIndex = 0;
        }

        // Try again carries DialogResult.OK, so clicking it closes the modal form and makes the
        // method return the typed text.
        var retry = new Button { Text = "Try again", DialogResult = DialogResult.OK, Bounds = new Rectangle(312, 214, 92, 30) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(412, 214, 92, 30) };

        dialog.Controls.AddRange(new Control[] { prompt, addressLabel, address, retry, cancel });
        // Enter triggers Try again and Escape triggers Cancel.
        dialog.AcceptButton = retry;
        dialog.CancelButton = cancel;

        var decision = _owner is null ? dialog.ShowDialog() : dialog.ShowDialog(_owner);
        return decision == DialogResult.OK ? address.Text.Trim() : null;
    }

    /// <summary>
    /// Save has no DialogResult of its own, so the form closes only when the click handler accepts
    /// the name and sets DialogResult.OK itself. Returns the cleaned name, or null on Cancel or
    /// close.
    /// </summary>
    public string? AskSystemName(
        string role,
        string suggested,
        string? problem = null,
        Func<string, Task<string?>>? checkName = null)
    {
        using var dialog = new Form
        {
            Text = "Name this PC",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(460, 200),
            Font = new Font("Segoe UI", 9.5F)
        };

        // Any role other than exactly "server" is described as a client.
        var what = role == "server"
            ? "This PC will be the server."
            : "This PC will be a client.";

        var text = $"{what} Give it a name so you can see which PC made each bill (for example \"Server\", \"Counter 1\", \"Billing desk\").";
        // A non-blank problem message from the caller is placed above the usual text, with a blank
        // line between them.
        if (!string.IsNullOrWhiteSpace(problem))
        {
            text = problem + "\r\n\r\n" + text;
        }

        var prompt = new Label
        {
            Text = text,
            AutoSize = false,
            Bounds = new Rectangle(16, 12, 428, 92)
        };

        var label = new Label { Text = "PC name:", AutoSize = true, Location = new Point(16, 110) };
        var txt = new TextBox { Text = suggested, MaxLength = 40, Bounds = new Rectangle(16, 132, 428, 28) };
        var ok = new Button { Text = "Save", Bounds = new Rectangle(252, 164, 92, 30) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(352, 164, 92, 30) };

        dialog.Controls.AddRange(new Control[] { prompt, label, txt, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;

        // Whether the name is accepted is only known by asking the check, so
        // Save waits for that answer rather than closing and failing after the fact.
        string? accepted = null;
        ok.Click += async (_, _) =>
        {
            // The name is checked and returned only in its cleaned form; if cleaning leaves
            // nothing, the user is asked to type a name and the dialog stays open.
            var cleaned = SystemIdentity.Clean(txt.Text);

            if (cleaned.Length == 0)
            {
                MessageBox.Show(dialog, "Enter a name for this PC.", dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (checkName is not null)
            {
                // Save, Cancel and the text box are disabled while the check runs, so the name
                // cannot be edited or resubmitted mid-check. The finally block re-enables them
                // even if the check throws.
                ok.Enabled = cancel.Enabled = txt.Enabled = false;
                dialog.UseWaitCursor = true;

                string? rejection;
                try
                {
                    rejection = await checkName(cleaned);
                }
                finally
                {
                    dialog.UseWaitCursor = false;
                    ok.Enabled = cancel.Enabled = txt.Enabled = true;
                }

                // A non-null result from the check is the rejection message to show. The dialog
                // then stays open with the name selected for retyping.
                if (rejection is not null)
                {
                    MessageBox.Show(dialog, rejection, dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txt.Focus();
                    txt.SelectAll();
                    return;
                }
            }

            // Assigning DialogResult closes the modal form, and accepted is set first, so an OK
            // result always comes with a name.
            accepted = cleaned;
            dialog.DialogResult = DialogResult.OK;
        };

        var decision = _owner is null ? dialog.ShowDialog() : dialog.ShowDialog(_owner);
        return decision == DialogResult.OK ? accepted : null;
    }

    /// <summary>
    /// Returns "client", "server", or null for Cancel. When serverPossible is false, the Server
    /// button is disabled, Client becomes the default and a reinstall note is appended to the text.
    /// </summary>
    public string? AskSystemRole(bool serverPossible)
    {
        // Both flags are true, so the button is enabled and a click closes the dialog; the Server
        // button's Enabled is then overridden by serverPossible.
        var client = new TaskDialogButton("Client", true, true);
        var server = new TaskDialogButton("Server", true, true) { Enabled = serverPossible };

        var page = new TaskDialogPage
        {
            Caption = "Setup",
            Heading = "How will this PC be used?",
            Text = "• Server: the shop's main PC (or the only PC). Keep it switched on while the other PCs are billing.\r\n"
                + "• Client: another billing PC that works with the server.\r\n\r\n"
                + "Only one PC can be the server."
                + (serverPossible ? "" : "\r\nTo make this PC the server, reinstall CB Smart POS and choose \"Server\"."),
            Icon = TaskDialogIcon.Information,
            Buttons = { client, server, TaskDialogButton.Cancel },
            DefaultButton = serverPossible ? server : client
        };

        var chosen = Show(page);
        // The chosen button is matched by reference against the instances created above.
        return chosen == client ? "client"
            : chosen == server ? "server"
            : null;
    }

    /// <summary>
    /// Returns true only when "Make this PC the server" is clicked; any other outcome gives false.
    /// That button is disabled, and Keep is the default, when serverPossible is false.
    /// </summary>
    public bool AskBecomeServer(bool serverPossible)
    {
        var make = new TaskDialogButton("Make this PC the server", true, true) { Enabled = serverPossible };
        var keep = new TaskDialogButton("Keep as client", true, true);

        var page = new TaskDialogPage
        {
            Caption = "Setup",
            Heading = "No server PC yet",
            Text = "This PC is set up as a client, but the shop does not have a server PC yet.\r\n\r\n"
                + "If this is the shop's main PC, make it the server. Otherwise keep it as a client and set up the server PC first."
                + (serverPossible ? "" : "\r\n\r\nTo make this PC the server, reinstall CB Smart POS and choose \"Server\"."),
            Icon = TaskDialogIcon.Information,
            Buttons = { make, keep },
            DefaultButton = serverPossible ? make : keep
        };

        return Show(page) == make;
    }

    /// <summary>
    /// Shows the page modally, against the owner when one is set, and returns the button that
    /// closed it.
    /// </summary>
    private TaskDialogButton Show(TaskDialogPage page)
    {
        return _owner is null
            ? TaskDialog.ShowDialog(page)
            : TaskDialog.ShowDialog(_owner, page);
    }
}
