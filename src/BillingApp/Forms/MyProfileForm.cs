/*
 * Edits the shop profile: a scrolling card of text boxes for shop name, address, phone, tax number
 * and bank details, plus buttons that copy a logo or QR image into fixed local paths. When the
 * form loads, each box is filled from the app-settings repository, with one key per field. Save
 * writes the boxes back under the same keys, trimmed, after a write-permission check, and retitles
 * the main window when this form is its MDI child. Image uploads are stored immediately and
 * separately from Save, saving the copied file's path under their own keys.
 */
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

public class MyProfileForm : Form
{
    /// <summary>
    /// Each text box maps to one settings key, read in LoadAsync and written in SaveAsync; the key
    /// strings must match in both places.
    /// </summary>
    private readonly TextBox _txtShopName = new();
    private readonly TextBox _txtAddress = new();
    private readonly TextBox _txtMobile = new();
    private readonly TextBox _txtGstin = new();

    private readonly TextBox _txtBankName = new();
    private readonly TextBox _txtIfsc = new();
    private readonly TextBox _txtAccount = new();
    private readonly TextBox _txtHolder = new();

    /// <summary>
    /// These labels show only the file name of the stored image path, or a placeholder when none is
    /// stored.
    /// </summary>
    private readonly Button _btnUploadLogo = new();
    private readonly Label _lblLogoPath = new();
    private readonly Button _btnUploadQr = new();
    private readonly Label _lblQrPath = new();
    private readonly Button _btnSave = new();

    public MyProfileForm()
    {
        Text = "My Profile";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 760);
        MinimumSize = new Size(480, 480);
        BackColor = UITheme.FormBackColor;

        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);

        var card = new Panel
        {
            BackColor = UITheme.PanelBackColor,
            Padding = new Padding(20),
            Location = new Point(24, 20),
            Size = new Size(560, 670),
            AutoScroll = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        // y is the running top offset inside the card. AddLabel moves it down 22, and each field
        // adds its height plus 8 (28 + 8 = 36, and 72 + 8 = 80 for the address), so the rows stack
        // without overlapping.
        var y = 8;

        // A local function that captures y, so each call both places a bold label at the current
        // offset and advances the offset.
        void AddLabel(string text)
        {
            card.Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(0, y),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 50)
            });

            y += 22;
        }

        AddLabel("Supermarket / shop name");
        _txtShopName.SetBounds(0, y, 500, 28);
        // Anchoring left and right lets the box widen with the card when the form is resized.
        _txtShopName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtShopName);
        y += 36;

        AddLabel("Address");
        _txtAddress.SetBounds(0, y, 500, 72);
        _txtAddress.Multiline = true;
        _txtAddress.ScrollBars = ScrollBars.Vertical;
        _txtAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtAddress);
        y += 80;

        AddLabel("Mobile");
        _txtMobile.SetBounds(0, y, 500, 28);
        _txtMobile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtMobile);
        y += 36;

        AddLabel("GSTIN (printed on bill)");
        _txtGstin.SetBounds(0, y, 500, 28);
        // Typing is forced to upper case, and SaveAsync also upper-cases the value with the
        // invariant culture before storing it.
        _txtGstin.CharacterCasing = CharacterCasing.Upper;
        _txtGstin.MaxLength = 20;
        _txtGstin.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtGstin);
        y += 36;

        AddLabel("Bank name");
        _txtBankName.SetBounds(0, y, 500, 28);
        _txtBankName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtBankName);
        y += 36;

        AddLabel("IFSC code");
        _txtIfsc.SetBounds(0, y, 500, 28);
        _txtIfsc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtIfsc);
        y += 36;

        AddLabel("Account number");
        _txtAccount.SetBounds(0, y, 500, 28);
        _txtAccount.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtAccount);
        y += 36;

        AddLabel("Account holder name");
        _txtHolder.SetBounds(0, y, 500, 28);
        _txtHolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        card.Controls.Add(_txtHolder);
        y += 40;

        AddLabel("Shop logo");
        _btnUploadLogo.Text = "Upload logo...";
        _btnUploadLogo.SetBounds(0, y, 140, 30);
        // The logo is copied and its setting is written as soon as a file is picked, without
        // waiting for Save.
        _btnUploadLogo.Click += async (_, _) =>
        {
            await PickImageAndSaveAsync(
                LocalDataPaths.ShopLogoPath,
                "ShopLogoPath",
                _lblLogoPath,
                "Select shop logo");
        };
        card.Controls.Add(_btnUploadLogo);

        // Placed to the right of the button at x 150, and 6 pixels lower so it lines up with the
        // button text.
        _lblLogoPath.SetBounds(150, y + 6, 350, 22);
        _lblLogoPath.Text = "No logo uploaded";
        card.Controls.Add(_lblLogoPath);
        y += 40;

        AddLabel("Shop QR code");
        _btnUploadQr.Text = "Upload QR...";
        _btnUploadQr.SetBounds(0, y, 140, 30);
        _btnUploadQr.Click += async (_, _) =>
        {
            await PickImageAndSaveAsync(
                LocalDataPaths.ShopQrCodePath,
                "ShopQrCodePath",
                _lblQrPath,
                "Select shop QR code");
        };
        card.Controls.Add(_btnUploadQr);

        _lblQrPath.SetBounds(150, y + 6, 350, 22);
        _lblQrPath.Text = "No QR uploaded";
        card.Controls.Add(_lblQrPath);
        y += 46;

        _btnSave.Text = "Save";
        _btnSave.SetBounds(0, y, 120, 36);
        UITheme.ApplySuccessButton(_btnSave);
        _btnSave.Click += async (_, _) =>
        {
            await SaveAsync();
        };
        card.Controls.Add(_btnSave);

        Controls.Add(card);

        // Values are read when the form loads rather than in the constructor; until then every box
        // is empty.
        Load += async (_, _) =>
        {
            await LoadAsync();
        };
    }

    private async Task LoadAsync()
    {
        _txtShopName.Text = await AppServices.AppSettingsRepository.GetValueAsync("ShopName");
        _txtAddress.Text = await AppServices.AppSettingsRepository.GetValueAsync("ShopAddress");
        _txtMobile.Text = await AppServices.AppSettingsRepository.GetValueAsync("ShopPhone");
        _txtGstin.Text = await AppServices.AppSettingsRepository.GetValueAsync("ShopGstin");
        _txtBankName.Text = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankName");
        _txtIfsc.Text = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankIfsc");
        _txtAccount.Text = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankAccount");
        _txtHolder.Text = await AppServices.AppSettingsRepository.GetValueAsync("ProfileBankHolderName");

        // Image paths are trimmed before display. A missing or blank value shows the placeholder,
        // and otherwise only the file name is shown.
        var logoPath = (await AppServices.AppSettingsRepository.GetValueAsync("ShopLogoPath"))?.Trim();
        var qrPath = (await AppServices.AppSettingsRepository.GetValueAsync("ShopQrCodePath"))?.Trim();

        _lblLogoPath.Text = string.IsNullOrWhiteSpace(logoPath)
            ? "No logo uploaded"
            : Path.GetFileName(logoPath);

        _lblQrPath.Text = string.IsNullOrWhiteSpace(qrPath)
            ? "No QR uploaded"
            : Path.GetFileName(qrPath);
    }

    private async Task SaveAsync()
    {
        // Without write permission, nothing is stored and no confirmation is shown.
        if (!PermissionService.EnsureCanWrite("MyProfile", this))
        {
            return;
        }

        // Each key is written by its own awaited call, so if one write throws, the earlier keys
        // stay saved and the later ones keep their old values.
        await AppServices.AppSettingsRepository.SetValueAsync("ShopName", _txtShopName.Text.Trim());
        await AppServices.AppSettingsRepository.SetValueAsync("ShopAddress", _txtAddress.Text.Trim());
        await AppServices.AppSettingsRepository.SetValueAsync("ShopPhone", _txtMobile.Text.Trim());
        await AppServices.AppSettingsRepository.SetValueAsync("ShopGstin", _txtGstin.Text.Trim().ToUpperInvariant());
        await AppServices.AppSettingsRepository.SetValueAsync("ProfileBankName", _txtBankName.Text.Trim());
        await AppServices.AppSettingsRepository.SetValueAsync("ProfileBankIfsc", _txtIfsc.Text.Trim());
        await AppServices.AppSettingsRepository.SetValueAsync("ProfileBankAccount", _txtAccount.Text.Trim());
        await AppServices.AppSettingsRepository.SetValueAsync("ProfileBankHolderName", _txtHolder.Text.Trim());

        // The window title is updated only when this form is hosted as an MDI child of MainForm.
        if (MdiParent is MainForm mainForm)
        {
            mainForm.SetWindowTitle(_txtShopName.Text);
        }

        MessageBox.Show("Profile saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Copies the chosen image over targetPath, creating its folder if needed, and then stores that
    /// fixed target path rather than the source path under appSettingKey. Uploading again therefore
    /// replaces the file in the same place.
    /// </summary>
    private async Task PickImageAndSaveAsync(string targetPath, string appSettingKey, Label targetLabel, string title)
    {
        if (!PermissionService.EnsureCanWrite("MyProfile", this))
        {
            return;
        }

        using var ofd = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*",
            Title = title
        };

        if (ofd.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(ofd.FileName, targetPath, overwrite: true);

            // The setting is written only after the copy succeeds. Any exception from creating the
            // folder, copying or writing the setting is shown as a warning, and the label keeps
            // its old text.
            await AppServices.AppSettingsRepository.SetValueAsync(appSettingKey, targetPath);
            targetLabel.Text = Path.GetFileName(targetPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save image: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
