/*
 * Lets a Super Admin choose a business and set which invoice template and which sticker templates
 * it may print, plus a default sticker. On load the form checks the signed-in role, fetches the
 * business list and both template catalogs, and fills the combo boxes and the checked list.
 * Picking a business fetches its saved assignment and shows it in the controls. Checking stickers
 * rebuilds the default-sticker choices from the checked set. Save reads the controls back and
 * sends one assignment for the selected business, while the shared _loading flag stops code-driven
 * list changes from starting another assignment fetch.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Super Admin picks a business and decides which invoice design and which sticker
/// templates that business can print.
/// </summary>
public sealed class TemplateAccessForm : Form
{
    /// <summary>
    /// True while controls are filled in code. LoadAssignmentAsync returns early while it is set,
    /// so clearing or refilling _business does not start a fetch for a half-built list.
    /// </summary>
    private bool _loading;

    private readonly ComboBox _business = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    private readonly ComboBox _invoice = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    private readonly CheckedListBox _stickers = new() { CheckOnClick = true, IntegralHeight = false };
    private readonly ComboBox _defaultSticker = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };

    /// <summary>
    /// Catalogs from the last successful load. The list controls show IdItem entries built from
    /// them, each carrying the template Id.
    /// </summary>
    private List<DesignTemplateDto> _invoiceTemplates = new();
    private List<DesignTemplateDto> _stickerTemplates = new();

    public TemplateAccessForm()
    {
        Text = "Template access";
        Width = 760;
        Height = 640;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = BillingScreenTheme.ContentBack;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(16),
            RowCount = 8,
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        root.Controls.Add(Title("Template access"), 0, 0);
        root.Controls.Add(Hint("Choose a business, then the invoice design and the sticker templates that business can print."), 0, 1);

        root.Controls.Add(Label("Business"), 0, 2);
        root.Controls.Add(_business, 0, 3);

        root.Controls.Add(Label("Invoice design"), 0, 4);
        var invRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        invRow.Controls.Add(_invoice);
        root.Controls.Add(invRow, 0, 5);

        var stickerRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Height = 28,
        };
        stickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        stickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        stickerRow.Controls.Add(Label("Sticker templates"), 0, 0);
        stickerRow.Controls.Add(Label("Default sticker on the product screen"), 1, 0);
        root.Controls.Add(stickerRow, 0, 6);

        var stickerGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
        };
        stickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        stickerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _stickers.Dock = DockStyle.Fill;
        _defaultSticker.Dock = DockStyle.Top;
        stickerGrid.Controls.Add(_stickers, 0, 0);
        stickerGrid.Controls.Add(_defaultSticker, 1, 0);
        root.Controls.Add(stickerGrid, 0, 7);

        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
        // The first seven rows have fixed heights for the title, hint, labels, business combo,
        // invoice row and sticker label row. The last row takes all remaining height for the
        // sticker list and default combo.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var save = new Button { Text = "Save", AutoSize = true, Anchor = AnchorStyles.Right };
        // SaveAsync shows its own messages, so the handler only awaits it.
        save.Click += async (_, _) => await SaveAsync();
        UITheme.ApplySuccessButton(save);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(12),
        };
        buttons.Controls.Add(save);

        Controls.Add(root);
        Controls.Add(buttons);

        _business.SelectedIndexChanged += async (_, _) => await LoadAssignmentAsync();
        // ItemCheck fires before the item's checked state changes, so the rebuild is posted with
        // BeginInvoke to run after the new state is in place. Run directly, it would miss the
        // sticker just toggled.
        _stickers.ItemCheck += (_, e) => BeginInvoke(new Action(RefreshDefaultSticker));

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);

        Load += async (_, _) =>
        {
            // Users other than Super Admin are told and the form closes before any server call.
            if (!SessionUser.IsSuperAdmin)
            {
                MessageBox.Show(this, "Template access is available to Super Admin.", "Template access",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }

            await LoadCatalogAsync();
        };
    }

    private async Task LoadCatalogAsync()
    {
        var token = PortalSessionStore.GetSessionToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show(this, "Sign in again so the app can reach the DorreVia server.", "Template access",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Businesses are fetched first. If that call fails, nothing else is fetched and the
        // controls keep their contents.
        var (ok, detail, businesses) = await DorreviaPosApiClient.AdminListInstallationsAsync(
            "https://pos.example", token);
        if (!ok)
        {
            MessageBox.Show(this, detail, "Template access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Both catalogs are fetched one after the other. If either fails, the invoice error is
        // shown when present, otherwise the sticker error, and no control is changed.
        var (invOk, invErr, invoices) = await DesignTemplateApi.ListAsync("invoice");
        var (stkOk, stkErr, stickers) = await DesignTemplateApi.ListAsync("sticker");
        if (!invOk || !stkOk)
        {
            MessageBox.Show(this, invErr ?? stkErr, "Template access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _invoiceTemplates = invoices;
        _stickerTemplates = stickers;

        // Set before the clears and adds, because changing _business.Items can raise
        // SelectedIndexChanged.
        _loading = true;

        _business.Items.Clear();
        // Sorted by ShopLabel; a business with a blank label is shown by its license key instead.
        foreach (var b in businesses.OrderBy(b => b.ShopLabel))
            _business.Items.Add(new BizItem(b.Id, string.IsNullOrWhiteSpace(b.ShopLabel) ? b.LicenseKey : b.ShopLabel));

        _invoice.Items.Clear();
        // Id 0 is the "no invoice design" entry. SelectId lands on it for a null or unknown Id,
        // and SaveAsync sends null for it.
        _invoice.Items.Add(new IdItem(0, "(No invoice design — built-in bill)"));
        foreach (var t in invoices)
            _invoice.Items.Add(new IdItem(t.Id, t.Name + (t.Active ? "" : " (inactive)")));

        _stickers.Items.Clear();
        foreach (var t in stickers)
            _stickers.Items.Add(new IdItem(t.Id, t.Name + (t.Active ? "" : " (inactive)")));

        // Cleared before selecting the first business, so that this selection does run
        // LoadAssignmentAsync for it.
        _loading = false;

        if (_business.Items.Count > 0)
            _business.SelectedIndex = 0;
    }

    private async Task LoadAssignmentAsync()
    {
        if (_loading || _business.SelectedItem is not BizItem biz)
            return;

        var (ok, detail, access) = await DesignTemplateApi.AssignmentAsync(biz.Id);
        // If another business was picked while the request was pending, this older result is
        // dropped so it cannot overwrite the controls for the newer choice.
        if (!ReferenceEquals(biz, _business.SelectedItem)) return;
        if (!ok)
        {
            MessageBox.Show(this, detail, "Template access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _loading = true;
        // A null InvoiceTemplateId maps to 0, the "no invoice design" entry.
        SelectId(_invoice, access.InvoiceTemplateId ?? 0);
        for (var i = 0; i < _stickers.Items.Count; i++)
        {
            var id = ((IdItem)_stickers.Items[i]).Id;
            // Each SetItemChecked raises ItemCheck and queues a RefreshDefaultSticker. Those
            // queued runs happen later and keep the selected default by its Id.
            _stickers.SetItemChecked(i, access.StickerTemplateIds.Contains(id));
        }

        _loading = false;
        // Rebuilt here directly so the saved default can be selected at once. If that default is
        // not among the checked stickers, SelectId falls back to the first entry.
        RefreshDefaultSticker();
        if (access.DefaultStickerTemplateId is { } d)
            SelectId(_defaultSticker, d);
    }

    private void RefreshDefaultSticker()
    {
        // Remembers the current default by Id, or 0 when none, so it survives the rebuild while
        // its sticker stays checked. If it was unchecked, SelectId falls back to index 0, "(First
        // checked sticker)".
        var keep = (_defaultSticker.SelectedItem as IdItem)?.Id ?? 0;
        _defaultSticker.Items.Clear();
        _defaultSticker.Items.Add(new IdItem(0, "(First checked sticker)"));
        for (var i = 0; i < _stickers.Items.Count; i++)
        {
            if (_stickers.GetItemChecked(i))
                _defaultSticker.Items.Add(_stickers.Items[i]);
        }

        SelectId(_defaultSticker, keep);
        if (_defaultSticker.SelectedIndex < 0 && _defaultSticker.Items.Count > 0)
            _defaultSticker.SelectedIndex = 0;
    }

    private async Task SaveAsync()
    {
        if (_business.SelectedItem is not BizItem biz)
        {
            MessageBox.Show(this, "Choose a business.", "Template access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var invoiceId = (_invoice.SelectedItem as IdItem)?.Id ?? 0;
        var stickerIds = new List<long>();
        // CheckedItems follows list order, so FirstOrDefault below picks the topmost checked
        // sticker.
        foreach (var item in _stickers.CheckedItems)
        {
            if (item is IdItem id)
                stickerIds.Add(id.Id);
        }

        var defaultId = (_defaultSticker.SelectedItem as IdItem)?.Id ?? 0;

        var (ok, detail) = await DesignTemplateApi.SaveAssignmentAsync(
            biz.Id,
            invoiceId > 0 ? invoiceId : null,
            stickerIds,
            defaultId > 0 ? defaultId : stickerIds.FirstOrDefault());

        // The result is reported either way, and the form stays open for further edits.
        MessageBox.Show(this, ok ? "Saved. That business will print these templates." : detail,
            "Template access", MessageBoxButtons.OK,
            ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Selects the item whose Id matches. When none does, it selects index 0 if the box has items,
    /// so a missing or unknown Id lands on the placeholder entry of _invoice or _defaultSticker.
    /// </summary>
    private static void SelectId(ComboBox box, long id)
    {
        foreach (var o in box.Items)
        {
            if (o is IdItem item && item.Id == id)
            {
                box.SelectedItem = item;
                return;
            }
        }

        if (box.Items.Count > 0)
            box.SelectedIndex = 0;
    }

    private static Label Title(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI", 14f, FontStyle.Bold),
        ForeColor = BillingScreenTheme.TextDark,
    };

    private static Label Hint(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Height = 36,
        Dock = DockStyle.Fill,
        ForeColor = Color.FromArgb(90, 90, 90),
    };

    private static Label Label(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
    };

    /// <summary>
    /// ToString supplies the text the ComboBox shows, and Id is what the calls use.
    /// LoadAssignmentAsync compares these items with ReferenceEquals, so only the exact object
    /// counts, not an equal record.
    /// </summary>
    private sealed record BizItem(int Id, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Shared by the invoice, sticker and default lists; template Ids are long, while business Ids
    /// in BizItem are int.
    /// </summary>
    private sealed record IdItem(long Id, string Name)
    {
        public override string ToString() => Name;
    }
}
