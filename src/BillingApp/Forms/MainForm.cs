/*
 * Runs the main window of the signed-in session: an MDI shell that opens one maximized child
 * screen at a time from either a collapsible accordion sidebar or a menu bar, depending on the
 * NavigationStyle setting. The constructor builds the controls, inserts sidebar buttons from
 * TradeScreenCatalog, maps buttons to sections, builds the menu bar and attaches click handlers.
 * Load then reads the session's screen permissions and hides what the user may not open. Clicks
 * from the sidebar, menu, shortcut keys and home screen all pass a role check and a permission
 * check before OpenModule replaces the current child. Reports in menu-bar mode open in custom
 * hover popups that a short timer closes. Sign-out runs a day-closing dialog, sets
 * RequestedSignOut and closes the form.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BillingApp.Forms;

/// <summary>
/// Shell form for one signed-in user; the sidebar and the menu bar share the same screen keys,
/// permission checks and active-button highlight.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// The role on this user decides the SuperAdmin-only items; most checks compare it
    /// case-insensitively.
    /// </summary>
    private readonly User _currentUser;
    /// <summary>
    /// Highlighted sidebar button; SetActive restores the previous one to ClrNormal before it
    /// highlights a new one.
    /// </summary>
    private Button? _activeNavButton;
    /// <summary>
    /// Flipped by ToggleSidebar; while true, section labels ignore clicks and SetExpandedSection
    /// changes only the arrow text, not button visibility.
    /// </summary>
    private bool _sidebarCollapsed;
    /// <summary>
    /// Section last passed to SetExpandedSection; reapplied after permissions load and whenever the
    /// sidebar is expanded again.
    /// </summary>
    private Label? _expandedSection;
    /// <summary>
    /// Started in the constructor; stopped, disposed and cleared in the FormClosed handler.
    /// </summary>
    private AutoBackupScheduler? _autoBackupScheduler;
    /// <summary>
    /// Reports top item of the menu bar; it has no drop-down items of its own and opens
    /// ReportPopupForm popups instead.
    /// </summary>
    private ToolStripMenuItem? _reportsTopItem;
    /// <summary>
    /// First-level report popup listing categories; a popup's FormClosed handler clears this only
    /// if it still points at that popup.
    /// </summary>
    private ReportPopupForm? _reportMenu;
    /// <summary>
    /// Second-level report popup listing one category's reports; at most one exists because
    /// ShowReportSubmenu closes the old one first.
    /// </summary>
    private ReportPopupForm? _reportSubmenu;
    /// <summary>
    /// Created lazily by ScheduleCloseReportMenu with a 280 ms interval and used as a one-shot
    /// delay before closing report popups.
    /// </summary>
    private System.Windows.Forms.Timer? _reportMenuCloseTimer;
    private bool _useMenuBar;
    /// <summary>
    /// Kept so the ShowDashboard setting can hide the Home menu and its Dashboard item.
    /// </summary>
    private ToolStripMenuItem? _menuHomeItem;
    private ToolStripMenuItem? _menuDashboardItem;
    private ToolStripMenuItem? _menuUserMgmtItem;
    private IContainer? components;

    /// <summary>
    /// Accordion map from section label to the buttons it shows when expanded.
    /// </summary>
    private readonly Dictionary<Label, List<Button>> _sectionButtons = new();
    /// <summary>
    /// Reverse of the accordion map, so highlighting a button can expand the section that owns it.
    /// </summary>
    private readonly Dictionary<Button, Label> _buttonToSection = new();
    /// <summary>
    /// Mirrors the ShowDashboard setting so the collapsed rail can leave out the Dashboard button.
    /// </summary>
    private bool _dashboardNavVisible = true;
    /// <summary>
    /// Every menu item that has a screen key, with the shortcut it was created with; the stored
    /// shortcut lets permission changes restore it and lets ProcessCmdKey dispatch it.
    /// </summary>
    private readonly List<(ToolStripMenuItem Item, string ScreenKey, Keys Shortcut)> _menuScreenItems = new();
    /// <summary>
    /// Catalog key to sidebar button, filled by InsertTradeButton; BuildAppMenuBar indexes it
    /// directly, so it has to be filled before the menu bar is built.
    /// </summary>
    private readonly Dictionary<string, Button> _tradeButtons = new();
    /// <summary>
    /// Purchase, Accounts and Trade sections created by AddTradeNavigation, each with its label and
    /// buttons, later fed to MapButtonsToSection.
    /// </summary>
    private readonly List<(Label Label, List<Button> Buttons)> _tradeSections = new();
    /// <summary>
    /// Sidebar buttons for catalog entries in the Reports group; SetupAccordionMenu adds them to
    /// the Reports section.
    /// </summary>
    private readonly List<Button> _reportButtons = new();
    /// <summary>
    /// Category header items with their report items; the headers are never added to the menu
    /// strip, and ShowReportMenu reads their text and item lists.
    /// </summary>
    private readonly List<(ToolStripMenuItem TopItem, List<ToolStripItem> Items)> _reportGroups = new();
    /// <summary>
    /// Sidebar button to screen key; drives permission-based visibility in
    /// ApplyScreenPermissionsToNav and SetExpandedSection.
    /// </summary>
    private readonly Dictionary<Button, string> _navScreenKeys = new();
    /// <summary>
    /// Every button made by MakeNavButton, with its icon and label, so ToggleSidebar can switch
    /// between icon-only and full text.
    /// </summary>
    private readonly List<(Button Button, string Icon, string Label)> _navItems = new();
    /// <summary>
    /// Section labels and dividers made by the factory methods, resized or hidden when the sidebar
    /// collapses or expands.
    /// </summary>
    private readonly List<Label> _sectionLabels = new();
    private readonly List<Panel> _dividers = new();
    /// <summary>
    /// Report category name to its menu items; BuildAppMenuBar replaces it with an ordinal-comparer
    /// dictionary before filling it.
    /// </summary>
    private Dictionary<string, List<ToolStripItem>> _reportBuckets = new();

    private Panel pnlSidebar;
    private MenuStrip menuStripMain;
    private Panel pnlHeader;
    private Panel pnlFooter;
    private FlowLayoutPanel flowNav;
    private Label lblAppName;
    private Label lblAppSub;
    private Label lblCurrentUser;
    private Label lblCurrentRole;
    private Button btnExit;
    private Button btnToggleSidebar;
    private Button btnQuickNewBill;
    private Label lblSecHome;
    private Label lblSecBillReports;
    private Label lblSecBilling;
    private Label lblSecMasters;
    private Label lblSecReports;
    private Label lblSecSystem;
    private Button btnNavDashboard;
    private Button btnNavBilling;
    private Button btnNavCustomers;
    private Button btnNavCategories;
    private Button btnNavProducts;
    private Button btnNavProductsQuickAdd;
    private Button btnNavStockAvail;
    private Button btnNavPaymentModes;
    private Button btnNavUnits;
    private Button btnNavHsn;
    private Button btnNavBarcodeGen;
    private Button btnNavMyProfile;
    private Button btnNavSignature;
    private Button btnNavBillReports;
    private Button btnNavRewardPoints;
    private Button btnNavMilkCoupons;
    private Button btnNavDayClosing;
    private Button btnNavSettings;
    private Button btnNavBillNumbers;
    private Button btnNavDatabase;
    private ProgressBar prgBackupBusy;
    private Button btnNavShortcuts;
    private Button btnNavSubscription;
    private Button btnNavHelp;
    private Button btnNavUserMgmt;
    private Button btnNavInstallations;
    private Button btnNavRolePermissions;
    private Button btnNavSqlConsole;
    private Button btnNavProductImport;

    /// <summary>
    /// ClrNormal equals ClrSidebar, so a button losing the highlight blends back into the sidebar.
    /// </summary>
    private static readonly Color ClrActive = Color.FromArgb(0, 112, 200);
    private static readonly Color ClrNormal = Color.FromArgb(15, 32, 65);
    private static readonly Color ClrSidebar = Color.FromArgb(15, 32, 65);
    private static readonly Color ClrHeaderBg = Color.FromArgb(10, 22, 48);
    private static readonly Color ClrHover = Color.FromArgb(30, 60, 120);
    private static readonly Color ClrActiveNav = Color.FromArgb(0, 112, 200);
    private static readonly Color ClrSectionText = Color.FromArgb(95, 130, 175);
    private static readonly Color ClrNavText = Color.White;
    private static readonly Color ClrDivider = Color.FromArgb(35, 65, 110);

    /// <summary>
    /// The sidebar is 228 px wide when expanded and 52 px as an icon rail; buttons, labels and
    /// dividers are 208 px wide in expanded mode.
    /// </summary>
    internal const int ExpandedWidth = 228;
    internal const int CollapsedWidth = 52;
    internal const int NavBtnH = 36;
    internal const int NavSecH = 22;
    internal const int NavBtnWidth = 208;

    /// <summary>
    /// Set only by RequestSignOutAsync just before Close, so it tells a sign-out close apart from
    /// any other close of this form.
    /// </summary>
    public bool RequestedSignOut { get; private set; }

    public void SetWindowTitle(string? shopName) => Text = BuildWindowTitle(shopName);

    /// <summary>
    /// Reads the ShopName setting and rebuilds the title; runs during Load.
    /// </summary>
    private async Task ApplyWindowTitleAsync()
    {
        SetWindowTitle(await AppServices.AppSettingsRepository.GetValueAsync("ShopName"));
    }

    /// <summary>
    /// Trims the shop name; a null or blank name leaves out the shop part. For example "  Shop A "
    /// gives "Shop A  –  &lt;app name&gt;  –  &lt;username&gt;". A multi-system label and a
    /// simulation suffix are appended when their flags are on.
    /// </summary>
    private string BuildWindowTitle(string? shopName)
    {
        var name = shopName?.Trim();
        var title = string.IsNullOrWhiteSpace(name)
            ? $"CB Smart POS  –  {_currentUser.Username}"
            : $"{name}  –  CB Smart POS  –  {_currentUser.Username}";

        if (BillingApp.Services.MultiSystem.SystemIdentity.IsMultiSystem)
            title += $"  |  {BillingApp.Services.MultiSystem.SystemIdentity.TitleLabel}";

        if (BillingApp.Helpers.DevClientSimulation.Enabled)
            title += "  (simulated client)";

        return title;
    }

    /// <summary>
    /// Order matters: AddTradeNavigation must run before the accordion, the menu bar, Register and
    /// the tooltip loop, because all of them read the collections it fills.
    /// </summary>
    public MainForm(User currentUser)
    {
        _currentUser = currentUser;
        // A null role is stored as an empty string for the session.
        SessionUser.Role = currentUser.Role ?? "";
        InitializeComponent();

        // IsMdiContainer makes an MdiClient among the form's controls; its background image is
        // cleared and it takes the theme color, and any exception there is swallowed.
        foreach (Control control in Controls)
        {
            if (control is MdiClient mdiClient)
            {
                try
                {
                    mdiClient.BackgroundImage = null;
                    mdiClient.BackgroundImageLayout = ImageLayout.None;
                    mdiClient.BackColor = UITheme.FormBackColor;
                }
                catch { /* ignore */ }
            }
        }

        // Inserts catalog-driven sections and report buttons into flowNav, filling _tradeButtons,
        // _tradeSections and _reportButtons.
        AddTradeNavigation();
        UITheme.ApplyForm(this);
        // The title has no shop name until Load reads the setting.
        Text = BuildWindowTitle(null);

        lblCurrentUser.Text = "👤  " + _currentUser.Username;
        // Shows "Super Admin" only for an exact-case match; any other role is shown as stored.
        lblCurrentRole.Text = _currentUser.Role == "SuperAdmin" ? "Super Admin" : _currentUser.Role;
        // Hides the five admin buttons for everyone but SuperAdmin; ApplyScreenPermissionsToNav
        // recomputes them after permissions load.
        var canSuper = _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase);
        btnNavUserMgmt.Visible = canSuper;
        btnNavInstallations.Visible = canSuper;
        btnNavRolePermissions.Visible = canSuper;
        btnNavSqlConsole.Visible = canSuper;
        btnNavProductImport.Visible = canSuper;

        // Expands SALES, builds the menu bar, then reads the stored navigation style to choose
        // between sidebar and menu bar.
        SetupAccordionMenu();
        BuildAppMenuBar();
        ApplySavedNavigationStyle();

        // Each Register call records the screen key and attaches a click handler that checks
        // access, opens the screen and highlights the button.
        Register(btnNavDashboard, CreateDashboard, screenKey: "Dashboard");
        Register(btnNavBilling, () => new BillingForm(_currentUser), screenKey: "Billing");
        Register(btnNavCustomers, () => new CustomerForm(), screenKey: "Customers");
        Register(btnNavCategories, () => new CategoryForm(), screenKey: "Categories");
        Register(btnNavProducts, () => new ProductForm(), screenKey: "Products");
        // Quick add opens a modal dialog rather than an MDI child, so only its key is recorded
        // here for permission-based visibility, and its own handler does the opening.
        _navScreenKeys[btnNavProductsQuickAdd] = "ProductsQuickAdd";
        btnNavProductsQuickAdd.Click += (_, _) => OpenProductsQuickAddDialog();
        Register(btnNavStockAvail, () => new StockAvailabilityForm(), screenKey: "StockCheck");
        Register(btnNavPaymentModes, () => new PaymentModeForm(), screenKey: "PaymentModes");
        Register(btnNavUnits, () => new UnitsForm(), screenKey: "Units");
        Register(btnNavHsn, () => new HsnForm(), screenKey: "Hsn");
        btnNavBarcodeGen.Visible = false;
        Register(btnNavMyProfile, () => new MyProfileForm(), screenKey: "MyProfile");
        Register(btnNavSignature, () => new SignatureForm(), screenKey: "Signature");
        Register(btnNavBillReports, () => new BillReportForm(_currentUser), screenKey: "BillList");
        Register(btnNavDayClosing, () => new DayClosingReportForm(_currentUser), screenKey: "DayClosing");
        Register(btnNavRewardPoints, () => new RewardPointsForm(), screenKey: "RewardPoints");
        Register(btnNavMilkCoupons, () => new MilkCouponReportForm(), screenKey: "Coupons");
        Register(btnNavSettings, () => new SettingsForm(), screenKey: "Settings");
        // These modal dialogs have no screen registration; an unpermitted click returns silently,
        // and the dialog method checks again.
        btnNavBillNumbers.Click += (_, _) =>
        {
            if (!BillingApp.Services.PermissionService.CanShow("BillNumbers")) return;
            OpenBillNumbersDialog();
        };
        Register(btnNavDatabase, () => new DatabaseForm(), screenKey: "Database");
        // Admin screens add a role guard that returns silently, ahead of the screen-key check that
        // shows an access-denied message.
        Register(btnNavUserMgmt, () => new UserManagementForm(),
            guard: () => _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase),
            "UserManagement");
        Register(btnNavInstallations, () => new InstallationAdminForm(),
            guard: () => _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase),
            screenKey: "Installations");
        Register(btnNavRolePermissions, () => new RolePermissionForm(),
            guard: () => _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase),
            screenKey: "RolePermissions");
        Register(btnNavSqlConsole, () => new DatabaseSqlConsoleForm(),
            guard: () => _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase),
            screenKey: "DatabaseSqlConsole");
        Register(btnNavProductImport, () => new ProductImportForm(),
            guard: () => _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase),
            screenKey: "ProductImport");
        Register(btnNavShortcuts, () => new ShortcutsForm(), screenKey: "Shortcuts");
        btnNavSubscription.Click += async (_, _) =>
        {
            if (!BillingApp.Services.PermissionService.CanShow("Subscription")) return;
            await OpenSubscriptionDialogAsync();
        };
        btnNavHelp.Click += (_, _) =>
        {
            if (!BillingApp.Services.PermissionService.CanShow("Help")) return;
            OpenHelpDialog();
        };
        // Sign-out goes through the day-closing flow in RequestSignOutAsync.
        btnExit.Click += async (_, _) => await RequestSignOutAsync();

        btnToggleSidebar.Click += (_, _) => ToggleSidebar();
        btnQuickNewBill.Click += (_, _) => OpenBillingScreen();

        // Both events are static, so they are unsubscribed in FormClosed; otherwise the static
        // events would keep referencing this form after it closes.
        SettingsForm.NavigationSettingsSaved += OnNavigationSettingsSaved;

        BackupService.InProgressChanged += OnBackupInProgressChanged;

        _autoBackupScheduler = new AutoBackupScheduler();
        _autoBackupScheduler.Start();
        FormClosed += (_, _) =>
        {
            _autoBackupScheduler?.Stop();
            _autoBackupScheduler?.Dispose();
            _autoBackupScheduler = null;
            BackupService.InProgressChanged -= OnBackupInProgressChanged;
            SettingsForm.NavigationSettingsSaved -= OnNavigationSettingsSaved;
        };

        // Tooltips carry the full labels, which matters in the collapsed rail where buttons show
        // only icons.
        var tip = new ToolTip { ShowAlways = true };
        foreach (var (btn, _, label) in _navItems)
            tip.SetToolTip(btn, label);
        tip.SetToolTip(btnNavBillNumbers, "Bill numbers");
        tip.SetToolTip(btnExit, "Sign Out");
        tip.SetToolTip(btnToggleSidebar, "Toggle sidebar");
        tip.SetToolTip(btnQuickNewBill, "New Bill");

        WindowState = FormWindowState.Maximized;

        // Permissions load first because everything after it calls PermissionService.CanShow. The
        // expanded section is reapplied so buttons in that section follow permissions. Settings,
        // title and home screen come last.
        Load += async (_, _) =>
        {
            await PermissionService.LoadForCurrentSessionAsync();
            ApplyScreenPermissionsToNav();
            ApplyScreenPermissionsToMenu();
            if (_expandedSection != null)
                SetExpandedSection(_expandedSection);
            await ApplyNavigationSettingsAsync();
            await ApplyWindowTitleAsync();
            await OpenHomeScreenAsync();
        };

        // Ensure widths are right after the sidebar is placed at its final size.
        Shown += (_, _) =>
        {
            // Suspending the flow panel lets all the resized children lay out in one pass,
            // including the backup progress bar.
            flowNav.SuspendLayout();

            foreach (var (btn, _, _) in _navItems)
                btn.Width = NavBtnWidth;
            foreach (var lbl in _sectionLabels)
                lbl.Width = NavBtnWidth;
            foreach (var div in _dividers)
                div.Width = NavBtnWidth;
            prgBackupBusy.Width = NavBtnWidth;

            flowNav.ResumeLayout(performLayout: true);

            flowNav.PerformLayout();
            pnlSidebar.PerformLayout();
        };
    }

    /// <summary>
    /// Re-applies dashboard visibility and navigation style whenever the settings form reports a
    /// save.
    /// </summary>
    private async void OnNavigationSettingsSaved(object? sender, EventArgs e)
    {
        await ApplyNavigationSettingsAsync();
    }

    /// <summary>
    /// The backup event can arrive off the UI thread; the method re-enters itself through
    /// BeginInvoke. While busy, the marquee shows and the BackUp button is disabled.
    /// </summary>
    private void OnBackupInProgressChanged(object? sender, bool busy)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => OnBackupInProgressChanged(sender, busy));
            return;
        }

        prgBackupBusy.Visible = busy;
        btnNavDatabase.Enabled = !busy;
    }

    /// <summary>
    /// Runs in the constructor, so it blocks on Task.Run to get the value synchronously. Any
    /// exception falls back to the sidebar, and any value other than "MenuBar" (case-insensitive),
    /// including null, also selects the sidebar.
    /// </summary>
    private void ApplySavedNavigationStyle()
    {
        string? style;
        try
        {
            style = Task.Run(() => AppServices.AppSettingsRepository.GetValueAsync("NavigationStyle"))
                .GetAwaiter()
                .GetResult();
        }
        catch
        {
            style = "LeftMenu";
        }

        ApplyNavigationStyle(string.Equals(style, "MenuBar", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// ShowDashboard hides the dashboard only when it is exactly "0"; null or any other value shows
    /// it. OpenHomeScreenAsync later also factors in permission.
    /// </summary>
    private async Task ApplyNavigationSettingsAsync()
    {
        var showDashboard = await AppServices.AppSettingsRepository.GetValueAsync("ShowDashboard") != "0";
        _dashboardNavVisible = showDashboard;
        btnNavDashboard.Visible = showDashboard;
        lblSecHome.Visible = showDashboard;
        if (_menuHomeItem != null)
            _menuHomeItem.Visible = showDashboard;
        if (_menuDashboardItem != null)
            _menuDashboardItem.Visible = showDashboard;

        var style = await AppServices.AppSettingsRepository.GetValueAsync("NavigationStyle");
        ApplyNavigationStyle(string.Equals(style, "MenuBar", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The sidebar and menu bar are mutually exclusive. MainMenuStrip is reassigned only for the
    /// menu bar. The form and every MDI child re-run layout because the docked area changes.
    /// </summary>
    private void ApplyNavigationStyle(bool useMenuBar)
    {
        _useMenuBar = useMenuBar;
        menuStripMain.Visible = useMenuBar;
        pnlSidebar.Visible = !useMenuBar;
        if (useMenuBar)
            MainMenuStrip = menuStripMain;

        PerformLayout();
        foreach (Form child in MdiChildren)
            child.PerformLayout();
    }

    /// <summary>
    /// Clears and rebuilds the menu bar. Strip order is Home, Masters, Sales, Reports, Purchase,
    /// Accounts, Trade, then System, which is built earlier but added last. Every item with a
    /// screen key is recorded by AddMenu for shortcuts and permissions.
    /// </summary>
    private void BuildAppMenuBar()
    {
        menuStripMain.AllowMerge = false;
        menuStripMain.Items.Clear();

        _menuHomeItem = MenuTop("&Home");
        _menuDashboardItem = AddMenu(_menuHomeItem, "&Dashboard", Keys.Control | Keys.Shift | Keys.D, () =>
            OpenFromMenu(btnNavDashboard, CreateDashboard, "Dashboard"), "Dashboard");
        menuStripMain.Items.Add(_menuHomeItem);

        var masters = MenuTop("&Masters");
        AddMenu(masters, "&Customers", Keys.Control | Keys.Shift | Keys.C, () => OpenFromMenu(btnNavCustomers, () => new CustomerForm(), "Customers"), "Customers");
        AddMenu(masters, "Cate&gories", Keys.Control | Keys.Shift | Keys.G, () => OpenFromMenu(btnNavCategories, () => new CategoryForm(), "Categories"), "Categories");
        AddMenu(masters, "&Products", Keys.Control | Keys.Shift | Keys.P, () => OpenFromMenu(btnNavProducts, () => new ProductForm(), "Products"), "Products");
        AddMenu(masters, "Products (&Quick Add)", Keys.Control | Keys.Shift | Keys.Q, OpenProductsQuickAddDialog, "ProductsQuickAdd");
        AddMenu(masters, "Pa&yment modes", Keys.Control | Keys.Shift | Keys.Y, () => OpenFromMenu(btnNavPaymentModes, () => new PaymentModeForm(), "PaymentModes"), "PaymentModes");
        AddMenu(masters, "&UOM", Keys.Control | Keys.Shift | Keys.U, () => OpenFromMenu(btnNavUnits, () => new UnitsForm(), "Units"), "Units");
        AddMenu(masters, "&HSN %", Keys.Control | Keys.Shift | Keys.H, () => OpenFromMenu(btnNavHsn, () => new HsnForm(), "Hsn"), "Hsn");
        AddMenu(masters, "My Pro&file", Keys.Control | Keys.Shift | Keys.M, () => OpenFromMenu(btnNavMyProfile, () => new MyProfileForm(), "MyProfile"), "MyProfile");
        AddMenu(masters, "S&ignature", Keys.Control | Keys.Shift | Keys.I, () => OpenFromMenu(btnNavSignature, () => new SignatureForm(), "Signature"), "Signature");
        menuStripMain.Items.Add(masters);

        var sales = MenuTop("&Sales");
        AddMenu(sales, "&New Bill", Keys.Control | Keys.Shift | Keys.B, () => OpenFromMenu(btnNavBilling, () => new BillingForm(_currentUser), "Billing"), "Billing");
        AddMenu(sales, "Bill &List", Keys.Control | Keys.Shift | Keys.R, () => OpenFromMenu(btnNavBillReports, () => new BillReportForm(_currentUser), "BillList"), "BillList");
        menuStripMain.Items.Add(sales);

        var reports = MenuTop("R&eports");
        // Report items are created with no parent and kept only in buckets; they are shown through
        // the custom popups, and their shortcuts are dispatched by ProcessCmdKey.
        _reportBuckets = new Dictionary<string, List<ToolStripItem>>(StringComparer.Ordinal);
        AddReport("Stock", AddMenu(null, "&Stock check", Keys.Control | Keys.Shift | Keys.K, () =>
            OpenFromMenu(btnNavStockAvail, () => new StockAvailabilityForm(), "StockCheck"), "StockCheck"));

        // A catalog report with a blank ReportCategory goes into the Sales bucket.
        foreach (var def in TradeScreenCatalog.Entries.Where(e => e.Group == "Reports"))
        {
            var key = def.Key;
            var btn = _tradeButtons[key];
            var bucket = string.IsNullOrWhiteSpace(def.ReportCategory) ? "Sales" : def.ReportCategory!;
            AddReport(bucket, AddMenu(null, def.Title, TradeScreenCatalog.MenuShortcut(key),
                () => OpenFromMenu(btn, () => new TradeWorkspaceForm(key), key), key));
        }

        AddReport("Sales", AddMenu(null, "Re&ward Points", Keys.Control | Keys.Shift | Keys.W,
            () => OpenFromMenu(btnNavRewardPoints, () => new RewardPointsForm(), "RewardPoints"), "RewardPoints"));
        AddReport("Sales", AddMenu(null, "Co&upons", Keys.Control | Keys.Shift | Keys.O,
            () => OpenFromMenu(btnNavMilkCoupons, () => new MilkCouponReportForm(), "Coupons"), "Coupons"));
        AddReport("Day end", AddMenu(null, "&Day closing", Keys.Control | Keys.Shift | Keys.Z,
            () => OpenFromMenu(btnNavDayClosing, () => new DayClosingReportForm(_currentUser), "DayClosing"), "DayClosing"));

        // Left mouse down, hover and click all open the category popup; leaving the item starts
        // the close timer.
        _reportsTopItem = reports;
        reports.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                ShowReportMenu();
        };
        reports.MouseEnter += (_, _) => ShowReportMenu();
        reports.MouseLeave += (_, _) => ScheduleCloseReportMenu();
        reports.Click += (_, _) => ShowReportMenu();
        menuStripMain.Items.Add(reports);

        // Only these five bucket names become groups, in this order, and only when non-empty; a
        // bucket under any other name gets no group.
        foreach (var category in new[] { "Sales", "Stock", "GST", "Accounts", "Day end" })
        {
            if (_reportBuckets.TryGetValue(category, out var categoryItems) && categoryItems.Count != 0)
            {
                var groupItem = new ToolStripMenuItem(category)
                {
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
                };
                _reportGroups.Add((groupItem, categoryItems));
            }
        }

        // Invoice design, Sticker design, Template access and Billing columns have no sidebar
        // button, so they call OpenModule directly and nothing is highlighted.
        var system = MenuTop("&System");
        AddMenu(system, "&Settings", Keys.Control | Keys.Shift | Keys.S, () => OpenFromMenu(btnNavSettings, () => new SettingsForm(), "Settings"), "Settings");
        AddMenu(system, "Invoice &design", Keys.None, () => OpenModule(() => new BillDesignsForm(), "InvoiceDesign"), "InvoiceDesign");
        AddMenu(system, "Sticker &design", Keys.None, () => OpenModule(() => new StickerTemplatesForm(), "StickerDesign"), "StickerDesign");
        AddMenu(system, "&Template access", Keys.None, () => OpenModule(() => new TemplateAccessForm(), "TemplateAccess"), "TemplateAccess");
        AddMenu(system, "Billing &columns", Keys.None, () => OpenModule(() => new BillingColumnsForm(), "BillingColumns"), "BillingColumns");
        AddMenu(system, "Bill &numbers", Keys.Control | Keys.Shift | Keys.N, () =>
        {
            if (!GuardScreenAccess("BillNumbers")) return;
            OpenBillNumbersDialog();
        }, "BillNumbers");
        AddMenu(system, "&BackUp", Keys.Control | Keys.Shift | Keys.V, () => OpenFromMenu(btnNavDatabase, () => new DatabaseForm(), "Database"), "Database");
        AddMenu(system, "Shortc&uts", Keys.Control | Keys.Shift | Keys.F1, () => OpenFromMenu(btnNavShortcuts, () => new ShortcutsForm(), "Shortcuts"), "Shortcuts", "Ctrl+Shift+F1");
        AddMenu(system, "Su&bscription", Keys.Control | Keys.Shift | Keys.L, () =>
        {
            if (!GuardScreenAccess("Subscription")) return;
            _ = OpenSubscriptionDialogAsync();
        }, "Subscription");
        AddMenu(system, "&Help", Keys.F1, () =>
        {
            if (!GuardScreenAccess("Help")) return;
            OpenHelpDialog();
        }, "Help", "F1");

        // The SuperAdmin flag is captured once. Each admin item's action checks it again and the
        // item is hidden for other roles. ApplyScreenPermissionsToMenu later applies RoleMayOpen
        // to the same keys.
        var isSa = _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase);
        _menuUserMgmtItem = AddMenu(system, "User &Management", Keys.Control | Keys.Shift | Keys.A,
        () =>
        {
            if (!isSa) return;
            OpenFromMenu(btnNavUserMgmt, () => new UserManagementForm(), "UserManagement");
        }, "UserManagement");
        _menuUserMgmtItem.Visible = isSa;
        var installationsItem = AddMenu(system, "&Businesses / Licenses", Keys.None,
            () => { if (isSa) OpenFromMenu(btnNavInstallations, () => new InstallationAdminForm(), "Installations"); }, "Installations", "");
        installationsItem.Visible = isSa;
        var rolesItem = AddMenu(system, "R&oles && Screens", Keys.None,
            () => { if (isSa) OpenFromMenu(btnNavRolePermissions, () => new RolePermissionForm(), "RolePermissions"); }, "RolePermissions", "");
        rolesItem.Visible = isSa;
        var sqlItem = AddMenu(system, "S&QL Console", Keys.Control | Keys.Shift | Keys.E,
            () => { if (isSa) OpenFromMenu(btnNavSqlConsole, () => new DatabaseSqlConsoleForm(), "DatabaseSqlConsole"); }, "DatabaseSqlConsole");
        sqlItem.Visible = isSa;
        var importItem = AddMenu(system, "&Import products", Keys.Control | Keys.Shift | Keys.J,
            () => { if (isSa) OpenFromMenu(btnNavProductImport, () => new ProductImportForm(), "ProductImport"); }, "ProductImport");
        importItem.Visible = isSa;
        // Purchase, Accounts and Trade menus list catalog entries in catalog order; the switch
        // supplies the access-key captions.
        foreach (var group in new[] { "Purchase", "Accounts", "Trade" })
        {
            var top = MenuTop(group switch { "Purchase" => "&Purchase", "Accounts" => "&Accounts", "Trade" => "&Trade", _ => group });
            foreach (var def in TradeScreenCatalog.Entries.Where(e => e.Group == group))
            {
                var key = def.Key;
                var btn = _tradeButtons[key];
                AddMenu(top, def.Title, TradeScreenCatalog.MenuShortcut(key),
                    () => OpenFromMenu(btn, () => new TradeWorkspaceForm(key), key), key);
            }
            menuStripMain.Items.Add(top);
        }

        system.DropDownItems.Add(new ToolStripSeparator());
        // Sign Out has no screen key, so it skips the permission check and is not recorded in
        // _menuScreenItems.
        AddMenu(system, "Sign &Out", Keys.Control | Keys.Shift | Keys.X, () => _ = RequestSignOutAsync(), null);

        menuStripMain.Items.Add(system);

        // Opening any other top menu closes the report popups; every item in the strip is a
        // ToolStripMenuItem from MenuTop.
        foreach (ToolStripMenuItem item in menuStripMain.Items)
        {
            if (item != _reportsTopItem)
                item.DropDownOpening += (_, _) => CloseReportPopups();
        }

        // Applies the dark drop-down colors recursively to every menu level.
        StyleMenuDropDowns(menuStripMain);
    }

    /// <summary>
    /// Does nothing when the menu bar is hidden or a category popup is already showing. It lists
    /// one button per group with at least one Available item, stripping '&amp;' from captions. Each
    /// button passes its captured visible list to the submenu on hover or click. With no groups
    /// left it shows one disabled placeholder row.
    /// </summary>
    private void ShowReportMenu()
    {
        if (_reportsTopItem == null || !menuStripMain.Visible) return;
        if (_reportMenu is { Visible: true }) return;

        var popup = new ReportPopupForm();
        var flow = NewReportList();
        var any = false;

        foreach (var (topItem, items) in _reportGroups)
        {
            var visible = items.Where(i => i.Available).ToList();
            if (visible.Count == 0) continue;
            any = true;

            var category = NewReportButton(topItem.Text.Replace("&", "") + "      ▸", true);
            category.MouseEnter += (_, _) => ShowReportSubmenu(category, visible);
            category.Click += (_, _) => ShowReportSubmenu(category, visible);
            flow.Controls.Add(category);
        }

        if (!any)
        {
            var empty = NewReportButton("No reports for this login", false);
            empty.Enabled = false;
            flow.Controls.Add(empty);
        }

        FinishReportPopup(popup, flow);

        WireReportPopup(popup);
        _reportMenu = popup;
        // Clears the field only if it still refers to this popup, so a newer popup is not
        // forgotten.
        popup.FormClosed += (_, _) =>
        {
            if (_reportMenu == popup)
                _reportMenu = null;
        };
        // Drops the popup from the bottom-left corner of the Reports item, in screen coordinates.
        PlaceReportPopup(popup, menuStripMain.PointToScreen(new Point(_reportsTopItem.Bounds.Left, _reportsTopItem.Bounds.Bottom)));
        popup.Show(this);
    }

    /// <summary>
    /// Replaces any open submenu. Each row shows the item's caption and shortcut text and mirrors
    /// its Enabled state. A click on the row or its labels closes all popups and calls
    /// PerformClick, which runs AddMenu's handler with its API permission check.
    /// </summary>
    private void ShowReportSubmenu(Control category, List<ToolStripItem> items)
    {
        CloseReportSubmenu();
        var popup = new ReportPopupForm();
        var flow = NewReportList();

        foreach (var item in items)
        {
            var caption = item.Text.Replace("&", "");
            string? shortcut = item is ToolStripMenuItem { ShortcutKeyDisplayString: { Length: > 0 } k } ? k : null;
            var row = NewReportRow(caption, shortcut, false);
            row.Enabled = item.Enabled;
            var open = item;
            row.Click += (_, _) =>
            {
                if (!row.Enabled || !open.Enabled) return;
                CloseReportPopups();
                open.PerformClick();
            };
            // The labels fill the row and receive the clicks, so they get the same handler as the
            // panel.
            foreach (Control child in row.Controls)
                child.Click += (_, _) =>
                {
                    if (!row.Enabled || !open.Enabled) return;
                    CloseReportPopups();
                    open.PerformClick();
                };
            flow.Controls.Add(row);
        }

        // Makes every row as wide as the widest, with 280 as the floor; for example, rows of 280
        // and 310 all become 310.
        var width = 280;
        foreach (Control c in flow.Controls)
            width = Math.Max(width, c.Width);
        foreach (Control c in flow.Controls)
            c.Width = width;

        FinishReportPopup(popup, flow);

        WireReportPopup(popup);
        _reportSubmenu = popup;
        popup.FormClosed += (_, _) =>
        {
            if (_reportSubmenu == popup)
                _reportSubmenu = null;
        };
        // Opens to the right of the category button, overlapping its right edge by 6 px and
        // aligned with its top.
        var preferred = category.PointToScreen(new Point(category.Width - 6, 0));
        PlaceReportPopup(popup, preferred);
        popup.Show(this);
    }

    /// <summary>
    /// GrowAndShrink auto-sizing makes PreferredSize follow the content, which FinishReportPopup
    /// measures.
    /// </summary>
    private static FlowLayoutPanel NewReportList() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        BackColor = Color.FromArgb(18, 36, 72),
        Margin = new Padding(0),
        Padding = new Padding(4)
    };

    /// <summary>
    /// Row width is the caption's measured width plus 148 with a shortcut (the 128-px key column
    /// plus padding) or plus 36 without, never below 280. For example, a 200-px caption with a
    /// shortcut gives 348.
    /// </summary>
    private static Panel NewReportRow(string caption, string? shortcut, bool bold)
    {
        var back = Color.FromArgb(18, 36, 72);
        var hasKey = !string.IsNullOrWhiteSpace(shortcut);
        var w = Math.Max(280, TextRenderer.MeasureText(caption, new Font(bold ? "Segoe UI Semibold" : "Segoe UI", 9.5f,
            bold ? FontStyle.Bold : FontStyle.Regular)).Width + (hasKey ? 148 : 36));

        var row = new Panel
        {
            Width = w,
            Height = 34,
            Margin = new Padding(0),
            BackColor = back,
            Cursor = Cursors.Hand
        };
        var title = new Label
        {
            Text = caption,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            BackColor = back,
            Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
            Padding = new Padding(12, 0, 8, 0),
            Margin = new Padding(0),
            Cursor = Cursors.Hand
        };
        var key = new Label
        {
            Text = hasKey ? shortcut! : "",
            Dock = DockStyle.Right,
            Width = hasKey ? 128 : 0,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = BillingScreenTheme.HeaderMuted,
            BackColor = back,
            Font = new Font("Segoe UI", 9f),
            Padding = new Padding(0, 0, 12, 0),
            Margin = new Padding(0),
            Cursor = Cursors.Hand
        };
        row.Controls.Add(title);
        row.Controls.Add(key);

        // Recolors the row and both labels together. A label's leave checks whether the pointer is
        // still inside the row, so moving from a label onto the row keeps the hover color.
        void SetBack(bool over)
        {
            var c = over ? Color.FromArgb(30, 60, 120) : Color.FromArgb(18, 36, 72);
            row.BackColor = c;
            title.BackColor = c;
            key.BackColor = c;
        }

        row.MouseEnter += (_, _) => SetBack(true);
        row.MouseLeave += (_, _) => SetBack(false);
        title.MouseEnter += (_, _) => SetBack(true);
        key.MouseEnter += (_, _) => SetBack(true);
        title.MouseLeave += (_, _) => SetBack(row.ClientRectangle.Contains(row.PointToClient(Cursor.Position)));
        key.MouseLeave += (_, _) => SetBack(row.ClientRectangle.Contains(row.PointToClient(Cursor.Position)));
        return row;
    }

    /// <summary>
    /// Category buttons auto-size but never drop below 220×34.
    /// </summary>
    private static Button NewReportButton(string text, bool bold) => new()
    {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(220, 34),
        TextAlign = ContentAlignment.MiddleLeft,
        FlatStyle = FlatStyle.Flat,
        ForeColor = Color.White,
        BackColor = Color.FromArgb(18, 36, 72),
        Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
        Margin = new Padding(0),
        Padding = new Padding(12, 4, 16, 4),
        Cursor = Cursors.Hand,
        UseVisualStyleBackColor = false,
        FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(30, 60, 120), MouseDownBackColor = Color.FromArgb(0, 112, 200) }
    };

    /// <summary>
    /// Sizes the popup from the content's preferred size, clamped to at least 220×34 and at most
    /// the working area minus 16. Docking and scrolling are applied afterwards, so a list taller
    /// than the screen scrolls. For example, 300×900 content on a 768-high area becomes 300×752.
    /// </summary>
    private static void FinishReportPopup(ReportPopupForm popup, FlowLayoutPanel flow)
    {
        popup.Controls.Add(flow);
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        var size = flow.PreferredSize;
        popup.ClientSize = new Size(Math.Min(Math.Max(size.Width, 220), screen.Width - 16),
            Math.Min(Math.Max(size.Height, 34), screen.Height - 16));
        flow.Dock = DockStyle.Fill;
        flow.AutoScroll = true;
    }

    /// <summary>
    /// Shifts the popup left or up so it stays inside the working area of the screen holding the
    /// preferred point, never past its left or top edge. For example, with a right edge of 1920,
    /// width 300 and x 1700, x becomes 1620.
    /// </summary>
    private static void PlaceReportPopup(Form popup, Point preferred)
    {
        var screen = Screen.FromPoint(preferred).WorkingArea;
        var x = preferred.X;
        var y = preferred.Y;
        if (x + popup.Width > screen.Right)
            x = Math.Max(screen.Left, screen.Right - popup.Width);
        if (y + popup.Height > screen.Bottom)
            y = Math.Max(screen.Top, screen.Bottom - popup.Height);
        popup.Location = new Point(x, y);
    }

    /// <summary>
    /// Restarts the delay on each call; removing the handler before adding it keeps exactly one
    /// subscription however often this runs.
    /// </summary>
    private void ScheduleCloseReportMenu()
    {
        _reportMenuCloseTimer ??= new System.Windows.Forms.Timer { Interval = 280 };
        _reportMenuCloseTimer.Tick -= ReportMenuCloseTimerOnTick;
        _reportMenuCloseTimer.Tick += ReportMenuCloseTimerOnTick;
        _reportMenuCloseTimer.Stop();
        _reportMenuCloseTimer.Start();
    }

    /// <summary>
    /// One-shot: stops itself, then closes the popups only when the pointer is over none of the
    /// report surfaces.
    /// </summary>
    private void ReportMenuCloseTimerOnTick(object? sender, EventArgs e)
    {
        _reportMenuCloseTimer?.Stop();
        if (!ReportMenuContainsCursor())
            CloseReportPopups();
    }

    /// <summary>
    /// The Reports item's bounds grow by 8 px sideways and 12 px vertically, so the gap between the
    /// bar and the popup does not count as leaving.
    /// </summary>
    private bool ReportMenuContainsCursor()
    {
        var p = Cursor.Position;
        if (_reportsTopItem != null && menuStripMain.Visible)
        {
            var bar = menuStripMain.RectangleToScreen(_reportsTopItem.Bounds);
            bar.Inflate(8, 12);
            if (bar.Contains(p)) return true;
        }
        if (_reportMenu is { Visible: true } && _reportMenu.Bounds.Contains(p))
            return true;
        if (_reportSubmenu is { Visible: true } && _reportSubmenu.Bounds.Contains(p))
            return true;
        return false;
    }

    /// <summary>
    /// The field is cleared before Close, so the popup's FormClosed check finds nothing to clear.
    /// </summary>
    private void CloseReportSubmenu()
    {
        if (_reportSubmenu == null) return;
        var popup = _reportSubmenu;
        _reportSubmenu = null;
        popup.Close();
    }

    /// <summary>
    /// Wires every nested control. A leave followed within 280 ms by an enter elsewhere in the
    /// popup stops the timer and keeps the popup open.
    /// </summary>
    private void WireReportPopup(Control popup)
    {
        popup.MouseEnter += (_, _) => _reportMenuCloseTimer?.Stop();
        popup.MouseLeave += (_, _) => ScheduleCloseReportMenu();
        foreach (Control child in popup.Controls)
            WireReportPopup(child);
    }

    /// <summary>
    /// Stops the timer first so a pending tick cannot fire after the popups are gone, then closes
    /// the submenu before the category popup.
    /// </summary>
    private void CloseReportPopups()
    {
        _reportMenuCloseTimer?.Stop();
        CloseReportSubmenu();
        if (_reportMenu == null) return;
        var popup = _reportMenu;
        _reportMenu = null;
        popup.Close();
    }

    /// <summary>
    /// Base processing runs first. Then keyData, which includes the modifiers, is matched exactly
    /// against the stored shortcuts; this covers report items that sit in no drop-down. The first
    /// match wins, so a duplicate shortcut goes to the earlier registered item.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (base.ProcessCmdKey(ref msg, keyData))
            return true;

        foreach (var (item, _, shortcut) in _menuScreenItems)
        {
            // The tuple keeps the original shortcut even after permissions clear ShortcutKeys, so
            // the Enabled and Available checks are what block disallowed items.
            if (shortcut != Keys.None && shortcut == keyData && item.Enabled && item.Available)
            {
                item.PerformClick();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks access, highlights the sidebar button and shows the dialog modally; the dialog is
    /// disposed when it closes.
    /// </summary>
    private void OpenBillNumbersDialog()
    {
        if (!GuardScreenAccess("BillNumbers")) return;
        SetActive(btnNavBillNumbers);
        using var dlg = new BillNumberSettingsForm();
        ScreenInfoChrome.Attach(dlg, "BillNumbers");
        dlg.ShowDialog(this);
    }

    private async Task OpenSubscriptionDialogAsync()
    {
        if (!GuardScreenAccess("Subscription")) return;
        SetActive(btnNavSubscription);
        await ShowSubscriptionAsync();
    }

    private void OpenHelpDialog()
    {
        if (!GuardScreenAccess("Help")) return;
        SetActive(btnNavHelp);
        using var dlg = new HelpSupportForm();
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Nine screen keys need SuperAdmin whatever PermissionService says; every other key passes
    /// this check. For example, "Hsn" passes for any role, while "InvoiceDesign" passes only for
    /// SuperAdmin.
    /// </summary>
    private bool RoleMayOpen(string screenKey)
    {
        var superAdminOnly = screenKey switch
        {
            "UserManagement" or "TemplateAccess" or "BillingColumns" or "Installations" or "ProductImport"
                or "InvoiceDesign" or "StickerDesign" or "RolePermissions" or "DatabaseSqlConsole" => true,
            _ => false
        };
        return !superAdminOnly || _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Combines the role rule with the cached permission; quiet suppresses the access-denied
    /// message.
    /// </summary>
    private bool GuardScreenAccess(string screenKey, bool quiet = false)
    {
        if (RoleMayOpen(screenKey) && PermissionService.CanShow(screenKey))
            return true;

        if (!quiet)
            MessageBox.Show("You do not have permission to open this screen.", "Access denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Variant used by menu clicks. The role check comes first, so the API is not called when the
    /// role already denies.
    /// </summary>
    private async Task<bool> GuardScreenAccessFromApiAsync(string screenKey, bool quiet = false)
    {
        var allowed = RoleMayOpen(screenKey);
        if (allowed)
            allowed = await PermissionService.CanShowFromApiAsync(screenKey);
        if (allowed)
            return true;

        if (!quiet)
            MessageBox.Show("You do not have permission to open this screen.", "Access denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Borderless, topmost popup outside the taskbar, positioned by hand. ShowWithoutActivation
    /// keeps focus on the main window while it shows, and OnPaint draws a 1-px blue frame.
    /// </summary>
    private sealed class ReportPopupForm : Form
    {
        public ReportPopupForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(18, 36, 72);
            TopMost = true;
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var pen = new Pen(Color.FromArgb(0, 112, 200));
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Shared style for top-level menu items; also used for report category headers.
    /// </summary>
    internal static ToolStripMenuItem MenuTop(string text) => new(text)
    {
        ForeColor = Color.White,
        Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
        Padding = new Padding(10, 4, 10, 4)
    };

    /// <summary>
    /// Creates a bucket the first time a category is seen; items keep their insertion order inside
    /// it.
    /// </summary>
    private void AddReport(string category, ToolStripItem item)
    {
        if (!_reportBuckets.TryGetValue(category, out var bucket))
        {
            bucket = new List<ToolStripItem>();
            _reportBuckets[category] = bucket;
        }

        bucket.Add(item);
    }

    /// <summary>
    /// An explicit display string wins over the formatted shortcut. The click handler awaits the
    /// API permission check before running the action, which for OpenFromMenu is followed by a
    /// cached check. A null parent returns a detached item, and only items with a screen key are
    /// recorded for shortcuts and permissions.
    /// </summary>
    internal ToolStripMenuItem AddMenu(ToolStripMenuItem? parent, string text, Keys shortcut, Action action,
        string? screenKey, string? display = null)
    {
        var mi = new ToolStripMenuItem(text)
        {
            ForeColor = Color.White,
            ShortcutKeys = shortcut,
            ShortcutKeyDisplayString = display ?? (shortcut == Keys.None ? "" : FormatShortcut(shortcut))
        };
        mi.Click += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(screenKey) && !await GuardScreenAccessFromApiAsync(screenKey))
                return;
            action();
        };
        parent?.DropDownItems.Add(mi);
        if (!string.IsNullOrWhiteSpace(screenKey))
            _menuScreenItems.Add((mi, screenKey, shortcut));
        return mi;
    }

    /// <summary>
    /// After opening, the matching sidebar button is highlighted even in menu-bar mode, so
    /// switching styles keeps the highlight in step.
    /// </summary>
    private void OpenFromMenu<T>(Button btn, Func<T> create, string screenKey) where T : Form
    {
        if (!GuardScreenAccess(screenKey)) return;
        OpenModule(create, screenKey);
        SetActive(btn);
    }

    /// <summary>
    /// Click order: the optional role guard (silent), the permission check (with message), open,
    /// then highlight. The screen key is recorded for permission-based visibility.
    /// </summary>
    private void Register<T>(Button btn, Func<T> create, Func<bool>? guard = null, string? screenKey = null) where T : Form
    {
        if (!string.IsNullOrWhiteSpace(screenKey))
            _navScreenKeys[btn] = screenKey;

        btn.Click += (_, _) =>
        {
            if (guard != null && !guard()) return;
            if (!string.IsNullOrWhiteSpace(screenKey) && !GuardScreenAccess(screenKey)) return;
            OpenModule(create, screenKey);
            SetActive(btn);
        };
    }

    /// <summary>
    /// The five admin buttons need SuperAdmin and permission; other recorded buttons need
    /// permission only. Dialog buttons without a recorded key and the header quick-bill button are
    /// set from their own keys. Load calls SetExpandedSection right after, which hides buttons
    /// outside the expanded section again.
    /// </summary>
    private void ApplyScreenPermissionsToNav()
    {
        foreach (var (btn, screenKey) in _navScreenKeys)
        {
            if (btn == btnNavUserMgmt || btn == btnNavInstallations || btn == btnNavRolePermissions || btn == btnNavSqlConsole || btn == btnNavProductImport)
            {
                btn.Visible = _currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase) &&
                              PermissionService.CanShow(screenKey);
                continue;
            }
            btn.Visible = PermissionService.CanShow(screenKey);
        }
        btnNavBillNumbers.Visible = PermissionService.CanShow("BillNumbers");
        btnNavSubscription.Visible = PermissionService.CanShow("Subscription");
        btnNavHelp.Visible = PermissionService.CanShow("Help");
        btnQuickNewBill.Visible = PermissionService.CanShow("Billing");
    }

    /// <summary>
    /// A disallowed item is disabled, hidden and loses its shortcut; the stored shortcut lets a
    /// later call restore it. Headers follow Available, which reports each item's own visibility
    /// setting even though report items have no parent strip.
    /// </summary>
    private void ApplyScreenPermissionsToMenu()
    {
        foreach (var (item, screenKey, shortcut) in _menuScreenItems)
        {
            var allowed = PermissionService.CanShow(screenKey) && RoleMayOpen(screenKey);
            item.Enabled = allowed;
            item.Visible = allowed;
            item.ShortcutKeys = allowed ? shortcut : Keys.None;
        }

        foreach (var (topItem, items) in _reportGroups)
            topItem.Visible = items.Any(i => i.Available);
    }

    /// <summary>
    /// Checks access, highlights the button and shows the quick-add dialog modally with an empty
    /// argument.
    /// </summary>
    private void OpenProductsQuickAddDialog()
    {
        if (!GuardScreenAccess("ProductsQuickAdd")) return;
        SetActive(btnNavProductsQuickAdd);
        using var dlg = new QuickAddProductForm("");
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Closes every MDI child first, swallowing exceptions, so normally one screen is open at a
    /// time. An existing screen can be found only if a child stayed open, such as one that
    /// cancelled its close; it is then maximized and focused. Trade screens share
    /// TradeWorkspaceForm, so they match on Tag equal to the key; others match on type.
    /// </summary>
    private Form? OpenModule<T>(Func<T> create, string? screenKey = null) where T : Form
    {
        if (!string.IsNullOrWhiteSpace(screenKey) && !GuardScreenAccess(screenKey))
            return null;

        foreach (var openChild in MdiChildren.ToArray())
        {
            try { openChild.Close(); }
            catch { /* ignore */ }
        }

        Form? existing = TradeScreenCatalog.IsTrade(screenKey)
            ? MdiChildren.FirstOrDefault(c => Equals(c.Tag, screenKey))
            : MdiChildren.OfType<T>().FirstOrDefault();

        if (existing != null)
        {
            existing.WindowState = FormWindowState.Maximized;
            existing.BringToFront();
            existing.Focus();
            return existing;
        }

        // A new child gets the screen-info chrome, becomes an MDI child and opens maximized.
        var child = create();
        ScreenInfoChrome.Attach(child, screenKey);
        child.MdiParent = this;
        child.WindowState = FormWindowState.Maximized;
        child.Show();
        return child;
    }

    /// <summary>
    /// The dashboard's billing request goes through OpenBillingScreen, so the same access check
    /// applies.
    /// </summary>
    private DashboardForm CreateDashboard() => new(_currentUser) { OpenBillingRequested = OpenBillingScreen };

    /// <summary>
    /// Billing entry used by the header quick-bill button and the dashboard.
    /// </summary>
    public void OpenBillingScreen()
    {
        if (!GuardScreenAccess("Billing")) return;
        OpenModule(() => new BillingForm(_currentUser), "Billing");
        SetActive(btnNavBilling);
    }

    /// <summary>
    /// Expands the section that owns the button, restores the previous highlight, then highlights
    /// the new button in bold.
    /// </summary>
    private void SetActive(Button btn)
    {
        ExpandSectionForButton(btn);

        if (_activeNavButton != null)
        {
            _activeNavButton.BackColor = ClrNormal;
            _activeNavButton.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        }
        _activeNavButton = btn;
        btn.BackColor = ClrActive;
        btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    }

    /// <summary>
    /// The button has no text because PaintQuickNewBillPlus draws the plus; only its position
    /// changes between the rail (10,8) and the full header (144,21).
    /// </summary>
    private void ApplyQuickNewBillStyle(bool collapsed)
    {
        btnQuickNewBill.Text = "";
        btnQuickNewBill.Size = new Size(32, 28);
        btnQuickNewBill.Location = collapsed ? new Point(10, 8) : new Point(144, 21);
        btnQuickNewBill.Invalidate();
    }

    /// <summary>
    /// Draws a centered plus with 7-px arms in the button's text color. On a 32×28 button the
    /// center is (16,14), so the lines span x 9–23 and y 7–21.
    /// </summary>
    private void PaintQuickNewBillPlus(object? sender, PaintEventArgs e)
    {
        if (sender is not Button button) return;

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        var cx = button.ClientSize.Width / 2f;
        var cy = button.ClientSize.Height / 2f;
        const float half = 7f;

        using var plusPen = new Pen(button.ForeColor, 2.5f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };

        e.Graphics.DrawLine(plusPen, cx - half, cy, cx + half, cy);
        e.Graphics.DrawLine(plusPen, cx, cy - half, cx, cy + half);
    }

    /// <summary>
    /// Layout is suspended on form, sidebar and flow panel so all the changes apply in one pass,
    /// and resumed innermost first.
    /// </summary>
    private void ToggleSidebar()
    {
        _sidebarCollapsed = !_sidebarCollapsed;

        SuspendLayout();
        pnlSidebar.SuspendLayout();
        flowNav.SuspendLayout();

        if (_sidebarCollapsed)
        {
            pnlSidebar.Width = CollapsedWidth;
            pnlFooter.Height = 54;
            flowNav.Padding = new Padding(0);

            // In the rail each button shows only its icon, centered, at 11 pt, and is 52 px wide.
            foreach (var (btn, icon, _) in _navItems)
            {
                btn.Text = icon;
                btn.TextAlign = ContentAlignment.MiddleCenter;
                btn.Padding = new Padding(0);
                btn.Size = new Size(CollapsedWidth, NavBtnH);
                btn.Font = btn == _activeNavButton ? new Font("Segoe UI", 11f, FontStyle.Bold) : new Font("Segoe UI", 11f);
            }

            foreach (var lbl in _sectionLabels)
                lbl.Visible = false;
            foreach (var div in _dividers)
                div.Size = new Size(CollapsedWidth, 1);

            // The rail ignores the accordion and shows buttons from every section, except those
            // IsNavButtonShownInCollapsedRail excludes.
            foreach (var buttons in _sectionButtons.Values)
            foreach (var btn in buttons)
                btn.Visible = IsNavButtonShownInCollapsedRail(btn);

            lblAppName.Visible = false;
            lblAppSub.Visible = false;
            btnToggleSidebar.Text = "►";
            btnToggleSidebar.Location = new Point(10, 38);
            btnToggleSidebar.Size = new Size(32, 22);
            ApplyQuickNewBillStyle(collapsed: true);

            lblCurrentUser.Visible = false;
            lblCurrentRole.Visible = false;
            btnExit.Text = "✕";
            btnExit.Location = new Point(6, 7);
            btnExit.Size = new Size(40, 40);
            btnExit.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        }
        else
        {
            pnlSidebar.Width = ExpandedWidth;
            pnlFooter.Height = 98;
            flowNav.Padding = new Padding(0, 4, 0, 0);

            // Restores the "  icon  label" text that MakeNavButton first set.
            foreach (var (btn, icon, label) in _navItems)
            {
                btn.Text = "  " + icon + "  " + label;
                btn.TextAlign = ContentAlignment.MiddleLeft;
                btn.Padding = new Padding(4, 0, 0, 0);
                btn.Size = new Size(NavBtnWidth, NavBtnH);
                btn.Font = btn == _activeNavButton ? new Font("Segoe UI", 9.5f, FontStyle.Bold) : new Font("Segoe UI", 9.5f);
            }

            foreach (var lbl in _sectionLabels)
            {
                lbl.Visible = true;
                lbl.Width = NavBtnWidth;
            }
            foreach (var div in _dividers)
                div.Size = new Size(NavBtnWidth, 1);

            lblAppName.Visible = true;
            lblAppName.Text = "CB";
            lblAppName.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            lblAppName.Location = new Point(12, 10);
            lblAppSub.Visible = true;
            btnToggleSidebar.Text = "◄";
            btnToggleSidebar.Location = new Point(184, 22);
            btnToggleSidebar.Size = new Size(32, 26);
            ApplyQuickNewBillStyle(collapsed: false);

            lblCurrentUser.Visible = true;
            lblCurrentRole.Visible = true;
            lblCurrentUser.Size = new Size(214, 20);
            lblCurrentRole.Size = new Size(214, 16);
            btnExit.Text = "Sign Out";
            btnExit.Location = new Point(10, 54);
            btnExit.Size = new Size(214, 34);
            btnExit.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            // Reapplies the accordion, which also refilters buttons by permission after the rail
            // showed them.
            if (_expandedSection != null)
                SetExpandedSection(_expandedSection);
        }

        // The active button's highlight color is re-applied after both branches.
        if (_activeNavButton != null)
            _activeNavButton.BackColor = ClrActive;

        flowNav.ResumeLayout(performLayout: true);
        pnlSidebar.ResumeLayout(performLayout: true);
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Inserts the Purchase, Accounts and Trade sections (label, buttons, divider) in front of the
    /// SYSTEM label, appending at the end if it is missing. An insertion index that keeps
    /// increasing preserves order. For example, if SYSTEM sits at index 24, PURCHASE takes 24, its
    /// first button 25, and SYSTEM moves down.
    /// </summary>
    private void AddTradeNavigation()
    {
        var insertAt = flowNav.Controls.IndexOf(lblSecSystem);
        if (insertAt < 0) insertAt = flowNav.Controls.Count;

        void Insert(Control control)
        {
            flowNav.Controls.Add(control);
            flowNav.Controls.SetChildIndex(control, insertAt);
            insertAt++;
        }

        foreach (var group in new[] { "Purchase", "Accounts", "Trade" })
        {
            Insert(MakeSectionLabel(group.ToUpperInvariant()));
            var buttons = new List<Button>();
            foreach (var def in TradeScreenCatalog.Entries.Where(e => e.Group == group))
                buttons.Add(InsertTradeButton(def, Insert));
            // MakeSectionLabel appends to _sectionLabels, so the last entry is the label just
            // inserted for this group.
            _tradeSections.Add((_sectionLabels[^1], buttons));
            Insert(MakeDivider());
        }

        // Catalog report buttons go directly after Day closing, ahead of that section's divider.
        var reportInsert = flowNav.Controls.IndexOf(btnNavDayClosing);
        if (reportInsert < 0) reportInsert = flowNav.Controls.Count;
        else reportInsert++;

        void InsertReport(Control control)
        {
            flowNav.Controls.Add(control);
            flowNav.Controls.SetChildIndex(control, reportInsert);
            reportInsert++;
        }

        foreach (var def in TradeScreenCatalog.Entries.Where(e => e.Group == "Reports"))
        {
            var btn = InsertTradeButton(def, InsertReport);
            _reportButtons.Add(btn);
        }
    }

    /// <summary>
    /// Registers the key in both the catalog and screen-key maps. The click handler opens a
    /// TradeWorkspaceForm for the key, which OpenModule reuses by Tag.
    /// </summary>
    private Button InsertTradeButton(TradeScreenDef def, Action<Control> insert)
    {
        var key = def.Key;
        var btn = MakeNavButton("■", def.Title);
        _tradeButtons[key] = btn;
        _navScreenKeys[btn] = key;
        btn.Click += (_, _) =>
        {
            if (!GuardScreenAccess(key)) return;
            OpenModule(() => new TradeWorkspaceForm(key), key);
            SetActive(btn);
        };
        insert(btn);
        return btn;
    }

    /// <summary>
    /// Must run after AddTradeNavigation because the Reports section includes the catalog report
    /// buttons and the trade sections are mapped at the end. Non-SuperAdmin users get a SYSTEM
    /// section without the admin buttons, so the accordion never shows them. SALES starts expanded.
    /// </summary>
    private void SetupAccordionMenu()
    {
        _sectionButtons.Clear();
        _buttonToSection.Clear();

        MapButtonsToSection(lblSecHome, btnNavDashboard);
        MapButtonsToSection(lblSecMasters,
            btnNavCustomers, btnNavCategories, btnNavProducts, btnNavProductsQuickAdd,
            btnNavPaymentModes, btnNavUnits, btnNavHsn, btnNavMyProfile, btnNavSignature);
        MapButtonsToSection(lblSecBilling, btnNavBilling, btnNavBillReports);
        MapButtonsToSection(lblSecReports,
            new[] { btnNavStockAvail, btnNavRewardPoints, btnNavMilkCoupons, btnNavDayClosing }.Concat(_reportButtons).ToArray());
        if (_currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
            MapButtonsToSection(lblSecSystem, btnNavSettings, btnNavBillNumbers, btnNavDatabase, btnNavShortcuts, btnNavSubscription, btnNavHelp,
                btnNavUserMgmt, btnNavInstallations, btnNavRolePermissions, btnNavSqlConsole, btnNavProductImport);
        else
            MapButtonsToSection(lblSecSystem, btnNavSettings, btnNavBillNumbers, btnNavDatabase, btnNavShortcuts, btnNavSubscription, btnNavHelp);
        foreach (var (label, buttons) in _tradeSections)
            MapButtonsToSection(label, buttons.ToArray());

        SetExpandedSection(lblSecBilling);
    }

    /// <summary>
    /// The label's click expands its section, except while the sidebar is collapsed.
    /// </summary>
    private void MapButtonsToSection(Label label, params Button[] buttons)
    {
        _sectionButtons[label] = buttons.ToList();
        foreach (var button in buttons)
            _buttonToSection[button] = label;

        label.Cursor = Cursors.Hand;
        label.Click += (_, _) =>
        {
            if (_sidebarCollapsed) return;
            SetExpandedSection(label);
        };
    }

    /// <summary>
    /// Exactly one section is expanded. Each label's arrow prefix is swapped, so "SALES" becomes "▼
    /// SALES" and later "▶ SALES". Buttons show only in the expanded section and when permitted; a
    /// button with no recorded key counts as permitted.
    /// </summary>
    private void SetExpandedSection(Label sectionLabel)
    {
        _expandedSection = sectionLabel;
        foreach (var pair in _sectionButtons)
        {
            var expanded = pair.Key == sectionLabel;
            pair.Key.Text = expanded ? "▼ " + TrimSectionTitle(pair.Key.Text) : "▶ " + TrimSectionTitle(pair.Key.Text);

            if (_sidebarCollapsed)
                continue;

            foreach (var btn in pair.Value)
            {
                bool allowed = !_navScreenKeys.TryGetValue(btn, out var sk) || PermissionService.CanShow(sk);
                btn.Visible = expanded && allowed;
            }
        }
    }

    /// <summary>
    /// The collapsed rail leaves out the admin buttons for non-SuperAdmin users and the Dashboard
    /// button when the dashboard setting is off.
    /// </summary>
    private bool IsNavButtonShownInCollapsedRail(Button b)
    {
        if ((b == btnNavUserMgmt || b == btnNavInstallations || b == btnNavRolePermissions || b == btnNavSqlConsole || b == btnNavProductImport) &&
            !_currentUser.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
            return false;
        if (b == btnNavDashboard && !_dashboardNavVisible)
            return false;
        return true;
    }

    /// <summary>
    /// A button missing from the map, such as an admin button for other roles, leaves the expanded
    /// section unchanged.
    /// </summary>
    private void ExpandSectionForButton(Button button)
    {
        if (_buttonToSection.TryGetValue(button, out var section))
            SetExpandedSection(section);
    }

    /// <summary>
    /// Both arrows are single characters, so the prefix is exactly two characters.
    /// </summary>
    private static string TrimSectionTitle(string text) =>
        text.StartsWith("▼ ") || text.StartsWith("▶ ") ? text[2..] : text;

    /// <summary>
    /// Builds the message from the license check's text, start and end dates in dd-MM-yyyy, and the
    /// remaining days. A negative count reads as expired: -3 gives "Expired 3 day(s) ago.", while 0
    /// gives "Days remaining: 0 day(s).". The icon is a warning when the license is not valid.
    /// </summary>
    private async Task ShowSubscriptionAsync()
    {
        var (isValid, message, daysRemaining) = await AppServices.LicenseService.ValidateLicenseAsync();
        var license = await AppServices.LicenseService.GetCurrentLicenseAsync();
        var text = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(message))
            text.AppendLine(message);
        if (license is not null)
        {
            text.AppendLine($"Start date: {license.ValidFromDate:dd-MM-yyyy}");
            text.AppendLine($"End date: {license.ValidToDate:dd-MM-yyyy}");
        }
        if (daysRemaining.HasValue)
            text.AppendLine(daysRemaining.Value >= 0 ? $"Days remaining: {daysRemaining.Value} day(s)." : $"Expired {-daysRemaining.Value} day(s) ago.");
        MessageBox.Show(text.ToString(), "Subscription", MessageBoxButtons.OK,
            isValid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The day-closing dialog runs in sign-out mode and can cancel the sign-out. An unsaved closing
    /// asks for confirmation, with No as the default, before the final confirmation. Then the
    /// portal session and permission cache are cleared, the flag is set and the form closes, and
    /// its FormClosed handler stops the backup scheduler.
    /// </summary>
    private async Task RequestSignOutAsync()
    {
        using var closing = new DayClosingForm(_currentUser, true);
        closing.ShowDialog(this);
        if (closing.SkipSignOut)
            return;
        if (!closing.SavedSuccessfully &&
            MessageBox.Show("Day closing was not saved.\n\nSign out anyway?", "Sign Out", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        if (MessageBox.Show("Sign out now?", "Sign Out", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        await AppServices.AuthService.ClearPortalSessionAsync();
        PermissionService.Clear();
        RequestedSignOut = true;
        Close();
    }

    private static void StyleMenuDropDowns(MenuStrip strip)
    {
        foreach (ToolStripItem item in strip.Items)
        {
            if (item is ToolStripMenuItem mi)
                StyleMenuItem(mi);
        }
    }

    /// <summary>
    /// Recurses into nested drop-downs; separators get only the text color.
    /// </summary>
    private static void StyleMenuItem(ToolStripMenuItem mi)
    {
        mi.DropDown.BackColor = Color.FromArgb(18, 36, 72);
        mi.DropDown.ForeColor = Color.White;
        foreach (ToolStripItem child in mi.DropDownItems)
        {
            child.ForeColor = Color.White;
            if (child is ToolStripMenuItem sub)
            {
                sub.BackColor = Color.FromArgb(18, 36, 72);
                if (sub.HasDropDownItems)
                    StyleMenuItem(sub);
            }
        }
    }

    /// <summary>
    /// Converts the key combination to text, replaces "Control" with "Ctrl" and ", " with "+", and
    /// removes remaining spaces; it falls back to Keys.ToString() when the converter returns null.
    /// </summary>
    private static string FormatShortcut(Keys keys) =>
        TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(keys)?
            .Replace("Control", "Ctrl")
            .Replace(", ", "+")
            .Replace(" ", "") ?? keys.ToString();

    /// <summary>
    /// Maps "Sales" to Billing and "BillReports" to BillList; a null or unknown setting opens the
    /// Dashboard. If the chosen screen is denied, it tries Dashboard, then Billing, and opens
    /// nothing if both are denied. This runs after ApplyNavigationSettingsAsync, so the dashboard
    /// button's final visibility also needs permission.
    /// </summary>
    private async Task OpenHomeScreenAsync()
    {
        var home = (await AppServices.AppSettingsRepository.GetValueAsync("HomeScreen"))?.Trim();
        var opened = home switch
        {
            "Billing" or "Sales" => TryOpenHome("Billing", () => new BillingForm(_currentUser), btnNavBilling),
            "Customers" => TryOpenHome("Customers", () => new CustomerForm(), btnNavCustomers),
            "Products" => TryOpenHome("Products", () => new ProductForm(), btnNavProducts),
            "BillReports" or "BillList" => TryOpenHome("BillList", () => new BillReportForm(_currentUser), btnNavBillReports),
            _ => TryOpenHome("Dashboard", CreateDashboard, btnNavDashboard)
        };

        if (!opened)
        {
            if (!TryOpenHome("Dashboard", CreateDashboard, btnNavDashboard))
                TryOpenHome("Billing", () => new BillingForm(_currentUser), btnNavBilling);
        }

        var showDash = await AppServices.AppSettingsRepository.GetValueAsync("ShowDashboard") != "0";
        _dashboardNavVisible = showDash;
        var dashAllowed = PermissionService.CanShow("Dashboard");
        btnNavDashboard.Visible = showDash && dashAllowed;
        lblSecHome.Visible = btnNavDashboard.Visible;
    }

    /// <summary>
    /// Checks permission without a message so the home-screen fallbacks can try the next choice; on
    /// success it opens and highlights.
    /// </summary>
    private bool TryOpenHome<T>(string screenKey, Func<T> create, Button btn) where T : Form
    {
        if (!PermissionService.CanShow(screenKey))
            return false;

        OpenModule(create, screenKey);
        SetActive(btn);
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Every section label is recorded so collapse and expand can hide or resize it.
    /// </summary>
    private Label MakeSectionLabel(string text)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = false,
            Size = new Size(NavBtnWidth, NavSecH),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
            ForeColor = ClrSectionText,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            BackColor = ClrSidebar,
            Margin = new Padding(0, 4, 0, 0)
        };
        _sectionLabels.Add(label);
        return label;
    }

    /// <summary>
    /// Every button is recorded with its icon and label; ToggleSidebar rebuilds the same "  icon
    /// label" text format.
    /// </summary>
    private Button MakeNavButton(string icon, string label)
    {
        var btn = new Button
        {
            Text = "  " + icon + "  " + label,
            AutoSize = false,
            Size = new Size(NavBtnWidth, NavBtnH),
            FlatStyle = FlatStyle.Flat,
            BackColor = ClrSidebar,
            ForeColor = ClrNavText,
            Font = new Font("Segoe UI", 9.5f),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand,
            Padding = new Padding(4, 0, 0, 0),
            Margin = new Padding(0)
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = ClrHover;
        btn.FlatAppearance.MouseDownBackColor = ClrActiveNav;
        _navItems.Add((btn, icon, label));
        return btn;
    }

    /// <summary>
    /// Every divider is recorded so the sidebar can resize it between 52 and 208 px.
    /// </summary>
    private Panel MakeDivider()
    {
        var divider = new Panel
        {
            Size = new Size(NavBtnWidth, 1),
            BackColor = ClrDivider,
            Margin = new Padding(0, 2, 0, 1)
        };
        _dividers.Add(divider);
        return divider;
    }

    /// <summary>
    /// Builds all controls in code; the order of flowNav children is the sidebar order that
    /// AddTradeNavigation later splices into. Docked controls are laid out in reverse of the order
    /// they were added, so the sidebar's header and footer claim their edges before flowNav fills
    /// the rest. The menu strip, added after the sidebar, spans the top above it. The backup
    /// progress bar sits directly under the BackUp button.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1280, 800);
        IsMdiContainer = true;
        StartPosition = FormStartPosition.WindowsDefaultBounds;
        WindowState = FormWindowState.Maximized;
        Text = "CB Smart POS";
        BackColor = Color.FromArgb(230, 234, 240);

        pnlSidebar = new Panel { Dock = DockStyle.Left, Width = ExpandedWidth, BackColor = ClrSidebar };

        pnlHeader = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = ClrHeaderBg };
        lblAppName = new Label
        {
            Text = "CB",
            AutoSize = false,
            Location = new Point(12, 10),
            Size = new Size(158, 26),
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Color.White
        };
        lblAppSub = new Label
        {
            Text = "Smart POS",
            AutoSize = false,
            Location = new Point(12, 36),
            Size = new Size(158, 18),
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(130, 175, 230)
        };
        btnToggleSidebar = new Button
        {
            Text = "◄",
            Location = new Point(184, 22),
            Size = new Size(32, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 55, 105),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter
        };
        btnToggleSidebar.FlatAppearance.BorderSize = 0;
        btnToggleSidebar.FlatAppearance.MouseOverBackColor = ClrHover;
        btnQuickNewBill = new Button
        {
            Text = "",
            Location = new Point(144, 21),
            Size = new Size(32, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(22, 163, 74),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        btnQuickNewBill.FlatAppearance.BorderSize = 0;
        btnQuickNewBill.FlatAppearance.MouseOverBackColor = Color.FromArgb(21, 128, 61);
        btnQuickNewBill.FlatAppearance.MouseDownBackColor = Color.FromArgb(20, 110, 52);
        btnQuickNewBill.Paint += PaintQuickNewBillPlus;
        pnlHeader.Controls.Add(btnQuickNewBill);
        pnlHeader.Controls.Add(btnToggleSidebar);
        pnlHeader.Controls.Add(lblAppSub);
        pnlHeader.Controls.Add(lblAppName);

        pnlFooter = new Panel { Dock = DockStyle.Bottom, Height = 98, BackColor = ClrHeaderBg };
        lblCurrentUser = new Label
        {
            AutoSize = false,
            Location = new Point(10, 10),
            Size = new Size(214, 20),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(180, 210, 240),
            Text = "User"
        };
        lblCurrentRole = new Label
        {
            AutoSize = false,
            Location = new Point(10, 30),
            Size = new Size(214, 16),
            Font = new Font("Segoe UI", 8f),
            ForeColor = Color.FromArgb(95, 130, 175),
            Text = ""
        };
        btnExit = new Button
        {
            Text = "Sign Out",
            Location = new Point(10, 54),
            Size = new Size(214, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(180, 45, 45),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnExit.FlatAppearance.BorderSize = 0;
        pnlFooter.Controls.Add(btnExit);
        pnlFooter.Controls.Add(lblCurrentRole);
        pnlFooter.Controls.Add(lblCurrentUser);

        flowNav = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = ClrSidebar,
            Padding = new Padding(0, 4, 0, 0)
        };

        lblSecHome = MakeSectionLabel("HOME");
        btnNavDashboard = MakeNavButton("🏠", "Dashboard");
        flowNav.Controls.Add(lblSecHome);
        flowNav.Controls.Add(btnNavDashboard);
        flowNav.Controls.Add(MakeDivider());

        lblSecMasters = MakeSectionLabel("MASTERS");
        btnNavCustomers = MakeNavButton("👥", "Customers");
        btnNavCategories = MakeNavButton("🏷", "Categories");
        btnNavProducts = MakeNavButton("📦", "Products");
        btnNavProductsQuickAdd = MakeNavButton("⚡", "Products (Quick Add)");
        btnNavPaymentModes = MakeNavButton("💳", "Payment modes");
        btnNavUnits = MakeNavButton("⚖", "UOM");
        btnNavHsn = MakeNavButton("📋", "HSN %");
        btnNavBarcodeGen = MakeNavButton("🏷", "Barcode");
        btnNavMyProfile = MakeNavButton("👤", "My Profile");
        btnNavSignature = MakeNavButton("✏", "Signature");
        flowNav.Controls.Add(lblSecMasters);
        flowNav.Controls.Add(btnNavCustomers);
        flowNav.Controls.Add(btnNavCategories);
        flowNav.Controls.Add(btnNavProducts);
        flowNav.Controls.Add(btnNavProductsQuickAdd);
        flowNav.Controls.Add(btnNavPaymentModes);
        flowNav.Controls.Add(btnNavUnits);
        flowNav.Controls.Add(btnNavHsn);
        flowNav.Controls.Add(btnNavBarcodeGen);
        flowNav.Controls.Add(btnNavMyProfile);
        flowNav.Controls.Add(btnNavSignature);
        flowNav.Controls.Add(MakeDivider());

        lblSecBilling = MakeSectionLabel("SALES");
        btnNavBilling = MakeNavButton("🧾", "New Bill");
        btnNavBillReports = MakeNavButton("📊", "Bill List");
        flowNav.Controls.Add(lblSecBilling);
        flowNav.Controls.Add(btnNavBilling);
        flowNav.Controls.Add(btnNavBillReports);
        flowNav.Controls.Add(MakeDivider());

        lblSecBillReports = MakeSectionLabel("BILL LIST");
        lblSecReports = MakeSectionLabel("REPORTS & ANALYTICS");
        btnNavStockAvail = MakeNavButton("🔍", "Stock check");
        btnNavRewardPoints = MakeNavButton("⭐", "Reward Points");
        btnNavMilkCoupons = MakeNavButton("🧨", "Coupons");
        btnNavDayClosing = MakeNavButton("📊", "Day closing");
        flowNav.Controls.Add(lblSecReports);
        flowNav.Controls.Add(btnNavStockAvail);
        flowNav.Controls.Add(btnNavRewardPoints);
        flowNav.Controls.Add(btnNavMilkCoupons);
        flowNav.Controls.Add(btnNavDayClosing);
        flowNav.Controls.Add(MakeDivider());

        lblSecSystem = MakeSectionLabel("SYSTEM");
        btnNavSettings = MakeNavButton("⚙", "Settings");
        btnNavBillNumbers = MakeNavButton("📝", "Bill numbers");
        btnNavDatabase = MakeNavButton("💾", "BackUp");
        btnNavShortcuts = MakeNavButton("⌨", "Shortcuts");
        btnNavSubscription = MakeNavButton("📋", "Subscription");
        btnNavHelp = MakeNavButton("❓", "Help");
        btnNavUserMgmt = MakeNavButton("🔐", "User Management");
        btnNavInstallations = MakeNavButton("🏢", "Businesses");
        btnNavRolePermissions = MakeNavButton("🔑", "Roles & Screens");
        btnNavSqlConsole = MakeNavButton("⌨", "SQL Console");
        btnNavProductImport = MakeNavButton("📥", "Import products");
        flowNav.Controls.Add(lblSecSystem);
        flowNav.Controls.Add(btnNavSettings);
        flowNav.Controls.Add(btnNavBillNumbers);
        flowNav.Controls.Add(btnNavDatabase);
        prgBackupBusy = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 28,
            Height = 6,
            Width = NavBtnWidth,
            Visible = false,
            Margin = new Padding(0, 0, 0, 2)
        };
        flowNav.Controls.Add(prgBackupBusy);
        flowNav.Controls.Add(btnNavShortcuts);
        flowNav.Controls.Add(btnNavSubscription);
        flowNav.Controls.Add(btnNavHelp);
        flowNav.Controls.Add(btnNavUserMgmt);
        flowNav.Controls.Add(btnNavInstallations);
        flowNav.Controls.Add(btnNavRolePermissions);
        flowNav.Controls.Add(btnNavSqlConsole);
        flowNav.Controls.Add(btnNavProductImport);

        pnlSidebar.Controls.Add(flowNav);
        pnlSidebar.Controls.Add(pnlFooter);
        pnlSidebar.Controls.Add(pnlHeader);

        menuStripMain = new MenuStrip
        {
            Dock = DockStyle.Top,
            Visible = false,
            AllowMerge = false,
            Font = new Font("Segoe UI", 9.5f),
            BackColor = ClrHeaderBg,
            ForeColor = Color.White,
            ImageScalingSize = new Size(16, 16),
            Padding = new Padding(6, 2, 0, 2),
            GripStyle = ToolStripGripStyle.Hidden
        };
        menuStripMain.Renderer = new AppMenuBarRenderer();

        Controls.Add(pnlSidebar);
        Controls.Add(menuStripMain);
        MainMenuStrip = menuStripMain;
        ResumeLayout(false);
        PerformLayout();
    }
}
