/*
 * Adds one "i" button to a full screen and opens a help window describing that screen when it is
 * clicked. Attach skips the excluded forms and removes extra info buttons. It returns if an info
 * button is already there; otherwise it picks a key (the one passed in, or one from the form's
 * type), resolves the help text, and pins a new button to the top right of a header panel or of
 * the form itself. Resolve tries the trade screen catalog first, then the Pages table, then
 * generic wording built from the form's caption. Any button whose Tag is the string "info" counts
 * as an info button, wherever it sits in the control tree.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>
/// One top-right "i" info button on every full screen. Catalogued trade screens use TradeScreenHelp.
/// Everything else (banking, partners, gifts, reports, masters…) gets plain wording below.
/// </summary>
public static class ScreenInfoChrome
{
    /// <summary>
    /// Lets KeyFor choose the key from the form's runtime type.
    /// </summary>
    public static void Attach(Form form)
    {
        Attach(form, screenKey: null);
    }

    public static void Attach(Form form, string? screenKey)
    {
        // Disposed forms and the forms listed in Skip get no button.
        if (form.IsDisposed || Skip(form))
            return;

        // Removing duplicates comes before the existence check. A form that already has one or
        // more tagged buttons ends up with exactly one and returns on the next line. So calling
        // Attach again on the same form never adds a second button.
        KeepSingleInfoButton(form);
        if (ContainsInfo(form))
            return;

        // A non-blank screenKey wins over the type-based key, and a whitespace-only key counts as
        // missing. The key can still be null for an unmapped form, which Resolve handles with
        // generic wording.
        var key = string.IsNullOrWhiteSpace(screenKey) ? KeyFor(form) : screenKey;
        // The page is resolved once, here. The click handler captures this value, so a caption set
        // on the form after Attach does not change the title in the help window.
        var page = Resolve(form, key);

        var button = new Button
        {
            Text = "i",
            Tag = "info"
        };
        TradeChrome.StyleInfo(button);
        // The "info" Tag set above is what FindInfoButtons matches, so this button stops a later
        // Attach from adding another.
        button.Click += (_, _) => TradeScreenInfoForm.Show(form, page.Title, page.Place, page.What, page.Used);

        // Only direct children of the form are searched. The first top-docked panel at least 48
        // pixels tall hosts the button; otherwise the form does. For example, a 40-pixel header
        // panel is passed over and the button lands on the form.
        var host = form.Controls
            .OfType<Panel>()
            .FirstOrDefault(p => p.Dock == DockStyle.Top && p.Height >= 48) as Control ?? form;

        host.Controls.Add(button);
        // Sizes at attach time may not be final, so the button is placed again once the form is
        // shown and on every host resize. These handlers are never detached, which is why Place
        // checks for disposal.
        form.Shown += (_, _) => Place(button, host);
        host.Resize += (_, _) => Place(button, host);
        Place(button, host);
    }

    /// <summary>
    /// Opens the help without a button and always uses the type-based key. A screenKey given to
    /// Attach is not used here, and Skip is not consulted.
    /// </summary>
    public static void Show(Form form)
    {
        var page = Resolve(form, KeyFor(form));
        TradeScreenInfoForm.Show(form, page.Title, page.Place, page.What, page.Used);
    }

    /// <summary>
    /// Splash, login, main window, progress and detail dialogs, and the help window itself are left
    /// without a button.
    /// </summary>
    private static bool Skip(Form form) =>
        form is TradeScreenInfoForm
                or BillingApp.Forms.DashboardDetailForm
                or BackupProgressForm
                or LoginForm
                or SplashForm
                or MainForm
                or BusinessRegistrationForm;

    /// <summary>
    /// Searches the whole control tree, not just direct children.
    /// </summary>
    private static bool ContainsInfo(Control root) =>
        FindInfoButtons(root).Any();

    /// <summary>One "i" per screen. Two could end up on top of each other and look doubled.</summary>
    private static void KeepSingleInfoButton(Form form)
    {
        // The matches are copied into a list first, so removing buttons does not change a sequence
        // that is still being enumerated.
        var all = FindInfoButtons(form).ToList();
        if (all.Count <= 1)
            return;
        // A button inside a FlowLayoutPanel is preferred; otherwise the first one in depth-first
        // order is kept. For example, with three tagged buttons where only the second sits in a
        // flow panel, the first and third are removed and disposed.
        var keep = all.FirstOrDefault(b => b.Parent is FlowLayoutPanel) ?? all[0];
        foreach (var b in all)
        {
            if (ReferenceEquals(b, keep))
                continue;
            b.Parent?.Controls.Remove(b);
            b.Dispose();
        }
    }

    /// <summary>
    /// Recursive depth-first walk: each child is tested before its own children are searched.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Button> FindInfoButtons(Control root)
    {
        foreach (Control child in root.Controls)
        {
            // object.Equals compares a string Tag by value, so any Tag equal to "info" matches,
            // while a non-string Tag never does.
            if (child is Button b && Equals(b.Tag, "info"))
                yield return b;
            foreach (var nested in FindInfoButtons(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Patterns are tested from top to bottom, so a type derived from a listed form gets that
    /// form's key. A null result skips the catalog and the Pages table.
    /// </summary>
    private static string? KeyFor(Form form) => form switch
    {
        DashboardForm => "Dashboard",
        BillingForm => "Billing",
        BillReportForm => "BillList",
        CustomerForm => "Customers",
        CategoryForm => "Categories",
        ProductForm => "Products",
        QuickAddProductForm => "ProductsQuickAdd",
        PaymentModeForm => "PaymentModes",
        UnitsForm => "Units",
        HsnForm => "Hsn",
        MyProfileForm => "MyProfile",
        SignatureForm => "Signature",
        StockAvailabilityForm => "StockCheck",
        RewardPointsForm => "RewardPoints",
        MilkCouponReportForm => "Coupons",
        DayClosingReportForm or DayClosingForm => "DayClosing",
        SettingsForm => "Settings",
        BillDesignsForm => "InvoiceDesign",
        StickerTemplatesForm => "StickerDesign",
        TemplateAccessForm => "TemplateAccess",
        BillingColumnsForm => "BillingColumns",
        BillNumberSettingsForm => "BillNumbers",
        DatabaseForm => "Database",
        ShortcutsForm => "Shortcuts",
        HelpSupportForm => "Help",
        UserManagementForm => "UserManagement",
        InstallationAdminForm => "Installations",
        RolePermissionForm => "RolePermissions",
        DatabaseSqlConsoleForm => "DatabaseSqlConsole",
        ProductImportForm => "ProductImport",
        CustomerEditForm => "CustomerEdit",
        ProductEditForm => "ProductEdit",
        MilkCouponIssueForm => "CouponIssue",
        MilkCouponDeliveryForm => "CouponDelivery",
        MilkCouponTypeForm => "CouponType",
        _ => null
    };

    /// <summary>Plain wording for screens that do not have a TradeScreen catalog entry.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Page> Pages = new()
    {
        ["Dashboard"] = new("Dashboard", "Home",
            "Shows today's sales, profit, dues, stock value, low stock, items expiring in 30 days, and the products that sold the most this month.",
            "The figures are read from bills, products, customers, and batches. Click a card or a chart to open the full list. This screen does not change bills or stock."),
        ["Billing"] = new("Billing", "Sales",
            "Makes a bill. Pick the customer, add products, set the discount and the payment, then save.",
            "Saving reduces stock for products that track quantity. A credit bill increases the customer's amount due. Bill list, dashboard, day closing, GST reports, and stock reports read these bills."),
        ["BillList"] = new("Bill list", "Sales",
            "Finds bills by date, customer, payment mode, or bill number. You can open, print, or share a bill from here.",
            "The rows are the bills saved on the billing screen. Reprinting does not change stock. An edited bill stays here, and the new bill is the one used for sales totals."),
        ["Customers"] = new("Customers", "Masters",
            "Keeps each customer's name, phone, and amount due.",
            "Billing picks the customer from this list. A credit bill, a customer receipt, and a sales return change the amount due shown here. Customer wise sales and the customer ledger read the same customers."),
        ["Categories"] = new("Categories", "Masters",
            "Keeps the groups you put products into.",
            "The product screen stores one category on each product. Category sales report groups bill lines by that category."),
        ["Products"] = new("Products", "Masters",
            "Keeps each item's name, price, stock, tax, and expiry.",
            "Billing sells from this list and reduces tracked stock. Purchase bill and stock adjustment change the same stock. Stock, expiry, and sales reports read these products."),
        ["ProductsQuickAdd"] = new("Quick add product", "Masters",
            "Adds a product with the main fields when you do not want to open the full product screen.",
            "The new product is saved in the product list. Billing can sell it, and purchase and stock screens use the same record."),
        ["PaymentModes"] = new("Payment modes", "Masters",
            "Keeps the ways a customer can pay, such as cash, card, and UPI.",
            "Billing asks for one of these modes on each bill. Payment collection and day closing group the bills by this name."),
        ["Units"] = new("Units", "Masters",
            "Keeps units such as piece, kg, and litre.",
            "The product screen stores a unit on each product. Bills and barcodes show that unit."),
        ["Hsn"] = new("HSN", "Masters",
            "Keeps HSN codes and the tax rates you use.",
            "A product stores an HSN code. GST sales summary, GSTR-1, and the sales register read the tax saved on each bill line."),
        ["MyProfile"] = new("My profile", "System",
            "Stores the shop name, address, phone, GSTIN, bank details, logo, and QR code.",
            "Bills and receipts print these details. The main window title uses the shop name saved here."),
        ["Signature"] = new("Signature", "System",
            "Stores the signature picture printed on the bill.",
            "Bill print uses this picture. It does not change sales or stock."),
        ["StockCheck"] = new("Stock check", "Reports",
            "Shows how much stock a product has.",
            "The quantity comes from the product. Purchase, billing, sales return, purchase return, and stock adjustment are what change it. This screen only reads it."),
        ["RewardPoints"] = new("Reward points", "Reports",
            "Shows reward points earned and redeemed for customers.",
            "Billing adds and redeems points when reward points are turned on in settings. This screen reads those points."),
        ["Coupons"] = new("Coupons", "Reports",
            "Shows milk coupons and the bills linked to them.",
            "Coupons are issued and delivered from the coupon screens. This report reads those records. It does not change stock."),
        ["DayClosing"] = new("Day closing", "Reports",
            "Shows the day's sales split by cash, card, UPI, and credit, and saves the closing.",
            "The totals come from bills saved that day. Shift close is a separate cash count. Signing out can ask for this closing before you leave."),
        ["Settings"] = new("Settings", "System",
            "Holds the shop options for billing, printing, the home screen, language, and backup.",
            "Billing, the bill list, and the main menu read these options. Changing a setting here changes how those screens behave."),
        ["InvoiceDesign"] = new("Invoice design", "System",
            "Designs how the printed invoice looks: paper, colours, columns, totals, and extra text. Super Admin only.",
            "The design is stored on the Orbitline server. Template access assigns it to a business. That business then prints this design. The billing screen itself is unchanged."),
        ["StickerDesign"] = new("Sticker design", "System",
            "Designs the product sticker: size, shop and product text, barcode, and price. Super Admin only.",
            "The template is stored on the Orbitline server. Template access assigns it to a business. The product screen prints the sticker assigned to that business."),
        ["TemplateAccess"] = new("Template access", "System",
            "Chooses which invoice design and sticker templates each business may use. Super Admin only.",
            "The choice is stored on the Orbitline server. Billing prints the assigned invoice. The product sticker screen prints the assigned sticker."),
        ["BillingColumns"] = new("Billing columns", "System",
            "Super Admin keeps the extra column names that a bill can use.",
            "On the billing screen, Add column shows this list so the user can put a column on the grid. Invoice design lists the same columns so they can be printed."),
        ["BillNumbers"] = new("Bill numbers", "System",
            "Sets the next sales bill, sales return, and cancel note numbers, and whether a cancel / full return frees that sales bill number for reuse.",
            "New bills use the sales sequence (or a reused cancelled/returned number when that option is on). Bill List → Return / Cancel use the return and cancel sequences. Partial return never reuses the sales bill number."),
        ["Database"] = new("Database", "System",
            "Backs up the shop database and restores a backup.",
            "The backup is a copy of the shop data, including bills, products, and customers. Restore replaces the current shop data with that copy."),
        ["Shortcuts"] = new("Shortcuts", "System",
            "Lists the keyboard shortcuts for billing, the menu, and the buttons on the newer screens.",
            "The keys work on those screens. This list does not change any data."),
        ["Help"] = new("Help", "System",
            "Shows how to reach support.",
            "This screen does not change bills, stock, or settings."),
        ["UserManagement"] = new("Users", "System",
            "Approves people who registered on the portal, and turns a login on or off.",
            "The users are stored on the Orbitline portal. Approving a user lets that person sign in. It does not change shop stock."),
        ["Installations"] = new("Installations", "System",
            "Shows the businesses and licenses on the portal.",
            "These records decide which shop a login belongs to. They are stored on the Orbitline portal, not in the shop stock."),
        ["RolePermissions"] = new("Roles and screens", "System",
            "Chooses which screens a role can open, read, and change.",
            "The menu hides a screen when this role is not allowed to see it. The choice is stored on the Orbitline portal. Sign in again after a change."),
        ["DatabaseSqlConsole"] = new("SQL console", "System",
            "Runs SQL on the shop database.",
            "A statement run here changes the shop data directly. Bills, products, and customers all live in this database."),
        ["ProductImport"] = new("Product import", "System",
            "Brings products in from a file.",
            "Imported rows are saved in the product list. Billing and stock then use those products."),
        ["CustomerEdit"] = new("Customer", "Masters",
            "Edits one customer's name, phone, and amount due.",
            "The customer list and billing use the saved details. The amount due is also changed by credit bills, receipts, and sales returns."),
        ["ProductEdit"] = new("Product", "Masters",
            "Edits one product's name, prices, stock, tax, and expiry.",
            "Billing, purchase, barcodes, and the stock reports use the saved product."),
        ["CouponIssue"] = new("Issue coupons", "Sales",
            "Issues milk coupons to a customer.",
            "The coupon report lists what you issue here. Billing can use a coupon when the coupon option is turned on."),
        ["CouponDelivery"] = new("Coupon delivery", "Sales",
            "Records a coupon that was delivered.",
            "The coupon report includes these deliveries."),
        ["CouponType"] = new("Coupon types", "Masters",
            "Keeps the kinds of coupons you issue.",
            "Issue coupons uses these types. The coupon report groups by them.")
    };

    /// <summary>
    /// Builds the help text in three tiers: a catalog entry, then a Pages entry, then generic
    /// wording. A page is always returned, even when the key is null.
    /// </summary>
    private static Page Resolve(Form form, string? key)
    {
        // The catalog is checked before Pages, so a key found in both uses the catalog wording.
        if (!string.IsNullOrWhiteSpace(key) && TradeScreenCatalog.IsTrade(key))
        {
            var def = TradeScreenCatalog.Get(key);
            var help = TradeScreenHelp.For(def);
            // A group of "Reports" with a report category of "GST" gives the place "Reports /
            // GST". A blank category gives just "Reports".
            var place = string.IsNullOrWhiteSpace(def.ReportCategory)
                ? def.Group
                : def.Group + " / " + def.ReportCategory;
            // Catalog screens always show the catalog title, whatever the form's caption says.
            return new Page(def.Title, place, help.What, help.Used);
        }

        // Pages uses the default string comparer, so the lookup is case-sensitive: "billing" would
        // not find "Billing".
        if (!string.IsNullOrWhiteSpace(key) && Pages.TryGetValue(key, out var page))
        {
            // A non-blank form caption replaces the table title. The with expression copies the
            // struct and changes only Title, keeping the place and both texts from the table.
            var title = string.IsNullOrWhiteSpace(form.Text) ? page.Title : form.Text;
            return page with { Title = title };
        }

        // Fallback for unknown keys. A caption of "Expenses" gives the title "Expenses" and the
        // text "This screen is Expenses. …"; a blank caption gives "This screen".
        var genericTitle = string.IsNullOrWhiteSpace(form.Text) ? "This screen" : form.Text;
        return new Page(
            genericTitle,
            "Screen",
            $"This screen is {genericTitle}. Use the fields and the list on it for that job.",
            "What you save here is stored for this screen. Billing, stock, and reports use a record only when that screen is the one that keeps it.");
    }

    /// <summary>
    /// Pins the button near the top-right corner of its host; it is called on attach, on Shown and
    /// on each host resize.
    /// </summary>
    private static void Place(Button button, Control host)
    {
        // Disposal is checked because the Shown and Resize handlers can still fire after the
        // button or its host has been disposed.
        if (button.IsDisposed || host.IsDisposed)
            return;
        // The button sits 8 pixels down when it is placed directly on the form and 4 pixels down
        // inside the header panel.
        var topY = ReferenceEquals(host, button.FindForm()) ? 8 : 4;
        // The X position keeps a 12-pixel right margin and is never less than 8. A host 800 pixels
        // wide with a 30-pixel button gives 758; a host 40 pixels wide would give -2, so 8 is used
        // instead.
        button.Location = new Point(
            Math.Max(8, host.ClientSize.Width - button.Width - 12),
            topY);
        // Raises the button's z-order so other controls in the same host, such as docked ones, do
        // not cover it.
        button.BringToFront();
    }

    /// <param name="Used">What the usual path does (enter, save, edit) and what is stored by the screen.</param>
    private readonly record struct Page(string Title, string Place, string What, string Used);
}
