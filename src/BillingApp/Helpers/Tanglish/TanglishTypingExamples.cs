/*
 * Holds a fixed list of Tanglish grocery words, each with a category, the Roman text to type, the
 * Tamil it yields and a short tip. TanglishUserDictionary.Load copies each Roman and Tamil pair
 * into its built-in map. In both TryGetExact and Suggest, a word the shop saved under the same
 * Roman wins over the built-in one. Case in the Roman text carries meaning: the tips use capital O
 * for the long vowel.
 */
namespace BillingApp.Helpers.Tanglish
{
    /// <summary>
    /// Grocery words as a shop types them in Tanglish, with the Tamil they give. Shown in the Tanglish
    /// help window; <see cref="TanglishUserDictionary"/> also uses them as built-in words, so typing
    /// one of these gives exactly the Tamil listed here.
    /// </summary>
    public static class TanglishTypingExamples
    {
        /// <summary>One example: what to type (<see cref="Roman"/>, a single word) and the Tamil it gives.</summary>
        public sealed record Example(string Category, string Roman, string Tamil, string Tip);

        /// <summary>
        /// Load reads this list in order into an ordinal, case-sensitive map, so sombu and sOmbu
        /// stay two entries, and a Roman repeated further down would replace the earlier Tamil.
        /// Suggest still matches prefixes ignoring case. For "so" it finds sOmbu, sOppu and sombu,
        /// all five letters long. Ordinal order then gives sOmbu, sOppu, sombu, since capital O
        /// sorts before small o and m before p.
        /// </summary>
        public static IReadOnlyList<Example> All { get; } = new[]
        {
            new Example("Greeting", "vanakkam", "வணக்கம்", "Hello / welcome"),

            new Example("Grains", "arisi", "அரிசி", "Rice"),
            new Example("Grains", "ravai", "ரவை", "Semolina (rava)"),
            new Example("Grains", "gOthumai", "கோதுமை", "Wheat — capital O gives long ோ"),
            new Example("Grains", "maavu", "மாவு", "Flour — aa gives long ா"),

            new Example("Pulses", "paruppu", "பருப்பு", "Dal — double p gives ப்ப"),
            new Example("Pulses", "moccai", "மொச்சை", "Field beans — double c gives ச்ச"),
            new Example("Pulses", "ulundhu", "உளுந்து", "Urad dal"),
            new Example("Pulses", "kadalai", "கடலை", "Gram / groundnut"),

            new Example("Spices", "manjal", "மஞ்சள்", "Turmeric"),
            new Example("Spices", "milagu", "மிளகு", "Pepper"),
            new Example("Spices", "seeragam", "சீரகம்", "Cumin — ee gives long ீ"),
            new Example("Spices", "kadugu", "கடுகு", "Mustard"),
            new Example("Spices", "venthayam", "வெந்தயம்", "Fenugreek — th gives த"),
            new Example("Spices", "puli", "புளி", "Tamarind"),
            new Example("Spices", "uppu", "உப்பு", "Salt"),
            new Example("Spices", "sOmbu", "சோம்பு", "Fennel — capital O for long ோ"),
            new Example("Spices", "sombu", "சொம்பு", "Water pot — small o for short ொ"),

            new Example("Oil & sweet", "ennai", "எண்ணெய்", "Oil"),
            new Example("Oil & sweet", "nei", "நெய்", "Ghee"),
            new Example("Oil & sweet", "sakkarai", "சர்க்கரை", "Sugar"),
            new Example("Oil & sweet", "vellam", "வெல்லம்", "Jaggery"),

            new Example("Vegetables", "thakkali", "தக்காளி", "Tomato"),
            new Example("Vegetables", "vengaayam", "வெங்காயம்", "Onion — ng gives ங்"),
            new Example("Vegetables", "urulaikizhangu", "உருளைக்கிழங்கு", "Potato — zh gives ழ"),
            new Example("Vegetables", "kathirikai", "கத்தரிக்காய்", "Brinjal"),

            new Example("Fruits & milk", "vaazhaipazham", "வாழைப்பழம்", "Banana — zh gives ழ"),
            new Example("Fruits & milk", "maampazham", "மாம்பழம்", "Mango"),
            new Example("Fruits & milk", "paal", "பால்", "Milk"),
            new Example("Fruits & milk", "thayir", "தயிர்", "Curd"),

            new Example("Household", "sOppu", "சோப்பு", "Soap — capital O for long ோ"),
            new Example("Household", "theepetti", "தீப்பெட்டி", "Matchbox"),
            new Example("Household", "kumkum", "குங்குமம்", "Kumkum"),
            new Example("Household", "marapalagai", "மரப்பலகை", "Wooden plank"),
        };
    }
}
