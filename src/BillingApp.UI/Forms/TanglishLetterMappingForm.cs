/*
 * Shows a modal help dialog on typing Tamil in Tanglish. Its header holds instructions, and a
 * status line reports whether the offline transliterator loaded, including its init error if it
 * did not. Two read-only grids follow: one lists typing examples from TanglishTypingExamples.All
 * and the other lists the older letter mappings from
 * TamilPhoneticTransliterator.GetLetterMappings. Both grids share the settings from CreateGrid.
 * ShowFor creates the form, shows it against an owner window and disposes it when it closes.
 */
using BillingApp.Helpers;
using BillingApp.Helpers.Tanglish;
using System.Drawing;

namespace BillingApp.Forms;

/// <summary>Offline engine status, real Tanglish typing examples, and legacy letter map.</summary>
public sealed class TanglishLetterMappingForm : Form
{
    public TanglishLetterMappingForm()
    {
        Text = "Tanglish help — how to type Tamil";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(720, 720);
        MinimumSize = new Size(560, 480);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 96,
            Padding = new Padding(14, 10, 14, 8),
            BackColor = Color.FromArgb(232, 245, 233)
        };
        var title = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 26,
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
            ForeColor = Color.FromArgb(27, 94, 32),
            Text = "Type English letters → Tamil (offline engine)"
        };
        var subtitle = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(40, 70, 45),
            Text = "Turn on Tamil (Tanglish). Type the English from the first tab, then Space/Enter to accept.\n" +
                   "Many grocery words are fixed by the local dictionary so typing matches this list.\n" +
                   "Esc keeps English. Tip: moccai → மொச்சை (double c)."
        };
        // The subtitle includes Tamil characters, so it is given the Tamil font when one is
        // available.
        TanglishTextBoxBinder.TryApplyTamilFont(subtitle);
        // The Fill subtitle is added before the Top title, so the title docks first and the
        // subtitle takes the space below it.
        header.Controls.Add(subtitle);
        header.Controls.Add(title);

        // Read once at construction, so the status line does not change while the dialog is open.
        bool engineOk = OfflineTamilTransliterator.IsAvailable;
        var statusBar = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            Padding = new Padding(14, 4, 14, 2),
            ForeColor = engineOk ? Color.FromArgb(20, 110, 60) : Color.FromArgb(160, 40, 40),
            Text = engineOk
                ? "Engine ready: @piraisoodan/tanglish (MIT) via Jint"
                : "Engine not loaded: " + (OfflineTamilTransliterator.InitError ?? "unknown error")
        };

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildHowToTypeTab());
        tabs.TabPages.Add(BuildLegacyMapTab());

        var closeButton = new Button
        {
            Text = "Close",
            Dock = DockStyle.Bottom,
            Height = 42,
            DialogResult = DialogResult.OK
        };
        UITheme.ApplyPrimaryButton(closeButton);
        // The same button is both accept and cancel, so Enter and Esc each close the dialog with
        // OK.
        AcceptButton = closeButton;
        CancelButton = closeButton;

        // Added in reverse of docking priority: header takes the top first, the status line sits
        // under it, Close takes the bottom and the tabs fill the rest.
        Controls.Add(tabs);
        Controls.Add(closeButton);
        Controls.Add(statusBar);
        Controls.Add(header);
    }

    private static TabPage BuildHowToTypeTab()
    {
        var page = new TabPage("How to type (examples)");
        var grid = CreateGrid();
        // In Fill mode, widths follow the FillWeight ratios 70:110:110:140. Out of 430, Category
        // gets about 16% of the width and Tip about 33%.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Category",
            HeaderText = "Category",
            FillWeight = 70
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Type",
            HeaderText = "Type this (English)",
            FillWeight = 110
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Tamil",
            HeaderText = "You get (Tamil)",
            FillWeight = 110
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Tip",
            HeaderText = "Meaning / tip",
            FillWeight = 140
        });
        TanglishTextBoxBinder.TryApplyTamilFontToGrid(grid);
        // A column's DefaultCellStyle takes precedence over the grid-wide style, so this font
        // applies to the Tamil column whatever the line above set.
        grid.Columns["Tamil"]!.DefaultCellStyle.Font = new Font("Nirmala UI", 12f);
        foreach (var example in TanglishTypingExamples.All)
            grid.Rows.Add(example.Category, example.Roman, example.Tamil, example.Tip);
        page.Controls.Add(grid);
        return page;
    }

    private static TabPage BuildLegacyMapTab()
    {
        var page = new TabPage("Legacy letter map (old)");
        var note = new Label
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(8, 6, 8, 4),
            ForeColor = Color.FromArgb(100, 80, 40),
            Text = "Old in-app rules — not used for live typing. Kept for comparison only."
        };
        var grid = CreateGrid();
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Group",
            HeaderText = "Group",
            FillWeight = 140
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Tanglish",
            HeaderText = "Type",
            FillWeight = 100
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Tamil",
            HeaderText = "Tamil",
            FillWeight = 100
        });
        TanglishTextBoxBinder.TryApplyTamilFontToGrid(grid);
        grid.Columns["Tamil"]!.DefaultCellStyle.Font = new Font("Nirmala UI", 12f);
        // The tuple comes as (tanglish, tamil, group), but the columns run Group, Type, Tamil, so
        // the values are reordered when the row is added.
        foreach (var (tanglish, tamil, group) in TamilPhoneticTransliterator.GetLetterMappings())
            grid.Rows.Add(group, tanglish, tamil);
        page.Controls.Add(grid);
        // Added after the grid so the Top note docks first and the grid fills the space under it.
        page.Controls.Add(note);
        return page;
    }

    private static DataGridView CreateGrid()
    {
        // Header colours are applied only because EnableHeadersVisualStyles is false. The
        // ColumnHeadersDefaultCellStyle initializer sets properties on the grid's existing style
        // object.
        return new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(240, 244, 248), Font = new Font("Segoe UI", 10f, FontStyle.Bold) }
        };
    }

    public static void ShowFor(IWin32Window owner)
    {
        // A form shown with ShowDialog is not disposed when it closes, so the using block releases
        // it after the dialog returns.
        using var form = new TanglishLetterMappingForm();
        form.ShowDialog(owner);
    }
}
