/*
 * Converts romanized Tamil text into Tamil script by running an embedded JavaScript transliterator
 * inside one shared Jint engine. Transliterate splits the input into runs of ASCII letters and
 * hands each run to TransliterateWord. TransliterateWord checks the user dictionary before it asks
 * the engine. GetWordSuggestions merges dictionary matches, the prefix's own transliteration and
 * engine suggestions. EnsureEngine builds the engine lazily the first time an engine-backed path
 * runs, and one lock serializes all engine access. Any engine failure falls back to returning the
 * input unchanged.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Jint;

namespace BillingApp.Helpers.Tanglish
{
    /// <summary>
    /// Offline Tanglish → Tamil transliteration, running an embedded JavaScript transliterator in Jint.
    /// </summary>
    public static class OfflineTamilTransliterator
    {
        /// <summary>
        /// Appears in the log message written when initialization fails.
        /// </summary>
        public const string EngineName = "@piraisoodan/tanglish (MIT) via Jint";
        /// <summary>
        /// Must match the assembly's embedded resource name exactly, or initialization records a
        /// FileNotFoundException.
        /// </summary>
        public const string EmbeddedScriptName = "BillingApp.ThirdParty.piraisoodan-tanglish.iife.js";

        /// <summary>
        /// Guards engine creation and every Evaluate call, so the single shared engine never runs
        /// on two threads at once.
        /// </summary>
        private static readonly object Gate = new();
        private static Engine? _engine;
        /// <summary>
        /// Once set, initialization is never attempted again for the life of the process, so
        /// IsAvailable stays false from then on.
        /// </summary>
        private static Exception? _initError;

        /// <summary>
        /// Reading this property triggers engine initialization if it has not happened yet.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                EnsureEngine();
                return _engine != null;
            }
        }

        /// <summary>
        /// Null while the engine loaded fine; otherwise it holds the message of the exception that
        /// stopped initialization.
        /// </summary>
        public static string? InitError
        {
            get
            {
                EnsureEngine();
                return _initError?.Message;
            }
        }

        public static string Transliterate(string roman)
        {
            // A null input comes back as an empty string, and an empty input comes back unchanged.
            if (string.IsNullOrEmpty(roman))
                return roman ?? "";

            // Check if the input contains any Latin characters
            if (!ContainsLatinLetter(roman))
                return roman;

            // Twice the input length is only an initial capacity hint; the builder still grows if
            // the output turns out longer.
            var sb = new StringBuilder(roman.Length * 2);
            int i = 0;

            // Iterate over the string, processing word tokens and preserving non-word characters
            while (i < roman.Length)
            {
                // Anything outside A–Z and a–z is copied through unchanged, such as digits,
                // punctuation, spaces, accented letters or Tamil already present. For example,
                // "naan 2 kilo," sends "naan" and "kilo" for transliteration and copies " 2 " and
                // "," as they are.
                if (!IsLatinLetter(roman[i]))
                {
                    sb.Append(roman[i]);
                    i++;
                    continue;
                }

                // We found the start of a word (sequence of Latin letters)
                int wordStart = i;
                // Advances to the end of the letter run; i stops on the first non-letter or at the
                // end of the string, and the outer loop resumes there.
                while (i < roman.Length && IsLatinLetter(roman[i]))
                {
                    i++;
                }

                // Extract the word and transliterate it
                string word = roman[wordStart..i];
                sb.Append(TransliterateWord(word));
            }

            return sb.ToString();
        }

        /// <summary>Transliterates one Latin token (no spaces).</summary>
        public static string TransliterateWord(string word)
        {
            // Null or empty input is returned as is, without touching the dictionary or the
            // engine.
            if (string.IsNullOrEmpty(word))
                return word;

            // 1. Try Custom user dictionary first (high priority)
            if (TanglishUserDictionary.TryGetExact(word, out var custom))
                return custom;

            // 2. Offline Jint engine mapping
            EnsureEngine();
            // When the engine failed to initialize, the word passes through untransliterated.
            if (_engine == null)
                return word;

            try
            {
                // JsonSerializer.Serialize turns the word into a quoted, escaped JavaScript string
                // literal, so quotes or backslashes in it cannot break the script.
                lock (Gate)
                {
                    // Call transliterate directly on the token
                    var findResult = _engine.Evaluate($"PiraisoodanTanglish.transliterate({JsonSerializer.Serialize(word)})");
                    var result = findResult.ToString();

                    // If the engine returns an empty string or null, fallback to original word
                    return string.IsNullOrWhiteSpace(result) ? word : result!;
                }
            }
            catch
            {
                // Any script error or limit breach (5 seconds or the statement cap) leaves the
                // word unchanged instead of raising an exception.
                return word;
            }
        }

        /// <summary>
        /// Dictionary-wide suggestion search: merges user Custom dictionary entries whose Tanglish key
        /// starts with the roman typed, with live Jint-engine suggestions, deduplicated by Tamil output.
        /// Returns tuples of (tanglish, tamil).
        /// </summary>
        public static IReadOnlyList<(string Tanglish, string Tamil)> GetWordSuggestions(string romanPrefix, int limit = 8)
        {
            // Only surrounding whitespace is trimmed; a blank prefix or a non-positive limit
            // yields an empty list.
            string q = (romanPrefix ?? "").Trim();
            if (q.Length == 0 || limit <= 0)
                return Array.Empty<(string, string)>();

            var results = new List<(string, string)>();
            // Deduplicates on the Tamil text with ordinal comparison, so the first source that
            // produces a given Tamil word keeps its romanized key; blank Tamil values are dropped.
            var seenTamil = new HashSet<string>(StringComparer.Ordinal);
            void Add(string r, string t)
            {
                if (string.IsNullOrWhiteSpace(t) || !seenTamil.Add(t)) return;
                results.Add((r, t));
            }

            // The order of the three sources sets their priority: user dictionary matches first,
            // then the prefix's own transliteration, then engine suggestions.
            foreach (var (r, t) in TanglishUserDictionary.Suggest(q, limit))
                Add(r, t);

            Add(q, TransliterateWord(q));

            EnsureEngine();
            if (_engine != null)
            {
                try
                {
                    string js = JsonSerializer.Serialize(q);
                    Jint.Native.JsValue findResult;
                    lock (Gate)
                    {
                        // Asks the engine for at least 5 suggestions even when the limit is
                        // smaller, since entries that duplicate earlier results get dropped.
                        // JSON.stringify turns the result into text that JsonDocument can parse.
                        findResult = _engine.Evaluate($"JSON.stringify(PiraisoodanTanglish.getSuggestions({js}, {Math.Max(limit, 5)}))");
                    }
                    var json = findResult.ToString();
                    // JSON.stringify of an undefined value comes back as the text "undefined", so
                    // that text and "null" both count as no suggestions.
                    if (!string.IsNullOrWhiteSpace(json) && json != "undefined" && json != "null")
                    {
                        // Malformed JSON or a root that is not an array throws into the catch
                        // below, which keeps the dictionary and transliteration entries already
                        // collected.
                        using var doc = JsonDocument.Parse(json);
                        foreach (JsonElement el in doc.RootElement.EnumerateArray())
                        {
                            // Accepts either tanglish/tamil or input/output property names;
                            // entries missing either side are skipped.
                            string? r = el.TryGetProperty("tanglish", out var a) ? a.GetString()
                                      : (el.TryGetProperty("input", out var ai) ? ai.GetString() : null);
                            string? t = el.TryGetProperty("tamil", out var b) ? b.GetString()
                                      : (el.TryGetProperty("output", out var bo) ? bo.GetString() : null);
                            if (!string.IsNullOrWhiteSpace(r) && !string.IsNullOrWhiteSpace(t))
                                Add(r, t);
                            // Example with limit 3: two dictionary hits plus the transliteration
                            // already make 3, so the first engine entry may still be added (count
                            // 4). The loop then breaks, and Take(limit) trims the list back to 3.
                            if (results.Count >= limit) break;
                        }
                    }
                }
                catch { /* ignore engine errors silently inside suggestions */ }
            }

            return results.Take(limit).ToList();
        }

        private static void EnsureEngine()
        {
            // Lock-free fast path; once either field is set, initialization is finished for good,
            // whether it succeeded or failed.
            if (_engine != null || _initError != null)
                return;

            lock (Gate)
            {
                // Rechecked under the lock so that two threads racing past the first check build
                // only one engine.
                if (_engine != null || _initError != null)
                    return;

                try
                {
                    // The user dictionary is loaded here as well, so the first engine-backed call
                    // also primes it.
                    TanglishUserDictionary.EnsureLoaded();

                    string script = LoadEmbeddedScript();
                    var engine = new Engine(options =>
                    {
                        // Each Execute or Evaluate is capped at 5 seconds and 1,000,000
                        // statements. Going over either limit throws, which callers turn into a
                        // pass-through of the input.
                        options.TimeoutInterval(TimeSpan.FromSeconds(5));
                        options.MaxStatements(1_000_000);
                    });

                    // Execute the script. The script exposes a global PiraisoodanTanglish object.
                    engine.Execute(script);

                    // Warm-up probe test to make sure transliterate is working
                    var probe = engine.Evaluate("PiraisoodanTanglish.transliterate('vanakkam')").ToString();
                    
                    // A blank probe result counts as a broken script and is recorded as an init
                    // error, just like a thrown exception.
                    if (string.IsNullOrWhiteSpace(probe))
                        throw new InvalidOperationException("Tanglish engine returned empty probe result.");

                    // Published only after the script ran and the probe passed, so other threads
                    // never see an unprobed engine.
                    _engine = engine;
                }
                catch (Exception ex)
                {
                    _initError = ex;
                    Logger.Error($"Failed to initialize offline Tanglish engine ({EngineName}).", ex);
                }
            }
        }

        private static string LoadEmbeddedScript()
        {
            var asm = typeof(OfflineTamilTransliterator).Assembly;
            // A missing resource throws with a list of the names that do exist, which makes a
            // mismatch in the resource name easy to spot.
            using var stream = asm.GetManifestResourceStream(EmbeddedScriptName)
                ?? throw new FileNotFoundException(
                    $"Embedded resource '{EmbeddedScriptName}' not found. Available: {string.Join(", ", asm.GetManifestResourceNames())}");
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private static bool IsLatinLetter(char c)
        {
            // Only ASCII letters count; accented Latin letters are treated as non-letters.
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        private static bool ContainsLatinLetter(string s)
        {
            foreach (var c in s)
            {
                if (IsLatinLetter(c))
                    return true;
            }
            return false;
        }
    }
}
