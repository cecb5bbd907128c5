/*
 * Holds the shared WinForms look: colors and sizes, Apply methods that set them on buttons, forms,
 * panels and grid headers, and image and icon loading from beside the executable. It also builds
 * rows of shortcut hint labels. ApplyForm is the usual entry point for a window: it sets the
 * background, applies the app icon, then runs the optional AfterApply hook. The icon is cached in
 * a static field after the first successful load. When no .ico file exists, the icon is built from
 * a PNG into an in-memory ICO. Shortcut rows are plain auto-sized labels added in display order to
 * a FlowLayoutPanel.
 */
using BillingApp;
using BillingApp.Helpers;
using System.Linq;

namespace BillingApp.Helpers
{
    public static class UITheme
    {
        /// <summary>
        /// Base colors applied by ApplyForm and ApplyPanel.
        /// </summary>
        public static Color FormBackColor => Color.FromArgb(240, 242, 245);
        public static Color PanelBackColor => Color.FromArgb(250, 251, 252);
        public static Color PrimaryButtonBack => Color.FromArgb(0, 122, 204);
        public static Color PrimaryButtonFore => Color.White;
        public static Color SuccessButtonBack => Color.FromArgb(40, 167, 69);
        public static Color DangerButtonBack => Color.FromArgb(220, 53, 69);
        /// <summary>
        /// Shared by all four Apply button methods.
        /// </summary>
        public const int ButtonHeight = 36;
        public const int DefaultButtonWidth = 100;
        /// <summary>
        /// Cache for GetAppIcon; only a successful load is stored, so a missing icon is searched
        /// for again on every call.
        /// </summary>
        private static Icon? _appIcon;

        /// <summary>
        /// Looks in the Images subfolder of the executable directory first, then in the directory
        /// itself, and returns null when neither holds the file.
        /// </summary>
        public static string? FindImage(string fileName)
        {
            string dir = AppPaths.ExecutableDirectory;
            var candidates = new[]
            {
                Path.Combine(dir, "Images", fileName),
                Path.Combine(dir, fileName)
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Builds a rounded-rectangle region from a quarter circle at each corner, drawn clockwise
        /// from the top-left, and lets the path close the straight edges between them. r is the arc
        /// diameter: with radius 8, each corner arc sits in a 16×16 box, and the top-right one
        /// starts at (Width−16, 0). The returned Region is new, so disposing it is up to the
        /// caller.
        /// </summary>
        public static Region RoundedRegion(Size size, int radius)
        {
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            int r = radius * 2;
            // GDI+ angles run clockwise from the positive x-axis: starting at 180 and sweeping 90
            // traces the corner from the left edge up to the top.
            path.AddArc(0, 0, r, r, 180, 90);
            path.AddArc(size.Width - r, 0, r, r, 270, 90);
            path.AddArc(size.Width - r, size.Height - r, r, r, 0, 90);
            path.AddArc(0, size.Height - r, r, r, 90, 90);
            path.CloseFigure();
            return new Region(path);
        }

        public static Image? LoadImage(string fileName)
        {
            string? path = FindImage(fileName);
            if (path == null) return null;
            // Load through an in-memory copy so the file on disk is not kept locked
            using var ms = new MemoryStream(File.ReadAllBytes(path));
            using var original = Image.FromStream(ms);
            // Image.FromStream needs its stream open for the image's lifetime. Copying into a new
            // Bitmap detaches the pixels, so the stream and the original can both be disposed
            // here.
            return new Bitmap(original);
        }

        private static Icon? GetAppIcon()
        {
            // Search order: app.ico beside the executable, then Resources/app.ico, then a PNG
            // converted at runtime.
            if (_appIcon != null) return _appIcon;

            try
            {
                // Prefer `.ico` if present. Otherwise fall back to the PNG
                // and build an ICO from it at runtime.
                string dir = AppPaths.ExecutableDirectory;

                string icoPath = Path.Combine(dir, "app.ico");
                if (File.Exists(icoPath))
                {
                    _appIcon = new Icon(icoPath);
                    return _appIcon;
                }

                icoPath = Path.Combine(dir, "Resources", "app.ico");
                if (File.Exists(icoPath))
                {
                    _appIcon = new Icon(icoPath);
                    return _appIcon;
                }

                // No .ico: synthesize a multi-size ICO from the PNG at runtime.
                string? pngPath = FindImage("CB SmartPOS.png");
                if (!string.IsNullOrWhiteSpace(pngPath))
                {
                    _appIcon = BuildMultiSizeIcon(pngPath);
                    return _appIcon;
                }
            }
            catch { /* If icon fails, ignore */ }

            // Reached when no source exists or loading threw; the form then keeps its default
            // icon.
            return null;
        }

        /// <summary>
        /// Writes an ICO file in memory whose frames are PNG-encoded images at 16, 32 and 48
        /// pixels, a layout the ICO format allows.
        /// </summary>
        private static Icon? BuildMultiSizeIcon(string pngPath)
        {
            using var original = new Bitmap(pngPath);

            // Standard ICO frame sizes
            const int W = 16, H = 32, D = 48;
            var sizes = new[] { W, H, D };
            var pngBytes = new List<byte[]>();

            foreach (int size in sizes)
            {
                // Each frame is square, so a non-square source is stretched to fit rather than
                // letterboxed.
                using var resized = new Bitmap(size, size);
                using (var g = Graphics.FromImage(resized))
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Scale the PNG to fill the square frame.
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(original, new Rectangle(0, 0, size, size));
                }

                using var ms = new MemoryStream();
                // Each frame is stored as complete PNG bytes, which become the image data behind
                // one directory entry.
                resized.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                pngBytes.Add(ms.ToArray());
            }

            using var ico = new MemoryStream();
            using var bw = new BinaryWriter(ico);

            // ICONDIR
            bw.Write((short)0);
            // ICONDIR layout: a reserved zero, type 1 for icon, then the number of entries.
            bw.Write((short)1);
            bw.Write((short)sizes.Length);

            // With three frames, the first PNG begins at offset 54 (6 + 3×16). Each later one
            // begins at the previous offset plus the previous PNG's length.
            int imageOffset = 6 + (16 * sizes.Length); // 6 header + 16 per entry
            for (int i = 0; i < sizes.Length; i++)
            {
                // The fields below add up to 16 bytes, the per-entry size assumed in imageOffset.
                bw.Write((byte)sizes[i]);        // width
                bw.Write((byte)sizes[i]);        // height
                bw.Write((byte)0);               // color count
                bw.Write((byte)0);               // reserved
                bw.Write((short)1);              // planes
                bw.Write((short)32);             // bit count
                bw.Write((int)pngBytes[i].Length);
                bw.Write(imageOffset);
                imageOffset += pngBytes[i].Length;
            }

            // Frame data follows the directory in the same order as the entries, so the offsets
            // written above line up.
            foreach (var bytes in pngBytes)
                bw.Write(bytes);

            bw.Flush();

            // Rewound so that Icon reads the ICO from its first byte.
            ico.Position = 0;
            return new Icon(ico);
        }

        public static void ApplyPrimaryButton(Button btn)
        {
            btn.Height = ButtonHeight;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = PrimaryButtonBack;
            btn.ForeColor = PrimaryButtonFore;
            // Swaps in a bold 9.5 pt font from the button's current family; the primary style is
            // the only one that changes the font.
            btn.Font = new Font(btn.Font.FontFamily, 9.5f, FontStyle.Bold);
        }

        public static void ApplySuccessButton(Button btn)
        {
            btn.Height = ButtonHeight;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = SuccessButtonBack;
            btn.ForeColor = Color.White;
        }

        public static void ApplyDangerButton(Button btn)
        {
            btn.Height = ButtonHeight;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = DangerButtonBack;
            btn.ForeColor = Color.White;
        }

        public static void ApplyStandardButton(Button btn)
        {
            btn.Height = ButtonHeight;
            // MinimumSize keeps layout from shrinking the button below 36 pixels tall, while the
            // width stays free.
            btn.MinimumSize = new Size(0, ButtonHeight);
        }

        public static void ApplyIcon(Form form)
        {
            var icon = GetAppIcon();
            if (icon != null)
                form.Icon = icon;
        }

        /// <summary>Optional hook invoked at the end of <see cref="ApplyForm"/>.</summary>
        public static Action<Form>? AfterApply { get; set; }

        public static void ApplyForm(Form form)
        {
            form.BackColor = FormBackColor;
            ApplyIcon(form);
            // Runs last, so the hook sees the background and icon just set and can override them.
            AfterApply?.Invoke(form);
        }

        public static void ApplyPanel(Panel panel)
        {
            panel.BackColor = PanelBackColor;
        }

        /// <summary>Shortcut hint label color (muted gray).</summary>
        public static Color ShortcutMuted => Color.FromArgb(90, 90, 90);

        /// <summary>Shortcut key — blue.</summary>
        public static Color ShortcutKeyBlue => Color.FromArgb(0, 99, 177);

        /// <summary>Shortcut key — green.</summary>
        public static Color ShortcutKeyGreen => Color.FromArgb(0, 120, 80);

        /// <summary>Shortcut key — purple.</summary>
        public static Color ShortcutKeyPurple => Color.FromArgb(88, 43, 184);

        /// <summary>
        /// Gray used for the "·" dots between shortcut groups.
        /// </summary>
        public static Color ShortcutSeparator => Color.FromArgb(140, 140, 140);

        public static void ApplyDataGridViewBoldHeaders(DataGridView dg)
        {
            var header = dg.ColumnHeadersDefaultCellStyle;
            header.Font = new Font(dg.Font, FontStyle.Bold);
            dg.ColumnHeadersDefaultCellStyle = header;
            // Headers then draw from ColumnHeadersDefaultCellStyle rather than the system visual
            // style.
            dg.EnableHeadersVisualStyles = false;
        }

        /// <summary>
        /// Populates the standard shortcut line on list/master screens (Ctrl+F Search · Ctrl+N New · Enter/F2 Edit · Del Delete).
        /// </summary>
        public static void PopulateListScreenShortcuts(FlowLayoutPanel flow)
        {
            // Existing controls are cleared first, so calling this again rebuilds the row instead
            // of duplicating it. No wrapping plus GrowAndShrink keeps the hints on one line sized
            // to their text.
            flow.Controls.Clear();
            flow.WrapContents = false;
            flow.AutoSize = true;
            flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flow.BackColor = Color.Transparent;
            var baseFont = new Font("Segoe UI", 9.5f);
            var bold = new Font("Segoe UI", 9.5f, FontStyle.Bold);

            // Labels appear in call order: plain words in muted gray, keys bold and colored,
            // separators in separator gray.
            Add("Shortcuts:");
            Add("Ctrl+F", bold, ShortcutKeyBlue);
            Add("Search");
            Add("·", baseFont, ShortcutSeparator);
            Add("Ctrl+N", bold, ShortcutKeyBlue);
            Add("New");
            Add("·", baseFont, ShortcutSeparator);
            Add("Enter", bold, ShortcutKeyPurple);
            Add("/");
            Add("F2", bold, ShortcutKeyPurple);
            Add("Edit");
            Add("·", baseFont, ShortcutSeparator);
            Add("Del", bold, ShortcutKeyGreen);
            Add("Delete");
            Add("·", baseFont, ShortcutSeparator);
            Add("↑", bold, ShortcutKeyPurple);
            Add("/");
            Add("↓", bold, ShortcutKeyPurple);
            Add("Move");

            // Local helper: an omitted font or color falls back to the regular font and muted
            // gray, and the right margin of 4 spaces the labels apart.
            void Add(string text, Font? font = null, Color? fore = null)
            {
                flow.Controls.Add(new Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = font ?? baseFont,
                    ForeColor = fore ?? ShortcutMuted,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 2, 4, 0)
                });
            }
        }

        /// <summary>
        /// Populates a shortcut line with mixed highlighted keys.
        /// KeyColor for keys: 0 = blue, 1 = green, 2 = purple; for plain text 3 = separator.
        /// </summary>
        public static void PopulateShortcutSegments(FlowLayoutPanel flow, params (string Text, bool IsKey, int KeyColor)[] segments)
        {
            flow.Controls.Clear();
            flow.WrapContents = false;
            flow.AutoSize = true;
            flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flow.BackColor = Color.Transparent;
            var baseFont = new Font("Segoe UI", 9.5f);
            var bold = new Font("Segoe UI", 9.5f, FontStyle.Bold);

            // Example: ("Ctrl+S", true, 1) gives a bold green label, ("·", false, 3) a regular
            // separator-gray label, and ("Save", false, 0) regular muted text.
            foreach (var (text, isKey, keyColor) in segments)
            {
                // For keys, 1 means green, 2 purple, and 0 or any other value blue. For plain
                // text, only 3 changes the color, to separator gray.
                Color fore = isKey
                    ? keyColor switch
                    {
                        1 => ShortcutKeyGreen,
                        2 => ShortcutKeyPurple,
                        _ => ShortcutKeyBlue
                    }
                    : keyColor == 3 ? ShortcutSeparator : ShortcutMuted;

                flow.Controls.Add(new Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = isKey ? bold : baseFont,
                    ForeColor = fore,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 2, 4, 0)
                });
            }
        }
    }
}
