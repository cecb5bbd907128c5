using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Helpers.Tanglish;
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
            Get<Button>(form, "_btnClear").PerformClick(); // a signature saved before is shown: clear it
            Get<Button>(form, "_btnSave").PerformClick();

            using var signature = new Bitmap(120, 40);
            using (var g = Graphics.FromImage(signature)) g.DrawLine(Pens.Black, 5, 30, 110, 8);
            Get<PictureBox>(form, "_pic").Image = signature; // what "Load image…" puts there
            Get<Button>(form, "_btnSave").PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 2);

            Assert.Equal(new[] { "Load an image first.", "Signature saved." }, Ui.Messages);
            Assert.Equal(LocalDataPaths.SignaturePath, await AppServices.AppSettingsRepository.GetValueAsync("SignatureImagePath"));
            using var saved = Image.FromFile(LocalDataPaths.SignaturePath);
            Assert.Equal(new Size(120, 40), saved.Size);
        });
    }

    [Fact]
    public void The_tanglish_help_shows_the_engine_ready_with_every_typing_example_and_the_letter_map()
    {
        Ui.Run(() =>
        {
            using var owner = new Form();
            owner.Show();
            string status = "";
            int examples = 0, letters = 0;
            Ui.OnOpen<TanglishLetterMappingForm>(f =>
            {
                var all = Descendants(f).ToList();
                status = all.OfType<Label>().Single(l => l.Text.StartsWith("Engine")).Text;
                var grids = all.OfType<DataGridView>().ToList();
                examples = grids[0].Rows.Count;
                letters = grids[1].Rows.Count;
                f.Close();
            });
            TanglishLetterMappingForm.ShowFor(owner);

            Assert.StartsWith("Engine ready", status);
            Assert.Equal(TanglishTypingExamples.All.Count, examples);
            Assert.Equal(TamilPhoneticTransliterator.GetLetterMappings().Count, letters);
            return Task.CompletedTask;
        });
    }
}
