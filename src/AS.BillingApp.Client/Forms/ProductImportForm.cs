/*
 * Two WinForms forms run a destructive product-catalogue import from an Excel workbook.
 * ProductImportForm lays out three stacked steps in a scrolling body panel: download the template,
 * choose a file, and clear and import. After a Yes/No confirmation it awaits
 * ProductExcelImportService.ClearCatalogueAndImportAsync, sends progress text to the status label
 * and locks the inputs through SetBusy. The returned ImportResult goes to ProductImportResultForm,
 * which lists the skipped rows in a read-only grid and can save the result to Excel through the
 * same service. Errors from the service calls are shown in message boxes instead of being
 * rethrown.
 */
using System.ComponentModel;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Super Admin: one-time destructive catalogue import from Excel.</summary>
public sealed class ProductImportForm : Form
{
    private readonly TextBox _txtPath = new();
    private readonly Label _lblStatus = new();
    private readonly ProgressBar _progress = new();
    private readonly Button _btnBrowse = new();
    private readonly Button _btnTemplate = new();
    private readonly Button _btnImport = new();
    /// <summary>
    /// Token source for the running import; RunImportAsync cancels any earlier one and replaces it
    /// at the start of each run.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ProductImportForm()
    {
        Text = "Import products";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.Manual;
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5F);
        MinimumSize = new Size(720, 480);
        // The constructor cannot see MdiParent, because the caller assigns it after construction,
        // so maximizing waits until Shown and happens only for an MDI child that is not already
        // maximized.
        Shown += (_, _) =>
        {
            if (MdiParent is not null && WindowState != FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Maximized;
            }
        };

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 72,
            BackColor = BillingScreenTheme.HeaderBack,
            Padding = new Padding(18, 10, 18, 10)
        };
        header.Controls.Add(new Label
        {
            Text = "Import products (Super Admin)",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(18, 8)
        });
        header.Controls.Add(new Label
        {
            Text = "Clears bills, products, categories & special prices · then imports sheet DB",
            AutoSize = true,
            Font = new Font("Segoe UI", 8.75F),
            ForeColor = BillingScreenTheme.HeaderMuted,
            Location = new Point(20, 38)
        });

        var body = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 20),
            AutoScroll = true,
            BackColor = BillingScreenTheme.ContentBack
        };

        // Running vertical cursor shared with the local AddSection function: each control is
        // placed at y and y then moves down past it, for example the 36-px template button plus a
        // 16-px gap gives y += 52.
        var y = 8;
        AddSection("1. Download template", true);
        AddSection("Fill sheet \"DB\" with: Item Name, Barcode, Regional Name, Cat Major, Basic Cost, Net Cost, Selling, MRP, P.Tax%, S.Tax%.");
        AddSection("Empty Barcode → barcode and item code stored empty. Item Name → English + Product Name (Regional Name used as Product Name when present).");

        _btnTemplate.Text = "Download Excel template…";
        _btnTemplate.Size = new Size(220, 36);
        _btnTemplate.Location = new Point(8, y);
        ManagementScreenTheme.StyleSecondaryButton(_btnTemplate);
        _btnTemplate.Click += (_, _) => DownloadTemplate();
        body.Controls.Add(_btnTemplate);
        y += 52;

        AddSection("2. Choose file to import", true);
        _txtPath.Location = new Point(8, y);
        _txtPath.Size = new Size(560, 28);
        _txtPath.Font = new Font("Segoe UI", 10F);
        var defaultPath = ProductExcelImportService.ResolveDefaultExcelPath();
        // The default path is kept only if the file exists; otherwise the box starts empty, so an
        // import attempt asks for a file first.
        _txtPath.Text = File.Exists(defaultPath) ? defaultPath : "";
        body.Controls.Add(_txtPath);

        _btnBrowse.Text = "Browse…";
        _btnBrowse.Size = new Size(100, 32);
        // The button is 32 px high and the text box 28 px, so placing it 2 px higher roughly
        // centres it beside the box.
        _btnBrowse.Location = new Point(578, y - 2);
        ManagementScreenTheme.StyleSecondaryButton(_btnBrowse);
        _btnBrowse.Click += (_, _) => BrowseFile();
        body.Controls.Add(_btnBrowse);
        y += 48;

        AddSection("3. Import (destructive)", true);
        AddSection("This deletes InvoiceItems, Invoices, HoldBills, Products, Categories, BarcodeProducts, ProductSpecialPrices, then imports. SP1/SP2/SP3 types, customers and settings are kept.");

        _btnImport.Text = "Clear catalogue + import";
        _btnImport.Size = new Size(220, 40);
        _btnImport.Location = new Point(8, y);
        ManagementScreenTheme.StylePrimaryButton(_btnImport);
        // RunImportAsync catches every exception itself, so nothing thrown in this awaited event
        // handler reaches the message loop.
        _btnImport.Click += async (_, _) => await RunImportAsync();
        body.Controls.Add(_btnImport);
        y += 56;

        _progress.Location = new Point(8, y);
        _progress.Size = new Size(670, 18);
        _progress.Style = ProgressBarStyle.Marquee;
        // A marquee with speed 0 stays still; SetBusy starts the animation only while an import
        // runs.
        _progress.MarqueeAnimationSpeed = 0;
        _progress.Visible = false;
        body.Controls.Add(_progress);
        y += 28;

        // AutoSize is off so long progress or error messages wrap inside the fixed 670×72 area and
        // do not push the layout wider.
        _lblStatus.AutoSize = false;
        _lblStatus.Location = new Point(8, y);
        _lblStatus.Size = new Size(670, 72);
        _lblStatus.ForeColor = Color.FromArgb(70, 90, 120);
        _lblStatus.Text = "Ready.";
        body.Controls.Add(_lblStatus);

        // The Fill panel is added before the Top header because WinForms docks controls from the
        // end of the collection first; with the order reversed, the body would fill the whole form
        // and sit under the header.
        Controls.Add(body);
        Controls.Add(header);
        ManagementScreenTheme.Apply(this);

        // Adds a heading (section true) or body-text label at the current y, then advances y by
        // the label's PreferredHeight plus 12 px after a heading or 8 px after text; MaximumSize
        // with height 0 caps only the width at 860.
        void AddSection(string text, bool section = false)
        {
            var label = new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(8, y),
                Font = section
                    ? new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold)
                    : new Font("Segoe UI", 9.25F),
                ForeColor = section ? BillingScreenTheme.PrimaryBlue : BillingScreenTheme.TextDark,
                MaximumSize = new Size(860, 0)
            };
            body.Controls.Add(label);
            y += label.PreferredHeight + (section ? 12 : 8);
        }
    }

    /// <summary>
    /// A cancelled dialog returns with no change; if SaveImportTemplate throws, only an error box
    /// appears and the status label keeps its old text.
    /// </summary>
    private void DownloadTemplate()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Save product import template",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = "ProductImportTemplate.xlsx"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            ProductExcelImportService.SaveImportTemplate(dlg.FileName);
            _lblStatus.Text = $"Template saved: {dlg.FileName}";
            MessageBox.Show(this,
                "Template saved.\n\nUse sheet \"DB\" and keep the header row exactly as provided.",
                "Template", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Template", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BrowseFile()
    {
        // The dialog opens on the current file name, and on its folder only when that folder
        // exists; on cancel the text box is left unchanged.
        using var dlg = new OpenFileDialog
        {
            Title = "Product import Excel",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Path.GetFileName(_txtPath.Text)
        };
        var dir = Path.GetDirectoryName(_txtPath.Text);
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
        {
            dlg.InitialDirectory = dir;
        }

        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _txtPath.Text = dlg.FileName;
        }
    }

    private async Task RunImportAsync()
    {
        var path = _txtPath.Text.Trim();
        // Both an empty path and a path to a missing file get the same warning, and nothing is
        // deleted.
        if (path.Length == 0 || !File.Exists(path))
        {
            MessageBox.Show(this, "Choose an Excel file to import.", "Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var confirm = MessageBox.Show(this,
            "DELETE all bills, products, categories, barcode-products and special prices,\n" +
            $"then import from:\n\n{path}\n\nContinue?",
            "Clear catalogue + import", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        SetBusy(true);

        // Progress<string> captures the UI synchronization context when it is created here, so
        // status reports raised during the service call update the label on the UI thread.
        var progress = new Progress<string>(s => _lblStatus.Text = s);
        try
        {
            var result = await ProductExcelImportService.ClearCatalogueAndImportAsync(path, progress, _cts.Token);
            _lblStatus.Text = result.Message;
            // The result dialog is modal and is disposed when it closes; it opens only when the
            // import returns normally.
            using var resultForm = new ProductImportResultForm(result);
            resultForm.ShowDialog(this);
        }
        catch (OperationCanceledException)
        {
            _lblStatus.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            _lblStatus.Text = $"Import failed: {ex.Message}";
            MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Toggles every input together so the path, template and import cannot be changed or restarted
    /// while an import is running, and starts or stops the marquee animation and the wait cursor.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _btnImport.Enabled = !busy;
        _btnBrowse.Enabled = !busy;
        _btnTemplate.Enabled = !busy;
        _txtPath.Enabled = !busy;
        _progress.Visible = busy;
        _progress.MarqueeAnimationSpeed = busy ? 30 : 0;
        UseWaitCursor = busy;
    }
}

/// <summary>
/// Modal summary of a finished import: header with the result message, a grid of skipped rows with
/// a count label, and a footer for saving the result to Excel or closing.
/// </summary>
public sealed class ProductImportResultForm : Form
{
    /// <summary>
    /// Held so DownloadExcel can write the same result that the grid shows.
    /// </summary>
    private readonly ProductExcelImportService.ImportResult _result;

    public ProductImportResultForm(ProductExcelImportService.ImportResult result)
    {
        _result = result;
        Text = "Import result";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        ShowInTaskbar = false;
        Size = new Size(900, 560);
        MinimumSize = new Size(640, 400);
        BackColor = BillingScreenTheme.ContentBack;
        Font = new Font("Segoe UI", 9.5F);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 88,
            BackColor = BillingScreenTheme.HeaderBack,
            Padding = new Padding(16, 10, 16, 10)
        };
        header.Controls.Add(new Label
        {
            Text = "Import complete",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(16, 8)
        });
        header.Controls.Add(new Label
        {
            Text = result.Message,
            AutoSize = false,
            Size = new Size(860, 40),
            Font = new Font("Segoe UI", 9F),
            ForeColor = BillingScreenTheme.HeaderMuted,
            Location = new Point(18, 40)
        });

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None
        };
        ManagementScreenTheme.StyleGrid(grid);
        // The column order here must match the argument order of grid.Rows.Add below, because rows
        // are added by position, not by name.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ExcelRow", HeaderText = "Excel row", FillWeight = 70, MinimumWidth = 70 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemName", HeaderText = "Item Name", FillWeight = 160, MinimumWidth = 120 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Barcode", FillWeight = 110, MinimumWidth = 100 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reason", HeaderText = "Skip reason", FillWeight = 220, MinimumWidth = 160 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FirstRow", HeaderText = "First row", FillWeight = 70, MinimumWidth = 70 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FirstName", HeaderText = "First Item Name", FillWeight = 160, MinimumWidth = 120 });

        // Adds one grid row per skipped item; a null FirstExcelRow is shown as an empty cell.
        foreach (var s in result.SkippedItems)
        {
            grid.Rows.Add(
                s.ExcelRow,
                s.ItemName,
                s.Barcode,
                s.Reason,
                s.FirstExcelRow?.ToString() ?? "",
                s.FirstItemName);
        }

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = Color.White,
            Padding = new Padding(12, 10, 12, 10)
        };
        // Draws a one-pixel line along the footer's top edge as a separator from the grid.
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(BillingScreenTheme.BorderSoft);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };

        var btnDownload = new Button
        {
            Text = "Download result Excel…",
            Size = new Size(200, 36),
            Location = new Point(12, 10)
        };
        ManagementScreenTheme.StylePrimaryButton(btnDownload);
        btnDownload.Click += (_, _) => DownloadExcel();

        var btnClose = new Button
        {
            Text = "Close",
            Size = new Size(100, 36),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            DialogResult = DialogResult.OK
        };
        // Sets the Close button 112 px in from the footer's right edge now, and the Resize handler
        // recomputes that offset whenever the footer width changes.
        btnClose.Location = new Point(footer.ClientSize.Width - 112, 10);
        footer.Resize += (_, _) => btnClose.Left = footer.ClientSize.Width - 112;
        ManagementScreenTheme.StyleSecondaryButton(btnClose);
        // Enter triggers Close, whose DialogResult.OK ends the ShowDialog call in RunImportAsync.
        AcceptButton = btnClose;

        footer.Controls.Add(btnDownload);
        footer.Controls.Add(btnClose);

        var msg = result.Skipped == 0
            ? "  No rows skipped."
            : $"  Skipped rows ({result.Skipped:N0}) — scroll to review";
        var skipLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 32,
            Text = msg,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark,
            BackColor = Color.White
        };

        var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };
        // The grid is added before the Top label so the label docks first and the grid fills the
        // space beneath it.
        gridHost.Controls.Add(grid);
        gridHost.Controls.Add(skipLabel);

        // The Fill host is added first, then footer and header, so header and footer take their
        // edges before the grid host fills what is left.
        Controls.Add(gridHost);
        Controls.Add(footer);
        Controls.Add(header);
    }

    private void DownloadExcel()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Save import result",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"ProductImportResult_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // SaveImportResultExcel writes the stored _result; any exception it throws is shown in a
        // message box and the form stays open.
        try
        {
            ProductExcelImportService.SaveImportResultExcel(dlg.FileName, _result);
            MessageBox.Show(this, $"Result saved:\n{dlg.FileName}", "Download",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Download failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
