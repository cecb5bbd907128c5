/*
 * Builds and shows a fixed-size modal dialog with a header (title and location), a scrolling body
 * with two headed text sections, and a footer Close button. ShowFor turns a TradeScreenDef into
 * those strings through TradeScreenHelp and passes them to Show, which creates the form, shows it
 * modally over the owner and disposes it afterwards. The constructor builds all the controls, but
 * text wrapping and scroll height are set by a local LayoutStack. LayoutStack runs when the form
 * is shown and on every resize of the scroll panel, because label widths depend on the final
 * client size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms
{
    /// <summary>Shared modal used by the screen-info (i) icon in the header
    /// bars. Shows what the screen does and where its data is used, both taken
    /// from <see cref="TradeScreenHelp"/>.</summary>
    public sealed class TradeScreenInfoForm : Form
    {
        /// <summary>
        /// The place line is Group alone when ReportCategory is null, empty or whitespace;
        /// otherwise both are joined, so Group "Sales" with category "Daily" gives "Sales / Daily".
        /// </summary>
        public static void ShowFor(IWin32Window owner, TradeScreenDef screen)
        {
            TradeScreenHelp.Page help = TradeScreenHelp.For(screen);
            string place = string.IsNullOrWhiteSpace(screen.ReportCategory)
                ? screen.Group
                : $"{screen.Group} / {screen.ReportCategory}";
            Show(owner, screen.Title, place, help.What, help.Used);
        }

        /// <summary>Overload for a panel header that has text only, no
        /// <see cref="TradeScreenDef"/> yet.</summary>
        public static void Show(IWin32Window owner, string title, string place, string what, string used)
        {
            using TradeScreenInfoForm form = new TradeScreenInfoForm(title, place, what, used);
            // ShowDialog blocks until the form closes, and the using declaration then disposes it.
            form.ShowDialog(owner);
        }

        private TradeScreenInfoForm(string titleText, string placeText, string what, string used)
        {
            Text = titleText;
            // CenterParent so the modal sits over the screen the user just
            // clicked (i) on, instead of in the middle of the whole monitor.
            StartPosition = FormStartPosition.CenterParent;
            // With no minimize or maximize box and a fixed border, the user cannot resize the
            // dialog, so the layout only has to fit the 640x520 client size.
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 520);
            AutoScaleMode = AutoScaleMode.Dpi;
            UITheme.ApplyForm(this);
            // These are assigned after UITheme.ApplyForm, so they win over any BackColor or
            // ForeColor it sets.
            BackColor = BillingScreenTheme.ContentBack;
            ForeColor = BillingScreenTheme.TextDark;

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 78,
                BackColor = BillingScreenTheme.PanelCard
            };
            // AutoSize is off and the bounds are absolute, so a long title is clipped to 600
            // pixels instead of widening the header.
            Label titleLabel = new Label
            {
                Text = titleText,
                AutoSize = false,
                Bounds = new Rectangle(20, 12, 600, 32),
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = BillingScreenTheme.TextDark,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Label placeLabel = new Label
            {
                Text = placeText,
                AutoSize = false,
                Bounds = new Rectangle(20, 44, 600, 24),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = BillingScreenTheme.PrimaryBlue,
                TextAlign = ContentAlignment.MiddleLeft
            };
            header.Controls.Add(titleLabel);
            header.Controls.Add(placeLabel);

            Font bodyFont = new Font("Segoe UI", 10.5f);
            Font headingFont = new Font("Segoe UI", 11f, FontStyle.Bold);

            // A single-column TableLayoutPanel stack inside a scrolling panel;
            // its width and the scroll height are set in LayoutStack.
            const int contentPad = 20;
            Panel scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = BillingScreenTheme.ContentBack
            };
            TableLayoutPanel stack = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Location = new Point(contentPad, 8),
                BackColor = BillingScreenTheme.ContentBack
            };
            // The single 100 percent column makes each row span the full stack width.
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Label whatHeading = Heading("What this screen does", headingFont);
            Label whatText = Body(what, bodyFont);
            Label usedHeading = Heading("Where the data is used", headingFont);
            Label usedText = Body(used, bodyFont);
            AddRow(stack, whatHeading);
            AddRow(stack, whatText);
            AddRow(stack, usedHeading);
            AddRow(stack, usedText);
            scroll.Controls.Add(stack);

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = BillingScreenTheme.PanelCard
            };
            Button close = new Button { Text = "Close", Size = new Size(110, 40) };
            ManagementScreenTheme.StyleSecondaryButton(close);
            // Closing the form ends the ShowDialog call in Show.
            close.Click += (_, _) => Close();
            footer.Controls.Add(close);
            // Keeps Close pinned to the right with a contentPad gap; at an unscaled 640-wide
            // footer this gives x = 640 - 110 - 20 = 510.
            footer.Resize += (_, _) => close.Location = new Point(footer.ClientSize.Width - close.Width - contentPad, 12);

            // The Fill panel is added before the docked header and footer, so they claim their
            // edges first and the scroll panel takes only the space between them.
            Controls.Add(scroll);
            Controls.Add(footer);
            Controls.Add(header);

            // Width and AutoScrollMinSize need the real client area, which is
            // not final until the form is actually shown.
            Shown += (_, _) => LayoutStack();
            scroll.Resize += (_, _) => LayoutStack();

            // Fits the stack to the scroll width and sets the scroll height so
            // the scrollbar covers the whole text.
            void LayoutStack()
            {
                // At a 640-wide scroll client this gives 640 - 40 - 8 = 592; the 280 floor keeps
                // the text column usable when the panel is very narrow.
                int width = Math.Max(280, scroll.ClientSize.Width - contentPad * 2 - 8);
                stack.Width = width;
                // A maximum width with height 0 leaves height unlimited, so these AutoSize labels
                // wrap at width - 8 and grow downward instead of sideways.
                whatHeading.MaximumSize = new Size(width - 8, 0);
                usedHeading.MaximumSize = new Size(width - 8, 0);
                whatText.MaximumSize = new Size(width - 8, 0);
                usedText.MaximumSize = new Size(width - 8, 0);
                // Width 0 requests no horizontal scrolling; the extra 16 pixels leaves room below
                // the last section.
                scroll.AutoScrollMinSize = new Size(0, stack.Height + 16);
            }
        }

        private static void AddRow(TableLayoutPanel stack, Control control)
        {
            // The post-increment returns the old RowCount as the new row's index, so the first
            // call fills row 0 and leaves RowCount at 1.
            int row = stack.RowCount++;
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Left and Right anchoring stretches the control across the column.
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            control.Margin = new Padding(0, 6, 0, 2);
            stack.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// The top padding of 8 separates each heading from the section above it.
        /// </summary>
        private static Label Heading(string text, Font font) => new Label
        {
            Text = text,
            AutoSize = true,
            Font = font,
            ForeColor = BillingScreenTheme.TextDark,
            Padding = new Padding(0, 8, 0, 0)
        };

        private static Label Body(string text, Font font) => new Label
        {
            Text = string.IsNullOrWhiteSpace(text) ? " " : text,
            AutoSize = true,
            Font = font,
            ForeColor = BillingScreenTheme.TextDark,
            Padding = new Padding(0, 2, 0, 8)
        };
    }
}
