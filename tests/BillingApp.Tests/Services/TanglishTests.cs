using BillingApp.Helpers;
using BillingApp.Helpers.Tanglish;
using BillingApp.Services;

namespace BillingApp.Tests.Services;

/// <summary>Typed Tanglish turned into Tamil, and the product search that uses it.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class TanglishTests
{
    [Fact]
    public void A_typed_word_becomes_tamil_from_the_built_in_words_or_the_embedded_engine()
    {
        Assert.Equal("அரிசி", OfflineTamilTransliterator.Transliterate("arisi"));
        // Words outside the built-in list go through the embedded JavaScript engine.
        Assert.Null(OfflineTamilTransliterator.InitError);
        Assert.Equal("மரம்", OfflineTamilTransliterator.Transliterate("maram"));
        Assert.Equal("2 கிலோ மரம், அரிசி!", OfflineTamilTransliterator.Transliterate("2 kilO maram, arisi!"));
        Assert.Equal("அரிசி", OfflineTamilTransliterator.Transliterate("அரிசி"));
#pragma warning disable CS0618 // the older entry points the forms still call
        Assert.Equal("மரம்", TamilPhoneticTransliterator.Transliterate("maram"));
        Assert.Equal("பால் மரம்", TamilPhoneticTransliterator.TransliterateTrailingRomanWord("பால் maram"));
#pragma warning restore CS0618
    }

    [Fact]
    public async Task A_product_with_a_tamil_name_is_found_by_its_tanglish_spelling()
    {
        var product = await Shop.ProductAsync("அரிசி பொன்னி 25kg", 1200m, stock: 5m);

        Assert.Equal("அரிசி", ProductTanglishSearch.ConvertTypedTextForNameSearch("  arisi "));
        Assert.Contains(product.ProductId, (await AppServices.ProductRepository.SearchAsync("arisi")).Select(p => p.ProductId));

        var like = new ProductTanglishSearch.ProductLike(product.ProductId, product.ProductName, product.BarcodeId, "", "Ponni rice");
        Assert.True(ProductTanglishSearch.Matches(like, "ponni arisi"));
        Assert.False(ProductTanglishSearch.Matches(like, "arisi paal"));
    }
}
