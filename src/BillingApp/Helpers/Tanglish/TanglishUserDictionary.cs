using System.Text.Encodings.Web;
using System.Text.Json;

namespace BillingApp.Helpers.Tanglish
{
    /// <summary>
    /// The shop's own Tanglish → Tamil words, kept on this PC in a JSON file in the per-user data folder.
    /// A word picked from the suggestion list is saved here and wins over the engine next time. The
    /// words of <see cref="TanglishTypingExamples"/> are built in underneath; a saved word overrides them.
    /// Keys are matched case-sensitively, since case carries meaning in Tanglish (sombu / sOmbu).
    /// </summary>
    public static class TanglishUserDictionary
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Null until the first Load.
        /// </summary>
        private static Dictionary<string, string>? _user;
        private static Dictionary<string, string>? _builtIn;
        /// <summary>
        /// Set when the file could not be read. Later words are kept in memory but not written, so
        /// an unread file is not overwritten with only this session's words. Every later call
        /// retries the read.
        /// </summary>
        private static bool _loadFailed;

        public static string FilePath => Path.Combine(AppPaths.LocalDataRoot, "tanglish-user-dictionary.json");

        /// <summary>Reads the saved words from <see cref="FilePath"/>; once read, later calls do nothing.</summary>
        public static void EnsureLoaded()
        {
            lock (Gate)
                Load();
        }

        /// <summary>The Tamil saved (or built in) for exactly this Roman word.</summary>
        public static bool TryGetExact(string roman, out string tamil)
        {
            tamil = "";
            if (string.IsNullOrEmpty(roman))
                return false;

            lock (Gate)
            {
                Load();
                // Saved words are checked before built-in ones.
                if (!_user!.TryGetValue(roman, out var found) && !_builtIn!.TryGetValue(roman, out found))
                    return false;
                tamil = found;
                return true;
            }
        }

        /// <summary>
        /// Up to <paramref name="limit"/> words whose Roman key starts with <paramref name="romanPrefix"/>
        /// (case ignored): saved words before built-in ones, an exact key first, then shorter keys.
        /// </summary>
        public static IReadOnlyList<(string Roman, string Tamil)> Suggest(string romanPrefix, int limit)
        {
            var prefix = (romanPrefix ?? "").Trim();
            if (prefix.Length == 0 || limit <= 0)
                return Array.Empty<(string, string)>();

            lock (Gate)
            {
                Load();
                var user = StartingWith(_user!, prefix);
                // A built-in word is hidden only by a saved key of exactly the same case. A saved
                // "Arisi" does not hide the built-in "arisi".
                var builtIn = StartingWith(_builtIn!, prefix).Where(e => !_user!.ContainsKey(e.Roman));
                // Saved words come first even when built-in keys are shorter or exact.
                return user.Concat(builtIn).Take(limit).ToList();
            }
        }

        /// <summary>Saves (or replaces) the Tamil for a Roman word and writes the file at once.</summary>
        public static void Upsert(string roman, string tamil)
        {
            roman = (roman ?? "").Trim();
            tamil = (tamil ?? "").Trim();
            // A "Tamil" equal to the Roman (engine not loaded) would keep the word English for good.
            if (roman.Length == 0 || tamil.Length == 0 || string.Equals(roman, tamil, StringComparison.Ordinal))
                return;

            lock (Gate)
            {
                Load();
                // An unchanged word skips the disk write.
                if (_user!.TryGetValue(roman, out var old) && old == tamil)
                    return;

                _user[roman] = tamil;
                // The word stays in memory for this session. It is merged into the file contents
                // once a later read succeeds.
                if (_loadFailed)
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_user, options));
            }
        }

        private static IEnumerable<(string Roman, string Tamil)> StartingWith(Dictionary<string, string> words, string prefix) =>
            words.Where(e => e.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => string.Equals(e.Key, prefix, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(e => e.Key.Length)
                .ThenBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => (e.Key, e.Value));

        /// <summary>Call under <see cref="Gate"/>.</summary>
        private static void Load()
        {
            // After a failed read, the file is read again on every call.
            if (_user != null && !_loadFailed)
                return;

            // Built-ins are rebuilt on every load, so edits to the example list take effect on the
            // next load.
            _builtIn = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var example in TanglishTypingExamples.All)
                _builtIn[example.Roman] = example.Tamil;

            var user = new Dictionary<string, string>(StringComparer.Ordinal);
            _loadFailed = false;
            try
            {
                if (File.Exists(FilePath))
                {
                    var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                    if (saved != null)
                    {
                        foreach (var pair in saved)
                        {
                            // Entries with a blank key or value are skipped.
                            if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                                user[pair.Key] = pair.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not read the Tanglish word list {FilePath}.", ex);
                _loadFailed = true;
            }
            // Words already in memory win over the file, so words picked while the file was
            // unreadable are not lost once the read succeeds.
            if (_user != null)
            {
                foreach (var pair in _user)
                    user[pair.Key] = pair.Value;
            }
            _user = user;
        }
    }
}
