using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using BillingApp.Helpers;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Sticker design list with preview; templates (size and the text, barcode and price boxes that
/// <see cref="StickerTemplatePrinter"/> draws) are stored on the DorreVia server. Super Admin only.
/// </summary>
public sealed class StickerTemplatesForm : Form
{
    private readonly DataGridView _grid;
    private readonly PictureBox _preview;

    public StickerTemplatesForm()
    {
        Text = "Sticker design";
        Width = 1200;
        Height = 720;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BillingScreenTheme.ContentBack;

        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoGenerateColumns = false, RowHeadersVisible = false };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Sticker template", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Size", HeaderText = "Size (mm)", Width = 100 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Active", HeaderText = "Active", Width = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Description", HeaderText = "Description", Width = 200 });
        _grid.SelectionChanged += (_, _) => ShowPreview();
        ManagementScreenTheme.StyleGrid(_grid);

        _preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 120, Padding = new Padding(16, 12, 16, 8), BackColor = BillingScreenTheme.PanelCard };
        toolbar.Controls.Add(new Label { Text = "Sticker design", AutoSize = true, Location = new Point(16, 10), Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = BillingScreenTheme.TextDark });
        toolbar.Controls.Add(new Label { Text = "Design the product sticker. Templates are stored on the DorreVia server. Assign them to each business from Template access.", AutoSize = true, Location = new Point(16, 40), Font = new Font("Segoe UI", 9.5F), ForeColor = BillingScreenTheme.TextDark });
        var actions = new FlowLayoutPanel { Location = new Point(16, 66), Size = new Size(1100, 50), WrapContents = false, BackColor = BillingScreenTheme.PanelCard };
        toolbar.Controls.Add(actions);

        void Btn(string text, int width, Func<Task> act, bool primary = false, bool danger = false)
        {
            var b = new Button { Text = text, Width = width };
            b.Click += async (_, _) => await act();
            if (danger)
                b.BackColor = UITheme.DangerButtonBack;
            TradeChrome.AddButton(actions, b, primary);
        }

        Btn("Add sticker template", 190, () => EditAsync(null), primary: true);
        Btn("Edit", 90, () => Current() is { } c ? EditAsync(c) : Task.CompletedTask);
        Btn("Duplicate", 110, DuplicateAsync);
        Btn("Delete", 90, DeleteAsync, danger: true);
        Btn("Active", 90, ToggleAsync);
        Btn("Refresh", 100, ReloadAsync);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, BackColor = BillingScreenTheme.BorderBlue };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_preview);
        split.Panel2.Controls.Add(new Label { Text = "Preview", Dock = DockStyle.Top, Height = 32, Font = new Font("Segoe UI", 11, FontStyle.Bold), BackColor = BillingScreenTheme.PanelCard, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) });
        Controls.Add(split);
        Controls.Add(toolbar);

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);

        Shown += async (_, _) =>
        {
            if (split.Width > 400)
                split.SplitterDistance = split.Width / 2;
            if (!SessionUser.IsSuperAdmin)
            {
                MessageBox.Show(this, "Sticker design is available to Super Admin.", "Sticker design", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            await ReloadAsync();
        };
    }

    /// <summary>What the preview prints on a sticker.</summary>
    internal static BarcodeStickerPayload SamplePayload() => new()
    {
        ShopName = "Sample Shop",
        ProductName = "Rice 1kg",
        UnitValue = "1",
        MeasureUnitCode = "KG",
        BarcodeId = "8901234567890",
        MRP = 80m,
        SellingPrice = 72m,
        PackedDate = DateTime.Today,
        ExpiryDate = DateTime.Today.AddMonths(6)
    };

    internal static JsonObject Body(DesignTemplateDto template)
    {
        try
        {
            return JsonNode.Parse(template.BodyJson) as JsonObject ?? StickerTemplatePrinter.CreateDefault();
        }
        catch (JsonException)
        {
            return StickerTemplatePrinter.CreateDefault();
        }
    }

    private DesignTemplateDto? Current() => (_grid.CurrentRow?.DataBoundItem as Row)?.Template;

    private async Task ReloadAsync()
    {
        var keep = Current()?.Id;
        var (ok, message, items) = await DesignTemplateApi.ListAsync("sticker");
        if (!ok)
        {
            MessageBox.Show(this, message, "Sticker design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _grid.DataSource = items.Select(t => new Row(t)).ToList();
        foreach (DataGridViewRow r in _grid.Rows)
            if (r.DataBoundItem is Row row && row.Template.Id == keep) { _grid.CurrentCell = r.Cells[0]; break; }
        ShowPreview();
    }

    private void ShowPreview()
    {
        var old = _preview.Image;
        _preview.Image = Current() is { } t ? StickerTemplatePrinter.Render(Body(t), SamplePayload(), 203) : null;
        old?.Dispose();
    }

    private async Task SaveAsync(string? id, string name, string description, bool active, JsonObject body)
    {
        var (ok, message, _) = await DesignTemplateApi.SaveAsync("sticker", id, name, description, active, body.ToJsonString());
        if (!ok)
        {
            MessageBox.Show(this, message, "Sticker design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync();
    }

    private async Task EditAsync(DesignTemplateDto? existing)
    {
        using var dlg = new StickerTemplateEditDialog(existing?.Name ?? "New sticker", existing?.Description ?? "", existing?.Active ?? true,
            existing == null ? StickerTemplatePrinter.CreateDefault() : Body(existing));
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        await SaveAsync(existing?.Id.ToString(), dlg.TemplateName, dlg.Description, dlg.Active, dlg.Body);
    }

    private Task DuplicateAsync() =>
        Current() is { } t ? SaveAsync(null, t.Name + " copy", t.Description, true, Body(t)) : Task.CompletedTask;

    private Task ToggleAsync() =>
        Current() is { } t ? SaveAsync(t.Id.ToString(), t.Name, t.Description, !t.Active, Body(t)) : Task.CompletedTask;

    private async Task DeleteAsync()
    {
        if (Current() is not { } t) return;
        if (MessageBox.Show(this, $"Delete \"{t.Name}\"?", "Sticker design", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var (ok, message) = await DesignTemplateApi.DeleteAsync(t.Id.ToString());
        if (!ok)
        {
            MessageBox.Show(this, message, "Sticker design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync();
    }

    private sealed class Row(DesignTemplateDto template)
    {
        public DesignTemplateDto Template { get; } = template;
        public string Name => Template.Name;
        public string Size => $"{Body(Template)["widthMm"]} x {Body(Template)["heightMm"]}";
        public bool Active => Template.Active;
        public string Description => Template.Description;
    }
}

/// <summary>Edits one sticker template: name, size and the boxes printed on it, with a live preview.</summary>
internal sealed class StickerTemplateEditDialog : Form
{
    private static readonly string[] Types = { "text", "barcode", "qr" };
    private static readonly string[] Fields = { "shop", "product", "barcode", "mrp", "price", "unit", "packed", "expiry", "custom" };
    private static readonly string[] Aligns = { "left", "center", "right" };

    private readonly TextBox _name = new() { Width = 320 };
    private readonly TextBox _desc = new() { Width = 320 };
    private readonly CheckBox _active = new() { Text = "Active", AutoSize = true };
    private readonly NumericUpDown _width = new() { Minimum = 10, Maximum = 150, DecimalPlaces = 1, Width = 90 };
    private readonly NumericUpDown _height = new() { Minimum = 10, Maximum = 150, DecimalPlaces = 1, Width = 90 };
    private readonly DataGridView _elements = new() { Dock = DockStyle.Fill, RowHeadersVisible = true, AllowUserToAddRows = true, AllowUserToDeleteRows = true };
    private readonly PictureBox _preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

    public string TemplateName => _name.Text.Trim();
    public string Description => _desc.Text.Trim();
    public bool Active => _active.Checked;
    public JsonObject Body => BuildBody();

    public StickerTemplateEditDialog(string name, string description, bool active, JsonObject body)
    {
        Text = "Sticker template";
        Width = 1180;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        var fields = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(12, 8, 12, 4) };
        void Field(string label, Control c)
        {
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(8, 8, 4, 0) });
            fields.Controls.Add(c);
        }
        Field("Name", _name);
        Field("Description", _desc);
        fields.Controls.Add(_active);
        fields.SetFlowBreak(_active, true);
        Field("Width (mm)", _width);
        Field("Height (mm)", _height);

        _elements.Columns.Add(new DataGridViewComboBoxColumn { Name = "Type", HeaderText = "Type", DataSource = Types, Width = 90 });
        _elements.Columns.Add(new DataGridViewComboBoxColumn { Name = "Field", HeaderText = "Shows", DataSource = Fields, Width = 100 });
        _elements.Columns.Add(new DataGridViewTextBoxColumn { Name = "Text", HeaderText = "Text (custom)", Width = 140 });
        foreach (var c in new[] { "X", "Y", "W", "H" })
            _elements.Columns.Add(new DataGridViewTextBoxColumn { Name = c, HeaderText = c + " (mm)", Width = 62 });
        _elements.Columns.Add(new DataGridViewTextBoxColumn { Name = "FontSize", HeaderText = "Font", Width = 50 });
        _elements.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Bold", HeaderText = "Bold", Width = 45 });
        _elements.Columns.Add(new DataGridViewComboBoxColumn { Name = "Align", HeaderText = "Align", DataSource = Aligns, Width = 80 });
        ManagementScreenTheme.StyleGrid(_elements);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
        split.Panel1.Controls.Add(_elements);
        split.Panel2.Controls.Add(_preview);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 8), BackColor = BillingScreenTheme.PanelCard };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 110 };
        var save = new Button { Text = "Save sticker template", Width = 200 };
        save.Click += (_, _) => Save();
        TradeChrome.AddButton(bar, cancel, false);
        TradeChrome.AddButton(bar, save, true);

        Controls.Add(split);
        Controls.Add(fields);
        Controls.Add(bar);
        split.SplitterDistance = 700;
        CancelButton = cancel;
        UITheme.ApplyForm(this);

        _name.Text = name;
        _desc.Text = description;
        _active.Checked = active;
        _width.Value = (decimal)Math.Clamp(Num(body["widthMm"], 50), 10, 150);
        _height.Value = (decimal)Math.Clamp(Num(body["heightMm"], 30), 10, 150);
        if (body["elements"] is JsonArray elements)
        {
            foreach (var node in elements)
            {
                if (node is not JsonObject el) continue;
                _elements.Rows.Add(Pick(Types, el["type"]), Pick(Fields, el["field"]), el["text"]?.ToString() ?? "",
                    Str(el["x"]), Str(el["y"]), Str(el["w"]), Str(el["h"]), Str(el["fontSize"]),
                    el["bold"] is JsonValue b && b.TryGetValue<bool>(out var bold) && bold, Pick(Aligns, el["align"]));
            }
        }

        _width.ValueChanged += (_, _) => RefreshPreview();
        _height.ValueChanged += (_, _) => RefreshPreview();
        _elements.CellValueChanged += (_, _) => RefreshPreview();
        _elements.RowsRemoved += (_, _) => RefreshPreview();
        _elements.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_elements.IsCurrentCellDirty && _elements.CurrentCell is DataGridViewCheckBoxCell or DataGridViewComboBoxCell)
                _elements.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        Load += (_, _) => RefreshPreview();
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            MessageBox.Show(this, "Enter a name for this sticker template.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _elements.EndEdit();
        DialogResult = DialogResult.OK;
        Close();
    }

    private JsonObject BuildBody()
    {
        var elements = new JsonArray();
        foreach (DataGridViewRow row in _elements.Rows)
        {
            if (row.IsNewRow) continue;
            elements.Add(new JsonObject
            {
                ["type"] = row.Cells["Type"].Value?.ToString() ?? "text",
                ["field"] = row.Cells["Field"].Value?.ToString() ?? "product",
                ["x"] = Num(row.Cells["X"].Value, 0),
                ["y"] = Num(row.Cells["Y"].Value, 0),
                ["w"] = Num(row.Cells["W"].Value, 20),
                ["h"] = Num(row.Cells["H"].Value, 5),
                ["fontSize"] = Num(row.Cells["FontSize"].Value, 8),
                ["bold"] = row.Cells["Bold"].Value is true,
                ["align"] = row.Cells["Align"].Value?.ToString() ?? "left",
                ["text"] = row.Cells["Text"].Value?.ToString() ?? ""
            });
        }

        return new JsonObject
        {
            ["widthMm"] = (double)_width.Value,
            ["heightMm"] = (double)_height.Value,
            ["elements"] = elements
        };
    }

    private void RefreshPreview()
    {
        var old = _preview.Image;
        _preview.Image = StickerTemplatePrinter.Render(BuildBody(), StickerTemplatesForm.SamplePayload(), 203);
        old?.Dispose();
    }

    private static string Pick(string[] options, JsonNode? node)
    {
        var value = (node?.ToString() ?? "").ToLowerInvariant();
        return options.Contains(value) ? value : options[0];
    }

    private static string Str(JsonNode? node) => node?.ToString() ?? "";

    private static double Num(object? value, double fallback) =>
        double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
}
