using System.Drawing.Printing;
using System.Text.Json.Nodes;
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Services;
using ZXing;
using ZXing.Common;

namespace BillingApp.Reports;

/// <summary>
/// Prints a business bill/invoice through the receipt design the shop chose.
/// This file holds the WebView2 print plumbing.
/// </summary>
public static class BillDesignPrint
{
    /// <summary>Settings key holding the chosen design id. Absent = follow the shop's default design.</summary>
    public const string SettingKey = "BusinessBillDesignId";

    /// <summary>
    /// The design chosen for bills, or null when the shop wants the built-in layout. When no id is
    /// saved, the shop's default design (the one marked default on the server) is used, then its first
    /// active design, and only then the built-in layout.
    /// </summary>
    public static async Task<BillDesignRecord?> SelectedAsync()
    {
        var id = await AppServices.AppSettingsRepository.GetValueAsync(SettingKey);
        // The saved value "builtin" forces the built-in layout, even when the shop has designs.
        if (string.Equals(id, "builtin", StringComparison.OrdinalIgnoreCase)) return null;

        AssignedDesigns all;
        // If the design list cannot be fetched, bills fall back to the built-in layout instead of
        // failing.
        try { all = await DesignTemplateApi.MineAsync(); }
        catch { return null; }

        DesignTemplateDto? pick = null;
        // A saved numeric id matches regardless of the design's Active flag. A saved id that is
        // missing from the list or not numeric yields null rather than a default.
        if (long.TryParse(id, out var chosen))
            pick = all.Invoice.FirstOrDefault(t => t.Id == chosen);

        // No saved choice → prefer the shop's default bill design, then its first active one.
        if (pick == null && string.IsNullOrWhiteSpace(id))
        {
            if (all.DefaultInvoiceId is { } def)
                pick = all.Invoice.FirstOrDefault(t => t.Id == def && t.Active);
        }
        // Runs only when nothing is saved and the default is absent or inactive. An empty design
        // list still ends in null.
        if (pick == null && string.IsNullOrWhiteSpace(id))
            pick = all.Invoice.FirstOrDefault(t => t.Active);

        return pick == null ? null : DesignTemplateApi.ToBill(pick);
    }

    /// <summary>True when the shop has a bill design selected it can print with.</summary>
    public static async Task<bool> HasSelectionAsync() => await SelectedAsync() != null;

    /// <summary>Shows a preview of the receipt as the designed HTML, using the supplied bill's own
    /// values.</summary>
    public static async Task<bool> PreviewAsync(
        IWin32Window? owner,
        ThermalPrinterHelper.ThermalReceiptRequest bill,
        string? customerName)
    {
        var design = await SelectedAsync();
        if (design == null) return false;

        var ctx = await LoadContextAsync(customerName, bill);
        var html = BillDesignHtml.Render(design.Body, bill, ctx);
        await ShowAsync(owner, html, design.Name, printerName: null);
        return true;
    }

    /// <summary>Prints with the chosen design. Returns false when there is no design selected, so the
    /// caller can fall back to the built-in layout.</summary>
    public static async Task<bool> PrintSelectedAsync(
        ThermalPrinterHelper.ThermalReceiptRequest bill,
        string? customerName,
        string? printerName)
    {
        var design = await SelectedAsync();
        if (design == null) return false;

        // A print failure is reported here, not to the caller.
        try
        {
            var ctx = await LoadContextAsync(customerName, bill);
            var html = BillDesignHtml.Render(design.Body, bill, ctx);
            await PrintHtmlAsync(html, printerName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The selected bill design could not be printed.\n\n" + ex.Message,
                "Bill design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // True means a design was found, even if printing failed. This keeps the caller from also
        // printing the built-in layout.
        return true;
    }

    /// <summary>Renders the static HTML of a design body with sample data, for the designer preview.</summary>
    public static async Task<string> SampleHtmlAsync(JsonObject body)
    {
        var sample = BillDesignHtml.SampleBill();
        var ctx = await LoadContextAsync("Sample Customer", sample);
        return BillDesignHtml.Render(body, sample, ctx);
    }

    /// <summary>Opens a design body in its own WebView2 window with a Print button, filled with
    /// sample data.</summary>
    public static async Task PreviewDesignAsync(IWin32Window? owner, JsonObject body, string title)
    {
        var sample = BillDesignHtml.SampleBill();
        var ctx = await LoadContextAsync("Sample Customer", BillDesignHtml.SampleBill());
        var html = BillDesignHtml.Render(body, sample, ctx);
        await ShowAsync(owner, html, title, printerName: null);
    }

    /// <summary>Shop + bank details and the media paths a design can draw.</summary>
    private static async Task<BillDesignContext> LoadContextAsync(string? customerName, ThermalPrinterHelper.ThermalReceiptRequest bill)
    {
        var s = AppServices.AppSettingsRepository;
        return new BillDesignContext
        {
            CustomerName = customerName,
            Gstin = await s.GetValueAsync("ShopGstin"),
            Cashier = await s.GetValueAsync("ProfileCashierName"),
            BankName = await s.GetValueAsync("ProfileBankName"),
            BankIfsc = await s.GetValueAsync("ProfileBankIfsc"),
            BankAccount = await s.GetValueAsync("ProfileBankAccount"),
            BankHolder = await s.GetValueAsync("ProfileBankHolderName"),
            LogoPath = FirstExisting(bill.LogoImagePath, LocalDataPaths.ShopLogoPath),
            QrPath = FirstExisting(bill.QrImagePath, LocalDataPaths.ShopQrCodePath),
            SignaturePath = LocalDataPaths.SignaturePath
        };
    }

    /// <summary>
    /// The bill's own path wins over the shop-wide one. Blank or missing files are skipped, and
    /// null comes back when none exists.
    /// </summary>
    private static string? FirstExisting(params string?[] paths) =>
        paths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));

    private static async Task PrintHtmlAsync(string html, string? printerName)
    {
        // The form is shown off-screen so WebView2 gets a real window to render into without the
        // user seeing it.
        using var form = new Form
        {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(800, 600)
        };
        var web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(web);
        form.Show();

        await web.EnsureCoreWebView2Async();
        var done = new TaskCompletionSource<bool>();
        // Subscribed before navigating so a quick completion is not missed. Any completion counts,
        // successful or not.
        web.NavigationCompleted += (_, _) => done.TrySetResult(true);
        web.NavigateToString(html);
        await done.Task;

        await PrintCoreAsync(web, printerName);
        form.Close();
    }

    /// <summary>
    /// A null printerName leaves the print settings without a printer name.
    /// </summary>
    private static async Task ShowAsync(IWin32Window? owner, string html, string title, string? printerName)
    {
        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(820, 900),
            MinimizeBox = false,
            BackColor = BillingScreenTheme.ContentBack
        };
        var web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(12, 10, 12, 10),
            BackColor = BillingScreenTheme.PanelCard
        };
        var printBtn = new Button { Text = "Print", Width = 110, BackColor = UITheme.SuccessButtonBack };
        TradeChrome.AddButton(bar, printBtn, primary: true);

        // The fill control is added before the top bar so the bar docks first and the browser
        // takes the remaining space.
        form.Controls.Add(web);
        form.Controls.Add(bar);

        // WebView2 is initialised only once the dialog is on screen, since ShowDialog blocks until
        // it closes.
        form.Shown += async (_, _) =>
        {
            try
            {
                await web.EnsureCoreWebView2Async();
                var done = new TaskCompletionSource<bool>();
                web.NavigationCompleted += (_, _) => done.TrySetResult(true);
                web.NavigateToString(html);
                await done.Task;
            }
            catch (Exception ex)
            {
                MessageBox.Show(form, "The bill design could not be shown.\n\n" + ex.Message,
                    "Bill design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        printBtn.Click += async (_, _) =>
        {
            // Clicking before initialisation finishes does nothing, because PrintCoreAsync returns
            // when CoreWebView2 is still null.
            try { await PrintCoreAsync(web, printerName); }
            catch (Exception ex) { MessageBox.Show(form, ex.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };

        form.ShowDialog(owner);
    }

    private static async Task PrintCoreAsync(Microsoft.Web.WebView2.WinForms.WebView2 web, string? printerName)
    {
        // Returns silently, without printing, when the browser has not been initialised.
        if (web.CoreWebView2 == null) return;
        var settings = web.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        if (!string.IsNullOrWhiteSpace(printerName))
            settings.PrinterName = printerName;
        var status = await web.CoreWebView2.PrintAsync(settings);
        // Any status other than Succeeded becomes an exception, so every caller shows a warning
        // instead of assuming the print went out.
        if (status != Microsoft.Web.WebView2.Core.CoreWebView2PrintStatus.Succeeded)
            throw new InvalidOperationException("Printing did not complete: " + status);
    }
}
