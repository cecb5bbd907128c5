/*
 * Shows a modal editor for one text block on a bill and returns the result as a JsonObject in
 * Block. The constructor builds the fields and a WebView2 rich-text area. Load runs InitAsync,
 * which starts the browser, loads a blank editable page, then fills the controls and HTML from the
 * existing block or from starter text. OK runs ApplyAsync, which reads the edited HTML back from
 * the page and builds a new block from the controls. SetHtmlAsync and ReadHtmlAsync share _html so
 * that text still passes through when the browser could not start.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace BillingApp.Forms;

public sealed class BillTextBlockDialog : Form
{
    /// <summary>
    /// Placement option: Id is the value stored in the block's "placement" key, and Label is what
    /// the combo box shows through DisplayMember.
    /// </summary>
    private sealed record Place(string Id, string Label);

    // Text ─ compact
    private readonly TextBox _title;
    private readonly CheckBox _showTitle;
    private readonly CheckBox _visible;
    private readonly ComboBox _placement;

    // Home tab
    private readonly ComboBox _font;
    private readonly NumericUpDown _fontSize;
    private readonly TextBox _fontColor;
    private readonly ComboBox _align;
    private readonly CheckBox _bold;
    private readonly CheckBox _italic;
    private readonly CheckBox _underline;

    /// <summary>
    /// Stays hidden until InitAsync has started its CoreWebView2, so the empty control is never
    /// shown.
    /// </summary>
    private readonly WebView2 _editor;
    /// <summary>
    /// A deep copy of the block passed in, so the dialog reads from its own copy. It is null when a
    /// new block is being inserted.
    /// </summary>
    private readonly JsonObject? _existing;
    /// <summary>
    /// Last HTML given to SetHtmlAsync. ReadHtmlAsync returns it when the browser never started.
    /// </summary>
    private string _html = "";

    /// <summary>
    /// Stays null until OK succeeds, so a caller that gets Cancel reads no block.
    /// </summary>
    public JsonObject? Block { get; private set; }

    public BillTextBlockDialog(JsonObject? existing)
    {
        _existing = existing is null ? null : (JsonObject)existing.DeepClone();
        Text = existing is null ? "Insert text into billing" : "Edit block";
        Size = new Size(920, 580);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(780, 520);
        StartPosition = FormStartPosition.CenterParent;

        // ── Block name / visible / placement ──
        _title = new TextBox { Dock = DockStyle.Fill };
        _showTitle = new CheckBox { Text = "Show this name in print", Checked = true, AutoSize = true };
        _visible = new CheckBox { Text = "Visible", Checked = true, AutoSize = true };
        _placement = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        // Only these ids can be selected. A stored id that is not in this list leaves the combo
        // box with no selection (see SelectPlace).
        foreach (var p in new[]
                 {
                     new Place("belowHeading", "After header"),
                     new Place("belowItems", "After item table"),
                     new Place("afterTaxSummary", "Before totals"),
                     new Place("belowTotals", "After totals"),
                     new Place("belowAmountInWords", "After amount in words"),
                     new Place("aboveFooter", "Left column of page"),
                     new Place("afterSignature", "After signature"),
                     new Place("bottomOfPaper", "Bottom of paper")
                 })
            _placement.Items.Add(p);
        _placement.DisplayMember = "Label";

        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 0, AutoSize = true, BackColor = SystemColors.Control };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        void Row(string label, Control c)
        {
            // The post-increment returns the old count as the new row's index, so the first Row
            // call fills row 0 and leaves RowCount at 1.
            var r = top.RowCount++;
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, r);
            top.Controls.Add(c, 1, r);
        }

        Row("Block name", _title);
        Row("Position on bill", _placement);
        var optRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        optRow.Controls.Add(_showTitle);
        optRow.Controls.Add(_visible);
        Row("Options", optRow);

        // ── Text style ──
        _font = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        foreach (var f in new[] { "(Template default)", "Segoe UI", "Arial", "Helvetica", "Inter, sans-serif",
                     "'SF Mono','Consolas'", "Consolas", "Georgia", "Times New Roman" })
        {
            _font.Items.Add(f);
        }

        _font.SelectedIndex = 0;

        // Zero is both the start value and the minimum. InitAsync clamps stored sizes to this 0–36
        // range, because a value outside it would make NumericUpDown throw.
        _fontSize = new NumericUpDown { Minimum = 0, Maximum = 36, Value = 0, Width = 72 };
        _fontColor = new TextBox { Width = 110, Text = "#333333" };
        var pickColor = new Button { Text = "Color", AutoSize = true };
        pickColor.Click += (_, _) =>
        {
            using var dlg = new ColorDialog();
            // If the text is not a colour that ColorTranslator can parse, the exception is
            // swallowed and the picker opens with its default colour.
            try { dlg.Color = ColorTranslator.FromHtml(_fontColor.Text.Trim()); } catch { /* ignore */ }
            if (dlg.ShowDialog(this) == DialogResult.OK)
                _fontColor.Text = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
        };

        _align = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        foreach (var a in new[] { "left", "center", "right" })
            _align.Items.Add(a);
        _align.SelectedIndex = 0;

        _bold = new CheckBox { Text = "Bold", AutoSize = true };
        _italic = new CheckBox { Text = "Italic", AutoSize = true };
        _underline = new CheckBox { Text = "Underline", AutoSize = true };

        var homePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        homePanel.Controls.Add(new Label { Text = "Font", AutoSize = true, Padding = new Padding(0, 10, 4, 0) });
        homePanel.Controls.Add(_font);
        homePanel.Controls.Add(new Label { Text = "Size px", AutoSize = true, Padding = new Padding(8, 10, 4, 0) });
        homePanel.Controls.Add(_fontSize);
        homePanel.Controls.Add(new Label { Text = "Color", AutoSize = true, Padding = new Padding(8, 10, 4, 0) });
        homePanel.Controls.Add(_fontColor);
        homePanel.Controls.Add(pickColor);
        homePanel.Controls.Add(new Label { Text = "Align", AutoSize = true, Padding = new Padding(8, 10, 4, 0) });
        homePanel.Controls.Add(_align);
        homePanel.Controls.Add(_bold);
        homePanel.Controls.Add(_italic);
        homePanel.Controls.Add(_underline);
        Row("Text style", homePanel);

        // ── Ribbon strip ──
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(6), BackColor = Color.White };

        // Each button sends one browser editing command to the page's current selection. The click
        // handler reads _editor when it runs, after the constructor has set that field.
        void ExecCmd(string text, string cmd)
        {
            var btn = new Button { Text = text, AutoSize = true, MinimumSize = new Size(36, 28) };
            btn.Click += async (_, _) =>
            {
                // Standard HTML ribbon formatting via WebView (like Word desktop).
                if (_editor.CoreWebView2 is null) return;
                // The command name goes directly inside a quoted script string, so only the fixed
                // names used below are passed.
                await _editor.CoreWebView2.ExecuteScriptAsync("document.execCommand('" + cmd + "')");
            };
            toolbar.Controls.Add(btn);
        }

        ExecCmd("Bold", "bold");
        ExecCmd("Italic", "italic");
        ExecCmd("Underline", "underline");
        ExecCmd("1. List", "insertOrderedList");
        ExecCmd("• List", "insertUnorderedList");

        // Created after the toolbar buttons, but their handlers only read this field when clicked.
        _editor = new WebView2 { Dock = DockStyle.Fill, Visible = false };

        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(top, 0, 0);
        content.Controls.Add(toolbar, 0, 1);
        content.Controls.Add(_editor, 0, 2);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "OK", AutoSize = true };
        ok.Height = 36;
        ok.Dock = DockStyle.None;
        ok.Margin = new Padding(8);
        // OK has no DialogResult of its own. ApplyAsync sets it only after the HTML has been read
        // back, so the form cannot close before Block exists.
        ok.Click += async (_, _) => await ApplyAsync();
        bottom.Controls.Add(ok);
        // Cancel closes the dialog through its DialogResult without calling ApplyAsync, so Block
        // stays unset.
        bottom.Controls.Add(new Button { Text = "Cancel", AutoSize = true, Height = 36, Margin = new Padding(8), DialogResult = DialogResult.Cancel });

        Controls.Add(content);
        Controls.Add(bottom);

        // Initialisation waits for Load because the WebView2 needs a window handle before its core
        // can start.
        Load += async (_, _) => await InitAsync();
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        try
        {
            await _editor.EnsureCoreWebView2Async();
            _editor.Visible = true;
            const string empty = "<!DOCTYPE html><html><head><meta charset='utf-8'/><style>"
                + "body{font-family:Arial,sans-serif;font-size:13px;margin:10px;line-height:1.45;}"
                + "ol,ul{margin:6px 0 6px 22px;}</style></head><body contenteditable='true' id='ed'></body></html>";

            // The handler is attached before NavigateToString so the completion event cannot be
            // missed. TrySetResult ignores any later navigations.
            var ready = new TaskCompletionSource<bool>();
            _editor.NavigationCompleted += (_, _) => ready.TrySetResult(true);
            _editor.NavigateToString(empty);
            await ready.Task;
        }
        catch (Exception ex)
        {
            // On failure the dialog stays usable. The fields below are still filled, and the HTML
            // is only kept in _html.
            MessageBox.Show(this, "The text editor could not start: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // A new block starts with sample terms as its title and its list text.
        if (_existing is null)
        {
            _title.Text = "Terms & Conditions";
            await SetHtmlAsync("<ol><li><b>Goods once sold will not be taken back.</b></li>"
                + "<li>Subject to local jurisdiction only.</li></ol>");
            return;
        }

        _title.Text = _existing["title"]?.ToString() ?? "Text section";
        _showTitle.Checked = BillDesignEditForm.JsonBool(_existing["showTitle"], true);
        _visible.Checked = BillDesignEditForm.JsonBool(_existing["visible"], true);
        // A missing placement key selects "afterTaxSummary". An unknown id leaves the selection
        // empty, and ApplyAsync then saves "afterTaxSummary".
        SelectPlace(_existing["placement"]?.ToString() ?? "afterTaxSummary");

        var fam = _existing["fontFamily"]?.ToString();
        // Empty or blank family maps to the first entry. A family not in the list leaves that
        // first entry selected.
        var idx = _font.Items.IndexOf(string.IsNullOrWhiteSpace(fam) ? "(Template default)" : fam);
        if (idx >= 0) _font.SelectedIndex = idx;

        // For example, a stored 48 shows as 36, and a negative value shows as 0.
        _fontSize.Value = Math.Clamp(BillDesignEditForm.JsonInt(_existing["fontSizePx"], 0), 0, 36);
        // Older blocks may use "color" or "align" instead of "fontColor" or "alignment". The new
        // key wins when both are present.
        _fontColor.Text = _existing["fontColor"]?.ToString() ?? _existing["color"]?.ToString() ?? "#333333";
        var al = _existing["alignment"]?.ToString() ?? _existing["align"]?.ToString() ?? "left";
        var ai = _align.Items.IndexOf(al);
        if (ai >= 0) _align.SelectedIndex = ai;
        _bold.Checked = BillDesignEditForm.JsonBool(_existing["bold"], false);
        _italic.Checked = BillDesignEditForm.JsonBool(_existing["italic"], false);
        _underline.Checked = BillDesignEditForm.JsonBool(_existing["underline"], false);

        var html = _existing["html"]?.ToString();
        // Blocks with only plain "text" are HTML-encoded and wrapped in a paragraph. For example,
        // "a<b" followed by a newline and "c" becomes <p>a&lt;b<br/>c</p>.
        if (string.IsNullOrWhiteSpace(html))
            html = $"<p>{System.Net.WebUtility.HtmlEncode(_existing["text"]?.ToString() ?? "")
                .Replace("\n", "<br/>")}</p>";
        await SetHtmlAsync(html);
    }

    private async System.Threading.Tasks.Task ApplyAsync()
    {
        // Reads the live editor contents, so edits made in the page are kept, not the HTML first
        // loaded.
        var html = await ReadHtmlAsync();
        // No selection, as with a new block, falls back to "afterTaxSummary".
        var place = (_placement.SelectedItem as Place)?.Id ?? "afterTaxSummary";
        Block = new JsonObject
        {
            ["title"] = _title.Text.Trim(),
            ["showTitle"] = _showTitle.Checked,
            ["visible"] = _visible.Checked,
            ["placement"] = place,
            ["fontFamily"] = _font.SelectedItem?.ToString() ?? "(Template default)",
            ["fontSizePx"] = (int)_fontSize.Value,
            ["fontColor"] = _fontColor.Text.Trim(),
            ["alignment"] = _align.SelectedItem?.ToString() ?? "left",
            ["bold"] = _bold.Checked,
            ["italic"] = _italic.Checked,
            ["underline"] = _underline.Checked,
            ["html"] = html
        };
        DialogResult = DialogResult.OK;
        Close();
    }

    private async System.Threading.Tasks.Task SetHtmlAsync(string html)
    {
        // Stored first so ReadHtmlAsync can return it when CoreWebView2 is null.
        _html = html;
        if (_editor.CoreWebView2 is null) return;
        // Serialising gives a quoted, escaped JSON string that is also a valid JavaScript literal,
        // so quotes and line breaks in the HTML cannot end the script early.
        var json = JsonSerializer.Serialize(html);
        await _editor.CoreWebView2.ExecuteScriptAsync($"document.getElementById('ed').innerHTML = {json};");
    }

    private async System.Threading.Tasks.Task<string> ReadHtmlAsync()
    {
        // Without a running browser the HTML comes back unchanged from SetHtmlAsync.
        if (_editor.CoreWebView2 is null) return _html;
        var raw = await _editor.CoreWebView2.ExecuteScriptAsync("document.getElementById('ed').innerHTML");
        // ExecuteScriptAsync returns the result as JSON, for example "<b>x</b>" in quotes, so it
        // is decoded back to the raw string.
        return JsonSerializer.Deserialize<string>(raw) ?? "";
    }

    /// <summary>
    /// Selects the first option whose Id equals the given id exactly. If none matches, the current
    /// selection is left as it was.
    /// </summary>
    private void SelectPlace(string id)
    {
        for (var i = 0; i < _placement.Items.Count; i++)
        {
            if (_placement.Items[i] is Place p && p.Id == id)
            {
                _placement.SelectedIndex = i;
                return;
            }
        }
    }
}
