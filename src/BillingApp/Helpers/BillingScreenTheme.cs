/*
 * Central colour palette for the billing screen: header, content panels, grid, primary blue,
 * accent and discount, and selected tab. Each property is an expression-bodied getter that builds
 * its Color on every read, with no stored state. Changing a value here recolours every reader on
 * its next read.
 */
using System.Drawing;

namespace BillingApp.Helpers;

public static class BillingScreenTheme
{
    /// <summary>
    /// The header uses dark blues with white and a pale muted blue for text on top of them.
    /// </summary>
    public static Color HeaderBack => Color.FromArgb(28, 58, 112);
    public static Color HeaderStripBack => Color.FromArgb(22, 48, 92);
    public static Color HeaderFore => Color.White;
    public static Color HeaderMuted => Color.FromArgb(190, 210, 240);

    public static Color ContentBack => Color.FromArgb(228, 241, 252);
    public static Color PanelCard => Color.FromArgb(214, 234, 250);
    public static Color PaymentPanelBack => Color.FromArgb(220, 236, 248);
    public static Color TextDark => Color.FromArgb(18, 42, 78);
    public static Color BorderBlue => Color.FromArgb(64, 120, 190);
    public static Color BorderSoft => Color.FromArgb(160, 195, 225);

    /// <summary>
    /// Grid colours are kept apart from the panel colours, so headers and selection can change
    /// without touching the panels.
    /// </summary>
    public static Color GridHeaderBack => Color.FromArgb(28, 72, 138);
    public static Color GridHeaderFore => Color.White;
    public static Color GridLine => Color.FromArgb(170, 200, 230);
    public static Color GridAltRow => Color.FromArgb(236, 246, 255);
    public static Color GridSelectionBack => Color.FromArgb(180, 215, 255);

    public static Color PrimaryBlue => Color.FromArgb(32, 99, 186);
    public static Color PrimaryBlueLight => Color.FromArgb(230, 242, 255);

    /// <summary>
    /// AccentGreenDark also feeds BalancePositiveFore below, so changing it recolours the printed
    /// positive balance too.
    /// </summary>
    public static Color AccentGreen => Color.FromArgb(40, 160, 85);
    public static Color AccentGreenDark => Color.FromArgb(28, 120, 65);
    public static Color DiscountFore => Color.FromArgb(200, 50, 50);

    /// <summary>Balance value when printed as paid (positive balance → green).</summary>
    public static Color BalancePositiveFore => AccentGreenDark;

    // Tab strip selected colors.
    public static Color TabSelectedTop => Color.FromArgb(70, 130, 220);
    /// <summary>
    /// TabSelectedTop, TabSelectedBottom and TabSelectedBorder together give the selected tab's
    /// colours, going darker from top to border.
    /// </summary>
    public static Color TabSelectedBottom => Color.FromArgb(35, 85, 175);
    public static Color TabSelectedBorder => Color.FromArgb(20, 60, 140);
}
