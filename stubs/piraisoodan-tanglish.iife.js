/* Stand-in for the "@piraisoodan/tanglish" library, written for this program (BillingApp), because the
 * original package cannot be obtained here. It has only the members that OfflineTamilTransliterator calls:
 *   PiraisoodanTanglish.transliterate(word)          -> Tamil-script string
 *   PiraisoodanTanglish.getSuggestions(prefix, limit) -> [{ tanglish, tamil }, ...]
 * Letter scheme: the tables shown on the letter-mapping screen (Helpers/TamilPhoneticTransliterator.cs).
 * Exact-case keys are tried first (N ண, L ள, R ற, S ஸ, A/E/I/O/U long), then lower-case keys ignoring case;
 * a consonant with no vowel after it gets the virama; a capitalised word (Chennai) has its first letter lowered.
 * Two rules of our own: 'n' is ந at the start of a word and before th/dh, ண before t/d, ன elsewhere (the
 * table has no key for ன); a final short 'a' stays short (amma -> அம்ம), getSuggestions offers ammaa -> அம்மா.
 */
(function (global) {
  'use strict';
  var VIRAMA = '\u0BCD';
  // [key, independent vowel, vowel sign after a consonant]
  var VOWELS = [
    ['ai', 'ஐ', 'ை'], ['au', 'ஔ', 'ௌ'], ['aa', 'ஆ', 'ா'], ['ae', 'ஏ', 'ே'], ['ee', 'ஈ', 'ீ'], ['ii', 'ஈ', 'ீ'],
    ['oo', 'ஊ', 'ூ'], ['uu', 'ஊ', 'ூ'],
    ['A', 'ஆ', 'ா'], ['E', 'ஏ', 'ே'], ['I', 'ஈ', 'ீ'], ['O', 'ஓ', 'ோ'], ['U', 'ஊ', 'ூ'],
    ['a', 'அ', ''], ['e', 'எ', 'ெ'], ['i', 'இ', 'ி'], ['o', 'ஒ', 'ொ'], ['u', 'உ', 'ு']
  ];
  var CONSONANTS = [
    ['ksh', 'க்ஷ'], ['sri', 'ஸ்ரீ'],
    ['ng', 'ங'], ['nj', 'ஞ'], ['th', 'த'], ['dh', 'த'], ['zh', 'ழ'], ['sh', 'ஷ'], ['ch', 'ச'],
    ['kh', 'க'], ['gh', 'க'], ['ph', 'ப'], ['bh', 'ப'], ['jh', 'ஜ'],
    ['k', 'க'], ['g', 'க'], ['c', 'ச'], ['s', 'ச'], ['j', 'ஜ'], ['t', 'ட'], ['d', 'ட'],
    ['N', 'ண'], ['n', 'ந'], ['p', 'ப'], ['b', 'ப'], ['m', 'ம'], ['y', 'ய'], ['r', 'ர'], ['l', 'ல'],
    ['v', 'வ'], ['w', 'வ'], ['L', 'ள'], ['R', 'ற'], ['z', 'ழ'], ['h', 'ஹ'],
    ['S', 'ஸ'], ['f', 'ஃப'], ['x', 'க்ஸ']
  ];
  // Alternatives offered by getSuggestions, by matched key.
  var CONSONANT_SWAPS = { n: ['N'], N: ['n'], l: ['L', 'zh'], L: ['l', 'zh'], zh: ['l', 'L'], r: ['R'], R: ['r'] };
  var VOWEL_SWAPS = {
    a: ['aa'], aa: ['a'], A: ['a'], i: ['ii'], ii: ['i'], ee: ['i'], I: ['i'], u: ['uu'], uu: ['u'], oo: ['u'],
    U: ['u'], e: ['E'], E: ['e'], ae: ['e'], o: ['O'], O: ['o']
  };

  // First row of the table matching text at i: exact case first, then lower-case keys ignoring case.
  function match(text, i, table) {
    var k, key;
    for (k = 0; k < table.length; k++) {
      key = table[k][0];
      if (text.substr(i, key.length) === key) return table[k];
    }
    for (k = 0; k < table.length; k++) {
      key = table[k][0];
      if (key === key.toLowerCase() && text.substr(i, key.length).toLowerCase() === key) return table[k];
    }
    return null;
  }

  // "Chennai" -> "chennai"; all-capital words such as "AA" or single letters are kept.
  function lowerCapital(word) {
    return word.length >= 2 && /^[A-Z]/.test(word) && /[a-z]/.test(word.substring(1))
      ? word.charAt(0).toLowerCase() + word.substring(1) : word;
  }

  function tokenize(text) {
    var list = [], i = 0, row;
    text = String(text == null ? '' : text).replace(/[A-Za-z]+/g, lowerCapital);
    while (i < text.length) {
      if ((row = match(text, i, CONSONANTS))) list.push({ raw: text.substr(i, row[0].length), key: row[0], tamil: row[1], cons: true });
      else if ((row = match(text, i, VOWELS))) list.push({ raw: text.substr(i, row[0].length), key: row[0], tamil: row[1], sign: row[2], vowel: true });
      else list.push({ raw: text.charAt(i), key: text.charAt(i), tamil: text.charAt(i) });
      i += list[list.length - 1].raw.length;
    }
    return list;
  }

  // Which Tamil letter a plain 'n' stands for, from its neighbours.
  function nasal(list, k) {
    var prev = list[k - 1], next = list[k + 1];
    if (!prev || !(prev.cons || prev.vowel)) return 'ந';
    if (next && next.cons && next.tamil === 'த') return 'ந';
    if (next && next.cons && next.tamil === 'ட') return 'ண';
    return 'ன';
  }

  function transliterate(text) {
    var list = tokenize(text), out = '', k, t, letter, next;
    for (k = 0; k < list.length; k++) {
      t = list[k];
      if (!t.cons) { out += t.tamil; continue; }
      letter = t.key === 'n' ? nasal(list, k) : t.tamil;
      next = list[k + 1];
      if (t.key === 'sri') out += letter;
      else if (next && next.vowel) { out += letter + next.sign; k++; }
      else out += letter + VIRAMA;
    }
    return out;
  }

  // The typed word first, then one-change alternatives: consonants (n/N, l/L/zh, r/R; a doubled
  // consonant changes as a pair), then vowel length; each group from the end of the word backwards.
  function getSuggestions(prefix, limit) {
    var word = String(prefix == null ? '' : prefix).replace(/^\s+|\s+$/g, '');
    var max = limit > 0 ? limit : 5, result = [], seen = {}, list = tokenize(word), pass, k, s, from, swaps;
    function add(roman) {
      var tamil = transliterate(roman);
      if (result.length < max && tamil && !seen[tamil]) { seen[tamil] = true; result.push({ tanglish: roman, tamil: tamil }); }
    }
    function rebuild(fromIdx, toIdx, replacement) {
      var roman = '', j;
      for (j = 0; j < list.length; j++) roman += j >= fromIdx && j <= toIdx ? (j === fromIdx ? replacement : '') : list[j].raw;
      return roman;
    }
    if (!word) return result;
    add(word);
    for (pass = 0; pass < 2; pass++) {
      for (k = list.length - 1; k >= 0; k--) {
        swaps = (pass === 0 ? (list[k].cons && CONSONANT_SWAPS[list[k].key]) : (list[k].vowel && VOWEL_SWAPS[list[k].key])) || [];
        from = pass === 0 && k > 0 && list[k - 1].raw === list[k].raw ? k - 1 : k;
        for (s = 0; s < swaps.length; s++) add(rebuild(from, k, from < k ? swaps[s] + swaps[s] : swaps[s]));
        k = from;
      }
    }
    return result;
  }

  global.PiraisoodanTanglish = { transliterate: transliterate, getSuggestions: getSuggestions };
})(typeof globalThis !== 'undefined' ? globalThis : this);
