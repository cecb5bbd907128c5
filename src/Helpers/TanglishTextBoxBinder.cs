/*
 * Turns a WinForms TextBox into a Roman-to-Tamil input. While the CheckBox is checked, Latin
 * letters go into a per-box buffer, and the box shows the committed Tamil prefix, then a live
 * transliteration of the buffer, then any suffix text. Committed text is kept as segments that
 * pair what was typed with what is shown, so GetRomanText can rebuild the English form and
 * ResolveSavedNames can return both for saving. A ListBox added to the text box's parent offers
 * word suggestions, which keys, clicks and TryAcceptSuggestion can pick from. State lives in a
 * ConditionalWeakTable keyed by the TextBox, and Attach hooks the events that drive it.
 */
using System.Runtime.CompilerServices;
using System.Text;
using BillingApp.Helpers.Tanglish;
using BillingApp.Services;

namespace BillingApp.Helpers;

public static class TanglishTextBoxBinder
{
    /// <summary>
    /// Settings key that callers can pass as persistSettingKey or to LoadToggleStateAsync; Attach
    /// stores "1" or "0" under whatever key it is given.
    /// </summary>
    public const string ProductNameTanglishSettingKey = "ProductNameTanglishEnabled";

    /// <summary>
    /// Ties each box's State to the box's lifetime without keeping the box alive; GetOrCreateValue
    /// builds a fresh State on first use, so SeedNames works even before Attach.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, State> States = new();

    /// <summary>
    /// One committed piece of text: Roman is what produced it, Tamil is what is displayed. Its
    /// fields are mutable because RemoveLastCommittedChar trims them in place.
    /// </summary>
    private sealed class Segment
    {
        public string Roman = "";
        public string Tamil = "";
    }

    private sealed class SuggestionItem
    {
        public string Roman { get; init; } = "";
        public string Tamil { get; init; } = "";
        /// <summary>
        /// This is the ListBox display text, e.g. a Tamil word, three spaces, then its Roman
        /// spelling in parentheses.
        /// </summary>
        public override string ToString() => $"{Tamil}   ({Roman})";
    }

    private sealed class State
    {
        /// <summary>
        /// Set around every programmatic Text write in this class; the KeyPress handler ignores
        /// keys while it is set.
        /// </summary>
        public bool Applying;
        /// <summary>
        /// True while Roman holds a word that is still being typed and is shown only as a preview.
        /// </summary>
        public bool Active;
        public ListBox? Suggestions;
        /// <summary>
        /// Set on list MouseDown so the delayed Leave handler does not commit or hide while the
        /// user is clicking a suggestion; the list's Click handler resets it.
        /// </summary>
        public bool SuggestPointerDown;
        public readonly StringBuilder Roman = new();
        public readonly List<Segment> Committed = new();
        /// <summary>
        /// Concatenated Tamil of Committed, i.e. the text before the caret or preview; Suffix is
        /// text after the caret that ApplyText appends on every write.
        /// </summary>
        public string Prefix = "";
        public string Suffix = "";
    }

    /// <summary>
    /// Hooks KeyPress, KeyDown, Leave, layout and toggle events for one box. A null or whitespace
    /// persistSettingKey means toggle changes are not saved.
    /// </summary>
    public static void Attach(TextBox textBox, CheckBox toggle, string? persistSettingKey = null)
    {
        if (textBox is null) throw new ArgumentNullException(nameof(textBox));
        if (toggle is null) throw new ArgumentNullException(nameof(toggle));

        TryApplyTamilFont(textBox);
        var state = States.GetOrCreateValue(textBox);

        textBox.KeyPress += (_, e) =>
        {
            // With the toggle off the box behaves as a plain TextBox.
            if (!toggle.Checked || textBox.IsDisposed || state.Applying) return;
            // Ctrl combinations such as copy and paste pass through untouched.
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control) return;

            // Backspace
            if (e.KeyChar == '\b')
            {
                // The TextBox's own backspace is suppressed; the text is always rewritten from
                // state instead.
                e.Handled = true;
                // While a word is being typed, backspace trims the buffer and re-previews, e.g.
                // buffer "ka" becomes "k". Emptying it ends the word and shows just the prefix.
                if (state.Active && state.Roman.Length > 0)
                {
                    state.Roman.Length--;
                    if (state.Roman.Length == 0)
                    {
                        state.Active = false;
                        ApplyText(textBox, state.Prefix, state.Prefix.Length);
                        HideSuggestions(state);
                        return;
                    }
                    UpdatePreviewFromRoman(textBox, toggle, state);
                }
                else if (textBox.SelectionLength > 0)
                {
                    // Deleting a selection collapses all committed text into one segment with an
                    // empty Roman part, so GetRomanText no longer has the typed spelling for that
                    // text. Suffix is cleared first so ApplyText writes the whole remaining text.
                    var text = textBox.Text ?? "";
                    var start = textBox.SelectionStart;
                    state.Suffix = "";
                    ApplyText(textBox, text.Remove(start, textBox.SelectionLength), start);
                    state.Committed.Clear();
                    state.Committed.Add(new Segment { Roman = "", Tamil = textBox.Text ?? "" });
                    state.Prefix = BuildPrefix(state);
                    state.Active = false;
                    state.Roman.Clear();
                    HideSuggestions(state);
                }
                else
                {
                    // No word or selection: take one character off the last committed segment.
                    RemoveLastCommittedChar(textBox, state);
                    state.Active = false;
                    state.Roman.Clear();
                    HideSuggestions(state);
                }

                return;
            }

            // Space or tab
            if (e.KeyChar == ' ' || e.KeyChar == '\t')
            {
                e.Handled = true;
                // Space or Tab with a highlighted suggestion accepts it and adds a space segment,
                // so Tab also inserts a space.
                var selectedPick = state.Suggestions is { Visible: true, IsDisposed: false }
                    && state.Suggestions.Items.Count > 0;
                if (selectedPick && state.Suggestions!.SelectedItem is SuggestionItem picked)
                {
                    ApplyPickedSuggestion(textBox, state, picked);
                    state.Committed.Add(new Segment { Roman = " ", Tamil = " " });
                    state.Prefix = BuildPrefix(state);
                    ApplyText(textBox, state.Prefix, state.Prefix.Length);
                    HideSuggestions(state);
                    return;
                }

                // Otherwise the buffer's transliteration is committed first, and then the key is
                // added as a literal segment with identical Roman and Tamil.
                if (state.Active)
                    CommitActiveRoman(textBox, toggle, state);

                state.Committed.Add(new Segment { Roman = e.KeyChar.ToString(), Tamil = e.KeyChar.ToString() });
                state.Prefix = BuildPrefix(state);
                ApplyText(textBox, state.Prefix, state.Prefix.Length);
                HideSuggestions(state);
                return;
            }

            // Letters start a new word (syncing state to the caret) or extend the current one.
            if (IsRomanLetter(e.KeyChar))
            {
                e.Handled = true;
                if (!state.Active)
                    StartNewRoman(textBox, state);

                state.Roman.Append(e.KeyChar);
                UpdatePreviewFromRoman(textBox, toggle, state);
                return;
            }

            // Other control characters, such as Enter's '\r', keep the TextBox's default handling.
            if (char.IsControl(e.KeyChar)) return;

            // Punctuation etc.
            e.Handled = true;
            // Digits and punctuation end the current word and are kept literally.
            if (state.Active)
                CommitActiveRoman(textBox, toggle, state);

            state.Committed.Add(new Segment { Roman = e.KeyChar.ToString(), Tamil = e.KeyChar.ToString() });
            state.Prefix = BuildPrefix(state);
            ApplyText(textBox, state.Prefix, state.Prefix.Length);
            HideSuggestions(state);
        };

        // Handles keys that do not arrive as KeyPress characters, such as arrows, Escape and
        // Delete.
        textBox.KeyDown += (_, e) =>
        {
            if (!toggle.Checked) return;

            var listOpen = state.Suggestions is { Visible: true, IsDisposed: false }
                && state.Suggestions.Items.Count > 0;

            if (listOpen && e.KeyCode is Keys.Up or Keys.Down)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                // Selection wraps around: Down on the last item goes to 0, and Up from 0 (or from
                // -1) goes to the last item.
                var next = state.Suggestions!.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1);
                if (next < 0) next = state.Suggestions.Items.Count - 1;
                if (next >= state.Suggestions.Items.Count) next = 0;
                state.Suggestions.SelectedIndex = next;
                return;
            }

            if (listOpen && e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                if (state.Suggestions!.SelectedItem is SuggestionItem picked)
                {
                    ApplyPickedSuggestion(textBox, state, picked);
                    return;
                }

                // Enter with the list open but nothing selected commits the plain transliteration
                // instead.
                CommitActiveRoman(textBox, toggle, state);
                return;
            }

            if (e.KeyCode == Keys.Escape && (listOpen || state.Active))
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                if (state.Active)
                {
                    // Escape keeps the typed letters untransliterated, e.g. buffer "amma" is
                    // committed as "amma" for both Roman and Tamil.
                    var raw = state.Roman.ToString();
                    state.Active = false;
                    state.Roman.Clear();
                    state.Committed.Add(new Segment { Roman = raw, Tamil = raw });
                    state.Prefix = BuildPrefix(state);
                    ApplyText(textBox, state.Prefix, state.Prefix.Length);
                }

                HideSuggestions(state);
                return;
            }

            // Caret movement ends the word and resets Prefix to the whole visible text. The key is
            // not marked handled, so the caret still moves.
            if (e.KeyCode is Keys.Home or Keys.End or Keys.Left or Keys.Right)
            {
                if (state.Active) CommitActiveRoman(textBox, toggle, state);
                ClearActiveState(textBox, state);
            }

            // Delete while typing discards the buffer and its preview.
            if (e.KeyCode == Keys.Delete && state.Active)
            {
                e.Handled = true;
                state.Roman.Clear();
                state.Active = false;
                ApplyText(textBox, state.Prefix, state.Prefix.Length);
                HideSuggestions(state);
            }
        };

        textBox.Leave += (_, _) =>
        {
            // Delayed 150 ms so a click on the suggestion list can set SuggestPointerDown first.
            // The timer stops and disposes itself on its first tick, so it fires once.
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                if (state.SuggestPointerDown)
                    return;

                if (state.Active)
                    CommitActiveRoman(textBox, toggle, state);

                HideSuggestions(state);
            };
            timer.Start();
        };

        textBox.Move += (_, _) => PositionSuggestions(textBox, state);
        textBox.Resize += (_, _) => PositionSuggestions(textBox, state);
        // The list is a child of the old parent, so it is removed and disposed;
        // EnsureSuggestionList creates a new one under the new parent on the next show.
        textBox.ParentChanged += (_, _) =>
        {
            if (state.Suggestions is { IsDisposed: false } lb)
            {
                lb.Parent?.Controls.Remove(lb);
                lb.Dispose();
                state.Suggestions = null;
            }
        };

        toggle.CheckedChanged += async (_, _) =>
        {
            if (state.Active) CommitActiveRoman(textBox, toggle, state);
            ClearActiveState(textBox, state);
            HideSuggestions(state);

            // Turning the toggle off, or finding that the box text no longer equals the committed
            // Tamil (e.g. edited while off), replaces Committed with one segment whose Roman is
            // the current text.
            if (!toggle.Checked || BuildPrefix(state) != (textBox.Text ?? ""))
            {
                state.Committed.Clear();
                state.Suffix = "";
                var current = textBox.Text ?? "";
                if (current.Length > 0)
                    state.Committed.Add(new Segment { Roman = current, Tamil = current });
            }

            if (string.IsNullOrWhiteSpace(persistSettingKey)) return;

            // Persistence failures are swallowed; the toggle keeps its new value either way.
            try
            {
                await AppServices.AppSettingsRepository.SetValueAsync(persistSettingKey,
                    toggle.Checked ? "1" : "0");
            }
            catch
            {
            }
        };
    }

    /// <summary>
    /// Loads an existing record. It makes one segment pairing englishName (or displayName when
    /// englishName is blank) with displayName, and puts the caret at the end. Committed stays empty
    /// when both are empty.
    /// </summary>
    public static void SeedNames(TextBox textBox, string englishName, string displayName)
    {
        var state = States.GetOrCreateValue(textBox);
        state.Roman.Clear();
        state.Active = false;
        state.Committed.Clear();
        state.Suffix = "";

        var tamil = displayName ?? "";
        var roman = string.IsNullOrWhiteSpace(englishName) ? tamil : englishName;
        if (tamil.Length > 0 || roman.Length > 0)
            state.Committed.Add(new Segment { Roman = roman, Tamil = tamil });

        state.Prefix = tamil;
        state.Applying = true;
        try
        {
            textBox.Text = tamil;
            textBox.SelectionStart = tamil.Length;
        }
        finally
        {
            state.Applying = false;
        }

        if (state.Suggestions is { IsDisposed: false } lb)
            lb.Visible = false;
    }

    /// <summary>
    /// When the suggestion popup is open: accept the highlighted Tamil and close.
    /// When closed: no-op (save flow unchanged).
    /// </summary>
    public static bool TryAcceptSuggestion(TextBox textBox)
    {
        // Returns false when the box has no state or no open, non-empty list, leaving the key to
        // the caller. Unlike ApplyPickedSuggestion, accepting here does not call
        // TanglishUserDictionary.Upsert.
        if (!States.TryGetValue(textBox, out var state)) return false;
        if (state.Suggestions is not { Visible: true, IsDisposed: false } lb || lb.Items.Count == 0)
            return false;

        if (lb.SelectedItem is SuggestionItem picked)
        {
            state.Roman.Clear();
            state.Active = false;
            state.Committed.Add(new Segment { Roman = picked.Roman, Tamil = picked.Tamil });
            var sb = new StringBuilder();
            foreach (var seg in state.Committed)
                sb.Append(seg.Tamil);

            state.Prefix = sb.ToString();
            state.Applying = true;
            try
            {
                textBox.Text = state.Prefix + state.Suffix;
                textBox.SelectionStart = state.Prefix.Length;
                textBox.SelectionLength = 0;
            }
            finally
            {
                state.Applying = false;
            }

            lb.Visible = false;
            textBox.Focus();
            return true;
        }

        // With the list open and nothing selected, an active word is committed as its plain
        // transliteration.
        if (state.Active)
        {
            // List open but nothing highlighted: commit typed Roman only.
            var roman = state.Roman.ToString();
            var tamil = OfflineTamilTransliterator.Transliterate(roman);
            if (roman.Length > 0)
                state.Committed.Add(new Segment { Roman = roman, Tamil = tamil });

            state.Roman.Clear();
            state.Active = false;
            var sb = new StringBuilder();
            foreach (var seg in state.Committed)
                sb.Append(seg.Tamil);

            state.Prefix = sb.ToString();
            state.Applying = true;
            try
            {
                textBox.Text = state.Prefix + state.Suffix;
                textBox.SelectionStart = state.Prefix.Length;
            }
            finally
            {
                state.Applying = false;
            }

            lb.Visible = false;
            textBox.Focus();
            return true;
        }

        // List open with no selection and no word: it is just closed, yet still reported as
        // handled.
        lb.Visible = false;
        textBox.Focus();
        return true;
    }

    /// <summary>
    /// Same visibility test that KeyDown uses for listOpen, so a form can tell whether Enter
    /// belongs to the list.
    /// </summary>
    public static bool IsSuggestionListOpen(TextBox textBox)
    {
        if (!States.TryGetValue(textBox, out var state) || state.Suggestions is null)
            return false;

        return state.Suggestions.Visible && !state.Suggestions.IsDisposed
            && state.Suggestions.Items.Count > 0;
    }

    /// <summary>
    /// Flushes active Roman buffer into Tamil text and returns saved display name + English name.
    /// </summary>
    public static (string displayName, string englishName, bool hasEnglishName) ResolveSavedNames(
        TextBox textBox, CheckBox toggle)
    {
        // Flushes any word in progress the same way CommitActiveRoman does, so the saved text
        // never contains only a preview.
        if (States.TryGetValue(textBox, out var state) && state.Active)
        {
            var roman = state.Roman.ToString();
            var tamil = OfflineTamilTransliterator.Transliterate(roman);
            if (roman.Length > 0)
                state.Committed.Add(new Segment { Roman = roman, Tamil = tamil });

            state.Roman.Clear();
            state.Active = false;
            var sb = new StringBuilder();
            foreach (var segment in state.Committed)
                sb.Append(segment.Tamil);

            state.Prefix = sb.ToString();
            state.Applying = true;
            try
            {
                textBox.Text = state.Prefix + state.Suffix;
                textBox.SelectionStart = state.Prefix.Length;
            }
            finally
            {
                state.Applying = false;
            }

            if (state.Suggestions is { IsDisposed: false } lb)
                lb.Visible = false;
        }

        // Toggle off: the trimmed box text serves as both names and hasEnglishName is false.
        // Toggle on: English is the trimmed Roman text, falling back to the display name when
        // empty; e.g. committed "amma" yields its Tamil transliteration and "amma".
        var displayName = (textBox.Text ?? "").Trim();
        if (!toggle.Checked)
            return (displayName, displayName, false);

        var english = GetRomanText(textBox).Trim();
        if (english.Length == 0)
            english = displayName;

        return (displayName, english, true);
    }

    /// <summary>
    /// Joins each segment's Roman and any live buffer; Suffix is not included. A box with no state
    /// returns its text. Literal characters contribute themselves, and segments from selection
    /// deletes or caret syncs contribute "".
    /// </summary>
    public static string GetRomanText(TextBox textBox)
    {
        if (!States.TryGetValue(textBox, out var state))
            return textBox.Text ?? "";

        var sb = new StringBuilder();
        foreach (var segment in state.Committed)
            sb.Append(segment.Roman);

        if (state.Active) sb.Append(state.Roman);
        return sb.ToString();
    }

    private static void ApplyPickedSuggestion(TextBox textBox, State state, SuggestionItem picked)
    {
        state.Roman.Clear();
        state.Active = false;
        state.Committed.Add(new Segment { Roman = picked.Roman, Tamil = picked.Tamil });
        try
        {
            // Dictionary errors are ignored so the pick is still applied.
            TanglishUserDictionary.Upsert(picked.Roman, picked.Tamil);
        }
        catch
        {
        }

        state.Prefix = BuildPrefix(state);
        ApplyText(textBox, state.Prefix, state.Prefix.Length);
        HideSuggestions(state);
        textBox.Focus();
    }

    /// <summary>
    /// Prefix becomes the whole visible text, suffix included; Committed is left unchanged.
    /// </summary>
    private static void ClearActiveState(TextBox textBox, State state)
    {
        state.Roman.Clear();
        state.Active = false;
        state.Prefix = textBox.Text ?? "";
        HideSuggestions(state);
    }

    private static string BuildPrefix(State state)
    {
        var sb = new StringBuilder();
        foreach (var segment in state.Committed)
            sb.Append(segment.Tamil);

        return sb.ToString();
    }

    private static void PositionSuggestions(TextBox textBox, State state)
    {
        var lb = state.Suggestions;
        if (lb is null || lb.IsDisposed) return;

        // At least 220 px wide and placed 2 px below the text box, in parent coordinates.
        lb.Width = Math.Max(textBox.Width, 220);
        lb.Location = new Point(textBox.Left, textBox.Bottom + 2);
        lb.BringToFront();
    }

    private static void EnsureSuggestionList(TextBox textBox, State state)
    {
        // Created lazily and reused; nothing is created while the box has no parent.
        if (state.Suggestions is { IsDisposed: false })
            return;

        var parent = textBox.Parent;
        if (parent is null) return;

        var lb = new ListBox
        {
            Visible = false,
            IntegralHeight = false,
            Font = new Font("Nirmala UI", 11f),
            BorderStyle = BorderStyle.FixedSingle,
            TabStop = false,
            Width = Math.Max(textBox.Width, 220),
            Height = 140,
        };

        lb.MouseDown += (_, _) => state.SuggestPointerDown = true;
        lb.Click += (_, _) =>
        {
            if (lb.SelectedItem is SuggestionItem picked)
                ApplyPickedSuggestion(textBox, state, picked);

            state.SuggestPointerDown = false;
        };

        parent.Controls.Add(lb);
        lb.BringToFront();
        state.Suggestions = lb;
    }

    private static void ShowSuggestions(TextBox textBox, State state,
        IReadOnlyList<SuggestionItem> items)
    {
        EnsureSuggestionList(textBox, state);
        var lb = state.Suggestions;
        if (lb is null || lb.IsDisposed) return;

        lb.BeginUpdate();
        lb.Items.Clear();
        foreach (var item in items)
            lb.Items.Add(item);

        lb.EndUpdate();

        if (lb.Items.Count == 0)
        {
            lb.Visible = false;
            return;
        }

        // Height grows per item and is capped at 180, e.g. 3 items with ItemHeight 20 give 4 + 3 *
        // 22 = 70, and 8 items give 180.
        lb.Height = Math.Min(180, 4 + lb.Items.Count * Math.Max(22, lb.ItemHeight + 2));
        // Preselecting the first item lets Space or Enter accept it right away.
        if (lb.SelectedIndex < 0) lb.SelectedIndex = 0;
        PositionSuggestions(textBox, state);
        lb.Visible = true;
    }

    private static void HideSuggestions(State state)
    {
        if (state.Suggestions is { IsDisposed: false } lb)
            lb.Visible = false;
    }

    /// <summary>
    /// Shows Prefix plus the buffer's transliteration with the caret at the end of the preview;
    /// ApplyText appends Suffix after the caret.
    /// </summary>
    private static void UpdatePreviewFromRoman(TextBox textBox, CheckBox toggle, State state)
    {
        var roman = state.Roman.ToString();
        var tamil = OfflineTamilTransliterator.Transliterate(roman);
        var full = state.Prefix + tamil;

        ApplyText(textBox, full, full.Length);
        RefreshSuggestions(textBox, toggle, state);
    }

    private static void RefreshSuggestions(TextBox textBox, CheckBox toggle, State state)
    {
        if (!toggle.Checked || !state.Active || state.Roman.Length == 0)
        {
            HideSuggestions(state);
            return;
        }

        var roman = state.Roman.ToString();
        // Asks for at most 8 word suggestions for the buffer.
        var items = OfflineTamilTransliterator.GetWordSuggestions(roman, 8)
            .Select(w => new SuggestionItem { Roman = w.Tanglish, Tamil = w.Tamil })
            .ToList();

        if (!toggle.Checked || !state.Active)
        {
            HideSuggestions(state);
            return;
        }

        ShowSuggestions(textBox, state, items);
    }

    /// <summary>
    /// Writes value + Suffix and clamps the caret to the range 0 to value.Length, so the caret
    /// never lands inside the suffix; e.g. value "ab", suffix "cd", caret 5 gives text "abcd" with
    /// the caret at 2.
    /// </summary>
    private static void ApplyText(TextBox textBox, string value, int caret)
    {
        State? state = null;
        if (States.TryGetValue(textBox, out var foundState))
            state = foundState;

        if (state is not null)
            state.Applying = true;

        try
        {
            textBox.Text = value + state?.Suffix;
            textBox.SelectionStart = Math.Clamp(caret, 0, value.Length);
            textBox.SelectionLength = 0;
        }
        finally
        {
            if (state is not null)
                state.Applying = false;
        }
    }

    /// <summary>
    /// Aligns Committed, Prefix and Suffix with the caret before the first letter of a word is
    /// buffered.
    /// </summary>
    private static void StartNewRoman(TextBox textBox, State state)
    {
        MaybeSyncCommittedFromCaret(textBox, state);
        state.Roman.Clear();
        state.Active = true;
    }

    private static void CommitActiveRoman(TextBox textBox, CheckBox toggle, State state)
    {
        // A no-op when no word is active. An empty buffer adds no segment but still rewrites the
        // text.
        if (!state.Active) return;

        var roman = state.Roman.ToString();
        var tamil = OfflineTamilTransliterator.Transliterate(roman);
        if (roman.Length > 0)
            state.Committed.Add(new Segment { Roman = roman, Tamil = tamil });

        state.Prefix = BuildPrefix(state);
        ApplyText(textBox, state.Prefix, state.Prefix.Length);
        state.Roman.Clear();
        state.Active = false;
        HideSuggestions(state);

    }

    private static void RemoveLastCommittedChar(TextBox textBox, State state)
    {
        if (state.Committed.Count == 0)
            return;

        // A single Tamil character made from several Roman letters (e.g. Roman "ka") is dropped
        // whole. A longer Tamil text loses one UTF-16 char and its Roman one letter, and the
        // segment goes only when both are empty. Everything else is dropped.
        var last = state.Committed[^1];
        if (last.Roman.Length > 1 && last.Tamil.Length <= 1)
        {
            state.Committed.RemoveAt(state.Committed.Count - 1);
        }
        else if (last.Roman.Length > 0 || last.Tamil.Length > 0)
        {
            if (last.Tamil.Length > 1)
            {
                last.Tamil = last.Tamil[..^1];
                if (last.Roman.Length > 0)
                    last.Roman = last.Roman[..^1];

                if (last.Tamil.Length == 0 && last.Roman.Length == 0)
                    state.Committed.RemoveAt(state.Committed.Count - 1);
            }
            else
            {
                state.Committed.RemoveAt(state.Committed.Count - 1);
            }
        }
        else
        {
            state.Committed.RemoveAt(state.Committed.Count - 1);
        }

        state.Prefix = BuildPrefix(state);
        ApplyText(textBox, state.Prefix, state.Prefix.Length);
    }

    /// <summary>
    /// ASCII letters only; any other letter is handled as punctuation.
    /// </summary>
    private static bool IsRomanLetter(char c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// A missing or blank value means defaultEnabled, any value other than "0" means checked, and
    /// errors fall back to the default. Setting Checked raises CheckedChanged when the value
    /// changes, which saves it again if Attach was given a key.
    /// </summary>
    public static async Task LoadToggleStateAsync(CheckBox toggle, string settingKey, bool defaultEnabled = false)
    {
        try
        {
            var saved = await AppServices.AppSettingsRepository.GetValueAsync(settingKey);
            if (string.IsNullOrWhiteSpace(saved))
            {
                toggle.Checked = defaultEnabled;
                return;
            }

            toggle.Checked = saved != "0";
        }
        catch
        {
            toggle.Checked = defaultEnabled;
        }
    }

    public static void TryApplyTamilFont(Control control)
    {
        try
        {
            // The first installed font in this order wins, at no less than 10 pt and in the
            // control's current style. If none is installed, or anything throws, the font is left
            // as is.
            var fonts = new[] { "Nirmala UI", "Segoe UI", "Latha", "Vijaya" };
            foreach (var name in fonts)
            {
                if (!FontFamily.Families.Any(f =>
                        string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                control.Font = new Font(name, Math.Max(10f, control.Font.Size), control.Font.Style);
                return;
            }
        }
        catch
        {
        }
    }

    public static void TryApplyTamilFontToGrid(DataGridView grid)
    {
        if (grid is null || grid.IsDisposed) return;

        try
        {
            // Keeps the grid's current size and style (10 pt regular when none is set) and applies
            // the first installed font to the default style and, when present, the "ProductName"
            // column.
            var size = grid.DefaultCellStyle.Font?.Size ?? 10f;
            var style = grid.DefaultCellStyle.Font?.Style ?? FontStyle.Regular;
            var fonts = new[] { "Nirmala UI", "Segoe UI" };
            foreach (var name in fonts)
            {
                if (!FontFamily.Families.Any(f =>
                        string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var font = new Font(name, size, style);
                grid.DefaultCellStyle.Font = font;
                if (grid.Columns.Contains("ProductName"))
                    grid.Columns["ProductName"]!.DefaultCellStyle.Font = new Font(name, size, style);

                return;
            }
        }
        catch
        {
        }
    }

    private static void MaybeSyncCommittedFromCaret(TextBox textBox, State state)
    {
        var text = textBox.Text ?? "";
        var caret = textBox.SelectionStart;
        var hadSuffix = state.Suffix.Length > 0;
        // Cleared first so the ApplyText calls below write the text without the old suffix.
        state.Suffix = "";

        if (textBox.SelectionLength > 0)
        {
            text = text.Remove(caret, textBox.SelectionLength);
            ApplyText(textBox, text, caret);
        }

        // A caret before the end, or a previous mid-text word, collapses Committed into one
        // segment holding the text before the caret with an empty Roman part. At the end of the
        // text with no suffix, Committed is kept, so earlier Roman spellings survive.
        if (caret < text.Length || hadSuffix)
        {
            state.Committed.Clear();
            state.Committed.Add(new Segment { Roman = "", Tamil = text[..caret] });
        }

        // E.g. text "abcd" with the caret at 2 gives Committed ["ab"], Prefix "ab" and Suffix
        // "cd".
        state.Suffix = text[caret..];
        state.Prefix = BuildPrefix(state);
        if (caret < text.Length)
            ApplyText(textBox, state.Prefix, state.Prefix.Length);

        state.Roman.Clear();
        state.Active = true;
    }
}
