/*
 * Builds a maximised, read-only reference window that lists keyboard shortcuts in cards. A fixed
 * header row sits above a scrolling panel holding a two-column table. Billing shortcuts go on the
 * left and menu shortcuts on the right, and the per-screen button list spans both columns
 * underneath. Each card comes from BuildSectionCard, which turns a (Combo, Action) array into
 * striped two-column rows that resize with the card. The menu list is the static MenuShortcuts
 * array followed by one row per TradeScreenCatalog entry. A local sizeColumns function keeps the
 * table as wide as the scroll area.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Keyboard shortcuts reference — same visual system as Help screens.</summary>
public sealed class ShortcutsForm : Form
{
    public ShortcutsForm()
    {
        Text = "Shortcuts";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);
        MinimumSize = new Size(720, 480);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(24, 18, 24, 18),
            BackColor = BillingScreenTheme.ContentBack
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); // header
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // scrolling body

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        header.Controls.Add(new Label
        {
            Text = "Keyboard shortcuts",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark,
            Location = new Point(0, 2)
        });
        // The label has AutoSize off and a fixed 980 by 22 px box, so text that does not fit that
        // area is cut off rather than growing the header.
        header.Controls.Add(new Label
        {
            Text = "Billing shortcuts work on the billing screen. Menu shortcuts apply when Menu bar is enabled (Settings → Navigation).",
            AutoSize = false,
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(80, 100, 130),
            Location = new Point(0, 32),
            Size = new Size(980, 22)
        });
        root.Controls.Add(header, 0, 0);

        // Scrolling area holding the two sections side by side.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BillingScreenTheme.ContentBack };
        // AutoSize with GrowAndShrink lets the table's height follow its cards, so the scroll
        // panel's AutoScroll has a real content height to scroll through. The width is driven
        // separately by sizeColumns.
        var columns = new TableLayoutPanel
        {
            Location = new Point(0, 0),
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = BillingScreenTheme.ContentBack,
            Padding = new Padding(0)
        };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        columns.RowCount = 2;
        // Both rows size to their content, so each row is as tall as the tallest card in it.
        columns.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        columns.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        columns.Controls.Add(BuildSectionCard("Billing screen", BillingShortcuts), 0, 0);
        // Static menu shortcuts come first, then one row per TradeScreenCatalog entry. Each of
        // those rows takes its combo text from FormatMenuShortcut applied to the entry's Key, and
        // its action text from the entry's Title.
        var menuRows = MenuShortcuts
            .Concat(TradeScreenCatalog.Entries.Select(e => (Combo: TradeScreenCatalog.FormatMenuShortcut(e.Key), Action: e.Title)))
            .ToArray();
        columns.Controls.Add(BuildSectionCard("Menu navigation", menuRows), 1, 0);
        // Per-screen buttons — spans the full width so its rows aren't truncated.
        var screenButtons = BuildSectionCard("Buttons on the new screens", ScreenButtonShortcuts);
        columns.Controls.Add(screenButtons, 0, 1);
        // Spanning both columns puts the button list below the other two cards at the full table
        // width.
        columns.SetColumnSpan(screenButtons, 2);
        scroll.Controls.Add(columns);

        // Keep both columns growing to the full window width so nothing gets truncated on wide screens.
        void sizeColumns()
        {
            // The floor of 680 keeps two cards side by side even in a small window. A 1200 px
            // client width gives 1192, while a 500 px one gives 680 and the panel scrolls
            // sideways. MinimumSize is set as well as Width because GrowAndShrink auto-sizing
            // could otherwise pull the width back to the content.
            int w = Math.Max(680, scroll.ClientSize.Width - 8);
            columns.MinimumSize = new Size(w, 0);
            columns.Width = w;
        }
        // Resize covers window changes while open, and Shown runs the sizing once the maximised
        // form has its final size.
        scroll.Resize += (_, _) => sizeColumns();
        Shown += (_, _) => sizeColumns();

        root.Controls.Add(scroll, 0, 1);
        Controls.Add(root);
        // The theme helpers run last, after every control is already in the form's tree.
        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
    }

    /// <summary>One titled, shadow-less card whose shortcut rows fill the window width.</summary>
    private static Control BuildSectionCard(string title, (string Combo, string Action)[] rows)
    {
        // The card auto-sizes around its single FlowLayoutPanel. The right and bottom margins of
        // 14 form the gap between neighbouring cards in the columns table.
        var card = new Panel
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 14, 14),
            Padding = new Padding(16),
            BackColor = Color.White,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        // The border is drawn by hand at Width - 1 and Height - 1 because DrawRectangle's outline
        // extends one pixel past the given size. Using the full size would leave the right and
        // bottom edges outside the card.
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };

        // Top-down flow with wrapping off keeps every row in one column. The initial 560 width is
        // replaced by the card's Resize handler below.
        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            Width = 560
        };
        stack.Controls.Add(new Label
        {
            Text = title,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.PrimaryBlue,
            Margin = new Padding(0, 0, 0, 12)
        });
        for (int i = 0; i < rows.Length; i++)
        {
            var (combo, action) = rows[i];
            // Even indexes get GridAltRow, so the first row (i = 0) is tinted and the rows
            // alternate from there.
            Color rowBg = (i % 2 == 0) ? BillingScreenTheme.GridAltRow : Color.White;

            var row = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                Height = 30,
                Width = 520,
                Margin = new Padding(0),
                BackColor = rowBg
            };
            // The key column is fixed at 176 px so the action texts line up across all rows; the
            // action column takes the rest of the width.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(new Label
            {
                Text = combo,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Consolas", 9.25f, FontStyle.Bold),
                ForeColor = BillingScreenTheme.TextDark,
                BackColor = rowBg,
                Padding = new Padding(8, 0, 4, 0),
                Margin = new Padding(0)
            }, 0, 0);
            row.Controls.Add(new Label
            {
                Text = action,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = BillingScreenTheme.TextDark,
                BackColor = rowBg,
                Padding = new Padding(4, 0, 8, 0),
                Margin = new Padding(0)
            }, 1, 0);
            stack.Controls.Add(row);
        }
        card.Controls.Add(stack);

        // Keep rows filling the card as it resizes.
        card.Resize += (_, _) =>
        {
            // Rows follow the card's inner width. With 16 px padding on each side, a 600 px client
            // area gives 568. The 280 floor keeps rows usable when the card gets very narrow.
            int w = Math.Max(280, card.ClientSize.Width - card.Padding.Horizontal);
            stack.Width = w;
            foreach (Control c in stack.Controls)
                if (c is TableLayoutPanel row) row.Width = w;
        };
        return card;
    }

    /// <summary>
    /// Each array is a list of (Combo, Action) pairs that BuildSectionCard shows as-is and in
    /// order.
    /// </summary>
    private static readonly (string Combo, string Action)[] BillingShortcuts =
    [
        ("Ctrl+F", "Focus product search"),
        ("Ctrl+N", "New bill tab"),
        ("Ctrl+S", "Save and print"),
        ("F2", "Focus quantity"),
        ("F3", "Focus discount value"),
        ("F4", "Focus paid value"),
        ("Ctrl+L", "Focus customer"),
        ("Alt+B", "Open bill reports")
    ];

    private static readonly (string Combo, string Action)[] MenuShortcuts =
    [
        ("Ctrl+Shift+D", "Dashboard"),
        ("Ctrl+Shift+B", "New Bill"),
        ("Ctrl+Shift+R", "Bill List"),
        ("Ctrl+Shift+C", "Customers"),
        ("Ctrl+Shift+G", "Categories"),
        ("Ctrl+Shift+P", "Products"),
        ("Ctrl+Shift+Q", "Products (Quick Add)"),
        ("Ctrl+Shift+Y", "Payment modes"),
        ("Ctrl+Shift+U", "UOM"),
        ("Ctrl+Shift+H", "HSN %"),
        ("Ctrl+Shift+M", "My Profile"),
        ("Ctrl+Shift+I", "Signature"),
        ("Ctrl+Shift+K", "Stock check"),
        ("Ctrl+Shift+W", "Reward Points"),
        ("Ctrl+Shift+O", "Coupons"),
        ("Ctrl+Shift+Z", "Day closing"),
        ("Ctrl+Shift+S", "Settings"),
        ("Ctrl+Shift+N", "Bill numbers"),
        ("Ctrl+Shift+V", "BackUp"),
        ("Ctrl+Shift+F1", "Shortcuts"),
        ("Ctrl+Shift+L", "Subscription"),
        ("F1", "Help"),
        ("Ctrl+Shift+A", "User Management"),
        ("Ctrl+Shift+E", "SQL Console (Super Admin)"),
        ("Ctrl+Shift+J", "Import products (Super Admin)"),
        ("Ctrl+Shift+X", "Sign Out"),
        ("Alt+letter", "Open underlined top menu (Menu bar)")
    ];

    // Per-action buttons on the newer screens.
    private static readonly (string Combo, string Action)[] ScreenButtonShortcuts =
    [
        ("Ctrl+F", "Focus the search box"),
        ("F5", "Refresh"),
        ("Ctrl+S", "Save, close order, save count, or add a place"),
        ("Ctrl+N", "New voucher"),
        ("Ctrl+E", "Export"),
        ("Ctrl+T", "Transfer stock"),
        ("Ctrl+L", "Add a line on a voucher"),
        ("Ctrl+S", "Save the voucher"),
        ("Esc", "Cancel the voucher")
    ];
}
