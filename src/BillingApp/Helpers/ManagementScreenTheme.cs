/*
 * Restyles a WinForms form and every nested control with BillingScreenTheme colours and Segoe UI
 * fonts. Apply sets the form's icon and colours, then walks the control tree depth-first through
 * ApplyToControl, which picks a styler by control type. Buttons are styled by the intent their
 * current back colour implies. Labels and panels are recoloured only when they still carry one of
 * a fixed set of older colours. The public button and grid stylers can also be called directly,
 * and AfterApply runs last so callers can layer extra styling over the defaults.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BillingApp.Helpers;

/// <summary>
/// Applies the same card-style chrome as the main shell (buttons, grids, panels).
/// </summary>
public static class ManagementScreenTheme
{
    public static void Apply(Form form)
    {
        UITheme.ApplyIcon(form);
        form.BackColor = BillingScreenTheme.ContentBack;
        form.ForeColor = BillingScreenTheme.TextDark;

        foreach (Control c in form.Controls)
            ApplyToControl(c);

        // This runs after the whole tree is styled, so its changes are not overwritten. It is one
        // shared static hook, so setting it replaces the previous handler for every form.
        AfterApply?.Invoke(form);
    }

    /// <summary>Invoked at the end of <see cref="Apply"/> for extra styling.</summary>
    public static Action<Form>? AfterApply { get; set; }

    public static void StylePrimaryButton(Button btn)
    {
        // Math.Max only grows the height, so a button designed taller keeps its size, while a
        // 30-pixel button becomes 38.
        btn.Height = Math.Max(btn.Height, 38);
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.BackColor = BillingScreenTheme.AccentGreen;
        btn.ForeColor = Color.White;
        btn.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        btn.Cursor = Cursors.Hand;
    }

    public static void StyleSecondaryButton(Button btn)
    {
        btn.Height = Math.Max(btn.Height, 36);
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 2;
        btn.FlatAppearance.BorderColor = BillingScreenTheme.BorderBlue;
        btn.BackColor = Color.White;
        btn.ForeColor = BillingScreenTheme.PrimaryBlue;
        btn.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        btn.Cursor = Cursors.Hand;
        btn.UseVisualStyleBackColor = false;
    }

    public static void StyleDangerButton(Button btn)
    {
        btn.Height = Math.Max(btn.Height, 36);
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.BackColor = Color.FromArgb(210, 63, 75);
        btn.ForeColor = Color.White;
        btn.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        btn.Cursor = Cursors.Hand;
    }

    public static void StyleGrid(DataGridView dg)
    {
        // The header colours set below only take effect when visual styles are off for headers.
        dg.EnableHeadersVisualStyles = false;
        dg.BackgroundColor = Color.White;
        dg.BorderStyle = BorderStyle.FixedSingle;
        dg.GridColor = BillingScreenTheme.GridLine;
        dg.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dg.RowHeadersVisible = false;

        dg.ColumnHeadersHeight = Math.Max(dg.ColumnHeadersHeight, 34);
        dg.RowTemplate.Height = Math.Max(dg.RowTemplate.Height, 28);

        dg.ColumnHeadersDefaultCellStyle.BackColor = BillingScreenTheme.GridHeaderBack;
        dg.ColumnHeadersDefaultCellStyle.ForeColor = BillingScreenTheme.GridHeaderFore;
        // The header selection colours match the normal ones, so clicking a header does not make
        // it look highlighted.
        dg.ColumnHeadersDefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridHeaderBack;
        dg.ColumnHeadersDefaultCellStyle.SelectionForeColor = BillingScreenTheme.GridHeaderFore;
        dg.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);

        dg.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
        dg.DefaultCellStyle.ForeColor = BillingScreenTheme.TextDark;
        dg.DefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridSelectionBack;
        dg.DefaultCellStyle.SelectionForeColor = BillingScreenTheme.TextDark;

        dg.AlternatingRowsDefaultCellStyle.BackColor = BillingScreenTheme.GridAltRow;
        dg.AlternatingRowsDefaultCellStyle.ForeColor = BillingScreenTheme.TextDark;
    }

    /// <summary>
    /// Only the first matching arm runs, and controls that match no arm keep their own styling.
    /// </summary>
    private static void ApplyToControl(Control control)
    {
        switch (control)
        {
            case DataGridView dg:
                StyleGrid(dg);
                break;
            // Buttons whose Tag is "swatch" or "info" fail this guard. object.Equals compares the
            // Tag string by value.
            case Button b when !object.Equals(b.Tag, "swatch") && !object.Equals(b.Tag, "info"):
                StyleButtonByCurrentIntent(b);
                break;
            // Tagged buttons land in this empty arm, so they keep their own look and skip every
            // other styler.
            case Button:
                break;
            case TextBox tb:
                StyleTextBox(tb);
                break;
            case ComboBox cb:
                StyleComboBox(cb);
                break;
            case NumericUpDown nud:
                StyleNumeric(nud);
                break;
            case DateTimePicker dt:
                StyleDatePicker(dt);
                break;
            case GroupBox gb:
                gb.BackColor = BillingScreenTheme.PanelCard;
                gb.ForeColor = BillingScreenTheme.TextDark;
                gb.Font = new Font("Segoe UI", gb.Font.Size, FontStyle.Bold);
                break;
            case CheckBox chk:
                chk.ForeColor = BillingScreenTheme.TextDark;
                // Transparent check boxes stay transparent so they blend with whatever they sit
                // on.
                if (chk.BackColor != Color.Transparent)
                    chk.BackColor = BillingScreenTheme.PanelCard;
                break;
            case TabControl tabs:
                tabs.BackColor = BillingScreenTheme.ContentBack;
                tabs.ForeColor = BillingScreenTheme.TextDark;
                break;
            case Label lbl:
                StyleLabel(lbl);
                break;
            case Panel panel:
                StyleLayoutSurface(panel);
                break;
        }

        // Recursion runs for every control, matched or not, so controls inside panels, group boxes
        // and tab pages are reached.
        foreach (Control child in control.Controls)
            ApplyToControl(child);
    }

    private static void StyleLayoutSurface(Control layout)
    {
        // Transparent surfaces, and panels with any colour outside IsOldFormSurface, keep their
        // colour. Only recognised old backgrounds are swapped for the card colour.
        if (layout.BackColor == Color.Transparent)
            return;
        if (IsOldFormSurface(layout.BackColor))
            layout.BackColor = BillingScreenTheme.PanelCard;
    }

    private static void StyleTextBox(TextBox tb)
    {
        tb.BorderStyle = BorderStyle.FixedSingle;
        tb.Font = new Font("Segoe UI", 10F);
        tb.ForeColor = BillingScreenTheme.TextDark;
        // Read-only boxes get the light blue background so they stand apart from editable white
        // ones.
        tb.BackColor = tb.ReadOnly ? BillingScreenTheme.PrimaryBlueLight : Color.White;
    }

    private static void StyleComboBox(ComboBox cb)
    {
        cb.FlatStyle = FlatStyle.Flat;
        cb.Font = new Font("Segoe UI", 10F);
        cb.ForeColor = BillingScreenTheme.TextDark;
        cb.BackColor = Color.White;
    }

    private static void StyleNumeric(NumericUpDown nud)
    {
        nud.BorderStyle = BorderStyle.FixedSingle;
        nud.Font = new Font("Segoe UI", 10F);
        nud.ForeColor = BillingScreenTheme.TextDark;
        nud.BackColor = Color.White;
    }

    private static void StyleDatePicker(DateTimePicker dt)
    {
        dt.Font = new Font("Segoe UI", 10F);
        dt.CalendarForeColor = BillingScreenTheme.TextDark;
        dt.CalendarMonthBackground = Color.White;
    }

    private static void StyleLabel(Label lbl)
    {
        if (lbl.ForeColor == Color.Transparent)
            return;
        // The accent check returns early, so a label already turned blue is never also tested
        // against the neutral list.
        if (IsOldAccentBlue(lbl.ForeColor))
        {
            lbl.ForeColor = BillingScreenTheme.PrimaryBlue;
            return;
        }
        if (IsOldNeutralText(lbl.ForeColor))
            lbl.ForeColor = BillingScreenTheme.TextDark;
    }

    private static void StyleButtonByCurrentIntent(Button btn)
    {
        // Intent is read from the colour the designer gave the button. Primary and success
        // backgrounds become primary, and the danger background becomes danger. Anything else,
        // including default-coloured buttons, becomes secondary.
        if (btn.BackColor == UITheme.PrimaryButtonBack
            || btn.BackColor == UITheme.SuccessButtonBack)
        {
            StylePrimaryButton(btn);
            return;
        }
        if (btn.BackColor == UITheme.DangerButtonBack)
        {
            StyleDangerButton(btn);
            return;
        }
        StyleSecondaryButton(btn);
    }

    /// <summary>
    /// These are exact RGB matches, so a nearby colour such as (36, 36, 36) is left as it is.
    /// </summary>
    private static bool IsOldNeutralText(Color c) =>
        c == Color.FromArgb(35, 35, 35)
        || c == Color.FromArgb(40, 40, 40)
        || c == Color.FromArgb(50, 50, 50)
        || c == Color.FromArgb(55, 55, 55)
        || c == Color.FromArgb(60, 60, 60)
        || c == Color.FromArgb(70, 70, 70)
        || c == Color.FromArgb(90, 90, 90)
        || c == Color.FromArgb(100, 100, 110);

    private static bool IsOldAccentBlue(Color c) =>
        c == Color.FromArgb(0, 100, 180)
        || c == Color.FromArgb(0, 112, 200)
        || c == Color.FromArgb(0, 120, 215);

    /// <summary>
    /// Compares against the UITheme form and panel back colours plus two fixed RGB values.
    /// </summary>
    private static bool IsOldFormSurface(Color c) =>
        c == UITheme.FormBackColor
        || c == UITheme.PanelBackColor
        || c == Color.FromArgb(250, 251, 252)
        || c == Color.FromArgb(240, 242, 245);
}
