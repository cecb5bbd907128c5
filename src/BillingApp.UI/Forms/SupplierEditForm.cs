/*
 * Builds a fixed-size modal dialog for creating or editing a supplier, prefilled from the
 * constructor arguments. The name, phone, GSTIN, address and opening-balance inputs are stacked in
 * a single-column table between a header and a footer. Save runs SaveAsync, which checks write
 * permission and then each input in turn, and stops at the first failure with the dialog still
 * open. If every check passes, it writes the supplier through the trade repository and closes with
 * DialogResult.OK. Cancel closes through the button's own DialogResult.
 */
using BillingApp.Helpers;
using BillingApp.Services;
using System.Drawing;

namespace BillingApp.Forms;

/// <summary>Add or edit a supplier.</summary>
public sealed class SupplierEditForm : Form
{
    private readonly int _id;
    private readonly TextBox _name = new();
    private readonly TextBox _phone = new();
    private readonly TextBox _gstin = new();
    private readonly TextBox _address = new() { Multiline = true, Height = 80, ScrollBars = ScrollBars.Vertical };
    private readonly NumericUpDown _opening = new() { DecimalPlaces = 2, Maximum = 10_000_000, Minimum = 0 };

    /// <summary>
    /// An id of 0 or less means a new supplier. The id is kept in _id and handed unchanged to
    /// SaveSupplierAsync.
    /// </summary>
    public SupplierEditForm(int id = 0, string name = "", string phone = "", string gstin = "",
        string address = "", decimal opening = 0m)
    {
        _id = id;
        Text = id > 0 ? "Edit supplier" : "New supplier";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 560);
        UITheme.ApplyForm(this);
        BackColor = BillingScreenTheme.ContentBack;
        ForeColor = BillingScreenTheme.TextDark;

        _name.MaxLength = 200;
        _phone.MaxLength = 14;
        _gstin.MaxLength = 15;
        _gstin.CharacterCasing = CharacterCasing.Upper;
        _address.MaxLength = 400;

        _name.Text = name;
        _phone.Text = phone;
        _gstin.Text = gstin;
        _address.Text = address;
        // NumericUpDown.Value throws when given a value outside Minimum..Maximum, so the incoming
        // balance is clamped first; for example, -50 becomes 0.
        _opening.Value = Math.Clamp(opening, _opening.Minimum, _opening.Maximum);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = BillingScreenTheme.PanelCard,
            Padding = new Padding(24, 0, 24, 0)
        };
        // Reuses the form's Text, so the caption has to be set before this point.
        header.Controls.Add(new Label
        {
            Text = Text,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark,
            TextAlign = ContentAlignment.MiddleLeft
        });

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 10,
            Padding = new Padding(24, 16, 24, 8),
            BackColor = BillingScreenTheme.ContentBack,
            AutoScroll = false
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (var i = 0; i < 10; i++)
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var row = 0;
        // Each call takes two rows, a caption and then its box, and advances the captured row
        // counter. The five calls below fill exactly the 10 auto-size rows.
        void AddField(string caption, Control box, int boxHeight = 32)
        {
            body.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = BillingScreenTheme.TextDark,
                Margin = new Padding(0, 4, 0, 4),
                Anchor = AnchorStyles.Left
            }, 0, row++);
            box.Dock = DockStyle.Top;
            box.Height = boxHeight;
            box.Font = new Font("Segoe UI", 10f);
            box.Margin = new Padding(0, 0, 0, 12);
            body.Controls.Add(box, 0, row++);
        }

        AddField("Name *", _name);
        AddField("Phone *", _phone);
        AddField("GSTIN", _gstin);
        AddField("Address", _address, 80);
        AddField("Opening balance", _opening);

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            BackColor = BillingScreenTheme.PanelCard
        };
        // DialogResult.None stops a click from closing the dialog by itself. SaveAsync sets OK
        // only after the repository call succeeds.
        var save = new Button { Text = "Save", Size = new Size(110, 40), DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", Size = new Size(110, 40), DialogResult = DialogResult.Cancel };
        ManagementScreenTheme.StylePrimaryButton(save);
        ManagementScreenTheme.StyleSecondaryButton(cancel);
        footer.Controls.Add(save);
        footer.Controls.Add(cancel);
        // Right-aligns the buttons with a 24px edge and a 10px gap. For a footer 560 wide, Cancel
        // goes to x=426 and Save to x=306.
        void Layout(object? _, EventArgs __)
        {
            cancel.Location = new Point(footer.ClientSize.Width - cancel.Width - 24, 12);
            save.Location = new Point(cancel.Left - save.Width - 10, 12);
        }
        footer.Resize += Layout;
        footer.HandleCreated += Layout;

        save.Click += async (_, _) => await SaveAsync();

        // Docking works from the last-added control backwards, so header and footer claim their
        // edges first and body fills what is left.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        AcceptButton = save;
        CancelButton = cancel;
        // Runs the layout again once the form is shown, in case the footer's final width was not
        // known at handle creation.
        Shown += (_, _) => { Layout(null, EventArgs.Empty); _name.Focus(); };
    }

    private async Task SaveAsync()
    {
        // Every guard returns without closing, so the user can correct the input and press Save
        // again.
        if (!PermissionService.EnsureCanWrite("BizSuppliers", this)) return;
        if (!TradeInput.TryRequired(this, _name, "Supplier name", out var name, 200)) return;
        if (!TradeInput.TryPhone(this, _phone, out var phone, required: true)) return;
        if (!TradeInput.TryGstin(this, _gstin, out var gstin)) return;
        if (!TradeInput.TryAmount(this, _opening, "Opening balance", allowZero: true)) return;

        // Writes the checked phone and GSTIN back into the boxes, so they show exactly the values
        // being sent.
        _phone.Text = phone;
        _gstin.Text = gstin;
        try
        {
            await AppServices.TradeRepository.SaveSupplierAsync(_id, _name.Text.Trim(), phone, gstin,
                _address.Text.Trim(), _opening.Value);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Any save error is shown with the form title as caption, and the dialog stays open
            // for a retry.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
