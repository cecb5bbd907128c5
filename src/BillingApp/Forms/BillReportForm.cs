using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Bill list: the saved bills of a date range (customer, payment mode, bill number), opened for edit or reprinted.</summary>
public class BillReportForm : Form
{
    /// <summary>
    /// Bills per page. For example, 250 matching bills give (250 + 99) / 100 = 3 pages.
    /// </summary>
    private const int PageSize = 100;

    private readonly User _currentUser;

    private Panel pnlTop = null!;
    private Label lblHint = null!;
    private Label lblFrom = null!;
    private DateTimePicker dtFrom = null!;
    private Label lblTo = null!;
    private DateTimePicker dtTo = null!;
    private Label lblBillNo = null!;
    private TextBox txtBillNo = null!;
    private Label lblCustomer = null!;
    private ComboBox cmbCustomer = null!;
    private Label lblPaymentMode = null!;
    private ComboBox cmbPaymentMode = null!;
    private Button btnSearch = null!;
    private Button btnEdit = null!;
    private Button btnPrint = null!;
    private Panel pnlBottom = null!;
    private Button btnPrev = null!;
    private Button btnNext = null!;
    private Label lblSummary = null!;
    private DataGridView dgBills = null!;

    private List<Invoice> _page = [];
    private int _pageIndex;
    private int _totalCount;
    private Dictionary<int, string> _paymentModeNames = new();
    private Dictionary<string, int> _widths = new(StringComparer.Ordinal);
    private bool _applyingWidths;

    public BillReportForm(User currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        UITheme.ApplyForm(this);
        SetupGridColumns();
        ManagementScreenTheme.Apply(this);
        // The event is static, so it is removed on close. Otherwise the closed form would stay
        // referenced and keep receiving width changes.
        BillReportGridColumnSettings.WidthsChangedFromSettings += BillReportGridColumnSettings_WidthsChangedFromSettings;
        FormClosed += (_, _) =>
            BillReportGridColumnSettings.WidthsChangedFromSettings -= BillReportGridColumnSettings_WidthsChangedFromSettings;
    }

    private void SetupGridColumns()
    {
        dgBills.Columns.Clear();
        dgBills.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // This hidden first column holds the id that SelectedInvoice reads. The row values in
        // LoadPageAsync are positional: the id first, then the settings columns in their order.
        dgBills.Columns.Add(new DataGridViewTextBoxColumn { Name = "InvoiceId", HeaderText = "Id", Visible = false });
        foreach (var spec in BillReportGridColumnSettings.Columns)
        {
            dgBills.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = spec.Key,
                HeaderText = spec.DisplayName,
                ReadOnly = true,
                Width = spec.DefaultWidth,
                MinimumWidth = spec.DefaultMinWidth
            });
        }
        // An "Amount" key must exist in the settings columns; otherwise this line throws.
        dgBills.Columns["Amount"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
    }

    private async void BillReportForm_Load(object? sender, EventArgs e)
    {
        PermissionService.ApplyWriteUi("Billing", null, btnEdit);

        cmbCustomer.Items.Clear();
        cmbCustomer.Items.Add("All customers");
        foreach (var c in await AppServices.CustomerRepository.GetAllAsync())
            cmbCustomer.Items.Add(c);
        cmbCustomer.SelectedIndex = 0;

        var modes = await AppServices.PaymentModeRepository.GetAllOrderedAsync();
        // ToDictionary throws on a duplicate PaymentModeId. The map names the payment mode in the
        // grid and in the reprint fee label.
        _paymentModeNames = modes.ToDictionary(m => m.PaymentModeId, m => m.Name);
        cmbPaymentMode.Items.Clear();
        cmbPaymentMode.Items.Add("All payment modes");
        foreach (var m in modes)
            cmbPaymentMode.Items.Add(m);
        cmbPaymentMode.SelectedIndex = 0;

        // Widths are applied before the first page loads. ApplyColumnWidths sets a flag so these
        // programmatic changes are not saved back.
        _widths = await BillReportGridColumnSettings.LoadWidthsAsync();
        ApplyColumnWidths();
        await LoadPageAsync();
    }

    private async Task LoadPageAsync()
    {
        // The "All …" entries are strings, not Customer or PaymentMode, so they give null, meaning
        // no filter.
        int? customerId = cmbCustomer.SelectedItem is Customer c ? c.CustomerId : null;
        int? paymentModeId = cmbPaymentMode.SelectedItem is PaymentMode pm ? pm.PaymentModeId : null;
        var billNo = txtBillNo.Text.Trim();

        // The page index is zero-based, and an empty bill number is passed as null, not as a
        // filter. Only the rows and count are kept from this query; the amount comes from the next
        // one.
        var (items, totalCount, totalAmount) = await AppServices.InvoiceRepository.GetFilteredPagedAsync(
            dtFrom.Value.Date, dtTo.Value.Date, customerId, null,
            billNo.Length == 0 ? null : billNo,
            _pageIndex, PageSize, paymentModeId: paymentModeId);
        _totalCount = totalCount;
        // The total counts the live bills only: an edited bill's replacement stands in for it.
        (_, _, totalAmount) = await AppServices.InvoiceRepository.GetFilteredPagedAsync(
            dtFrom.Value.Date, dtTo.Value.Date, customerId, null, billNo.Length == 0 ? null : billNo,
            0, 1, hideEditedOriginalBills: true, paymentModeId: paymentModeId);

        _page = items;
        dgBills.Rows.Clear();
        foreach (var inv in items)
        {
            // Argument order must match the column order built in SetupGridColumns.
            dgBills.Rows.Add(
                inv.InvoiceId,
                inv.InvoiceNumber,
                inv.CustomerBlockNumber ?? "",
                inv.CustomerPhone ?? "",
                inv.FinalAmount.ToString("N2"),
                inv.CreatedDate.ToString("dd-MM-yyyy HH:mm"),
                inv.Status,
                inv.IsCredit ? "Yes" : "",
                inv.HasSpecialPrice ? "Yes" : "",
                inv.ParentBillNumber ?? "",
                string.IsNullOrWhiteSpace(inv.ParentBillNumber) ? "Original" : "Re-edit",
                inv.EditRemarks ?? "",
                inv.SupersededByInvoiceNumber ?? "",
                inv.LastUpdated.ToString("dd-MM-yyyy HH:mm"),
                inv.PaymentModeId is int id && _paymentModeNames.TryGetValue(id, out var name) ? name : "");
        }

        // With no bills this still shows "Page 1 of 1"; Next stays disabled and Prev is off on
        // page 0.
        var pages = Math.Max(1, (totalCount + PageSize - 1) / PageSize);
        lblSummary.Text = $"Page {_pageIndex + 1} of {pages}   ·   {totalCount} bill(s)   ·   Total ₹{totalAmount.ToString("N2", CultureInfo.CurrentCulture)}";
        btnPrev.Enabled = _pageIndex > 0;
        btnNext.Enabled = _pageIndex + 1 < pages;
    }

    private Invoice? SelectedInvoice()
    {
        var id = dgBills.CurrentRow?.Cells["InvoiceId"].Value;
        // The cell holds a boxed int, so Equals compares values. This returns null when the id is
        // not in the current page.
        return id == null ? null : _page.FirstOrDefault(i => Equals(i.InvoiceId, id));
    }

    private async void btnSearch_Click(object? sender, EventArgs e)
    {
        if (dtFrom.Value.Date > dtTo.Value.Date)
        {
            MessageBox.Show("From date must be on or before To date.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A new search may change the count, so it restarts at the first page.
        _pageIndex = 0;
        await LoadPageAsync();
    }

    private async void btnPrev_Click(object? sender, EventArgs e)
    {
        if (_pageIndex == 0) return;
        _pageIndex--;
        await LoadPageAsync();
    }

    private async void btnNext_Click(object? sender, EventArgs e)
    {
        // Stops at the last page. For example, with 200 bills on page index 1, (1 + 1) * 100 >=
        // 200.
        if ((_pageIndex + 1) * PageSize >= _totalCount) return;
        _pageIndex++;
        await LoadPageAsync();
    }

    /// <summary>Opens the bill on the billing screen; saving it there asks the reason and keeps the old bill as edited.</summary>
    private async void btnEdit_Click(object? sender, EventArgs e)
    {
        var invoice = SelectedInvoice();
        if (invoice == null)
        {
            MessageBox.Show("Select a bill to edit.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!PermissionService.EnsureCanWrite("Billing", this))
            return;

        // Inside an MDI parent the bill opens as a non-modal child, and the list reloads when that
        // child closes. Otherwise it opens as a modal dialog and reloads afterwards.
        if (MdiParent != null)
        {
            var billing = new BillingForm(_currentUser, invoice.InvoiceId)
            {
                MdiParent = MdiParent,
                WindowState = FormWindowState.Maximized
            };
            billing.FormClosed += async (_, _) =>
            {
                // The list may already have been closed before the billing child closes.
                if (!IsDisposed)
                    await LoadPageAsync();
            };
            billing.Show();
            return;
        }

        using (var billing = new BillingForm(_currentUser, invoice.InvoiceId))
            billing.ShowDialog(this);
        await LoadPageAsync();
    }

    /// <summary>Prints the saved bill again as it was saved (the chosen bill design, else the bill template of Settings).</summary>
    private async void btnPrint_Click(object? sender, EventArgs e)
    {
        var invoice = SelectedInvoice();
        if (invoice == null)
        {
            MessageBox.Show("Select a bill to print.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            var settings = AppServices.AppSettingsRepository;
            var items = await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(invoice.InvoiceId);
            // The GST summary needs both settings to be exactly "1".
            var showGst = await settings.GetValueAsync("GSTIncludeInCalculations") == "1"
                          && await settings.GetValueAsync("ShowGSTOnInvoice") == "1";
            var printUnit = await settings.GetValueAsync("PrintUnitOnBillPrint") == "1";
            // The fee label is shown only for a fee above 0.001 whose payment mode name is known.
            var fee = invoice.PaymentFeeAmount > 0.001m && invoice.PaymentModeId is int pmId && _paymentModeNames.TryGetValue(pmId, out var pmName)
                ? $"{pmName} ({invoice.PaymentFeePercent:N2}%)"
                : null;
            var cgst = items.Sum(i => i.CgstAmount);
            var sgst = items.Sum(i => i.SgstAmount);
            var igst = items.Sum(i => i.IgstAmount);

            var req = new ThermalPrinterHelper.ThermalReceiptRequest
            {
                ShopName = await settings.GetValueAsync("ShopName") is { Length: > 0 } shop ? shop : "My Billing Store",
                ShopAddress = (await settings.GetValueAsync("ShopAddress"))?.Trim() ?? "",
                ShopPhone = (await settings.GetValueAsync("ShopPhone"))?.Trim() ?? "",
                CustomerMobile = string.IsNullOrWhiteSpace(invoice.CustomerPhone) ? null : invoice.CustomerPhone,
                CustomerBlock = string.IsNullOrWhiteSpace(invoice.CustomerBlockNumber) ? null : invoice.CustomerBlockNumber,
                PrintCustomerDetailLines = invoice.CustomerId is > 0,
                InvoiceNumber = invoice.InvoiceNumber,
                BillDate = invoice.CreatedDate,
                Lines = items.Select(i => new ThermalPrinterHelper.ThermalReceiptItemLine(
                        i.ProductName ?? "",
                        string.IsNullOrWhiteSpace(i.ProductUnit) ? null! : i.ProductUnit.Trim(),
                        i.Quantity,
                        i.MRP,
                        i.SellingPrice,
                        i.TotalAmount,
                        string.IsNullOrWhiteSpace(i.HsnCode) ? null : i.HsnCode.Trim(),
                        BillingCustomColumns.Parse(i.ExtraFields)))
                    .ToList(),
                ShowHsnOnReceipt = await settings.GetValueAsync("ShowHSNOnInvoice") == "1",
                DiscountAmount = invoice.DiscountAmount,
                FinalAmount = invoice.FinalAmount,
                ActualPaid = invoice.ActualPaid,
                RoundOffAmount = invoice.RoundOffAmount,
                PaymentFeeLabel = fee,
                PaymentFeeAmount = invoice.PaymentFeeAmount,
                BalanceAmount = invoice.BalanceAmount,
                ShowPaidBalanceOnReceipt = await BillPrintSettingsHelper.GetPrintPaidBalanceOnBillAsync(settings),
                ShowGstSummaryOnReceipt = showGst && (cgst > 0.005m || sgst > 0.005m || igst > 0.005m),
                ReceiptTaxableSubtotal = items.Sum(i => i.TaxableAmount),
                ReceiptTotalCgst = cgst,
                ReceiptTotalSgst = sgst,
                ReceiptTotalIgst = igst,
                PriorBalanceRepayment = invoice.PriorBalanceRepayment,
                CustomerOutstandingBalanceAfter = invoice.CustomerBalanceAfterBill is > 0.005m ? invoice.CustomerBalanceAfterBill : null
            };

            var printer = await settings.GetValueAsync("BillingPrinterName");
            string? printerName = string.IsNullOrWhiteSpace(printer) ? null : printer;
            // Order matters: a selected bill design wins, then the new Tamil template, then the
            // custom tax invoice, else the thermal receipt. Each branch returns after printing.
            if (await BillDesignPrint.PrintSelectedAsync(req, invoice.CustomerName, printerName))
                return;
            if (TamilInvoicePrinter.IsNewTemplate(await settings.GetValueAsync("InvoiceTemplate")))
            {
                var gstin = await settings.GetValueAsync("ShopGstin");
                TamilInvoicePrinter.Print(req, new TamilInvoiceOptions
                {
                    Gstin = string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim(),
                    ShowUnitOnLines = printUnit,
                    PrintBackgroundColour = await settings.GetValueAsync(TamilInvoicePrinter.PrintBackgroundSettingKey) != "0"
                }, invoice.InvoiceNumber, printerName);
                return;
            }
            if (await settings.GetValueAsync("UseCustomTaxInvoice") == "1")
            {
                CustomTaxInvoicePrinter.Print(await BuildTaxInvoiceAsync(invoice, items, printUnit, req.ShowPaidBalanceOnReceipt), invoice.InvoiceNumber, printerName);
                return;
            }
            ThermalPrinterHelper.PrintReceipt(req, invoice.InvoiceNumber, printerName, printUnit);
        }
        catch (Exception ex)
        {
            // Any failure, reading settings included, is logged and shown; nothing is rethrown to
            // the async void caller.
            Logger.Error("Bill reprint failed", ex);
            MessageBox.Show("Could not print the bill: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>The tax invoice of a saved bill, filled as the billing screen fills it.</summary>
    private static async Task<CustomTaxInvoiceRequest> BuildTaxInvoiceAsync(Invoice invoice, List<InvoiceItem> items, bool printUnit, bool showPaidBalance)
    {
        var settings = AppServices.AppSettingsRepository;
        // Trimmed setting value; blank or missing gives null.
        async Task<string?> Text(string key) => (await settings.GetValueAsync(key))?.Trim() is { Length: > 0 } v ? v : null;
        async Task<string?> FileAt(string key, string fallback) =>
            await Text(key) is { } path && File.Exists(path) ? path : File.Exists(fallback) ? fallback : null;

        var customer = invoice.CustomerId is int id ? await AppServices.CustomerRepository.GetByIdAsync(id) : null;
        var mobile = customer?.Phone;
        // Both numbers give "phone / alternate"; only the alternate gives the alternate alone.
        if (!string.IsNullOrWhiteSpace(customer?.AlternateMobile))
            mobile = string.IsNullOrWhiteSpace(mobile) ? customer!.AlternateMobile : mobile + " / " + customer!.AlternateMobile;
        var lines = BillingForm.TaxInvoiceLines(items, printUnit);
        var gstRows = CustomTaxInvoicePrinter.BuildGstSummaryRows(lines);
        // A missing or non-numeric value gives 30 days. Parsed values are clamped: "0" gives 1 and
        // "400" gives 365.
        var dueDays = int.TryParse(await Text("InvoiceDueDays"), out var d) ? Math.Clamp(d, 1, 365) : 30;

        return new CustomTaxInvoiceRequest
        {
            ShopName = await Text("ShopName") ?? "My Billing Store",
            ShopAddress = await Text("ShopAddress"),
            ShopMobile = await Text("ShopPhone"),
            LogoPath = await FileAt("ShopLogoPath", LocalDataPaths.ShopLogoPath),
            InvoiceNumber = invoice.InvoiceNumber,
            BillDate = invoice.CreatedDate,
            DueDate = invoice.CreatedDate.Date.AddDays(dueDays),
            CustomerName = customer?.Name,
            CustomerAddress = string.IsNullOrWhiteSpace(customer?.BlockNumber) ? null : customer!.BlockNumber,
            CustomerMobile = mobile,
            Lines = lines,
            DiscountAmount = invoice.DiscountAmount,
            FinalAmount = invoice.FinalAmount,
            ActualPaidForReceipt = invoice.ActualPaid,
            ShowPaidBalanceOnReceipt = showPaidBalance,
            RoundOffAmount = invoice.RoundOffAmount,
            GstRows = gstRows,
            BankName = await Text("ProfileBankName"),
            BankIfsc = await Text("ProfileBankIfsc"),
            BankAccount = await Text("ProfileBankAccount"),
            BankHolderName = await Text("ProfileBankHolderName"),
            SignaturePath = await FileAt("SignatureImagePath", LocalDataPaths.SignaturePath),
            ShowGstTables = gstRows.Count > 0
        };
    }

    private void ApplyColumnWidths()
    {
        // This flag keeps dgBills_ColumnWidthChanged from saving while widths are set here. The
        // finally block clears it even if a column key is missing and the assignment throws.
        _applyingWidths = true;
        try
        {
            foreach (var spec in BillReportGridColumnSettings.Columns)
                dgBills.Columns[spec.Key]!.Width = BillReportGridColumnSettings.GetWidth(_widths, spec.Key);
        }
        finally
        {
            _applyingWidths = false;
        }
    }

    private async void dgBills_ColumnWidthChanged(object? sender, DataGridViewColumnEventArgs e)
    {
        // Only columns present in the loaded width map are stored; programmatic changes are
        // ignored.
        if (_applyingWidths || !_widths.ContainsKey(e.Column.Name))
            return;
        _widths[e.Column.Name] = e.Column.Width;
        try
        {
            await BillReportGridColumnSettings.SaveWidthsAsync(_widths);
            BillReportGridColumnSettings.NotifyWidthsChangedFromReport();
        }
        catch (Exception ex)
        {
            // A failed save only logs, so the width stays changed on screen.
            Logger.Warning("Could not save bill list column widths. " + ex.Message);
        }
    }

    private async void BillReportGridColumnSettings_WidthsChangedFromSettings(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        _widths = await BillReportGridColumnSettings.LoadWidthsAsync();
        ApplyColumnWidths();
    }

    private void InitializeComponent()
    {
        pnlTop = new Panel();
        lblHint = new Label();
        lblFrom = new Label();
        dtFrom = new DateTimePicker();
        lblTo = new Label();
        dtTo = new DateTimePicker();
        lblBillNo = new Label();
        txtBillNo = new TextBox();
        lblCustomer = new Label();
        cmbCustomer = new ComboBox();
        lblPaymentMode = new Label();
        cmbPaymentMode = new ComboBox();
        btnSearch = new Button();
        btnEdit = new Button();
        btnPrint = new Button();
        pnlBottom = new Panel();
        btnPrev = new Button();
        btnNext = new Button();
        lblSummary = new Label();
        dgBills = new DataGridView();
        pnlTop.SuspendLayout();
        pnlBottom.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgBills).BeginInit();
        SuspendLayout();
        // 
        // pnlTop
        // 
        pnlTop.Dock = DockStyle.Top;
        pnlTop.Height = 128;
        pnlTop.Padding = new Padding(12, 10, 12, 10);
        pnlTop.BackColor = Color.FromArgb(250, 251, 252);
        // 
        // lblHint
        // 
        lblHint.AutoSize = true;
        lblHint.Location = new Point(12, 8);
        lblHint.Font = new Font("Segoe UI", 9.5F);
        lblHint.ForeColor = Color.FromArgb(70, 70, 70);
        lblHint.Text = "Bills saved on the billing screen. Select a bill to edit it (a reason is asked when it is saved) or to print it again.";
        // 
        // lblFrom / dtFrom / lblTo / dtTo
        // 
        lblFrom.Text = "From:";
        lblFrom.AutoSize = true;
        lblFrom.Location = new Point(12, 44);
        dtFrom.Name = "dtFrom";
        dtFrom.Format = DateTimePickerFormat.Custom;
        dtFrom.CustomFormat = "dd-MM-yyyy";
        dtFrom.Location = new Point(70, 40);
        dtFrom.Size = new Size(140, 28);
        dtFrom.Value = DateTime.Today;
        lblTo.Text = "To:";
        lblTo.AutoSize = true;
        lblTo.Location = new Point(226, 44);
        dtTo.Name = "dtTo";
        dtTo.Format = DateTimePickerFormat.Custom;
        dtTo.CustomFormat = "dd-MM-yyyy";
        dtTo.Location = new Point(264, 40);
        dtTo.Size = new Size(140, 28);
        dtTo.Value = DateTime.Today;
        // 
        // lblBillNo / txtBillNo
        // 
        lblBillNo.Text = "Bill no.:";
        lblBillNo.AutoSize = true;
        lblBillNo.Location = new Point(424, 44);
        txtBillNo.Name = "txtBillNo";
        txtBillNo.Location = new Point(494, 40);
        txtBillNo.Size = new Size(160, 28);
        // 
        // lblCustomer / cmbCustomer
        // 
        lblCustomer.Text = "Customer:";
        lblCustomer.AutoSize = true;
        lblCustomer.Location = new Point(12, 86);
        cmbCustomer.Name = "cmbCustomer";
        cmbCustomer.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbCustomer.Location = new Point(100, 82);
        cmbCustomer.Size = new Size(260, 28);
        cmbCustomer.FormattingEnabled = true;
        cmbCustomer.Format += (_, e) => { if (e.ListItem is Customer c) e.Value = c.DisplayName; };
        // 
        // lblPaymentMode / cmbPaymentMode
        // 
        lblPaymentMode.Text = "Payment mode:";
        lblPaymentMode.AutoSize = true;
        lblPaymentMode.Location = new Point(380, 86);
        cmbPaymentMode.Name = "cmbPaymentMode";
        cmbPaymentMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbPaymentMode.Location = new Point(494, 82);
        cmbPaymentMode.Size = new Size(160, 28);
        cmbPaymentMode.FormattingEnabled = true;
        cmbPaymentMode.Format += (_, e) => { if (e.ListItem is PaymentMode m) e.Value = m.Name; };
        // 
        // btnSearch / btnEdit / btnPrint
        // 
        btnSearch.Name = "btnSearch";
        btnSearch.Text = "Search";
        btnSearch.Location = new Point(680, 38);
        btnSearch.Size = new Size(110, 34);
        btnSearch.Click += btnSearch_Click;
        btnEdit.Name = "btnEdit";
        btnEdit.Text = "Edit bill";
        btnEdit.Location = new Point(680, 80);
        btnEdit.Size = new Size(110, 34);
        btnEdit.Click += btnEdit_Click;
        btnPrint.Name = "btnPrint";
        btnPrint.Text = "Print";
        btnPrint.Location = new Point(800, 80);
        btnPrint.Size = new Size(110, 34);
        btnPrint.Click += btnPrint_Click;
        pnlTop.Controls.Add(lblHint);
        pnlTop.Controls.Add(lblFrom);
        pnlTop.Controls.Add(dtFrom);
        pnlTop.Controls.Add(lblTo);
        pnlTop.Controls.Add(dtTo);
        pnlTop.Controls.Add(lblBillNo);
        pnlTop.Controls.Add(txtBillNo);
        pnlTop.Controls.Add(lblCustomer);
        pnlTop.Controls.Add(cmbCustomer);
        pnlTop.Controls.Add(lblPaymentMode);
        pnlTop.Controls.Add(cmbPaymentMode);
        pnlTop.Controls.Add(btnSearch);
        pnlTop.Controls.Add(btnEdit);
        pnlTop.Controls.Add(btnPrint);
        // 
        // pnlBottom
        // 
        pnlBottom.Dock = DockStyle.Bottom;
        pnlBottom.Height = 52;
        pnlBottom.Padding = new Padding(12, 8, 12, 8);
        pnlBottom.BackColor = Color.FromArgb(250, 251, 252);
        btnPrev.Text = "< Prev";
        btnPrev.Location = new Point(12, 8);
        btnPrev.Size = new Size(90, 34);
        btnPrev.Click += btnPrev_Click;
        btnNext.Text = "Next >";
        btnNext.Location = new Point(110, 8);
        btnNext.Size = new Size(90, 34);
        btnNext.Click += btnNext_Click;
        lblSummary.Name = "lblSummary";
        lblSummary.AutoSize = true;
        lblSummary.Location = new Point(220, 16);
        pnlBottom.Controls.Add(btnPrev);
        pnlBottom.Controls.Add(btnNext);
        pnlBottom.Controls.Add(lblSummary);
        // 
        // dgBills
        // 
        dgBills.Name = "dgBills";
        dgBills.Dock = DockStyle.Fill;
        dgBills.AllowUserToAddRows = false;
        dgBills.AllowUserToDeleteRows = false;
        dgBills.ReadOnly = true;
        dgBills.MultiSelect = false;
        dgBills.RowHeadersVisible = false;
        dgBills.BackgroundColor = Color.White;
        dgBills.ColumnHeadersHeight = 32;
        dgBills.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgBills.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) btnEdit_Click(dgBills, EventArgs.Empty); };
        dgBills.ColumnWidthChanged += dgBills_ColumnWidthChanged;
        // 
        // BillReportForm
        // 
        ClientSize = new Size(1100, 620);
        Controls.Add(dgBills);
        Controls.Add(pnlBottom);
        Controls.Add(pnlTop);
        Text = "Bill list";
        StartPosition = FormStartPosition.CenterParent;
        Load += BillReportForm_Load;
        pnlTop.ResumeLayout(false);
        pnlTop.PerformLayout();
        pnlBottom.ResumeLayout(false);
        pnlBottom.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dgBills).EndInit();
        ResumeLayout(false);
    }
}
