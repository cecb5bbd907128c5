/*
 * Tests the two profile screens. The signature form must refuse to save without an image, and once
 * an image is set it saves a PNG whose path the invoices read from settings. The shop profile form
 * must load its values from the app settings and write edited values back, trimmed and in upper
 * case where that applies.
 */
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Services;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class ProfileFormsTests
{
    [Fact]
    public void The_signature_is_refused_without_an_image_then_saved_as_a_png_for_the_invoices()
    {
        Ui.Run(async () =>
        {
            using var form = new SignatureForm();
            form.Show();
            // Starting from an empty picture box makes the first save hit the "no image" refusal
            // whatever an earlier run left behind.
            Get<Button>(form, "_btnClear").PerformClick(); // a signature saved before is shown: clear it
            Get<Button>(form, "_btnSave").PerformClick();

            // A 120 × 40 image with one line drawn on it; its size is checked again after it is
            // read back from disk.
            using var signature = new Bitmap(120, 40);
            using (var g = Graphics.FromImage(signature)) g.DrawLine(Pens.Black, 5, 30, 110, 8);
            Get<PictureBox>(form, "_pic").Image = signature; // what "Load image…" puts there
            Get<Button>(form, "_btnSave").PerformClick();
            // Both save clicks show one message each, so a count of two means the second save
            // finished.
            await Ui.Until(() => Ui.Messages.Count == 2);

            Assert.Equal(new[] { "Load an image first.", "Signature saved." }, Ui.Messages);
            // The saved path is stored under the SignatureImagePath setting and must equal the
            // helper's fixed signature path.
            Assert.Equal(LocalDataPaths.SignaturePath, await AppServices.AppSettingsRepository.GetValueAsync("SignatureImagePath"));
            using var saved = Image.FromFile(LocalDataPaths.SignaturePath);
            Assert.Equal(new Size(120, 40), saved.Size);
        });
    }

    [Fact]
    public void The_shop_profile_is_loaded_and_saved_to_the_shop_settings()
    {
        Ui.Run(async () =>
        {
            await AppServices.AppSettingsRepository.SetValueAsync("ShopName", "Old name");
            await AppServices.AppSettingsRepository.SetValueAsync("ProfileBankHolderName", "M. Murugan"); // read last
            using var form = new MyProfileForm();
            form.Show();
            var name = Get<TextBox>(form, "_txtShopName");
            // The holder name is the last value the form loads, so once it shows, the shop name
            // has loaded too.
            await Ui.Until(() => Get<TextBox>(form, "_txtHolder").Text == "M. Murugan");
            Assert.Equal("Old name", name.Text);

            // Leading and trailing spaces are expected to be trimmed on save.
            name.Text = "  Sri Murugan Stores ";
            Get<TextBox>(form, "_txtMobile").Text = "9840012345";
            // A lower-case GSTIN is expected back in upper case.
            Get<TextBox>(form, "_txtGstin").Text = "33abcde1234f1z5";
            Get<TextBox>(form, "_txtIfsc").Text = "SBIN0001234";
            Get<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => Ui.Messages.Contains("Profile saved."));

            var settings = AppServices.AppSettingsRepository;
            Assert.Equal(("Sri Murugan Stores", "9840012345", "33ABCDE1234F1Z5", "SBIN0001234"),
                (await settings.GetValueAsync("ShopName"), await settings.GetValueAsync("ShopPhone"),
                 await settings.GetValueAsync("ShopGstin"), await settings.GetValueAsync("ProfileBankIfsc")));
        });
    }
}
