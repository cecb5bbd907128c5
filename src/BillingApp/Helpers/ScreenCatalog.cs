/*
 * Lists the screens covered by role permissions as key and title pairs: MainForm's fixed list,
 * then TradeScreenCatalog's entries reshaped to the same tuple, joined once at first use.
 */
namespace BillingApp.Helpers;

/// <summary>Every screen a role can be given or denied: MainForm's own screens, then the trade screens.</summary>
public static class ScreenCatalog
{
    /// <summary>
    /// Key and Title differ in places ("Units" shows as "UOM", "Database" as "Backup"), so match on
    /// Key.
    /// </summary>
    private static readonly (string Key, string Title)[] MainScreens =
    [
        ("Dashboard", "Dashboard"), ("Billing", "Billing"), ("BillList", "Bill list"),
        ("Customers", "Customers"), ("Categories", "Categories"), ("Products", "Products"),
        ("ProductsQuickAdd", "Products (quick add)"), ("StockCheck", "Stock check"), ("PaymentModes", "Payment modes"),
        ("Units", "UOM"), ("Hsn", "HSN %"), ("MyProfile", "My profile"), ("Signature", "Signature"),
        ("DayClosing", "Day closing"), ("RewardPoints", "Reward points"), ("Coupons", "Coupons"),
        ("Settings", "Settings"), ("InvoiceDesign", "Invoice design"), ("StickerDesign", "Sticker design"),
        ("TemplateAccess", "Template access"), ("BillingColumns", "Billing columns"), ("BillNumbers", "Bill numbers"),
        ("Database", "Backup"), ("Shortcuts", "Shortcuts"), ("Subscription", "Subscription"), ("Help", "Help"),
        ("UserManagement", "User management"), ("Installations", "Businesses / licenses"),
        ("RolePermissions", "Roles & screens"), ("DatabaseSqlConsole", "SQL console"), ("ProductImport", "Import products"),
    ];

    /// <summary>
    /// Static initializers run in source order, so MainScreens must stay above this line; placed
    /// below, it would still be null here and Concat would throw.
    /// </summary>
    public static IReadOnlyList<(string Key, string Title)> AllWithTrade { get; } =
        MainScreens.Concat(TradeScreenCatalog.Entries.Select(e => (e.Key, e.Title))).ToArray();
}
