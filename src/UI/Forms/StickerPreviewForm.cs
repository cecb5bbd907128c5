/*
 * Previews a product sticker and collects the print choices. The choice is either the built-in row
 * layout, drawn by BarcodeStickerPrinter from Settings, or a shop design fetched through
 * DesignTemplateApi and drawn by StickerTemplatePrinter from its JSON body. RefreshPreview redraws
 * whenever the design or the stickers per row change, swapping in the new bitmap and disposing the
 * old one. After the dialog closes, the caller reads Settings, Copies, StickersPerRow and
 * SelectedTemplate.
 */
using System.Text.Json.Nodes;
using BillingApp.Helpers;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Preview of a product's sticker before printing: the built-in layout (one row, with the stickers per row of the
/// print settings) or one of the sticker designs assigned to this shop, and how many to print.
/// </summary>
public sealed class StickerPreviewForm : Form
{
    private readonly BarcodeStickerPayload _payload;
    private readonly ComboBox _cmbDesign = new();
    private readonly NumericUpDown _numPerRow = new();
    private readonly NumericUpDown _numCopies = new();
    private readonly PictureBox _pic = new();
    private readonly Button _btnPrint = new();
    private readonly Button _btnCancel = new();

    /// <summary>Print settings used for the built-in layout (stickers per row may be changed here for this print).</summary>
    public StickerPrintSettings Settings { get; }

    /// <summary>Rows (built-in layout) or stickers (design) to print.</summary>
    public int Copies => (int)_numCopies.Value;

    /// <summary>Stickers in one printed row of the built-in layout.</summary>
    public int StickersPerRow => Math.Max(1, BarcodeStickerPrinter.StickersPerRowThatPrint(Settings));

    /// <summary>The chosen sticker design, or null for the built-in layout.</summary>
    public DesignTemplateDto? SelectedTemplate => (_cmbDesign.SelectedItem as DesignItem)?.Template;

    /// <summary>
    /// When includeCopiesUi is false, the copies label and spinner are hidden and Copies stays 1.
    /// perRowCaption is the text of the copies label.
    /// </summary>
    public StickerPreviewForm(
        BarcodeStickerPayload payload,
        bool includeCopiesUi = true,
        string perRowCaption = "Copies",
        StickerPrintSettings? printSettings = null)
    {
        _payload = payload;
        // A settings object passed in is the same instance the per-row spinner writes to, so the
        // caller sees the changed StickersPerRow.
        Settings = printSettings ?? new StickerPrintSettings();

        Text = "Sticker preview";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(620, 440);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5f);

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = BillingScreenTheme.HeaderBack };
        header.Controls.Add(new Label
        {
            Text = payload.ProductName ?? "Sticker preview",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(16, 8),
        });
        header.Controls.Add(new Label
        {
            Text = BarcodeStickerPrinter.GetStickerBarcodeData(payload),
            AutoSize = true,
            ForeColor = BillingScreenTheme.HeaderMuted,
            Location = new Point(18, 34),
        });

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        body.Controls.Add(new Label { Text = "Design", AutoSize = true, Location = new Point(16, 16) });
        _cmbDesign.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbDesign.SetBounds(150, 12, 300, 28);
        // The built-in entry, with a null template, is always first and selected, so
        // SelectedTemplate stays null until a design is picked or the default design loads.
        _cmbDesign.Items.Add(new DesignItem(null, "Built-in sticker"));
        _cmbDesign.SelectedIndex = 0;
        _cmbDesign.SelectedIndexChanged += (_, _) => RefreshPreview();
        body.Controls.Add(_cmbDesign);

        body.Controls.Add(new Label { Text = "Stickers per row", AutoSize = true, Location = new Point(16, 52) });
        _numPerRow.SetBounds(150, 48, 80, 28);
        _numPerRow.Minimum = 1;
        _numPerRow.Maximum = 4;
        // Clamped to 1–4 because NumericUpDown rejects a Value outside its Minimum and Maximum; a
        // stored 6 shows as 4. The handler is attached only after this, so clamping does not write
        // back to Settings.
        _numPerRow.Value = Math.Max(1, Math.Min(4, Settings.StickersPerRow));
        _numPerRow.ValueChanged += (_, _) =>
        {
            Settings.StickersPerRow = (int)_numPerRow.Value;
            RefreshPreview();
        };
        body.Controls.Add(_numPerRow);

        var lblCopies = new Label { Text = perRowCaption, AutoSize = true, Location = new Point(16, 88), Visible = includeCopiesUi };
        _numCopies.SetBounds(150, 84, 80, 28);
        _numCopies.Minimum = 1;
        _numCopies.Maximum = 999;
        _numCopies.Value = 1;
        _numCopies.Visible = includeCopiesUi;
        body.Controls.Add(lblCopies);
        body.Controls.Add(_numCopies);

        _pic.SetBounds(16, 124, 588, 200);
        _pic.BorderStyle = BorderStyle.FixedSingle;
        _pic.BackColor = Color.White;
        _pic.SizeMode = PictureBoxSizeMode.Zoom;
        body.Controls.Add(_pic);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        _btnCancel.Text = "Cancel";
        _btnCancel.SetBounds(ClientSize.Width - 116, 11, 100, 38);
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnPrint.Text = "Print";
        _btnPrint.SetBounds(_btnCancel.Left - 120, 11, 110, 38);
        _btnPrint.DialogResult = DialogResult.OK;
        ManagementScreenTheme.StylePrimaryButton(_btnPrint);
        ManagementScreenTheme.StyleSecondaryButton(_btnCancel);
        footer.Controls.Add(_btnPrint);
        footer.Controls.Add(_btnCancel);

        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        AcceptButton = _btnPrint;
        CancelButton = _btnCancel;

        // The first preview is drawn with the built-in layout before the designs have loaded.
        RefreshPreview();
        Load += async (_, _) => await LoadDesignsAsync();
        // Disposes the last bitmap; RefreshPreview disposes each earlier one.
        FormClosed += (_, _) => _pic.Image?.Dispose();
    }

    /// <summary>Adds the sticker designs assigned to this shop (none when the portal cannot be reached).</summary>
    private async Task LoadDesignsAsync()
    {
        AssignedDesigns mine;
        // Any failure leaves only the built-in entry in the list.
        try { mine = await DesignTemplateApi.MineAsync(); }
        catch { return; }
        // The form may close while the request is pending, so its controls are not touched
        // afterwards.
        if (IsDisposed) return;

        // Only active designs are listed. Selecting the default one raises SelectedIndexChanged,
        // which redraws the preview.
        foreach (var t in mine.Sticker.Where(t => t.Active))
        {
            var item = new DesignItem(t, t.Name);
            _cmbDesign.Items.Add(item);
            if (mine.DefaultStickerId == t.Id)
                _cmbDesign.SelectedItem = item;
        }
    }

    private void RefreshPreview()
    {
        // The old bitmap is disposed only after the new one is assigned, so the PictureBox never
        // shows a disposed image.
        var old = _pic.Image;
        var template = SelectedTemplate;
        // Stickers per row applies only to the built-in layout, so the spinner is disabled while a
        // design is chosen.
        _numPerRow.Enabled = template == null;
        if (template == null)
        {
            // Draws at the PictureBox width, with Zoom scaling it to fit.
            _pic.Image = BarcodeStickerPrinter.RenderRowPreviewBitmap(_payload, Settings, _pic.Width);
        }
        else
        {
            JsonObject body;
            try
            {
                // JSON that parses but is not an object, such as an array, falls back to the
                // default body through the `as` cast. Malformed JSON is caught below.
                body = JsonNode.Parse(template.BodyJson) as JsonObject ?? StickerTemplatePrinter.CreateDefault();
            }
            catch (System.Text.Json.JsonException)
            {
                body = StickerTemplatePrinter.CreateDefault();
            }
            _pic.Image = StickerTemplatePrinter.Render(body, _payload, 203);
        }
        old?.Dispose();
    }

    /// <summary>
    /// The ComboBox shows ToString, so the label is the visible text. A null template stands for
    /// the built-in layout.
    /// </summary>
    private sealed class DesignItem(DesignTemplateDto? template, string label)
    {
        public DesignTemplateDto? Template { get; } = template;

        public override string ToString() => label;
    }
}
