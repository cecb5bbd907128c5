/*
 * Holds the tooltip texts for the product master fields as string constants, plus a factory for
 * the info icon that displays them. Each constant is a multi-line message joined with \n so the
 * tooltip shows separate lines. CreateInfoIcon builds a small help label and registers one of
 * these texts on the caller's ToolTip.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BillingApp.Helpers;

/// <summary>
/// Tooltip text shown next to the product master fields. Keeping it in one place means
/// the wording — and the list of screens/reports where each value is used — stays
/// consistent everywhere.
/// </summary>
public static class ProductFieldHelp
{
    /// <summary>
    /// Line breaks are placed by hand to keep tooltip lines short. Because these are const strings,
    /// they are copied into calling code at compile time, so any assembly that uses them must be
    /// rebuilt after a wording change.
    /// </summary>
    public const string Barcode =
        "Barcode: the number printed on the product's barcode.\n"
        + "Used in: Billing screen (scan or type to add the item), barcode / QR stickers,\n"
        + "Product list search, Stock availability, bill reports and saved bill lines.\n"
        + "Must be unique. Whether it can be typed / changed here is set in Settings >\n"
        + "\"Allow editing barcode on product add / edit screen\". When editing is off,\n"
        + "a new product's barcode is set to its item code.";

    public const string ItemCode =
        "Item code: your shop's own short code for the product (required).\n"
        + "Used in: Billing screen search (type the code and press Enter to add the item),\n"
        + "Product list search and Stock availability search.\n"
        + "Must be unique among active products.";

    /// <summary>
    /// Despite its name, this constant describes the Tamil name, while ProductNameEnglish describes
    /// the English one.
    /// </summary>
    public const string ProductName =
        "Tamil name: shown on the Billing screen, printed bill / WhatsApp bill,\n"
        + "stickers, bill reports and Stock availability. Searchable together with English name.";

    public const string ProductNameEnglish =
        "English name: Roman / English spelling (editable).\n"
        + "Used for billing search alongside Tamil name. Fill this even when Tamil name is used\n"
        + "so cashiers can find the product by English letters.";

    public const string Tanglish =
        "Tamil (Tanglish): when ticked, English letters are converted offline with\n"
        + "the @piraisoodan/tanglish engine (Space/Enter accept suggestion, Esc keep English).\n"
        + "Edit English name in its own field. Tanglish help (legacy map) is reference only.";

    public const string Category =
        "Category: groups products. Shown in Stock availability (screen and CSV export)\n"
        + "and managed on the Categories screen.\n"
        + "Pick \"+ Add new category...\" at the top of the list to create one here.";

    public const string Unit =
        "Unit (e.g. PCS, KG): shown in the Billing grid and saved on each bill line.\n"
        + "Printed on bills / stickers only when the unit options are switched on in Settings.";

    public const string PackedDate =
        "Packed date: printed as PKD on barcode / QR stickers.\n"
        + "Untick to leave it empty (stickers then use today's date).";

    public const string ExpiryDate =
        "Expiry date: printed as EXP on barcode / QR stickers and used by the\n"
        + "Stock availability \"expires on or before\" filter. Untick to leave it empty.";

    public const string Mrp =
        "MRP: maximum retail price. Shown in the Billing grid and on the printed bill,\n"
        + "where Savings = MRP - selling price. Also printed on stickers.";

    public const string SellingPrice =
        "Selling price: the default rate when the item is added to a bill (SP column).\n"
        + "Printed as RATE on QR stickers and shown as SP in the Product list.";

    public const string PurchasePrice =
        "Purchase price: your cost price. Saved with each bill line and shown in the\n"
        + "Billing grid when \"Show purchase price column in billing grid\" is on in Settings.";

    public const string GstTotal =
        "GST % (total): the product's full GST rate. It is split equally into CGST and SGST.\n"
        + "Used to calculate tax on bills when GST is enabled in Settings > GST / HSN.";

    /// <summary>
    /// The CGST and SGST texts are identical apart from their label, and both describe half the
    /// total. For example, an 18% total gives 9% CGST and 9% SGST, while the IGST text describes
    /// the full 18%.
    /// </summary>
    public const string Cgst =
        "CGST %: half of the total GST (set automatically).\n"
        + "Used for intra-state tax on bills, GST columns in billing / reports and the printed GST summary.";

    public const string Sgst =
        "SGST %: half of the total GST (set automatically).\n"
        + "Used for intra-state tax on bills, GST columns in billing / reports and the printed GST summary.";

    public const string Igst =
        "IGST %: equals the total GST (read-only).\n"
        + "Used instead of CGST + SGST when \"IGST on this bill\" is ticked for an inter-state bill.";

    public const string Hsn =
        "HSN %: type to search codes from the HSN % master (Masters menu).\n"
        + "Suggestions show as \"code - description\" (or just the code). Selecting one fills\n"
        + "CGST / SGST / IGST on this product only — changing GST here does not change the master.";

    /// <summary>
    /// The text documents -1 as the unlimited value. For example, with stock 5 it says a bill for 6
    /// is blocked, while with -1 the quantity is not checked.
    /// </summary>
    public const string Stock =
        "Stock qty: units on hand. -1 means unlimited (stock not checked).\n"
        + "When 0 or more, billing blocks selling more than this and reduces it after each bill.\n"
        + "Also shown in the Billing grid and Stock availability (low-stock filter).";

    public const string SpecialPrices =
        "Special prices: optional extra rates for this product, one per special price type.\n"
        + "On the Billing screen they appear in the SP drop-down for each line.\n"
        + "Leave 0 to skip a type.";

    /// <summary>
    /// A small ⓘ icon label that shows <paramref name="text"/> as a tooltip on hover —
    /// placed next to a textbox label.
    /// </summary>
    public static Label CreateInfoIcon(ToolTip toolTip, string text, Point location = default)
    {
        // Shows the single ⓘ character in bold Segoe UI at a fixed blue. AutoSize fits the label
        // to that character, and TabStop false keeps it out of the tab order. With no location
        // argument, default(Point) puts it at (0, 0) of its parent until moved.
        var icon = new Label
        {
            Text = "ⓘ",
            AutoSize = true,
            Location = location,
            Cursor = Cursors.Help,
            ForeColor = Color.FromArgb(30, 100, 200),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            TabStop = false
        };
        // Registering the text on the caller's ToolTip is what makes it appear on hover; the label
        // itself does not hold the text.
        toolTip.SetToolTip(icon, text);
        // The icon is returned without a parent, so the caller must add it to a Controls
        // collection for it to appear.
        return icon;
    }
}
