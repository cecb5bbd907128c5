/*
 * Shows a fixed-layout modal dialog for one payment mode (a name, a fee percentage, a sort order
 * and an active flag), which the caller reads back through the public properties. Closing with OK
 * is blocked while the trimmed name is blank.
 */
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Add or edit payment mode row.</summary>
public class AddPaymentModeForm : Form
{
    private readonly TextBox _txtName;
    private readonly NumericUpDown _numFee, _numSort;
    private readonly CheckBox _chkActive;
    private readonly Button _btnOk, _btnCancel;

    /// <summary>
    /// Trimmed, so a name of only spaces fails the check in the OK handler.
    /// </summary>
    public string ModeName => _txtName.Text.Trim();
    /// <summary>
    /// Stays within 0 to 100 because the box enforces that range.
    /// </summary>
    public decimal FeePercent => _numFee.Value;
    public int SortOrder => (int)_numSort.Value;
    public bool Active => _chkActive.Checked;

    public AddPaymentModeForm(string title, string? initialName = null, decimal initialFee = 0m, int initialSort = 99, bool initialActive = true)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 220);
        BackColor = Color.FromArgb(240, 242, 245);

        var lblName = new Label { Text = "Name:", Location = new Point(16, 20), AutoSize = true };
        _txtName = new TextBox { Location = new Point(120, 16), Size = new Size(270, 28), Text = initialName ?? "" };
        var lblFee = new Label { Text = "Fee %:", Location = new Point(16, 58), AutoSize = true };
        // The initial fee is clamped into 0 to 100 before assignment, since the box would reject a
        // value outside its range; a fee of 150 opens as 100 and -5 opens as 0.
        _numFee = new NumericUpDown { Location = new Point(120, 54), Size = new Size(120, 28), DecimalPlaces = 2, Minimum = 0, Maximum = 100, Increment = 0.25m, Value = initialFee < 0 ? 0 : initialFee > 100 ? 100 : initialFee };
        var lblSort = new Label { Text = "Sort order:", Location = new Point(16, 96), AutoSize = true };
        _numSort = new NumericUpDown { Location = new Point(120, 92), Size = new Size(100, 28), Minimum = 0, Maximum = 9999, Value = initialSort };
        _chkActive = new CheckBox { Text = "Active (shown in billing)", Location = new Point(120, 128), AutoSize = true, Checked = initialActive };
        _btnOk = new Button { Text = "OK", Location = new Point(200, 170), Size = new Size(90, 32), DialogResult = DialogResult.OK };
        _btnCancel = new Button { Text = "Cancel", Location = new Point(300, 170), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };

        UITheme.ApplyPrimaryButton(_btnOk);
        UITheme.ApplyStandardButton(_btnCancel);

        Controls.Add(lblName);
        Controls.Add(_txtName);
        Controls.Add(lblFee);
        Controls.Add(_numFee);
        Controls.Add(lblSort);
        Controls.Add(_numSort);
        Controls.Add(_chkActive);
        Controls.Add(_btnOk);
        Controls.Add(_btnCancel);
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;

        // Clicking OK first sets the form's result to OK, so resetting it to None for a blank name
        // keeps the dialog open after the warning.
        _btnOk.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(ModeName))
            {
                MessageBox.Show("Enter a name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
            }
        };
    }
}
