/*
 * Lets the user pick a signature image, preview it, and store it as a PNG at
 * LocalDataPaths.SignaturePath, recording that path in app settings under SignatureImagePath. On
 * Load, any existing file at that path is shown. Load image replaces the preview, Clear empties
 * it, and Save writes whatever the picture box holds after a write-permission check. Images are
 * read through LoadUnlocked, so the form holds in-memory copies rather than open files.
 */
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Services;

namespace BillingApp.Forms;

using System;
using System.IO;

public class SignatureForm : Form
{
    /// <summary>
    /// Holds the decoded image from the last successful load and is disposed on replace, on Clear
    /// and on form close. The picture box is given a copy, never this object itself.
    /// </summary>
    private Image? _loaded;
    private readonly PictureBox _pic = new();
    private readonly Button _btnLoad = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnClear = new();

    public SignatureForm()
    {
        Text = "Signature image";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(520, 420);
        MinimumSize = new Size(400, 360);
        BackColor = UITheme.FormBackColor;
        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);

        var body = new Panel
        {
            BackColor = UITheme.PanelBackColor,
            Padding = new Padding(20),
            Location = new Point(20, 16),
            Size = new Size(460, 320),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(body);

        body.Controls.Add(new Label
        {
            Text = "Load an image of your signature (PNG or JPG). It is saved on this computer for custom tax invoices.",
            AutoSize = false,
            Size = new Size(420, 44),
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(60, 60, 60)
        });

        _pic.BorderStyle = BorderStyle.FixedSingle;
        _pic.BackColor = Color.White;
        _pic.Location = new Point(20, 56);
        _pic.Size = new Size(420, 160);
        _pic.SizeMode = PictureBoxSizeMode.Zoom;
        body.Controls.Add(_pic);

        _btnLoad.Text = "Load image…";
        _btnLoad.Location = new Point(20, 230);
        _btnLoad.Size = new Size(120, 32);
        _btnSave.Text = "Save";
        _btnSave.Location = new Point(150, 230);
        _btnSave.Size = new Size(100, 32);
        UITheme.ApplySuccessButton(_btnSave);
        _btnClear.Text = "Clear";
        _btnClear.Location = new Point(260, 230);
        _btnClear.Size = new Size(80, 32);

        _btnLoad.Click += BtnLoad_Click;
        _btnSave.Click += BtnSave_Click;
        _btnClear.Click += (_, _) =>
        {
            // The stored bitmap and the preview are both dropped, so Save afterwards reports that
            // no image is loaded.
            _loaded?.Dispose();
            _loaded = null;
            _pic.Image = null;
        };

        body.Controls.Add(_btnLoad);
        body.Controls.Add(_btnSave);
        body.Controls.Add(_btnClear);

        Load += (_, _) => TryLoadExisting();
        FormClosed += (_, _) => _loaded?.Dispose();
    }

    private void TryLoadExisting()
    {
        var path = LocalDataPaths.SignaturePath;
        // When no signature has been saved yet, the preview simply stays empty.
        if (!System.IO.File.Exists(path)) return;
        // Any read or decode failure leaves the preview empty and shows no message.
        try
        {
            _loaded = LoadUnlocked(path);
            _pic.Image = new Bitmap(_loaded);
        }
        catch { /* ignore */ }
    }

    /// <summary>Load a bitmap so the file is not held open by the stream (avoids GDI+ errors on Save).</summary>
    private static Bitmap LoadUnlocked(string path)
    {
        // Reading every byte first and decoding from a MemoryStream means no file handle is kept.
        // Copying into a new Bitmap before the stream and source image are disposed also detaches
        // the result from the stream.
        var bytes = System.IO.File.ReadAllBytes(path);
        using var ms = new MemoryStream(bytes);
        using var img = Image.FromStream(ms);
        return new Bitmap(img);
    }

    private void BtnLoad_Click(object? sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
            Title = "Select signature image"
        };
        // Cancelling the dialog returns here, leaving the current image untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _loaded?.Dispose();
            _loaded = LoadUnlocked(dlg.FileName);
            _pic.Image = new Bitmap(_loaded);
        }
        catch (Exception ex)
        {
            // Load errors are reported with the exception text and leave the form open for another
            // try.
            MessageBox.Show("Could not load image: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void BtnSave_Click(object? sender, EventArgs e)
    {
        // The permission check comes first, so a user without write rights gets no further
        // prompts.
        if (!PermissionService.EnsureCanWrite("Signature", this))
            return;
        if (_pic.Image == null)
        {
            MessageBox.Show("Load an image first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // The folder is created when missing, then the image is written as PNG whatever format
            // it was loaded in, replacing any earlier signature file.
            var dir = Path.GetDirectoryName(LocalDataPaths.SignaturePath)!;
            Directory.CreateDirectory(dir);
            _pic.Image.Save(LocalDataPaths.SignaturePath, System.Drawing.Imaging.ImageFormat.Png);
            // Settings are updated only after the file write succeeds. Because this is an async
            // void handler, the catch below is the only place where failures from either step are
            // handled.
            await AppServices.AppSettingsRepository.SetValueAsync(
                "SignatureImagePath",
                LocalDataPaths.SignaturePath);
            MessageBox.Show("Signature saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Save failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
