using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>
/// Shared chrome for the code-built transaction forms. Controls added through
/// <see cref="AddField"/> get a caption before them and consistent spacing;
/// buttons added through <see cref="AddButton"/> get the standard height and
/// margins. <see cref="AssignShortcut"/> and <see cref="InvokeShortcut"/> back
/// the F-key tiles; <see cref="Finish"/> applies the theme and fits each
/// button to its own text.
/// </summary>
internal static class TradeChrome
{
    /// <summary>Caption just before the input, so the filter row reads as
    /// "Date From [ ... ]".</summary>
    public static void AddField(FlowLayoutPanel row, string caption, Control box)
    {
        row.Controls.Add(new Label
        {
            Text = caption,
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = BillingScreenTheme.TextDark,
            Margin = new Padding(0, 10, 6, 8),
            Padding = new Padding(0, 0, 0, 2)
        });

        box.Margin = new Padding(0, 4, 14, 8);
        box.Font = new Font("Segoe UI", 10f);
        if (box is ComboBox combo)
        {
            // Keeps the dropdown list from resizing to show only whole items.
            combo.IntegralHeight = false;
        }

        row.Controls.Add(box);
    }

    /// <summary>Standard-height action button (sized to its text later by
    /// <see cref="Finish"/>).</summary>
    public static void AddButton(FlowLayoutPanel row, Button button, bool primary)
    {
        button.AutoSize = false;
        button.Height = 40;
        button.Margin = new Padding(0, 2, 8, 8);
        button.Padding = new Padding(12, 2, 12, 4);
        button.UseVisualStyleBackColor = false;
        if (primary)
        {
            button.BackColor = UITheme.SuccessButtonBack;
        }

        row.Controls.Add(button);
    }

    /// <summary>
    /// Square blue "i" help button that opens the info popup
    /// (<see cref="TradeScreenInfoForm"/>) for <paramref name="screen"/>.
    /// It is tagged <c>info</c> so <see cref="Finish"/> keeps it square
    /// instead of fitting its text.
    /// </summary>
    public static Button CreateInfoButton(Form owner, TradeScreenDef screen)
    {
        // Fit finds this button by this exact Tag string, so renaming the string makes Finish
        // treat it as an ordinary text button and resize it.
        var button = new Button { Text = "i", Tag = "info" };
        button.Click += (_, _) => TradeScreenInfoForm.ShowFor(owner, screen);
        StyleInfo(button);
        return button;
    }

    /// <summary>
    /// Fit calls this again after the theme sweep, so anything the theme changed on the info button
    /// is set back here.
    /// </summary>
    public static void StyleInfo(Button button)
    {
        button.AutoSize = false;
        button.Size = new Size(40, 40);
        // Equal minimum and maximum sizes pin the button at 40x40, so layout cannot stretch it.
        button.MinimumSize = new Size(40, 40);
        button.MaximumSize = new Size(40, 40);
        button.Margin = new Padding(12, 0, 0, 4);
        button.Padding = new Padding(0, 0, 0, 1);
        button.Text = "i";
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.Font = new Font("Georgia", 16f, FontStyle.Bold | FontStyle.Italic);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = BillingScreenTheme.PrimaryBlue;
        button.ForeColor = Color.White;
        button.Cursor = Cursors.Hand;
        button.UseVisualStyleBackColor = false;
    }

    /// <summary>F-key identity stored in a key tile's Tag.</summary>
    public sealed record ButtonShortcut(string Label, Keys Keys, string Caption);

    /// <summary>Key tile with its caption inside the same button: the key
    /// badge on the left, the caption after it.</summary>
    public static void AssignShortcut(Button button, string label, Keys keys, string caption, bool onGreen)
    {
        // This replaces any existing Tag. Fit and InvokeShortcut both recognise key tiles only by
        // this record.
        button.Tag = new ButtonShortcut(label, keys, caption);
        // The Paint handler draws the badge and caption, so the built-in text stays empty.
        // AccessibleName keeps the caption available to screen readers.
        button.Text = "";
        button.AccessibleName = caption;

        var badgeFont = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        var captionFont = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        int keyWidth = TextRenderer.MeasureText(label, badgeFont).Width + 16;
        int captionWidth = TextRenderer.MeasureText(caption, captionFont).Width + 8;
        // Left gap, badge, gap, caption, right gap. For example, a badge text 18 wide gives
        // keyWidth 34 and a caption 60 wide gives 68, so the width is 10+34+8+68+14 = 134.
        button.Size = new Size(10 + keyWidth + 8 + captionWidth + 14, 40);
        // Stops layout from shrinking the tile below its measured width.
        button.MinimumSize = button.Size;

        // Badge: white on a green tile, blue elsewhere; the caption is white
        // on green and blue elsewhere.
        Color badgeBack = onGreen ? Color.White : BillingScreenTheme.PrimaryBlue;
        Color badgeFore = onGreen ? BillingScreenTheme.AccentGreenDark : Color.White;
        Color captionColor = onGreen ? Color.White : BillingScreenTheme.PrimaryBlue;
        button.Paint += (_, e) =>
        {
            // The 22-high badge is centred vertically but never placed above y=8. At height 40 the
            // top is (40-22)/2 = 9.
            var badge = new Rectangle(8, Math.Max(8, (button.ClientSize.Height - 22) / 2), keyWidth, 22);
            using (var fill = new SolidBrush(badgeBack))
            {
                e.Graphics.FillRectangle(fill, badge);
            }

            TextRenderer.DrawText(e.Graphics, label, badgeFont, badge, badgeFore,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // The caption starts 8 px past the badge and gets at least 20 px. EndEllipsis
            // truncates a caption that still does not fit.
            var textArea = new Rectangle(badge.Right + 8, 0,
                Math.Max(20, button.ClientSize.Width - badge.Right - 10),
                button.ClientSize.Height);
            TextRenderer.DrawText(e.Graphics, caption, captionFont, textArea,
                captionColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
    }

    /// <summary>Invokes the enabled, visible button carrying <paramref name="keyData"/>
    /// anywhere under <paramref name="root"/>. False when none matches, so the
    /// form falls back to its own handling.</summary>
    public static bool InvokeShortcut(Control root, Keys keyData)
    {
        // Controls are searched parent before children, in collection order, and the first match
        // wins. Keys must match exactly, so a modifier combination does not match the bare key.
        foreach (var button in Enumerate(root).OfType<Button>())
        {
            if (button.Tag is ButtonShortcut shortcut && shortcut.Keys == keyData
                && button.Visible && button.Enabled)
            {
                button.PerformClick();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields each control before its descendants, recursing to any depth.
    /// </summary>
    private static IEnumerable<Control> Enumerate(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in Enumerate(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>Theme-sweep the form, then fit each text button to its own
    /// label and set the standard input and grid heights. Call at the end of
    /// the form's theme pass so nothing overrides the sizes.</summary>
    public static void Finish(Form form)
    {
        // Fit must run after the theme so its sizes are the ones that remain.
        ManagementScreenTheme.Apply(form);
        Fit(form);
    }

    private static void Fit(Control root)
    {
        foreach (Control control in root.Controls)
        {
            switch (control)
            {
                // Switch cases are tested in order, so the tagged info and key-tile cases must
                // stay above the general Button case.
                case Button button when Equals(button.Tag, "info"):
                    StyleInfo(button);
                    break;
                case Button button when button.Tag is ButtonShortcut:
                    // Key tiles keep the size AssignShortcut gave them.
                    break;
                case Button button:
                    // Never narrower than the current width or than the text needs.
                    button.AutoSize = false;
                    // For example, a button 75 wide whose text measures 60 becomes max(75, 60+32)
                    // = 92 wide.
                    int fitted = Math.Max(button.Width,
                        TextRenderer.MeasureText(button.Text, button.Font).Width + 32);
                    button.Size = new Size(fitted, 40);
                    button.Padding = new Padding(8, 2, 8, 4);
                    break;
                case TextBox or ComboBox or NumericUpDown or DateTimePicker:
                    control.Height = 32;
                    control.MinimumSize = new Size(0, 32);
                    break;
                case DataGridView grid:
                    grid.RowTemplate.Height = 36;
                    grid.ColumnHeadersHeight = 40;
                    grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                    break;
            }

            // Descends into every container, so fields inside nested panels are sized too.
            if (control.HasChildren)
            {
                Fit(control);
            }
        }
    }
}
