/*
 * Shows a fixed-layout modal dialog for one unit row (a code, a description, a sort order and an
 * active flag), which the caller reads from the public properties after OK. OK closes the form
 * through its DialogResult unless the code is blank; in that case the Click handler shows a
 * warning and keeps the dialog open.
 */
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;

namespace BillingApp.Forms;

/// <summary>Add or edit measurement / unit master row.</summary>
public class AddMeasureUnitForm : Form
{
    private readonly TextBox _txtCode, _txtName;
    private readonly NumericUpDown _numSort;
    private readonly CheckBox _chkActive;
    private readonly Button _btnOk, _btnCancel;

    /// <summary>
    /// Trimmed and upper-cased with invariant rules here regardless of the box's casing setting, so
    /// " kg " reads back as "KG".
    /// </summary>
    public string UnitCode => _txtCode.Text.Trim().ToUpperInvariant();
    public string UnitName => _txtName.Text.Trim();
    public int SortOrder => (int)_numSort.Value;
    public bool Active => _chkActive.Checked;

    public AddMeasureUnitForm(string title, string? initialCode = null, string? initialName = null, int initialSort = 99, bool initialActive = true)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(420, 200);
        BackColor = Color.FromArgb(240, 242, 245);

        var lblCode = new Label { Text = "Code (e.g. KG):", Location = new Point(16, 20), AutoSize = true };
        _txtCode = new TextBox { Location = new Point(140, 16), Size = new Size(250, 28), Text = initialCode ?? "", CharacterCasing = CharacterCasing.Upper };
        var lblName = new Label { Text = "Description:", Location = new Point(16, 56), AutoSize = true };
        _txtName = new TextBox { Location = new Point(140, 52), Size = new Size(250, 28), Text = initialName ?? "" };
        var lblSort = new Label { Text = "Sort order:", Location = new Point(16, 94), AutoSize = true };
        // Sort order ranges from 0 to 9999, and the constructor's default of 99 lies inside it.
        _numSort = new NumericUpDown { Location = new Point(140, 90), Size = new Size(100, 28), Minimum = 0, Maximum = 9999, Value = initialSort };
        _chkActive = new CheckBox { Text = "Active (shown in product screen)", Location = new Point(140, 122), AutoSize = true, Checked = initialActive };
        _btnOk = new Button { Text = "OK", Location = new Point(200, 155), Size = new Size(90, 32), DialogResult = DialogResult.OK };
        _btnCancel = new Button { Text = "Cancel", Location = new Point(300, 155), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };

        UITheme.ApplyPrimaryButton(_btnOk);
        UITheme.ApplyStandardButton(_btnCancel);

        Controls.Add(lblCode);
        Controls.Add(_txtCode);
        Controls.Add(lblName);
        Controls.Add(_txtName);
        Controls.Add(lblSort);
        Controls.Add(_numSort);
        Controls.Add(_chkActive);
        Controls.Add(_btnOk);
        Controls.Add(_btnCancel);
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;

        // The OK button's DialogResult is already applied to the form when Click runs, so setting
        // None here cancels the close and leaves the user on the dialog.
        _btnOk.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(UnitCode))
            {
                MessageBox.Show("Enter a unit code (e.g. KG, PCS).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
            }
        };
    }
}
