/*
 * Lets a SuperAdmin edit per-screen Show/Read/Write permissions for each role of each business
 * through the portal API. Choices cascade: loading businesses fills the business combo, which
 * loads that business's roles, which loads the selected role's screens into a grid bound to _rows.
 * Every API call first needs a session token, and role and permission replies are dropped if the
 * selection changed while they were awaited. Grid edits keep Write implying Read and Read implying
 * Show. Save sends the rows back, then reloads roles and reselects the role id the server
 * returned.
 */
using System.ComponentModel;
using System.Drawing;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>SuperAdmin UI: pick business → role → per-screen Show / Read / Write.</summary>
public sealed partial class RolePermissionForm : Form
{
    private readonly ComboBox _cmbBusiness;
    private readonly ComboBox _cmbRole;
    private readonly TextBox _txtNewRole;
    private readonly Button _btnAddRole;
    private readonly Button _btnDeleteRole;
    private readonly Button _btnSave;
    private readonly Button _btnRefresh;
    private readonly DataGridView _grid;
    private readonly Label _lblStatus;
    /// <summary>
    /// These lists hold the current business, role and screen data; each load replaces them rather
    /// than mutating them, and CellValueChanged finds rows in _rows by grid row index.
    /// </summary>
    private List<OnlineInstallation> _installations = new();
    private List<OnlineRole> _roles = new();
    private BindingList<PermissionRow> _rows = new();

    public RolePermissionForm()
    {
        Text = "Roles & Screens";
        Width = 1000;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        _cmbBusiness = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
        _cmbRole = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        _txtNewRole = new TextBox { Width = 180 };
        _btnAddRole = new Button { Text = "Add role", Width = 100, Height = 32 };
        _btnDeleteRole = new Button { Text = "Delete role", Width = 110, Height = 32 };
        _btnSave = new Button { Text = "Save permissions", Width = 140, Height = 34 };
        _btnRefresh = new Button { Text = "Refresh", Width = 90, Height = 32 };
        _grid = new DataGridView();
        _lblStatus = new Label { AutoSize = true, ForeColor = Color.FromArgb(70, 90, 120) };

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 88,
            Padding = new Padding(12, 10, 12, 6),
            WrapContents = true
        };
        top.Controls.Add(new Label { Text = "Business:", AutoSize = true, Padding = new Padding(0, 8, 6, 0) });
        top.Controls.Add(_cmbBusiness);
        top.Controls.Add(new Label { Text = "Role:", AutoSize = true, Padding = new Padding(16, 8, 6, 0) });
        top.Controls.Add(_cmbRole);
        top.Controls.Add(_btnRefresh);
        top.Controls.Add(new Label { Text = "New role name:", AutoSize = true, Padding = new Padding(16, 8, 6, 0) });
        top.Controls.Add(_txtNewRole);
        top.Controls.Add(_btnAddRole);
        top.Controls.Add(_btnDeleteRole);
        top.Controls.Add(_btnSave);
        top.Controls.Add(_lblStatus);
        Controls.Add(top);

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Color.White;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        Controls.Add(_grid);
        // Bringing the Fill-docked grid to the front makes it take only the space left below the
        // top-docked panel instead of lying under it.
        _grid.BringToFront();

        // A checkbox cell only raises CellValueChanged once its edit is committed, so committing
        // as soon as it turns dirty makes each click run the cascade below straight away.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var col = _grid.Columns[e.ColumnIndex].Name;
            if (col is not ("Show" or "Read" or "Write")) return;
            // Skips indexes past the end of _rows so the lookup below cannot go out of range.
            if (e.RowIndex >= _rows.Count) return;
            var row = _rows[e.RowIndex];
            // Ticking Write on a row that is all false sets Read and Show to true, and ticking
            // Read sets Show. Unticking Show clears Read and Write. Unticking Read leaves Write as
            // it is, and SaveAsync still saves Read as true in that case.
            if (col == "Write" && row.Write)
            {
                row.Read = true;
                row.Show = true;
            }
            else if (col == "Read" && row.Read)
                row.Show = true;
            else if (col == "Show" && !row.Show)
            {
                row.Read = false;
                row.Write = false;
            }

            // PermissionRow raises no change notifications, so the row is repainted by hand to
            // show the flags changed above.
            _grid.InvalidateRow(e.RowIndex);
        };

        // The handlers chain: a business change reloads roles, and a role change reloads
        // permissions; Load and Refresh start the chain from the top.
        _cmbBusiness.SelectedIndexChanged += async (_, _) => await LoadRolesAsync();
        _cmbRole.SelectedIndexChanged += async (_, _) => await LoadPermissionsAsync();
        _btnRefresh.Click += async (_, _) => await LoadBusinessesAsync();
        _btnAddRole.Click += async (_, _) => await AddRoleAsync();
        _btnDeleteRole.Click += async (_, _) => await DeleteRoleAsync();
        _btnSave.Click += async (_, _) => await SaveAsync();
        Load += async (_, _) => await LoadBusinessesAsync();
    }

    /// <summary>
    /// Returns the stored portal token, or shows a warning and returns null when it is blank; each
    /// API path stops at null.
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

    private OnlineInstallation? SelectedBusiness => _cmbBusiness.SelectedItem as OnlineInstallation;
    private OnlineRole? SelectedRole => _cmbRole.SelectedItem as OnlineRole;

    private async Task LoadBusinessesAsync()
    {
        var session = SessionOrWarn();
        if (session == null) return;

        _lblStatus.Text = "Loading businesses…";
        // On failure the previously bound businesses stay in the combo.
        var (ok, err, list) = await DorreviaPosApiClient.AdminListInstallationsAsync("https://pos.example", session);
        if (!ok)
        {
            MessageBox.Show(err ?? "Failed to load businesses.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _lblStatus.Text = err ?? "Error";
            return;
        }

        _installations = list;
        _cmbBusiness.DisplayMember = nameof(OnlineInstallation.ShopLabel);
        _cmbBusiness.ValueMember = nameof(OnlineInstallation.Id);
        _cmbBusiness.DataSource = _installations;
        _lblStatus.Text = $"{_installations.Count} business(es)";
        if (_installations.Count > 0)
            await LoadRolesAsync();
    }

    private async Task LoadRolesAsync()
    {
        var biz = SelectedBusiness;
        if (biz == null) return;
        var session = SessionOrWarn();
        if (session == null) return;

        var (ok, err, merged) = await DorreviaPosApiClient.AdminListRolesAsync("https://pos.example", session, biz.Id);
        // If another business was selected while this call awaited, the reply is stale and is
        // dropped. ReferenceEquals compares instances, so reloading the businesses also makes an
        // older reply stale.
        if (!ReferenceEquals(biz, SelectedBusiness)) return;
        if (!ok)
        {
            MessageBox.Show(err ?? "Failed to load roles.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Per role code, prefer the business-specific copy; otherwise keep all entries of that code
        var unique = new List<OnlineRole>();
        // Grouping ignores case, so "Cashier" as a template with no InstallationId and "cashier"
        // with InstallationId equal to biz.Id form one group, and only the second is kept. If no
        // entry matches biz.Id, every entry of the group stays.
        foreach (var grp in merged.GroupBy(r => r.RoleCode, StringComparer.OrdinalIgnoreCase))
        {
            var preferred = grp.FirstOrDefault(r =>
                r.InstallationId.HasValue && r.InstallationId.Value == biz.Id);
            if (preferred != null)
                unique.Add(preferred);
            else
                unique.AddRange(grp);
        }

        // System roles come first, then roles are ordered by their list label.
        _roles = unique
            .OrderByDescending(r => r.IsSystem)
            .ThenBy(r => r.ListLabel)
            .ToList();
        _cmbRole.DisplayMember = nameof(OnlineRole.ListLabel);
        _cmbRole.ValueMember = nameof(OnlineRole.Id);
        _cmbRole.DataSource = _roles;
        if (_roles.Count > 0)
            await LoadPermissionsAsync();
        else
        {
            // With no roles, the grid is emptied so screens from the previous role are not left on
            // view.
            _rows = new BindingList<PermissionRow>();
            _grid.DataSource = null;
        }
    }

    private async Task LoadPermissionsAsync()
    {
        var role = SelectedRole;
        if (role == null) return;
        var session = SessionOrWarn();
        if (session == null) return;

        var (ok, err, perms) = await DorreviaPosApiClient.AdminGetRolePermissionsAsync("https://pos.example", session, role.Id);
        // As with roles, a reply for a role that is no longer selected is ignored.
        if (!ReferenceEquals(role, SelectedRole)) return;
        if (!ok)
        {
            MessageBox.Show(err ?? "Failed to load permissions.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        BindPermissionGrid(perms);
        _lblStatus.Text = $"{role.ListLabel}: {_rows.Count} screens";
    }

    /// <summary>
    /// A blank display name falls back to the screen key for the Screen column.
    /// </summary>
    private void BindPermissionGrid(List<ScreenPermission> perms)
    {
        _rows = new BindingList<PermissionRow>(perms.Select(p => new PermissionRow
        {
            ScreenKey = p.ScreenKey,
            Screen = string.IsNullOrWhiteSpace(p.DisplayName) ? p.ScreenKey : p.DisplayName,
            Group = p.MenuGroup,
            Show = p.CanShow,
            Read = p.CanRead,
            Write = p.CanWrite
        }).ToList());

        // Unbinding and clearing columns before rebinding makes the grid generate fresh columns
        // named after the PermissionRow properties. The lookups below and the CellValueChanged
        // handler depend on those names.
        _grid.DataSource = null;
        _grid.Columns.Clear();
        _grid.DataSource = _rows;

        // The key column is hidden but stays in the row, because SaveAsync sends it back.
        if (_grid.Columns["ScreenKey"] != null)
            _grid.Columns["ScreenKey"]!.Visible = false;
        if (_grid.Columns["Screen"] != null)
            _grid.Columns["Screen"]!.ReadOnly = true;
        if (_grid.Columns["Group"] != null)
            _grid.Columns["Group"]!.ReadOnly = true;

        foreach (var colName in new[] { "Show", "Read", "Write" })
        {
            if (_grid.Columns[colName] is DataGridViewCheckBoxColumn chk)
            {
                // Fixed true/false values make the checkbox cells store plain bools, matching the
                // bound properties.
                chk.TrueValue = true;
                chk.FalseValue = false;
            }
        }
    }

    private async Task AddRoleAsync()
    {
        // Adding, deleting and saving all return early unless PermissionService.EnsureCanWrite
        // passes for "RolePermissions".
        if (!PermissionService.EnsureCanWrite("RolePermissions", this)) return;
        var biz = SelectedBusiness;
        if (biz == null) return;
        var name = _txtNewRole.Text.Trim();
        // The trimmed name needs at least two characters.
        if (name.Length < 2)
        {
            MessageBox.Show("Enter a role name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var session = SessionOrWarn();
        if (session == null) return;

        // The role code keeps only letters and digits, so "Floor Manager 2" becomes
        // "FloorManager2". A name such as "!!" has none and gets "Role" followed by the current
        // UTC tick count.
        var slug = new string(name.Where(char.IsLetterOrDigit).ToArray());
        if (string.IsNullOrWhiteSpace(slug))
            slug = "Role" + DateTime.UtcNow.Ticks;

        var (ok, err, _) = await DorreviaPosApiClient.AdminCreateRoleAsync(
            "https://pos.example", session, biz.Id, slug, name);

        if (!ok)
        {
            MessageBox.Show(err ?? "Could not create role.", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        _txtNewRole.Clear();
        // Reloading makes the new role appear in the role combo.
        await LoadRolesAsync();
    }

    private async Task DeleteRoleAsync()
    {
        if (!PermissionService.EnsureCanWrite("RolePermissions", this)) return;
        var role = SelectedRole;
        if (role == null) return;
        // System roles and roles with no InstallationId count as shared templates and are refused
        // here.
        if (role.IsSystem || !role.InstallationId.HasValue)
        {
            MessageBox.Show(
                "Shared template roles cannot be deleted. Save once for this business to create an editable copy, or delete a business-specific role.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show($"Delete role '{role.DisplayName}'?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        var session = SessionOrWarn();
        if (session == null) return;

        var (ok, err) = await DorreviaPosApiClient.AdminDeleteRoleAsync("https://pos.example", session, role.Id);
        if (!ok)
            MessageBox.Show(err ?? "Delete failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Roles are reloaded even when the delete failed, so the combo reflects the server's list.
        await LoadRolesAsync();
    }

    private async Task SaveAsync()
    {
        if (!PermissionService.EnsureCanWrite("RolePermissions", this)) return;
        var role = SelectedRole;
        var biz = SelectedBusiness;
        if (role == null || biz == null) return;

        // The SuperAdmin role code is matched without regard to case and cannot be saved from
        // here.
        if (role.RoleCode.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("SuperAdmin permissions are fixed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var session = SessionOrWarn();
        if (session == null) return;

        // An edit still in progress is pushed into _rows before the rows are read.
        CommitGridEdits();
        if (_rows.Count == 0)
        {
            MessageBox.Show("No screens loaded to save.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Flags are normalised on the way out: a row with only Write ticked is sent with CanShow,
        // CanRead and CanWrite all true.
        var perms = _rows.Select(r => new ScreenPermission
        {
            ScreenKey = r.ScreenKey,
            DisplayName = r.Screen,
            MenuGroup = r.Group,
            CanShow = r.Show || r.Read || r.Write,
            CanRead = r.Read || r.Write,
            CanWrite = r.Write
        }).ToList();

        _lblStatus.Text = "Saving…";
        var (ok, err, savedRoleId) = await DorreviaPosApiClient.AdminSaveRolePermissionsAsync(
            "https://pos.example", session, role.Id, biz.Id, perms);

        if (!ok)
        {
            MessageBox.Show(err ?? "Save failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _lblStatus.Text = err ?? "Save failed";
            return;
        }

        _lblStatus.Text = $"Saved {perms.Count} screen(s) for {biz.ShopLabel}.";
        MessageBox.Show(
            "Permissions saved for this business.\nUsers with this role get the new menus on next sign-in.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Roles are reloaded after saving. When the returned id is positive and found in the new
        // list, that role is selected, and the selection change reloads its permissions.
        await LoadRolesAsync();
        if (savedRoleId > 0)
        {
            var savedRole = _roles.FirstOrDefault(r => r.Id == savedRoleId);
            if (savedRole != null)
                _cmbRole.SelectedItem = savedRole;
        }
    }

    private void CommitGridEdits() => _grid.EndEdit();

    /// <summary>
    /// One grid row per screen. The property names become the grid column names, and the plain
    /// setters raise no change events.
    /// </summary>
    private sealed class PermissionRow
    {
        public string ScreenKey { get; set; } = "";
        public string Screen { get; set; } = "";
        public string Group { get; set; } = "";
        public bool Show { get; set; }
        public bool Read { get; set; }
        public bool Write { get; set; }
    }
}
