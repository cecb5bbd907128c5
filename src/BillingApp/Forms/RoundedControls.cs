/*
 * Draws a pill-shaped on/off switch entirely in code. OnPaint sizes the track from the control's
 * height and fills it with the on or off colour. It places a white round knob at the right end
 * when checked or the left end when not, and writes Text to the right of the track. Left mouse
 * clicks and the Space key both flip Checked, whose setter raises CheckedChanged and repaints only
 * when the value really changes. The background is filled with the parent's BackColor so the area
 * around the rounded track matches the surface it sits on.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace BillingApp.Forms;

/// <summary>iOS-style on/off switch for Settings. Fires CheckedChanged when changed.</summary>
public class ToggleSwitch : Control
{
    /// <summary>
    /// Backing field for Checked; the paint and key code read it directly to choose colours, knob
    /// side and the toggled value.
    /// </summary>
    private bool _checked;
    /// <summary>
    /// Border colours start equal to the fill colours and have no public setters, so OnColor and
    /// OffColor change only the fill, not the outline.
    /// </summary>
    private Color onColor = Color.FromArgb(40, 167, 69), offColor = Color.FromArgb(108, 117, 125),
        onBorderColor = Color.FromArgb(40, 167, 69), offBorderColor = Color.FromArgb(108, 117, 125);

    public ToggleSwitch()
    {
        // Custom painting without flicker; Selectable lets the switch take focus and react to Space.
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.Selectable |
            ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        TabStop = true;            // reachable with the Tab key
        Cursor = Cursors.Hand;
        MinimumSize = new Size(48, 24);
        Height = 32;               // default height; pill auto-sizes to fit (width tracks height)
        Width = 200;               // default width; pill renders on the left, label on the right
    }

    [Browsable(true), DefaultValue(false)]
    public bool Checked
    {
        get => _checked;
        set
        {
            // Returning early on an unchanged value keeps CheckedChanged from firing for no-op
            // assignments, such as setting true when it is already true.
            if (_checked == value) return;
            _checked = value;
            // The event fires before the repaint request, and after the field is updated, so a
            // handler that reads Checked already sees the new value.
            OnCheckedChanged(EventArgs.Empty);
            Invalidate();
        }
    }

    public event EventHandler CheckedChanged;

    protected virtual void OnCheckedChanged(EventArgs e) => CheckedChanged?.Invoke(this, e);

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color OnColor { get => onColor; set { onColor = value; Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color OffColor { get => offColor; set { offColor = value; Invalidate(); } }

    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        // Fill with the parent's actual BackColor so the rounded pill's outside corners
        // blend seamlessly with whatever backdrop we're on.
        Control parent = Parent;
        if (parent is not null)
        {
            using SolidBrush brush = new SolidBrush(parent.BackColor);
            pevent.Graphics.FillRectangle(brush, ClientRectangle);
        }
        else
            base.OnPaintBackground(pevent);
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        Graphics g = pevent.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Vertical clearance so the pill never reaches the control's top/bottom edges, even inside a grid row.
        const int clearance = 3;            // px of breathing room above and below the pill
        // With the default height of 32: trackH = max(18, 26) = 26, trackW = 52, trackY = 3. At
        // the 24 px minimum height the floor of 18 is reached exactly (24 - 6 = 18).
        int trackH = Math.Max(18, Height - clearance * 2);
        int trackW = trackH * 2;            // 2:1 wide:tall = classic pill look. The knob is a circle.
        int trackY = (Height - trackH) / 2;
        var rect = new Rectangle(0, trackY, trackW, trackH);

        Color borderCol = _checked ? onBorderColor : offBorderColor;
        Color fillColor = _checked ? onColor : offColor;

        // A radius of half the track height turns both short ends of the track into semicircles.
        using (var path = GetRoundRectangle(rect, trackH / 2))
        using (var brush = new SolidBrush(fillColor))
        using (var pen = new Pen(borderCol, 1.5f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        int knobDiameter = Math.Max(10, trackH - 4);
        // The knob sits 2 px in from either end. For the 26 px track the diameter is 22, the
        // checked X is 52 - 22 - 2 = 28, and Y is 3 + 2 = 5.
        int knobInnerX = _checked ? (rect.Right - knobDiameter - 2) : (rect.Left + 2);
        int knobInnerY = rect.Y + (trackH - knobDiameter) / 2;
        var knobRect = new Rectangle(knobInnerX, knobInnerY, knobDiameter, knobDiameter);
        using (var knobPath = GetRoundRectangle(knobRect, knobDiameter / 2))
        using (var knobBrush = new SolidBrush(Color.White))
        {
            g.FillPath(knobBrush, knobPath);
        }

        if (!string.IsNullOrEmpty(Text))
        {
            // The label starts 10 px past the track (62 with the default height). The width is
            // clamped to at least 1 so a narrow control still passes DrawString a valid rectangle.
            int textX = rect.Right + 10;
            var textRect = new Rectangle(textX, 0, Math.Max(1, Width - textX - 4), Height);
            using (var textBrush = new SolidBrush(ForeColor))
            using (var fmt = new StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Alignment = StringAlignment.Near,
                Trimming = StringTrimming.None,
                FormatFlags = StringFormatFlags.NoWrap
            })
            {
                g.DrawString(Text, Font, textBrush, textRect, fmt);
            }
        }
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, starting at the top-left corner
    /// and going clockwise. Both callers pass half the height as the radius, so the short sides
    /// become full semicircles and a square rectangle becomes a circle.
    /// </summary>
    private static GraphicsPath GetRoundRectangle(Rectangle rect, int radius)
    {
        var path = new GraphicsPath();
        path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
        path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
        path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Only the left button toggles; the base call still raises MouseClick for every button.
        if (e.Button == MouseButtons.Left)
            Checked = !Checked;
        base.OnMouseClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            // Setting Handled marks the Space press as consumed for later handlers; base.OnKeyDown
            // still raises KeyDown to subscribers.
            Checked = !_checked;
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
