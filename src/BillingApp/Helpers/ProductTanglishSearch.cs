using BillingApp.Helpers.Tanglish;

namespace BillingApp.Helpers
{
    /// <summary>
    /// Product search for text typed in Tanglish: product names are stored in Tamil script, so the
    /// Roman text the shop types ("arisi", "kumkum") is also searched in its Tamil form.
    /// </summary>
    public static class ProductTanglishSearch
    {
        /// <summary>The product fields that <see cref="Matches"/> looks at.</summary>
        public sealed record ProductLike(int ProductId, string? ProductName, string? BarcodeId, string? ItemCode, string? ProductNameEnglish);

        /// <summary>True when <paramref name="text"/> has at least one English letter (a–z, A–Z).</summary>
        public static bool ContainsRomanLetter(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // Only ASCII letters count; Tamil script, digits and accented Latin letters do not.
            foreach (var c in text!)
            {
                if (IsRomanLetter(c))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The typed text with its Roman words turned into Tamil (other characters kept), for searching
        /// product names. Text without English letters comes back unchanged (trimmed).
        /// </summary>
        public static string ConvertTypedTextForNameSearch(string? typed)
        {
            var text = (typed ?? "").Trim();
            // Tamil-only, numeric or barcode text is searched as typed, without transliteration.
            if (!ContainsRomanLetter(text))
                return text;

            return OfflineTamilTransliterator.Transliterate(text).Trim();
        }

        /// <summary>
        /// Looser in-memory match used when the database search found nothing: every typed word must be
        /// found, as typed or in its Tamil form, in the name, English name, barcode or item code
        /// (case and spaces ignored, words in any order). A number equal to the product id also matches.
        /// </summary>
        public static bool Matches(ProductLike product, string? typed)
        {
            var text = (typed ?? "").Trim();
            // Empty or blank text matches every product.
            if (text.Length == 0)
                return true;

            // A whole-number text equal to the product id matches even if no field contains it.
            if (int.TryParse(text, out var id) && id == product.ProductId)
                return true;

            // Null or blank fields are dropped; a product with none left matches no non-empty
            // text.
            var fields = new[] { product.ProductName, product.ProductNameEnglish, product.BarcodeId, product.ItemCode }
                .Select(Squash)
                .Where(f => f.Length > 0)
                .ToList();

            // A null separator splits on any white space.
            foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var raw = Squash(word);
                // Words without English letters are not transliterated, so their Tamil form is the
                // word itself.
                var tamil = ContainsRomanLetter(word) ? Squash(OfflineTamilTransliterator.Transliterate(word)) : raw;
                // The length check matters: an empty Tamil form would be contained in every field
                // and match anything.
                if (!fields.Any(f => f.Contains(raw) || (tamil.Length > 0 && f.Contains(tamil))))
                    return false;
            }
            return true;
        }

        /// <summary>Lower case with all white space removed.</summary>
        private static string Squash(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            return new string(value!.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// ASCII a–z and A–Z only, unlike char.IsLetter.
        /// </summary>
        private static bool IsRomanLetter(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
    }
}
