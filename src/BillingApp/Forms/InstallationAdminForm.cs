/*
 * Shows the portal's installations in a read-only grid and sends add, edit and delete requests for
 * them to the portal's admin API. Every action first gets the stored portal session token through
 * SessionOrWarn and stops with a warning when there is none. Add, edit and delete must also pass
 * the write-permission check for "Installations". _items keeps the records from the last
 * successful load, while the grid shows flattened display rows, so Selected maps the current row
 * back to its record by Id. ReloadAsync refetches the whole list after each successful add or edit
 * and after every delete attempt. InstallationEditDialog writes the form's values into the
 * OnlineInstallation that the caller then sends.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Super Admin: the businesses (installations) and their licences on the DorreVia portal.</summary>
public sealed class InstallationAdminForm : Form
{
    private readonly Button _btnRefresh = new() { Text = "Refresh", Width = 90, Height = 32 };
    private readonly Button _btnAdd = new() { Text = "Add business…", Width = 130, Height = 32 };
    private readonly Button _btnEdit = new() { Text = "Edit…", Width = 90, Height = 32 };
    private readonly Button _btnDelete = new() { Text = "Delete", Width = 90, Height = 32 };
    private readonly DataGridView _grid = new();
    private readonly Label _lblStatus = new() { AutoSize = true, ForeColor = Color.FromArgb(70, 90, 120), Padding = new Padding(12, 8, 0, 0) };
    /// <summary>
    /// Records from the last successful load, ordered by ShopLabel. Selected resolves grid rows
    /// against this list, and a failed load leaves it unchanged.
    /// </summary>
    private List<OnlineInstallation> _items = new();

    public InstallationAdminForm()
    {
        Text = "Businesses / Licenses";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        // The buttons and the status label sit in one non-wrapping strip, left to right, docked
        // above the grid.
        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(12, 10, 12, 6),
            WrapContents = false
        };
        top.Controls.Add(_btnRefresh);
        top.Controls.Add(_btnAdd);
        top.Controls.Add(_btnEdit);
        top.Controls.Add(_btnDelete);
        top.Controls.Add(_lblStatus);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Color.White;

        // The fill-docked grid is added before the top-docked strip. WinForms docks the last-added
        // control first, so the strip takes its 52 pixels and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(top);

        ManagementScreenTheme.StylePrimaryButton(_btnAdd);
        ManagementScreenTheme.StyleSecondaryButton(_btnEdit);
        ManagementScreenTheme.StyleDangerButton(_btnDelete);
        ManagementScreenTheme.StyleSecondaryButton(_btnRefresh);

        _btnRefresh.Click += async (_, _) => await ReloadAsync();
        // A null argument makes EditAsync open an empty dialog and create a new installation.
        _btnAdd.Click += async (_, _) => await EditAsync(null);
        _btnEdit.Click += async (_, _) =>
        {
            if (Selected() is { } biz)
                await EditAsync(biz);
            else
                MessageBox.Show("Select a business first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        // Double-clicking edits whichever row is current, whatever cell was hit. Nothing happens
        // when no row is current.
        _grid.CellDoubleClick += async (_, _) => { if (Selected() is { } biz) await EditAsync(biz); };
        _btnDelete.Click += async (_, _) => await DeleteSelectedAsync();
        // The list loads once when the form loads. After that, only Refresh, finished edits and
        // delete attempts reload it.
        Load += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Returns the stored session token. When the token is null, empty or whitespace, it shows a
    /// warning and returns null, and every caller then returns early.
    /// </summary>
    private string? SessionOrWarn()
    {
        var token = PortalSessionStore.GetSessionToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show("Portal session missing. Sign in again as SuperAdmin.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        return token;
    }

    private OnlineInstallation? Selected()
    {
        // The grid is bound to anonymous-type rows, so Id is read by reflection from the bound
        // item. With no current row, id is null and no record matches.
        var id = _grid.CurrentRow?.DataBoundItem?.GetType().GetProperty("Id")?.GetValue(_grid.CurrentRow.DataBoundItem) as int?;
        return _items.FirstOrDefault(i => i.Id == id);
    }

    private async Task ReloadAsync()
    {
        var token = SessionOrWarn();
        if (token == null)
            return;

        _lblStatus.Text = "Loading…";
        // On failure the grid and _items keep their previous contents, and the status label shows
        // the error.
        var (ok, err, list) = await DorreviaPosApiClient.AdminListInstallationsAsync(AppConstants.DorreviaApiBaseUrl, token);
        if (!ok)
        {
            MessageBox.Show(err ?? "Failed to load businesses.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _lblStatus.Text = err ?? "Error";
            return;
        }

        _items = list.OrderBy(i => i.ShopLabel).ToList();
        // Resetting DataSource to null before assigning makes the grid drop the old binding and
        // its generated columns before the new rows bind.
        _grid.DataSource = null;
        // Each record becomes a flat display row. Booleans become Yes/No and a null ValidTo
        // becomes an empty string. Id stays as a column so Selected can read it back.
        _grid.DataSource = _items.Select(i => new
        {
            i.Id,
            Business = i.ShopLabel,
            Licence = i.LicenseKey,
            Owner = i.OwnerName,
            Phone = i.ShopPhone,
            ValidTo = i.SubscriptionValidTo ?? "",
            Trial = i.IsTrial ? "Yes" : "No",
            Active = i.IsActive ? "Yes" : "No",
            Systems = i.MaxSystems,
            Users = i.MaxUsers
        }).ToList();
        _lblStatus.Text = $"{_items.Count} business(es)";
    }

    private async Task EditAsync(OnlineInstallation? existing)
    {
        // The permission check runs before the session check, so a user without write access never
        // reaches the token lookup.
        if (!PermissionService.EnsureCanWrite("Installations", this))
            return;
        var token = SessionOrWarn();
        if (token == null)
            return;

        // The dialog writes its values into existing, or into a new record when existing is null,
        // only when Save is pressed. Cancel leaves the record untouched.
        using var dlg = new InstallationEditDialog(existing);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        if (existing == null)
        {
            // Creation also returns the licence key and API secret for the new installation. The
            // third element of the result is discarded.
            var (ok, err, _, licenseKey, apiSecret) = await DorreviaPosApiClient.AdminCreateInstallationAsync(
                AppConstants.DorreviaApiBaseUrl, token, dlg.Installation);
            if (!ok)
            {
                MessageBox.Show(err ?? "Could not add the business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The confirmation shows the licence key and API secret returned by the create call,
            // next to the business name.
            MessageBox.Show($"{dlg.Installation.ShopLabel} added.\n\nLicence key: {licenseKey}\nAPI secret: {apiSecret}",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // An update returns only a status and an error. On failure nothing is reloaded.
            var (ok, err) = await DorreviaPosApiClient.AdminUpdateInstallationAsync(AppConstants.DorreviaApiBaseUrl, token, dlg.Installation);
            if (!ok)
            {
                MessageBox.Show(err ?? "Update failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        await ReloadAsync();
    }

    /// <summary>
    /// With no selection it returns silently, whereas Edit shows a hint.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (!PermissionService.EnsureCanWrite("Installations", this))
            return;
        var biz = Selected();
        if (biz == null)
            return;

        // Three-way choice: Yes deletes for good, No only switches the business off, and Cancel
        // aborts. Button2 (No) is the default, so Enter picks the milder action.
        var answer = MessageBox.Show(
            $"Delete {biz.ShopLabel}?\n\nYes = delete it and its logins for good.\nNo = only switch the business off.",
            Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer == DialogResult.Cancel)
            return;

        var token = SessionOrWarn();
        if (token == null)
            return;

        // hardDelete is true only for Yes. A No answer also reaches this call and asks for the
        // business to be switched off.
        var (ok, err) = await DorreviaPosApiClient.AdminDeleteInstallationAsync(AppConstants.DorreviaApiBaseUrl, token, biz.Id,
            hardDelete: answer == DialogResult.Yes);
        if (!ok)
            MessageBox.Show(err ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The list reloads whether or not the delete succeeded.
        await ReloadAsync();
    }
}

/// <summary>
/// Modal editor for one OnlineInstallation. The caller reads Installation after DialogResult.OK.
/// </summary>
internal sealed class InstallationEditDialog : Form
{
    private readonly TextBox _shop = new() { Width = 340 };
    private readonly TextBox _address = new() { Width = 340 };
    private readonly TextBox _phone = new() { Width = 200 };
    private readonly TextBox _owner = new() { Width = 340 };
    private readonly TextBox _email = new() { Width = 340 };
    private readonly TextBox _licence = new() { Width = 340 };
    /// <summary>
    /// ShowCheckBox lets the date stay unset. An unchecked picker saves a null SubscriptionValidTo.
    /// </summary>
    private readonly DateTimePicker _validTo = new() { Width = 200, Format = DateTimePickerFormat.Short, ShowCheckBox = true };
    private readonly CheckBox _active = new() { Text = "Active", AutoSize = true };
    private readonly CheckBox _trial = new() { Text = "Trial", AutoSize = true };
    private readonly NumericUpDown _systems = new() { Minimum = 1, Maximum = 999, Width = 90 };
    private readonly NumericUpDown _users = new() { Minimum = 1, Maximum = 9999, Width = 90 };

    /// <summary>
    /// The instance passed in when editing, otherwise a new one. The Save handler writes into it.
    /// </summary>
    public OnlineInstallation Installation { get; }

    public InstallationEditDialog(OnlineInstallation? existing)
    {
        Installation = existing ?? new OnlineInstallation();
        Text = existing == null ? "Add business" : "Edit business";
        ClientSize = new Size(540, 470);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12, 12, 12, 8) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Appends one label/control row 34 pixels high. RowCount++ yields the index the new row
        // takes, so labels go in column 0 and controls in column 1 of that row.
        void Row(string label, Control control)
        {
            var r = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, r);
            grid.Controls.Add(control, 1, r);
        }

        Row("Business name", _shop);
        Row("Address", _address);
        Row("Phone", _phone);
        Row("Owner", _owner);
        Row("Email", _email);
        // The licence key field exists only when adding. For an existing installation the key is
        // neither shown nor changed.
        if (existing == null)
            Row("Licence key (optional)", _licence);
        Row("Subscription valid to", _validTo);
        Row("", _active);
        Row("", _trial);
        Row("Max systems", _systems);
        Row("Max users", _users);

        // Right-to-left flow puts the first-added Cancel at the far right, with Save to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var btnSave = new Button { Text = "Save", Width = 100, Height = 32 };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90, Height = 32 };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnSave);
        Controls.Add(grid);
        Controls.Add(buttons);
        // Enter clicks Save, whose handler validates before closing. Esc closes through Cancel's
        // DialogResult.
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        _shop.Text = Installation.ShopLabel;
        _address.Text = Installation.ShopAddress;
        _phone.Text = Installation.ShopPhone;
        _owner.Text = Installation.OwnerName;
        _email.Text = Installation.ContactEmail;
        _active.Checked = Installation.IsActive;
        _trial.Checked = Installation.IsTrial;
        // NumericUpDown throws when Value is outside Minimum..Maximum, so stored limits are
        // clamped first. For example, a MaxSystems of 0 shows as 1.
        _systems.Value = Math.Clamp(Installation.MaxSystems, 1, 999);
        _users.Value = Math.Clamp(Installation.MaxUsers, 1, 9999);
        // A string that DateTime.TryParse accepts ticks the box and loads that date. Null or
        // unparsable text leaves the box unticked and the picker at its default value.
        _validTo.Checked = DateTime.TryParse(Installation.SubscriptionValidTo, out var validTo);
        if (_validTo.Checked)
            _validTo.Value = validTo;

        btnSave.Click += (_, _) =>
        {
            // A blank name keeps the dialog open. No other field is checked.
            if (string.IsNullOrWhiteSpace(_shop.Text))
            {
                MessageBox.Show("Enter the business name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Installation.ShopLabel = _shop.Text.Trim();
            Installation.ShopAddress = _address.Text.Trim();
            Installation.ShopPhone = _phone.Text.Trim();
            Installation.OwnerName = _owner.Text.Trim();
            Installation.ContactEmail = _email.Text.Trim();
            if (existing == null)
                Installation.LicenseKey = _licence.Text.Trim();
            // Saved as a yyyy-MM-dd string, or null when the date box is unticked.
            Installation.SubscriptionValidTo = _validTo.Checked ? _validTo.Value.ToString("yyyy-MM-dd") : null;
            Installation.IsActive = _active.Checked;
            Installation.IsTrial = _trial.Checked;
            Installation.MaxSystems = (int)_systems.Value;
            Installation.MaxUsers = (int)_users.Value;
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
