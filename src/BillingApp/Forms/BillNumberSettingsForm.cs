/*
 * Lets the user view and change the next sales bill, sales return and cancel note numbers, the
 * prefixes for returns and cancel notes, and whether cancelled or fully returned bill numbers are
 * reused. When the form loads, LoadAsync reads the stored settings and the highest invoice
 * sequence already used, fills the controls and builds a hint showing formatted examples. Save
 * runs TrySaveAsync, which checks write permission, asks for confirmation if the chosen bill
 * number is not above the highest one used, and then writes all four settings in turn. The dialog
 * closes with OK only when TrySaveAsync returns true.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Bill numbers — sales, return, and cancel note sequences.</summary>
public class BillNumberSettingsForm : Form
{
    private readonly NumericUpDown _numBill = MakeNum(200, 28);
    private readonly NumericUpDown _numReturn = MakeNum(200, 100);
    private readonly TextBox _txtReturnPrefix;
    private readonly NumericUpDown _numCancel = MakeNum(200, 188);
    private readonly TextBox _txtCancelPrefix;
    private readonly RadioButton _rbContinueSeq;
    private readonly RadioButton _rbReuseNumber;
    private readonly Label _lblHint;

    /// <summary>
    /// Each spinner accepts 1 to 999,999,999 and shows 1 until LoadAsync replaces it, so every
    /// value later cast to int fits.
    /// </summary>
    private static NumericUpDown MakeNum(int x, int y) => new()
    {
        Minimum = 1,
        Maximum = 999_999_999,
        Value = 1,
        Location = new Point(x, y),
        Width = 120
    };

    public BillNumberSettingsForm()
    {
        Text = "Bill numbers";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(448, 470);
        BackColor = UITheme.FormBackColor;
        UITheme.ApplyForm(this);

        void AddLabel(string text, int y) => Controls.Add(new Label
        {
            Text = text,
            Location = new Point(24, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 10f)
        });

        AddLabel("Next sales bill number:", 32);
        AddLabel("Next sales return number:", 104);
        AddLabel("Sales return prefix:", 140);
        AddLabel("Next cancel note number:", 192);
        AddLabel("Cancel note prefix:", 228);
        AddLabel("After cancel or full return:", 268);

        _txtReturnPrefix = new TextBox { Location = new Point(200, 136), Width = 120, MaxLength = 12 };
        _txtCancelPrefix = new TextBox { Location = new Point(200, 224), Width = 120, MaxLength = 12 };

        // Both radio buttons belong to the form, so they are mutually exclusive. This one starts
        // checked so that one option is always selected before the stored setting arrives.
        _rbContinueSeq = new RadioButton
        {
            Text = "Continue sequence (leave a gap)",
            Location = new Point(24, 292),
            AutoSize = true,
            Checked = true
        };
        _rbReuseNumber = new RadioButton
        {
            Text = "Reuse cancelled / fully returned bill number for the next new bill",
            Location = new Point(24, 318),
            AutoSize = true
        };

        _lblHint = new Label
        {
            AutoSize = false,
            Size = new Size(400, 64),
            Location = new Point(24, 352),
            ForeColor = Color.FromArgb(70, 70, 70),
            Font = new Font("Segoe UI", 9f)
        };

        var btnSave = new Button
        {
            Text = "Save",
            Location = new Point(240, 420),
            Size = new Size(88, 30)
        };
        // DialogResult is set and the form closed only after a successful save. A refused
        // permission or a declined warning leaves the dialog open with the user's edits.
        btnSave.Click += async (_, _) =>
        {
            if (!await TrySaveAsync())
                return;
            DialogResult = DialogResult.OK;
            Close();
        };

        // Because this button has a DialogResult, clicking it closes a modal dialog with Cancel
        // and writes nothing.
        var btnCancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(336, 420),
            Size = new Size(88, 30)
        };

        Controls.Add(_numBill);
        Controls.Add(_numReturn);
        Controls.Add(_txtReturnPrefix);
        Controls.Add(_numCancel);
        Controls.Add(_txtCancelPrefix);
        Controls.Add(_rbContinueSeq);
        Controls.Add(_rbReuseNumber);
        Controls.Add(btnSave);
        Controls.Add(btnCancel);
        Controls.Add(_lblHint);

        // The controls keep their defaults until every await in LoadAsync has finished.
        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        int maxBill = await AppServices.InvoiceRepository.GetMaxInvoiceSequenceAsync();
        string billNextRaw = (await AppServices.AppSettingsRepository.GetValueAsync("InvoiceNumberNext")).Trim();
        // A stored value wins only if it parses to 1 or more. Otherwise the number follows the
        // highest used sequence. For example, a stored "0" or "abc" with maxBill 57 gives 58,
        // while a stored "120" gives 120.
        int billNext = int.TryParse(billNextRaw, out int parsedBill) && parsedBill >= 1
            ? parsedBill
            : Math.Max(1, maxBill + 1);

        _numBill.Value = billNext;

        (int retNext, string retPrefix) = await BillDocumentNumbers.LoadAsync(
            AppServices.AppSettingsRepository,
            "SalesReturnNumberNext",
            "SalesReturnNumberPrefix",
            "SR",
            1);
        _numReturn.Value = retNext;
        _txtReturnPrefix.Text = retPrefix;

        (int caNext, string caPrefix) = await BillDocumentNumbers.LoadAsync(
            AppServices.AppSettingsRepository,
            "CancelledBillNumberNext",
            "CancelledBillNumberPrefix",
            "CA",
            1);
        _numCancel.Value = caNext;
        _txtCancelPrefix.Text = caPrefix;

        // Reuse counts as on only when the trimmed setting is exactly "1". An empty or any other
        // value means continue the sequence.
        bool reuse = (await AppServices.AppSettingsRepository.GetValueAsync("ReuseCancelledReturnedBillNumbers")).Trim() == "1";
        _rbReuseNumber.Checked = reuse;
        _rbContinueSeq.Checked = !reuse;

        // The hint is built once from the loaded values and does not follow later edits to the
        // controls.
        _lblHint.Text = $"Highest sales bill number already used: {maxBill}.\r\n" +
                        $"Sales return example: {BillDocumentNumbers.Format(retPrefix, retNext)}\r\n" +
                        $"Cancel note example: {BillDocumentNumbers.Format(caPrefix, caNext)}\r\n" +
                        "Partial returns never reuse the sales bill number.";
    }

    private async Task<bool> TrySaveAsync()
    {
        if (!PermissionService.EnsureCanWrite("BillNumbers", this))
            return false;

        int nextBill = (int)_numBill.Value;
        // The highest used sequence is read again here, not taken from load time, so bills created
        // while the dialog was open are counted in the check.
        int maxBill = await AppServices.InvoiceRepository.GetMaxInvoiceSequenceAsync();
        // Example: with bills up to 57, choosing 57 or lower asks for confirmation, while 58 saves
        // without asking.
        if (nextBill <= maxBill)
        {
            var ok = MessageBox.Show(
                $"You chose sales bill {nextBill}, but bills already exist up to {maxBill}. Saving may cause duplicate bill numbers. Continue?",
                "Bill numbers",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (ok != DialogResult.Yes)
                return false;
        }

        // The settings are written one after another. If the permission check or the warning stops
        // the save, none of them is written.
        await AppServices.BillingService.SetNextInvoiceNumberAsync(nextBill);
        await AppServices.BillingService.SetNextSalesReturnNumberAsync((int)_numReturn.Value, _txtReturnPrefix.Text);
        await AppServices.BillingService.SetNextCancelledBillNumberAsync((int)_numCancel.Value, _txtCancelPrefix.Text);
        await AppServices.AppSettingsRepository.SetValueAsync(
            "ReuseCancelledReturnedBillNumbers",
            _rbReuseNumber.Checked ? "1" : "0");

        // The summary is formatted from the current control values, the same values that were just
        // saved.
        MessageBox.Show(
            $"Sequences saved.\r\n" +
            $"Next sales bill: {nextBill}\r\n" +
            $"Next sales return: {BillDocumentNumbers.Format(_txtReturnPrefix.Text, (int)_numReturn.Value)}\r\n" +
            $"Next cancel note: {BillDocumentNumbers.Format(_txtCancelPrefix.Text, (int)_numCancel.Value)}\r\n" +
            $"After cancel/full return: {(_rbReuseNumber.Checked ? "reuse bill number" : "continue sequence")}",
            "Bill numbers",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return true;
    }
}
