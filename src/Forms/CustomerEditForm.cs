/*
 * A modal Windows Forms dialog for adding a new customer or editing an existing one. The
 * constructor builds the controls and, in edit mode, fills them from the given customer. On Save,
 * the click handler checks write permission and requires phone and block. It normalizes both
 * mobile numbers through TryNormalizeIndianMobile, then updates the customer in place or inserts a
 * new one through the repository. It sets DialogResult to OK only after the save completes, so
 * callers can tell a save from a cancel.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

public class CustomerEditForm : Form
{
    /// <summary>
    /// Null means add mode. Otherwise this customer object is changed in place on save, so the
    /// caller sees the edits through its own reference.
    /// </summary>
    private readonly Customer? _existing;
    private Label lblName = null!, lblPhone = null!, lblBlock = null!, lblAltMobile = null!, lblAmountDue = null!;
    private TextBox txtName = null!, txtPhone = null!, txtBlock = null!, txtAltMobile = null!;
    private NumericUpDown numAmountDue = null!;
    private Button btnSave = null!, btnCancel = null!;
    private Panel pnlMain = null!, pnlButtons = null!;
    /// <summary>
    /// Added to pnlMain in the constructor rather than in InitializeComponent. It sits to the right
    /// of the name row and controls whether the name box takes Tanglish input.
    /// </summary>
    private readonly CheckBox _chkTanglish = new CheckBox { Text = "Tamil (Tanglish)", AutoSize = true, Location = new Point(350, 2) };

    public CustomerEditForm(Customer? existing)
    {
        _existing = existing;
        InitializeComponent();
        UITheme.ApplyForm(this);
        pnlMain.Controls.Add(_chkTanglish);
        TanglishTextBoxBinder.Attach(txtName, _chkTanglish, "CustomerNameTanglishEnabled");
        // The saved toggle state is read asynchronously when the form loads. It defaults to off,
        // so the checkbox may change just after the dialog appears.
        Load += async (_, _) => await TanglishTextBoxBinder.LoadToggleStateAsync(_chkTanglish, "CustomerNameTanglishEnabled", false);

        if (_existing != null)
        {
            Text = "Edit Customer";
            txtName.Text = _existing.Name;
            // The existing name is passed for both name arguments, so the binder starts out
            // holding the stored text.
            TanglishTextBoxBinder.SeedNames(txtName, _existing.Name, _existing.Name);
            txtPhone.Text = _existing.Phone ?? "";
            txtBlock.Text = _existing.BlockNumber ?? "";
            txtAltMobile.Text = _existing.AlternateMobile ?? "";
            // NumericUpDown rejects values above its Maximum of 9999999, so larger stored dues are
            // capped before assignment.
            numAmountDue.Value = Math.Min(_existing.AmountDue, 9999999);
        }
        else
            Text = "Add Customer";
    }

    public CustomerEditForm(Customer? existing, string initialName, string initialPhone) : this(existing)
    {
        // Prefill applies only in add mode, so an existing customer's stored values always win
        // over the initial name and phone.
        if (_existing != null) return;
        if (!string.IsNullOrWhiteSpace(initialName))
            txtName.Text = initialName.Trim();
        if (!string.IsNullOrWhiteSpace(initialPhone))
            txtPhone.Text = initialPhone.Trim();
    }

    private async void btnSave_Click(object? sender, EventArgs e)
    {
        if (!PermissionService.EnsureCanWrite("Customers", this))
            return;

        // Only the first resolved name is used. The other two tuple items are discarded.
        var (namePers, _, _) = TanglishTextBoxBinder.ResolveSavedNames(txtName, _chkTanglish);
        var name = namePers?.Trim() ?? "";
        var phone = txtPhone.Text?.Trim() ?? "";
        var block = txtBlock.Text?.Trim() ?? "";
        var altMobile = txtAltMobile.Text?.Trim() ?? "";
        // The name is optional and is saved as an empty string when blank. Only the phone and
        // block are required.
        if (string.IsNullOrWhiteSpace(name)) name = "";

        if (string.IsNullOrWhiteSpace(phone))
        {
            MessageBox.Show("Phone number is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtPhone.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(block))
        {
            MessageBox.Show("Block/Area is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtBlock.Focus();
            return;
        }

        // The stored phone is the normalized 10-digit form, not what the user typed, so "+91 98765
        // 43210" is saved as "9876543210".
        if (!TryNormalizeIndianMobile(phone, out var normalizedPhone, out var mobileError))
        {
            MessageBox.Show(mobileError, "Invalid mobile number", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtPhone.Focus();
            txtPhone.SelectAll();
            return;
        }

        // The alternate mobile stays null when left blank. It is validated only when something was
        // entered.
        string? normalizedAlt = null;
        if (!string.IsNullOrWhiteSpace(altMobile))
        {
            if (!TryNormalizeIndianMobile(altMobile, out var normalizedAltDigits, out var altError))
            {
                MessageBox.Show("Alternate mobile: " + altError, "Invalid mobile number", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAltMobile.Focus();
                txtAltMobile.SelectAll();
                return;
            }
            normalizedAlt = normalizedAltDigits;
        }

        // One timestamp is shared, so on insert CreatedDate and UpdatedDate are equal.
        var now = DateTime.Now;
        if (_existing != null)
        {
            _existing.Name = name;
            _existing.Phone = normalizedPhone;
            _existing.BlockNumber = block;
            _existing.AlternateMobile = normalizedAlt;
            _existing.AmountDue = numAmountDue.Value;
            _existing.UpdatedDate = now;
            await AppServices.CustomerRepository.UpdateAsync(_existing);
        }
        else
        {
            var cust = new Customer
            {
                Name = name,
                Phone = normalizedPhone,
                BlockNumber = block,
                AlternateMobile = normalizedAlt,
                AmountDue = numAmountDue.Value,
                CreatedDate = now,
                UpdatedDate = now
            };
            await AppServices.CustomerRepository.InsertAsync(cust);
        }
        // This runs only after the awaited save succeeds. If the repository throws, the dialog
        // stays open without an OK result.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Indian mobile (10 digits): starts with 6–9. Optional +91 prefix.
    /// </summary>
    private static bool TryNormalizeIndianMobile(string input, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        var raw = input.Trim();
        if (raw.Length == 0)
        {
            error = "Mobile number is required.";
            return false;
        }
        // Spaces, hyphens and parentheses are removed first. Other separators such as dots are
        // left in and later fail the digits-only check.
        var digits = Regex.Replace(raw, @"[\s\-\(\)]", "");
        // The "91" prefix without a plus sign is removed only when more than 10 characters remain.
        // For example, "919876543210" becomes "9876543210", while "9123456789" stays intact as a
        // valid number.
        if (digits.StartsWith("+91", StringComparison.Ordinal))
            digits = digits[3..];
        else if (digits.StartsWith("91", StringComparison.Ordinal) && digits.Length > 10)
            digits = digits[2..];
        if (!digits.All(char.IsDigit))
        {
            error = "Mobile number must contain digits only (0-9).";
            return false;
        }
        if (digits.Length != 10)
        {
            // The reported count is taken after separators and the country prefix are removed.
            error = $"Mobile number must be 10 digits. You entered {digits.Length} digits.";
            return false;
        }
        // For example, "5123456789" fails here, while "6123456789" passes.
        if (digits[0] is not (>= '6' and <= '9'))
        {
            error = "Mobile number should start with 6, 7, 8, or 9.";
            return false;
        }
        normalized = digits;
        return true;
    }

    /// <summary>
    /// Lays out five rows 35 pixels apart in a fixed 400 by 350 dialog. Enter triggers Save and
    /// Escape triggers Cancel. Cancel closes the form through its DialogResult without running any
    /// save code.
    /// </summary>
    private void InitializeComponent()
    {
        lblName = new Label();
        txtName = new TextBox();
        lblPhone = new Label();
        txtPhone = new TextBox();
        lblBlock = new Label();
        txtBlock = new TextBox();
        lblAltMobile = new Label();
        txtAltMobile = new TextBox();
        lblAmountDue = new Label();
        numAmountDue = new NumericUpDown();
        btnSave = new Button();
        btnCancel = new Button();
        pnlMain = new Panel();
        pnlButtons = new Panel();

        ((System.ComponentModel.ISupportInitialize)numAmountDue).BeginInit();
        pnlMain.SuspendLayout();
        pnlButtons.SuspendLayout();
        SuspendLayout();

        // Main Panel
        pnlMain.Dock = DockStyle.Fill;
        pnlMain.Padding = new Padding(20);
        pnlMain.BackColor = Color.White;

        // Configure Labels
        ConfigureLabel(lblName, "Full Name:", 0);
        ConfigureLabel(lblPhone, "Phone Number:", 35);
        ConfigureLabel(lblBlock, "Block/Area:", 70);
        ConfigureLabel(lblAltMobile, "Alternative Mobile:", 105);
        ConfigureLabel(lblAmountDue, "Amount Due ($):", 140);

        // Configure TextBoxes
        ConfigureTextBox(txtName, 120, 0);
        ConfigureTextBox(txtPhone, 120, 35);
        ConfigureTextBox(txtBlock, 120, 70, 120);
        ConfigureTextBox(txtAltMobile, 120, 105);

        // Configure NumericUpDown
        numAmountDue.Location = new Point(120, 137);
        numAmountDue.Size = new Size(220, 27);
        numAmountDue.DecimalPlaces = 2;
        numAmountDue.Minimum = 0;
        numAmountDue.Maximum = 9999999;
        numAmountDue.ThousandsSeparator = true;
        numAmountDue.Font = new Font("Segoe UI", 10F, FontStyle.Regular);

        // Buttons Panel
        pnlButtons.Dock = DockStyle.Bottom;
        pnlButtons.Height = 70;
        pnlButtons.BackColor = Color.FromArgb(245, 245, 250);
        pnlButtons.Padding = new Padding(20, 15, 20, 15);

        // Save Button
        btnSave.Text = "Save Customer";
        btnSave.Size = new Size(120, 40);
        btnSave.Location = new Point(pnlButtons.Width - 260, 15);
        btnSave.Anchor = AnchorStyles.Right;
        btnSave.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        btnSave.Cursor = Cursors.Hand;
        btnSave.Click += btnSave_Click;
        ApplyPrimaryButtonStyle(btnSave);

        // Cancel Button
        btnCancel.Text = "Cancel";
        btnCancel.Size = new Size(120, 40);
        btnCancel.Location = new Point(pnlButtons.Width - 130, 15);
        btnCancel.Anchor = AnchorStyles.Right;
        btnCancel.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        btnCancel.Cursor = Cursors.Hand;
        btnCancel.DialogResult = DialogResult.Cancel;
        ApplySecondaryButtonStyle(btnCancel);

        // Add controls to panels
        pnlMain.Controls.AddRange(new Control[] {
            lblName, txtName, lblPhone, txtPhone,
            lblBlock, txtBlock, lblAltMobile, txtAltMobile,
            lblAmountDue, numAmountDue
        });

        pnlButtons.Controls.AddRange(new Control[] { btnSave, btnCancel });

        // Form properties
        AcceptButton = btnSave;
        CancelButton = btnCancel;
        AutoScaleDimensions = new SizeF(10F, 25F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(400, 350);
        MinimumSize = new Size(400, 350);
        MaximumSize = new Size(400, 350);
        Controls.Add(pnlMain);
        Controls.Add(pnlButtons);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Customer Details";
        Icon = GetFormIcon();
        BackColor = Color.White;

        ((System.ComponentModel.ISupportInitialize)numAmountDue).EndInit();

        pnlMain.ResumeLayout(false);
        pnlMain.PerformLayout();
        pnlButtons.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Labels fill the left 120 pixels, right-aligned so their text meets the input column that
    /// starts at x = 120.
    /// </summary>
    private void ConfigureLabel(Label label, string text, int yOffset)
    {
        label.Text = text;
        label.Location = new Point(0, yOffset);
        label.Size = new Size(120, 25);
        label.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        label.TextAlign = ContentAlignment.MiddleRight;
        label.ForeColor = Color.FromArgb(64, 64, 64);
    }

    /// <summary>
    /// The width defaults to 220, the same as the amount box. Only the block box uses a narrower
    /// 120.
    /// </summary>
    private void ConfigureTextBox(TextBox textBox, int x, int yOffset, int width = 220)
    {
        textBox.Location = new Point(x, yOffset);
        textBox.Size = new Size(width, 27);
        textBox.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.BackColor = Color.White;
        
        // Tints the box while it has focus and restores white when focus leaves.
        textBox.Enter += (s, e) => textBox.BackColor = Color.FromArgb(240, 248, 255);
        textBox.Leave += (s, e) => textBox.BackColor = Color.White;
    }
    private void ApplyPrimaryButtonStyle(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(52, 152, 219);
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        // Darkens on hover and returns to the base blue on leave. Both colours are repeated here,
        // so a change to the base colour must be made in both places.
        button.MouseEnter += (s, e) => button.BackColor = Color.FromArgb(41, 128, 185);
        button.MouseLeave += (s, e) => button.BackColor = Color.FromArgb(52, 152, 219);
    }

    private void ApplySecondaryButtonStyle(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        button.BackColor = Color.FromArgb(245, 245, 245);
        button.ForeColor = Color.FromArgb(64, 64, 64);
        button.MouseEnter += (s, e) => button.BackColor = Color.FromArgb(230, 230, 230);
        button.MouseLeave += (s, e) => button.BackColor = Color.FromArgb(245, 245, 245);
    }

    /// <summary>
    /// Returns no icon, so the form's Icon is assigned null.
    /// </summary>
    private Icon? GetFormIcon()
    {
        return null;
    }
}
