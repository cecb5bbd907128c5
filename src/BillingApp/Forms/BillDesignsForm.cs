/*
 * Lists the server-stored invoice designs in a read-only grid on the left of a split container and
 * renders the selected design's sample HTML in a WebView2 on the right. Add, edit, duplicate,
 * toggle and delete each call DesignTemplateApi and then rebuild the grid through ReloadAsync,
 * which reselects the previously current design by id. The Shown handler first initializes
 * WebView2, then closes the form for anyone who is not a super admin, and only then loads the list
 * and previews it. On the first reload in a run that finds no server designs, locally stored
 * designs from BillDesignStore are uploaded once.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Reports;
using BillingApp.Services;
using Microsoft.Web.WebView2.WinForms;

namespace BillingApp.Forms;

/// <summary>Invoice design list with live preview; designs are stored on the DorreVia server.</summary>
public sealed class BillDesignsForm : Form
{
    /// <summary>
    /// Bound to a list of Row wrappers, and Current() reads the selected design back out of it.
    /// </summary>
    private readonly DataGridView _grid;
    private readonly WebView2 _preview;
    private readonly SplitContainer _split;
    /// <summary>
    /// True only after CoreWebView2 initialized; every preview path checks it, including selection
    /// changes.
    /// </summary>
    private bool _previewReady;
    /// <summary>
    /// Ensures the initial splitter distance is set once, so later resizes keep any position the
    /// user dragged to.
    /// </summary>
    private bool _splitApplied;
    /// <summary>
    /// Static, so it is shared by every instance of this form in the process and the local import
    /// is attempted at most once per run, even if the form is reopened.
    /// </summary>
    private static bool _localDesignsImported;

    public BillDesignsForm()
    {
        _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoGenerateColumns = false, RowHeadersVisible = false };
        _preview = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        Text = "Invoice design";
        Width = 1400;
        Height = 780;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = BillingScreenTheme.ContentBack;
        // Panel1 is fixed, so on resize the grid keeps its width and the preview absorbs the
        // change; the small minimum sizes are raised by ApplySplit once the width is known.
        _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 50, Panel2MinSize = 50, BackColor = BillingScreenTheme.BorderBlue };

        var toolbar = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Padding = new Padding(16, 12, 16, 8), BackColor = BillingScreenTheme.PanelCard };
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4), BackColor = BillingScreenTheme.PanelCard };
        head.Controls.Add(new Label { Text = "Invoice design", AutoSize = true, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = BillingScreenTheme.TextDark, Margin = new Padding(0, 6, 0, 4) });
        var actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(0, 4, 0, 0), Margin = new Padding(0), BackColor = BillingScreenTheme.PanelCard };

        // Builds a button wired to act and adds it to the actions panel, so buttons appear in the
        // order of the calls below.
        void Btn(string text, int width, Action act, bool primary = false, bool danger = false)
        {
            var b = new Button { Text = text, Width = width };
            b.Click += (_, _) => act();
            if (danger)
                b.BackColor = UITheme.DangerButtonBack;
            TradeChrome.AddButton(actions, b, primary);
        }

        Btn("Add invoice design", 180, () => Edit(null), primary: true);
        // Does nothing when no row is current.
        Btn("Edit", 90, () => { if (Current() is { } c0) Edit(c0); });
        Btn("Duplicate", 110, Duplicate);
        Btn("Delete", 90, Delete, danger: true);
        Btn("Active", 90, Toggle);
        // The returned task is discarded so the click handler itself stays synchronous.
        Btn("Preview", 100, () => _ = PreviewSelectedAsync());
        Btn("Refresh", 100, () => _ = ReloadAsync());
        toolbar.Controls.Add(head, 0, 0);
        toolbar.Controls.Add(new Label { Text = "Design the printed invoice. Designs are stored on the DorreVia server. Assign one to each business from Template access. The billing screen stays as it is.", AutoSize = true, MaximumSize = new Size(1100, 0), Font = new Font("Segoe UI", 9.5F), ForeColor = BillingScreenTheme.TextDark, Margin = new Padding(0, 0, 0, 8) }, 0, 1);
        toolbar.Controls.Add(actions, 0, 2);

        var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 8, 12), BackColor = BillingScreenTheme.ContentBack };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Invoice design", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 140 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Paper", HeaderText = "Paper", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Orientation", HeaderText = "Orient", Width = 80 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Active", HeaderText = "Active", Width = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Description", HeaderText = "Description", Width = 160 });
        // Selection changes during the first ReloadAsync happen before WebView2 is ready and
        // therefore trigger no preview.
        _grid.SelectionChanged += (_, _) => { if (_previewReady) _ = PreviewSelectedAsync(); };
        ManagementScreenTheme.StyleGrid(_grid);
        gridHost.Controls.Add(_grid);

        var previewHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 12, 12), BackColor = BillingScreenTheme.ContentBack };
        previewHost.Controls.Add(_preview);
        previewHost.Controls.Add(new Label { Text = "Live preview", Dock = DockStyle.Top, Height = 36, Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = BillingScreenTheme.TextDark, BackColor = BillingScreenTheme.PanelCard, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) });

        _split.Panel1.Controls.Add(gridHost);
        _split.Panel2.Controls.Add(previewHost);
        Controls.Add(_split);
        Controls.Add(toolbar);

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);

        // Split after form handle is valid.
        Load += (_, _) => ApplySplit();
        // Load, SizeChanged and Shown all retry the split because the container may still be
        // narrower than 200 pixels early on; after the first success the call only refreshes the
        // minimum sizes.
        SizeChanged += (_, _) => ApplySplit();
        Shown += async (_, _) =>
        {
            ApplySplit();
            // Any exception during WebView2 setup leaves the preview hidden and _previewReady
            // false, while the grid and buttons still work.
            try { await _preview.EnsureCoreWebView2Async(); _previewReady = _preview.CoreWebView2 != null; } catch { _previewReady = false; }
            _preview.Visible = _previewReady;
            // A user who is not a super admin sees the message and the form closes before any
            // server call is made.
            if (!SessionUser.IsSuperAdmin)
            {
                MessageBox.Show(this, "Invoice design is available to Super Admin.", "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            await ReloadAsync();
            if (_previewReady) await PreviewSelectedAsync();
        };
    }

    /// <summary>
    /// Sets the grid/preview splitter once the container is wide enough.
    /// Called after the form handle exists; retried on layout changes.
    /// </summary>
    private void ApplySplit()
    {
        try
        {
            var w = _split.ClientSize.Width;
            if (w < 200)
                return;

            // Example: at w = 900, Panel1MinSize = min(280, 300) = 280 and Panel2MinSize =
            // min(420, 300) = 300; with a 4-pixel splitter, maxDistance = 900 - 4 - 300 = 596, so
            // the target 420 is kept after clamping to 280..596.
            _split.Panel1MinSize = Math.Min(280, w / 3);
            _split.Panel2MinSize = Math.Min(420, w / 3);
            var maxDistance = w - _split.SplitterWidth - _split.Panel2MinSize;
            // Returning here leaves _splitApplied false, so a later layout event tries again.
            if (maxDistance < _split.Panel1MinSize)
                return;

            if (!_splitApplied)
            {
                var target = 420;
                _split.SplitterDistance = Math.Clamp(target, _split.Panel1MinSize, maxDistance);
                _splitApplied = true;
            }
        }
        catch (InvalidOperationException) { }
        catch (ArgumentOutOfRangeException) { }
    }

    /// <summary>
    /// Null when there is no current row or the bound item is not a Row.
    /// </summary>
    private BillDesignRecord? Current() => (_grid.CurrentRow?.DataBoundItem as Row)?.Design;

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        // Captured before rebinding, because assigning DataSource replaces the rows and resets the
        // current row.
        var keep = Current()?.Id;
        var list = await DesignTemplateApi.ListAsync("invoice");
        if (!list.Ok)
        {
            MessageBox.Show(this, list.Message, "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The flag is set before importing, so even a failed or partial import is not tried again
        // in this run.
        var importLocal = list.Items.Count == 0 && !_localDesignsImported;
        _localDesignsImported = true;
        if (importLocal)
        {
            foreach (var local in BillDesignStore.LoadAll())
            {
                // The id is cleared and null is passed as the id so each local design is created
                // as a new server record; the first failure stops the loop, and designs already
                // uploaded stay on the server.
                local.Id = "";
                var created = await DesignTemplateApi.SaveAsync("invoice", null, local.Name, local.Description, local.Active, local.Body.ToJsonString());
                if (!created.Ok) { MessageBox.Show(this, created.Message, "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Warning); break; }
            }
            // Listed again so the grid shows the server's records with their new ids.
            list = await DesignTemplateApi.ListAsync("invoice");
            if (!list.Ok) { MessageBox.Show(this, list.Message, "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        var rows = list.Items.Select(d => new Row { Design = DesignTemplateApi.ToBill(d) }).ToList();
        _grid.DataSource = rows;
        // If the kept id is no longer present, for example after a delete, the grid's default
        // current row stays.
        if (keep != null)
            foreach (DataGridViewRow r in _grid.Rows)
                if (r.DataBoundItem is Row row && row.Design.Id == keep) { r.Selected = true; _grid.CurrentCell = r.Cells[0]; break; }
    }

    /// <summary>
    /// The record's fields are sent after the dialog closes with OK, so the dialog's changes must
    /// be made on this same object; cancelling leaves the server untouched.
    /// </summary>
    private async void Edit(BillDesignRecord? existing)
    {
        var isNew = existing == null;
        var record = existing ?? new BillDesignRecord { Name = "New invoice design" };
        using var dlg = new BillDesignEditForm(record);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        var result = await DesignTemplateApi.SaveAsync("invoice", record.Id, record.Name, record.Description, record.Active, record.Body.ToJsonString());
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The server's id is written back onto the record object.
        record.Id = result.Id.ToString();
        await ReloadAsync();
        // Previews explicitly, since the rebind may not change the selection and the edited body
        // would otherwise not be redrawn.
        if (_previewReady)
            await PreviewSelectedAsync();
    }

    private async void Duplicate()
    {
        if (Current() is not { } d) return;

        // Creates a new active record named after the original plus " copy"; after the reload the
        // original stays selected because ReloadAsync keeps its id.
        var result = await DesignTemplateApi.SaveAsync("invoice", null, d.Name + " copy", d.Description, true, d.Body.ToJsonString());
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync();
    }

    private async void Toggle()
    {
        if (Current() is not { } d) return;
        // The save call takes every field, so the full body is resent with only the active flag
        // flipped.
        var result = await DesignTemplateApi.SaveAsync("invoice", d.Id, d.Name, d.Description, !d.Active, d.Body.ToJsonString());
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync();
    }

    private async void Delete()
    {
        if (Current() is not { } d) return;
        // Nothing is deleted unless the user answers Yes.
        if (MessageBox.Show(this, $"Delete \"{d.Name}\"?", "Invoice designs", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var result = await DesignTemplateApi.DeleteAsync(d.Id);
        if (!result.Ok)
        {
            MessageBox.Show(this, result.Message, "Invoice design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ReloadAsync();
    }

    private async System.Threading.Tasks.Task PreviewSelectedAsync()
    {
        // Returns without any message when the preview is not ready or nothing is selected.
        if (!_previewReady || _preview.CoreWebView2 == null || Current() is not { } d) return;
        // The sample HTML is built from the design body and loaded as a string rather than from a
        // URL.
        var html = await BillDesignPrint.SampleHtmlAsync(d.Body);
        _preview.NavigateToString(html);
    }

    /// <summary>
    /// Flattens a design into the properties named by the grid columns; Paper and Orientation come
    /// from the body's "print" node and are blank when that node or key is missing.
    /// </summary>
    private sealed class Row
    {
        public required BillDesignRecord Design { get; init; }
        public string Name => Design.Name;
        public string Paper => Design.Body["print"]?["paperSize"]?.ToString() ?? "";
        public string Orientation => Design.Body["print"]?["orientation"]?.ToString() ?? "";
        public bool Active => Design.Active;
        public string Description => Design.Description;
    }
}
