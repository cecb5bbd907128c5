/*
 * Custom ToolStrip renderer that paints menus in a dark theme. The nested color table passed to
 * the base constructor supplies the backgrounds, selection and pressed gradients, image margin,
 * separators and overflow colors, and the professional renderer reads them while drawing. The
 * overrides handle three things the table cannot: shortcut text is drawn right-aligned in a muted
 * color, arrows are white, and a MenuStrip gets only a bottom rule instead of the standard border.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BillingApp.Helpers
{
    public sealed class AppMenuBarRenderer : ToolStripProfessionalRenderer
    {
        public AppMenuBarRenderer()
            : base(new AppMenuColorTable())
        {
        }

        /// <summary>
        /// Shortcut text is recognised only by an ordinal match between the text being drawn and
        /// the item's ShortcutKeyDisplayString, so it is caught only when that string is set
        /// explicitly. Every other text falls through to the base drawing.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item is ToolStripMenuItem mi)
            {
                var sk = mi.ShortcutKeyDisplayString;
                if (!string.IsNullOrEmpty(sk)
                    && string.Equals(e.Text, sk, StringComparison.Ordinal))
                {
                    // The item's ContentRectangle is used instead of the event's text rectangle,
                    // and 10 px is taken off the right so the text ends inside the edge. For
                    // example, width 180 becomes 170, while width 6 is clamped to 0 rather than
                    // going negative.
                    var rc = e.Item.ContentRectangle;
                    rc.Width = Math.Max(0, rc.Width - 10);
                    TextRenderer.DrawText(
                        e.Graphics,
                        sk,
                        e.TextFont,
                        rc,
                        BillingScreenTheme.HeaderMuted,
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    // Returning here skips the base call, which would otherwise draw the same
                    // shortcut a second time in the default color.
                    return;
                }
            }

            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // The color is set on the event args before the base draws, so submenu and drop-down
            // arrows come out white on the dark background.
            e.ArrowColor = Color.White;
            base.OnRenderArrow(e);
        }

        /// <summary>
        /// A MenuStrip gets a single 1 px line on its bottom pixel row (Height - 1) across its full
        /// width, and no other edges. All other strips keep the base border.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is MenuStrip)
            {
                using var pen = new Pen(BillingScreenTheme.BorderSoft);
                e.Graphics.DrawLine(
                    pen,
                    0,
                    e.ToolStrip.Height - 1,
                    e.ToolStrip.Width,
                    e.ToolStrip.Height - 1);
            }
            else
            {
                base.OnRenderToolStripBorder(e);
            }
        }

        /// <summary>
        /// Fixed palette for the renderer. Where a gradient's begin and end return the same color,
        /// the result is a flat fill. The selected item runs from the darker blue to the brighter
        /// one, and the pressed item runs from the brighter blue back to a darker shade.
        /// </summary>
        private sealed class AppMenuColorTable : ProfessionalColorTable
        {
            /// <inheritdoc />
            public override Color MenuStripGradientBegin => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color MenuStripGradientEnd => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color MenuBorder => BillingScreenTheme.BorderBlue;

            /// <inheritdoc />
            public override Color MenuItemBorder => BillingScreenTheme.PrimaryBlue;

            /// <inheritdoc />
            public override Color MenuItemSelected => Color.FromArgb(30, 60, 120);

            /// <inheritdoc />
            public override Color MenuItemSelectedGradientBegin => Color.FromArgb(30, 60, 120);

            /// <inheritdoc />
            public override Color MenuItemSelectedGradientEnd => Color.FromArgb(0, 112, 200);

            /// <inheritdoc />
            public override Color MenuItemPressedGradientBegin => Color.FromArgb(0, 112, 200);

            /// <inheritdoc />
            public override Color MenuItemPressedGradientEnd => Color.FromArgb(0, 90, 170);

            /// <inheritdoc />
            public override Color ImageMarginGradientBegin => Color.FromArgb(18, 36, 72);

            /// <inheritdoc />
            public override Color ImageMarginGradientMiddle => Color.FromArgb(18, 36, 72);

            /// <inheritdoc />
            public override Color ImageMarginGradientEnd => Color.FromArgb(18, 36, 72);

            /// <inheritdoc />
            public override Color ToolStripDropDownBackground => Color.FromArgb(18, 36, 72);

            /// <inheritdoc />
            public override Color SeparatorDark => Color.FromArgb(35, 65, 110);

            /// <inheritdoc />
            public override Color SeparatorLight => Color.FromArgb(35, 65, 110);

            /// <inheritdoc />
            public override Color RaftingContainerGradientBegin => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color RaftingContainerGradientEnd => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color OverflowButtonGradientBegin => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color OverflowButtonGradientEnd => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color OverflowButtonGradientMiddle => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color StatusStripGradientBegin => BillingScreenTheme.HeaderBack;

            /// <inheritdoc />
            public override Color StatusStripGradientEnd => BillingScreenTheme.HeaderBack;
        }
    }
}
