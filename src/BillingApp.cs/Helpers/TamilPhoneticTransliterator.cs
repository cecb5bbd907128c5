using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BillingApp.Helpers.Tanglish;

namespace BillingApp.Helpers;

/// <summary>
/// <b>Obsolete</b> — superseded by <see cref="OfflineTamilTransliterator"/>. This type is
/// retained only so older call sites and the letter-mapping form still compile.
/// </summary>
[System.Obsolete("Use OfflineTamilTransliterator. This type is retained only so older call sites and the letter-mapping form still compile.")]
public static class TamilPhoneticTransliterator
{
    private sealed record Cons(string Key, string Letter);

    /// <summary>வரிசை 1–2: சுயாதீன உயிர் எழுத்துக்கள் (சொல்லின் துவக்கம்).</summary>
    private static readonly (string Key, string Letter)[] IndependentVowels =
    {
        ("ai", "ஐ"), ("au", "ஔ"), ("aa", "ஆ"), ("ae", "ஏ"), ("ee", "ஈ"), ("ii", "ஈ"),
        ("oo", "ஊ"), ("uu", "ஊ"),
        ("A", "ஆ"), ("E", "ஏ"), ("I", "ஈ"), ("O", "ஓ"), ("U", "ஊ"),
        ("a", "அ"), ("e", "எ"), ("i", "இ"), ("o", "ஒ"), ("u", "உ"),
    };

    /// <summary>வரிசை 3–4: உயிர் மாத்திரைகள் (மெய்யுடன்). <c>o</c> → <c>ொ</c>;
    /// <c>I</c> → <c>ீ</c>; <c>O</c>/<c>E</c> → ோ / ே.</summary>
    private static readonly (string Key, string Letter)[] DependentVowels =
    {
        ("ai", "ை"), ("au", "ௌ"), ("aa", "ா"), ("ae", "ே"), ("ee", "ீ"), ("ii", "ீ"),
        ("oo", "ூ"), ("uu", "ூ"),
        ("A", "ா"), ("E", "ே"), ("I", "ீ"), ("O", "ோ"), ("U", "ூ"),
        ("a", ""), ("e", "ெ"), ("i", "ி"), ("o", "ொ"), ("u", "ு"),
    };

    /// <summary>வரிசை 5–10: மெய் எழுத்துக்கள் (க, ச, ட, த, ப, ஷ…).</summary>
    private static readonly Cons[] Consonants =
    {
        // மூன்று எழுத்து கூட
        new("ksh", "க்ஷ"), new("sri", "ஸ்ரீ"),

        // இரட்டை — கடுமை மற்றும் பிராமண மெய்
        new("ng", "ங"), new("nj", "ஞ"),
        new("th", "த"), new("dh", "த"),
        new("zh", "ழ"),
        new("sh", "ஷ"), new("ch", "ச"),
        new("kh", "க"), new("gh", "க"),
        new("ph", "ப"), new("bh", "ப"),
        new("jh", "ஜ"),

        // ஒற்றை எழுத்துக்கள்
        new("k", "க"), new("g", "க"),
        new("c", "ச"), new("s", "ச"),
        new("j", "ஜ"),
        new("t", "ட"), new("d", "ட"),
        new("N", "ண"), new("n", "ந"),
        new("p", "ப"), new("b", "ப"),
        new("m", "ம"),
        new("y", "ய"),
        new("r", "ர"),
        new("l", "ல"),
        new("v", "வ"), new("w", "வ"),
        new("L", "ள"),
        new("R", "ற"),
        new("z", "ழ"),
        new("h", "ஹ"),

        // இரவல் / ஆங்கிலம்
        new("S", "ஸ"),
        new("f", "ஃப"),
        new("x", "க்ஸ"),
    };

    /// <summary>Older letter-by-letter engine: a consonant followed by a vowel becomes the
    /// combined letter, a consonant without a vowel gets a <c>்</c>. A capitalised word
    /// (e.g. Chennai) has its first letter lowered before conversion.</summary>
    internal static string LegacyTransliterateHidden(string input)
    {
        // A null input becomes an empty string, and an empty input is returned as it is.
        if (string.IsNullOrEmpty(input)) return input ?? "";

        var sb = new StringBuilder(input.Length);
        int i = 0;
        while (i < input.Length)
        {
            char ch = input[i];
            // Digits, spaces, punctuation and Tamil text are copied as they are, and they end the
            // current Roman word.
            if (!IsRomanLetter(ch)) { sb.Append(ch); i++; continue; }

            // சொல்லின் துவக்கத்தில் பெரிய எழுத்து இருந்தால் சிறிய எழுத்தாக மாற்று
            if (i == 0 || !IsRomanLetter(input[i - 1]))
            {
                int e = i; while (e < input.Length && IsRomanLetter(input[e])) e++;
                string word = input.Substring(i, e - i);
                // Only a word that starts with a capital and has a lowercase letter after it is
                // lowered. All-caps words and a lone "O" or "A" keep their capitals, so they still
                // read as long vowels.
                if (word.Length >= 2 && char.IsUpper(word[0]) && word.Skip(1).Any(char.IsLower))
                {
                    // The word contains only ASCII letters and only its first letter is lowered,
                    // so the length of input is unchanged and i and e still point at the same
                    // places. For example, "Chennai" becomes "chennai", which then converts to
                    // செந்நை.
                    input = input.Substring(0, i) + char.ToLowerInvariant(word[0])
                                                  + word.Substring(1, word.Length - 1)
                                                  + input.Substring(e, input.Length - e);
                    // ch must be re-read after input is rebuilt, because the fall-through append
                    // at the end of the loop uses it.
                    ch = input[i];
                }
            }

            if (TryMatchConsonant(input, i, out var consKey, out var consTamil))
            {
                i += consKey.Length;

                // மெய் + உயிர் மாத்திரை → உயிர்மெய் எழுத்து
                if (TryMatchVowel(input, i, DependentVowels, out var vKey, out var vTamil))
                {
                    // The dependent mark for "a" is empty, so "ka" gives the bare letter க with
                    // its inherent அ.
                    sb.Append(StripViramaIfPresent(consTamil));
                    sb.Append(vTamil);
                    i += vKey.Length;
                    continue;
                }

                // உயிர் இல்லை — மெய்யின் நிலை:
                //  - ஏற்கனவே <c>்</c> உடன் முடியும் நீண்ட எழுத்துக்களை அப்படியே வெளிப்படுத்து.
                //  - மற்ற மெய் → <c>்</c> சேர்.
                string bare = StripViramaIfPresent(consTamil);
                if (consTamil.EndsWith("்", StringComparison.Ordinal) && consTamil.Length > 2)
                    sb.Append(consTamil);
                else
                    sb.Append(bare).Append("்");
                continue;
            }

            // சொல்லின் துவக்கத்தில் சுயாதீன உயிரெழுத்து
            if (TryMatchVowel(input, i, IndependentVowels, out var indKey, out var indTamil))
            {
                sb.Append(indTamil);
                i += indKey.Length;
                continue;
            }

            // Letters found in neither table, such as "q", are copied through unchanged.
            sb.Append(ch); i++;
        }
        return sb.ToString();
    }

    /// <summary>(Roman → Tamil) word suggestions, up to 8.</summary>
    public static IReadOnlyList<(string Roman, string Tamil)> GetWordSuggestions(string roman)
        => OfflineTamilTransliterator.GetWordSuggestions(roman, 8);

    /// <summary>
    /// Transliterates Roman (Tanglish) text into Tamil using <see cref="OfflineTamilTransliterator"/>.
    /// </summary>
    public static string Transliterate(string input)
        => OfflineTamilTransliterator.Transliterate(input);

    /// <summary>Roman → Tamil letter table (vowels, vowel marks, consonants and tips) for display.</summary>
    public static IReadOnlyList<(string Roman, string Tamil, string StepInfo)> GetLetterMappings()
    {
        var list = new List<(string, string, string)>(80);
        foreach (var (k, t) in IndependentVowels) list.Add((k, t, "Independent vowels (start of word)"));
        // The empty mark for "a" is shown as text so that the table row is not blank.
        foreach (var (k, t) in DependentVowels)  list.Add((k, string.IsNullOrEmpty(t) ? "(inherent அ / no mark)" : t, "Vowels after a consonant"));
        foreach (var c in Consonants)            list.Add((c.Key, c.Letter, "Consonants"));

        // Trick notes — the classic gotchas: capital O for ோ/ஓ, doubled vowel for ூ.
        list.Add(("O (capital)", "ோ / ஓ", "Long O tip"));
        list.Add(("oo / uu", "ூ / ஊ", "Long U tip"));
        list.Add(("sombu", "சொம்பு", "Example (short o)"));
        list.Add(("sOmbu", "சோம்பு", "Example (long O — capital O)"));
        return list;
    }

    private const string Virama = "்";

    /// <summary>
    /// Transliterates only the trailing ASCII-Latin "word" in <paramref name="text"/> —
    /// the Roman text the user is actively typing before pressing Space/Enter — leaving
    /// everything before it untouched (e.g. earlier Tamil words already on the line).
    /// Uses the same conversion as <see cref="Transliterate"/>.
    /// </summary>
    public static string TransliterateTrailingRomanWord(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // The scan stops at the first non-ASCII letter, so earlier Tamil text is never converted
        // again.
        int wordStart = text.Length;
        while (wordStart > 0 && IsRomanLetter(text[wordStart - 1])) wordStart--;

        // If the text ends in a space, a Tamil letter or a digit, it is returned unchanged. So
        // this must run before the separator is appended.
        if (wordStart == text.Length) return text;   // trailing char isn't a Roman letter

        string prefix = text.Substring(0, wordStart);
        string roman = text.Substring(wordStart);
        return prefix + Transliterate(roman);
    }

    private static bool IsRomanLetter(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

    /// <summary>Removes a trailing '்' from a Tamil consonant letter.</summary>
    private static string StripViramaIfPresent(string letter)
        => letter.EndsWith(Virama, StringComparison.Ordinal) && letter.Length > 1
            ? letter[..^Virama.Length] : letter;

    private static bool TryMatchConsonant(string input, int index, out string key, out string letter)
    {
        key = ""; letter = "";
        // A key longer than the remaining input cannot match, so it is skipped before comparing.
        int remain = input.Length - index;
        // First pass: exact-case match (so `N` ≠ `n`, `S` ≠ `s`, `L` ≠ `l`).
        foreach (var c in Consonants)
        {
            // The first key that matches in table order wins, so multi-letter keys like "ksh" and
            // "sh" must come before "k" and "s". Otherwise "sha" would read as ச + ஹ.
            if (c.Key.Length <= remain
                && string.Compare(input, index, c.Key, 0, c.Key.Length, StringComparison.Ordinal) == 0)
            {
                key = input.Substring(index, c.Key.Length);
                letter = c.Letter;
                return true;
            }
        }
        // Second pass: case-insensitive fallback but skip keys that
        // contain uppercase (those were already covered exact-match).
        foreach (var c in Consonants)
        {
            if (c.Key.Length > remain) continue;
            // Uppercase keys are reachable only by an exact-case match. Lowercase keys also accept
            // any casing, so "Th" and "K" still map like "th" and "k".
            if (c.Key.Any(char.IsUpper)) continue;
            if (string.Compare(input, index, c.Key, 0, c.Key.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                key = input.Substring(index, c.Key.Length);
                letter = c.Letter;
                return true;
            }
        }
        return false;
    }

    private static bool TryMatchVowel(
        string input,
        int index,
        (string Key, string Mark)[] table,
        out string key,
        out string tamil)
    {
        key = "";
        tamil = "";
        // If the next character is not a Roman letter, no vowel matches. A consonant at the end of
        // the input or before a space then takes ், so "kal" gives கல்.
        if (index >= input.Length || !IsRomanLetter(input[index])) return false;
        int remain = input.Length - index;
        // First pass: exact case match. Distinguishes single-char short vs long vowels
        // (e.g. `a` short → "அ", `A` long → "ஆ"). Capital-letter keys like "A"/"E" etc.
        // can only be reached here.
        foreach (var (vKey, vMark) in table)
        {
            if (vKey.Length > remain) continue;
            // Table order decides here too: "ai" and "aa" come before "a", so "kai" gives கை and
            // not க + இ.
            if (string.Compare(input, index, vKey, 0, vKey.Length, StringComparison.Ordinal) == 0)
            {
                key = vKey;
                tamil = vMark;
                return true;
            }
        }
        // Second pass: case-insensitive fallback for keys that contain no uppercase
        // (e.g. "ai", "au", "aa") so users typing "AA" or "Aa" still get long aa.
        foreach (var (vKey, vMark) in table)
        {
            if (vKey.Length > remain) continue;
            if (vKey.Any(char.IsUpper)) continue;
            if (string.Compare(input, index, vKey, 0, vKey.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Callers use only the key's length, which equals the matched slice of input, to
                // advance the cursor.
                key = input.Substring(index, vKey.Length);
                tamil = vMark;
                return true;
            }
        }
        return false;
    }
}
