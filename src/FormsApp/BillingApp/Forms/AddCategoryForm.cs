/*
 * Dialog that collects one category name and closes with OK only when the name is non-blank and
 * differs from every other category's name. The caller reads CategoryName after OK. Passing a
 * categoryId lets a rename keep its own current name.
 */
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Add or rename a product category (name must be unique).</summary>
public class AddCategoryForm : Form
{
    private readonly TextBox _txtName;
    private readonly Button _btnOk, _btnCancel;
    /// <summary>
    /// The duplicate check skips the category with this id, so renaming to the same name passes;
    /// the default 0 is used when adding.
    /// </summary>
    private readonly int _categoryId;

    /// <summary>
    /// Always trimmed, both for validation and for the caller.
    /// </summary>
    public string CategoryName => _txtName.Text.Trim();

    public AddCategoryForm(string title, string? initialName = null, int categoryId = 0)
    {
        _categoryId = categoryId;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 120);
        BackColor = Color.FromArgb(240, 242, 245);

        var lblName = new Label { Text = "Category name:", Location = new Point(16, 24), AutoSize = true };
        _txtName = new TextBox { Location = new Point(140, 20), Size = new Size(250, 28), MaxLength = 700, Text = initialName ?? "" };
        _btnOk = new Button { Text = "OK", Location = new Point(200, 70), Size = new Size(90, 32) };
        // Only Cancel carries a DialogResult; OK closes the form itself after validation, so a
        // failed check leaves the dialog open.
        _btnCancel = new Button { Text = "Cancel", Location = new Point(300, 70), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };

        UITheme.ApplyPrimaryButton(_btnOk);
        UITheme.ApplyStandardButton(_btnCancel);

        Controls.Add(lblName);
        Controls.Add(_txtName);
        Controls.Add(_btnOk);
        Controls.Add(_btnCancel);
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;

        _btnOk.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(CategoryName))
            {
                MessageBox.Show("Enter a category name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtName.Focus();
                return;
            }
            var all = await AppServices.CategoryRepository.GetAllAsync();
            // Compares trimmed names, ignoring case, against all categories fetched fresh:
            // entering ' Dairy ' while 'dairy' exists is rejected.
            if (all.Any(c => c.CategoryId != _categoryId &&
                             string.Equals(c.CategoryName?.Trim(), CategoryName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"Category '{CategoryName}' already exists.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtName.Focus();
                _txtName.SelectAll();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
