/*
 * Lists online store logins from a remote admin API in a read-only grid and lets an operator with
 * write permission approve, reject, disable or enable the selected login. Each action first gets
 * the portal session token through SessionOrWarn and then calls the API client. Reject, disable
 * and enable always reload the grid afterwards, while approve reloads only after the server
 * accepts it. ReloadAsync fetches installations and users at the same time and caches only the
 * active installations. The approval path reuses that cache and opens ApproveUserDialog, which
 * loads roles for the chosen business and hands back the business id and role code for the approve
 * call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Super Admin approves online store logins and maps them to a business + role.</summary>
public sealed class UserManagementForm : Form
{
    /// <summary>
    /// Its checked state is sent as the pendingOnly filter on every reload, and toggling it reloads
    /// at once.
    /// </summary>
    private readonly CheckBox _chkPendingOnly;
    private readonly Button _btnRefresh;
    private readonly Button _btnApprove;
    private readonly Button _btnReject;
    private readonly Button _btnDisable;
    private readonly Button _btnEnable;
    private readonly DataGridView _grid;
    private readonly Label _lblStatus;
    /// <summary>
    /// Last user list the server returned; SelectedUser maps the selected grid row back to an entry
    /// here by Id.
    /// </summary>
    private List<OnlinePortalUser> _users = new();
    /// <summary>
    /// Active installations sorted by shop label, refilled only when a business request succeeds,
    /// so a failed request keeps the earlier list.
    /// </summary>
    private List<OnlineInstallation> _businesses = new();

    public UserManagementForm()
    {
        Text = "User Management";
        Width = 1100;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        _chkPendingOnly = new CheckBox
        {
            Text = "Pending approval only",
            Checked = true,
            AutoSize = true,
            Padding = new Padding(0, 8, 12, 0)
        };
        _btnRefresh = new Button { Text = "Refresh", Width = 90, Height = 32 };
        _btnApprove = new Button { Text = "Approve…", Width = 110, Height = 32 };
        _btnReject = new Button { Text = "Reject", Width = 90, Height = 32 };
        _btnDisable = new Button { Text = "Disable", Width = 90, Height = 32 };
        _btnEnable = new Button { Text = "Enable", Width = 90, Height = 32 };
        _grid = new DataGridView();
        _lblStatus = new Label { AutoSize = true, ForeColor = Color.FromArgb(70, 90, 120) };

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(12, 10, 12, 6),
            WrapContents = false
        };
        top.Controls.Add(_chkPendingOnly);
        top.Controls.Add(_btnRefresh);
        top.Controls.Add(_btnApprove);
        top.Controls.Add(_btnReject);
        top.Controls.Add(_btnDisable);
        top.Controls.Add(_btnEnable);
        top.Controls.Add(_lblStatus);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        // Full-row single selection means CurrentRow always stands for exactly one user, which
        // SelectedUser relies on.
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Color.White;

        Controls.Add(_grid);
        Controls.Add(top);
        // Bringing the Fill-docked grid to the front makes it dock last, so it takes only the
        // space left below the top panel instead of sliding under it.
        _grid.BringToFront();

        ManagementScreenTheme.StylePrimaryButton(_btnApprove);
        ManagementScreenTheme.StyleDangerButton(_btnReject);
        ManagementScreenTheme.StyleSecondaryButton(_btnDisable);
        ManagementScreenTheme.StyleSecondaryButton(_btnEnable);
        ManagementScreenTheme.StyleSecondaryButton(_btnRefresh);

        // The first reload comes from Load. Double-clicking a row takes the same path as the
        // Approve button.
        _chkPendingOnly.CheckedChanged += async (_, _) => await ReloadAsync();
        _btnRefresh.Click += async (_, _) => await ReloadAsync();
        _btnApprove.Click += async (_, _) => await ApproveSelectedAsync();
        _btnReject.Click += async (_, _) => await RejectSelectedAsync();
        _btnDisable.Click += async (_, _) => await SetActiveSelectedAsync(false);
        _btnEnable.Click += async (_, _) => await SetActiveSelectedAsync(true);
        _grid.CellDoubleClick += async (_, _) => await ApproveSelectedAsync();
        Load += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Returns the stored portal token, or shows a warning and returns null when it is blank; every
    /// caller stops on null, so no API request goes out without a token.
    /// </summary>
    private string? SessionOrWarn()
    {
        var token = PortalSessionStore.GetSessionToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show(
                "Portal session missing. Sign in again as SuperAdmin.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return null;
        }

        return token;
    }

    /// <summary>
    /// The grid is bound to anonymous row projections, not to OnlinePortalUser objects, so the
    /// first type test normally fails. The fallback reads the projection's Id by reflection and
    /// looks it up in _users. It returns null when no row is current or when no user has that Id.
    /// </summary>
    private OnlinePortalUser? SelectedUser()
    {
        if (_grid.CurrentRow?.DataBoundItem is not OnlinePortalUser u)
        {
            if (_grid.CurrentRow?.DataBoundItem is { } raw)
            {
                var idProp = raw.GetType().GetProperty("Id");
                if (idProp?.GetValue(raw) is int id)
                    return _users.FirstOrDefault(x => x.Id == id);
            }

            return null;
        }

        return u;
    }

    private async Task ReloadAsync()
    {
        var token = SessionOrWarn();
        if (token == null)
            return;

        _lblStatus.Text = "Loading…";
        // Both requests are started before either is awaited, so they run concurrently; users are
        // requested with installationId 0.
        var businessesTask = DorreviaPosApiClient.AdminListInstallationsAsync(AppConstants.DorreviaApiBaseUrl, token);
        var usersTask = DorreviaPosApiClient.AdminListUsersAsync(
            AppConstants.DorreviaApiBaseUrl, token,
            pendingOnly: _chkPendingOnly.Checked,
            installationId: 0);

        var (bizOk, bizErr, businesses) = await businessesTask;
        var (ok, err, list) = await usersTask;
        // A failed business request is not fatal here: the cached list stays as it was and the
        // error is appended to the status text at the end.
        if (bizOk)
        {
            _businesses = businesses
                .Where(b => b.IsActive)
                .OrderBy(b => b.ShopLabel)
                .ToList();
        }

        // When the user request fails, the grid keeps showing the previous data.
        if (!ok)
        {
            MessageBox.Show(err ?? "Failed to load users.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _lblStatus.Text = err ?? "Error";
            return;
        }

        _users = list;
        // Clearing the binding first means the grid is rebound from scratch to the new projection
        // list. Each row shows "#<InstallationId>" when the shop label is blank, for example
        // "#12", and "Pending" for unapproved users.
        _grid.DataSource = null;
        _grid.DataSource = _users.Select(u => new
        {
            u.Id,
            u.Username,
            Business = string.IsNullOrWhiteSpace(u.ShopLabel) ? $"#{u.InstallationId}" : u.ShopLabel,
            u.RoleName,
            Approved = u.IsApproved ? "Yes" : "Pending",
            Active = u.IsActive ? "Yes" : "No",
            CreatedUtc = u.CreatedUtc ?? ""
        }).ToList();
        // For example, "3 user(s) pending" while the filter is on, or "3 user(s)" while it is off.
        _lblStatus.Text = $"{_users.Count} user(s){(_chkPendingOnly.Checked ? " pending" : "")}";
        if (!bizOk && !string.IsNullOrWhiteSpace(bizErr))
            _lblStatus.Text += $" · businesses: {bizErr}";
    }

    /// <summary>
    /// Checks run in order: write permission, a selected user, confirmation when the user is
    /// already approved, the token, then a non-empty business list, before the dialog opens.
    /// </summary>
    private async Task ApproveSelectedAsync()
    {
        if (!PermissionService.EnsureCanWrite("UserManagement", this))
            return;

        var user = SelectedUser();
        if (user == null)
        {
            MessageBox.Show("Select a user first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (user.IsApproved)
        {
            var confirm = MessageBox.Show(
                $"{user.Username} is already approved. Re-assign business and role?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
                return;
        }

        var token = SessionOrWarn();
        if (token == null)
            return;

        // An empty cache, for example after the business request failed during reload, triggers
        // one more fetch with the same active filter and sort as ReloadAsync.
        if (_businesses.Count == 0)
        {
            var (bizOk, bizErr, businesses) = await DorreviaPosApiClient.AdminListInstallationsAsync(AppConstants.DorreviaApiBaseUrl, token);
            if (!bizOk)
            {
                MessageBox.Show(
                    bizErr ?? "Could not load businesses.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            _businesses = businesses.Where(b => b.IsActive).OrderBy(b => b.ShopLabel).ToList();
        }

        // Checked again because a successful fetch can still return no active businesses.
        if (_businesses.Count == 0)
        {
            MessageBox.Show(
                "No active businesses found. Activate a business first.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // The dialog's selections are read only after ShowDialog returns OK and before the using
        // statement disposes the dialog.
        using var dlg = new ApproveUserDialog(user, _businesses, token);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        var (ok, err) = await DorreviaPosApiClient.AdminApproveUserAsync(
            AppConstants.DorreviaApiBaseUrl, token,
            userId: user.Id,
            installationId: dlg.SelectedInstallationId,
            roleName: dlg.SelectedRoleName);

        // On failure the method returns without reloading, so the grid still shows the old state.
        if (!ok)
        {
            MessageBox.Show(err ?? "Approve failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(
            $"{user.Username} approved.\nBusiness mapped and role set to {dlg.SelectedRoleName}.\nThey can sign in now.",
            Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        await ReloadAsync();
    }

    /// <summary>
    /// Unlike approve, this returns silently when no user is selected and asks for confirmation
    /// before the token check. It reloads even when the reject call fails.
    /// </summary>
    private async Task RejectSelectedAsync()
    {
        if (!PermissionService.EnsureCanWrite("UserManagement", this))
            return;

        var user = SelectedUser();
        if (user == null)
            return;

        var confirm = MessageBox.Show(
            $"Reject {user.Username}? They will stay unable to sign in.",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
            return;

        var token = SessionOrWarn();
        if (token == null)
            return;

        var (ok, err) = await DorreviaPosApiClient.AdminRejectUserAsync(AppConstants.DorreviaApiBaseUrl, token, userId: user.Id);
        if (!ok)
            MessageBox.Show(err ?? "Reject failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        await ReloadAsync();
    }

    /// <summary>
    /// Serves both buttons: Disable passes false and Enable passes true. There is no confirmation
    /// step, and the grid reloads whether or not the update succeeds.
    /// </summary>
    private async Task SetActiveSelectedAsync(bool active)
    {
        if (!PermissionService.EnsureCanWrite("UserManagement", this))
            return;

        var user = SelectedUser();
        if (user == null)
            return;

        var token = SessionOrWarn();
        if (token == null)
            return;

        var (ok, err) = await DorreviaPosApiClient.AdminSetUserActiveAsync(AppConstants.DorreviaApiBaseUrl, token, userId: user.Id, isActive: active);
        if (!ok)
            MessageBox.Show(err ?? "Update failed.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        await ReloadAsync();
    }
}

/// <summary>
/// Modal picker that returns a business id and role code through its two public properties once it
/// closes with OK.
/// </summary>
internal sealed class ApproveUserDialog : Form
{
    private readonly string _sessionToken;
    public int SelectedInstallationId { get; private set; }
    /// <summary>
    /// Keeps "Admin" until the Approve click stores the chosen role; the caller reads it only after
    /// an OK result.
    /// </summary>
    public string SelectedRoleName { get; private set; } = "Admin";

    private readonly ComboBox _cmbBusiness = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 360
    };

    private readonly ComboBox _cmbRole = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 280
    };

    private readonly Label _lblHint = new()
    {
        AutoSize = false,
        Dock = DockStyle.Top,
        Height = 48,
        Padding = new Padding(12, 8, 12, 0),
        ForeColor = Color.FromArgb(70, 90, 120)
    };

    private List<OnlineRole> _roles = new();

    public ApproveUserDialog(OnlinePortalUser user, List<OnlineInstallation> businesses, string sessionToken)
    {
        _sessionToken = sessionToken;
        Text = "Approve user";
        Width = 520;
        Height = 260;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        // Shows the business the user registered under, falling back to "#<InstallationId>" like
        // the main grid does.
        _lblHint.Text = $"User: {user.Username}\nRegistered under: {(string.IsNullOrWhiteSpace(user.ShopLabel) ? "#" + user.InstallationId : user.ShopLabel)}";
        Controls.Add(_lblHint);

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(12, 4, 12, 8)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.Controls.Add(new Label { Text = "Business", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        grid.Controls.Add(_cmbBusiness, 1, 0);
        grid.Controls.Add(new Label { Text = "Role", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        grid.Controls.Add(_cmbRole, 1, 1);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // DialogResult.None stops a click from closing the dialog on its own; the click handler
        // validates the choices and sets OK itself.
        var btnApprove = new Button { Text = "Approve", DialogResult = DialogResult.None, Width = 100, Height = 32 };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90, Height = 32 };
        buttons.Controls.Add(btnCancel);
        buttons.Controls.Add(btnApprove);
        grid.Controls.Add(buttons, 0, 2);
        grid.SetColumnSpan(buttons, 2);

        Controls.Add(grid);
        grid.BringToFront();
        // Enter runs the Approve handler and Esc cancels.
        AcceptButton = btnApprove;
        CancelButton = btnCancel;

        _cmbBusiness.DisplayMember = nameof(OnlineInstallation.ShopLabel);
        _cmbBusiness.ValueMember = nameof(OnlineInstallation.Id);
        // The SelectedIndexChanged handler is attached only after binding and preselection, so
        // setup does not fire role loads; the Load event does the first load. The user's current
        // business is preselected only if it is in the active list.
        _cmbBusiness.DataSource = businesses.ToList();
        var currentBiz = businesses.FirstOrDefault(b => b.Id == user.InstallationId);
        if (currentBiz != null)
            _cmbBusiness.SelectedItem = currentBiz;

        _cmbBusiness.SelectedIndexChanged += async (_, _) => await LoadRolesAsync();

        btnApprove.Click += async (_, _) =>
        {
            if (_cmbBusiness.SelectedItem is not OnlineInstallation biz)
            {
                MessageBox.Show("Select a business.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The role code comes from a bound OnlineRole, or from the plain "Admin" string item
            // that LoadRolesAsync adds when the role API fails or returns nothing.
            var role = _cmbRole.SelectedItem is OnlineRole r
                ? r.RoleCode
                : _cmbRole.SelectedItem?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(role))
            {
                MessageBox.Show("Select a role.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The properties are set before the result so the caller sees the final choices once
            // ShowDialog returns.
            SelectedInstallationId = biz.Id;
            SelectedRoleName = role.Trim();
            DialogResult = DialogResult.OK;
            Close();
        };

        Load += async (_, _) => await LoadRolesAsync();
    }

    /// <summary>
    /// Runs on Load and on every business change; if no business is selected, it leaves the role
    /// list as it is.
    /// </summary>
    private async Task LoadRolesAsync()
    {
        if (_cmbBusiness.SelectedItem is not OnlineInstallation biz)
            return;

        // Unbinds the old business's roles while the request is pending, so a stale role cannot be
        // chosen.
        _cmbRole.DataSource = null;
        var (ok, err, roles) = await DorreviaPosApiClient.AdminListRolesAsync(AppConstants.DorreviaApiBaseUrl, _sessionToken, installationId: biz.Id);
        // If the business changed during the await, a newer call is handling the current
        // selection, so this result is dropped. Reference comparison works because SelectedItem
        // returns the bound list's own objects.
        if (!ReferenceEquals(biz, _cmbBusiness.SelectedItem)) return;
        if (!ok)
        {
            // Items can be edited directly here only because DataSource was set to null above.
            // Admin becomes the only choice.
            _cmbRole.Items.Clear();
            _cmbRole.Items.Add("Admin");
            _cmbRole.SelectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(err))
                _lblHint.Text += $"\n(Roles API: {err} — using Admin)";
            return;
        }

        // Drops SuperAdmin, compared case-insensitively, then sorts system roles first (true
        // before false under descending order) and the rest by display name.
        _roles = roles
            .Where(r => !r.RoleCode.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.IsSystem)
            .ThenBy(r => r.DisplayName)
            .ToList();

        // An empty result after filtering falls back to the same single "Admin" item as an API
        // failure.
        if (_roles.Count == 0)
        {
            _cmbRole.Items.Clear();
            _cmbRole.Items.Add("Admin");
            _cmbRole.SelectedIndex = 0;
            return;
        }

        // The combo shows DisplayName, and the Approve handler reads RoleCode from the selected
        // OnlineRole.
        _cmbRole.DisplayMember = nameof(OnlineRole.DisplayName);
        _cmbRole.ValueMember = nameof(OnlineRole.RoleCode);
        _cmbRole.DataSource = _roles;

        // Admin is preselected when present; otherwise the binding's default first role stays
        // selected.
        var admin = _roles.FirstOrDefault(r => r.RoleCode.Equals("Admin", StringComparison.OrdinalIgnoreCase));
        if (admin != null)
            _cmbRole.SelectedItem = admin;
    }
}
