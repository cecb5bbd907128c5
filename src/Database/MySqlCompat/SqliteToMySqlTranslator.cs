/*
 * Rewrites SQLite SQL text into MySQL/MariaDB SQL: it tokenizes the text, nests parenthesised
 * tokens into groups, splits the top level on semicolons and re-emits each statement through Emit
 * with targeted rewrites. Emit walks nodes left to right, keeps per-statement INSERT and upsert
 * state in a Ctx, and recurses into groups. Function calls go to TryTranslateFunction, which
 * renders its arguments by calling back into Emit through Render. Date and time calls pass through
 * TimeExpression, ApplyModifier and ConvertStrftimeFormat to build DATE_FORMAT, DATE_ADD and
 * CONVERT_TZ expressions. Results are cached in a process-wide dictionary keyed by the exact input
 * text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BillingApp.Database.MySqlCompat;

/// <summary>
/// Translates SQLite-flavoured SQL into MySQL/MariaDB SQL.
///
/// The translator works at the SQL-token level: it tokenises the statement, groups
/// tokens into a parenthesised expression tree so sub-expressions can be rendered
/// into SQL fragments, and then re-serialises the statement with the conversions
/// MariaDB needs applied:
///
///   * <c>CAST(x AS INTEGER|REAL|TEXT|NUMERIC|BLOB|CHAR|VARCHAR|...)</c> — not valid
///     MySQL syntax; mapped to <c>CAST(x AS SIGNED|CHAR|DOUBLE|DECIMAL|BINARY|CHAR)</c>.
///   * <c>insert or ignore|replace into ...</c> → <c>insert ignore|replace into ...</c>.
///   * <c>on conflict(x) do nothing|update set ...</c> → <c>ON DUPLICATE KEY UPDATE ...</c>,
///     with <c>excluded.col</c> rewritten to <c>VALUES(col)</c> inside the update list.
///   * <c>collate nocase|binary|rtrim</c> → dropped; <c>collate binary</c> becomes a
///     binary collation for case-sensitive comparisons.
///   * <c>last_insert_rowid()</c> → <c>LAST_INSERT_ID()</c>, <c>changes()</c> → <c>ROW_COUNT()</c>.
///   * SQLite date/time functions → <c>DATE_FORMAT()</c> / <c>UNIX_TIMESTAMP()</c>
///     etc. (see <see cref="TryTranslateFunction"/>).
///
/// Translated output is memoised per exact SQL text.
/// </summary>
public static class SqliteToMySqlTranslator
{
    /// <summary>
    /// Shared across threads. Translation depends only on the input text, so two threads racing on
    /// the same text store equal values. Ordinal keys mean texts that differ only in case or
    /// spacing are cached separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Soft bound: once the cache holds more than this many entries it is emptied entirely rather
    /// than trimmed.
    /// </summary>
    private const int MaxCacheEntries = 4000;
    /// <summary>
    /// Matches one SQLite offset modifier such as "-7 days" or "+1.5 hours". Group 1 is the signed
    /// amount and group 2 the unit, with any trailing "s" outside the group. The caller lower-cases
    /// the input, so the pattern needs no ignore-case flag.
    /// </summary>
    private static readonly Regex OffsetModifier = new(@"^([+-]?\d+(?:\.\d+)?)\s*(second|minute|hour|day|month|year)s?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Translate(string sql)
    {
        // Null becomes an empty string; whitespace-only input is returned unchanged and is never
        // cached.
        if (string.IsNullOrWhiteSpace(sql)) return sql ?? "";
        if (Cache.TryGetValue(sql, out var cached)) return cached;

        var translated = TranslateCore(sql);
        // The check runs before the add, so the count reaches 4001 and the next new text triggers
        // a full clear. A clear can also drop entries other threads just added, which only costs a
        // retranslation.
        if (Cache.Count > MaxCacheEntries) Cache.Clear();
        Cache[sql] = translated;
        return translated;
    }

    private static string TranslateCore(string sql)
    {
        // Split into statements on top-level ';'.
        var tokens = Tokenize(sql);
        // The end index is not needed here. After this point parentheses exist only as GroupNode
        // boundaries, not as tokens.
        var tree = BuildTree(tokens, 0, out _);

        var statements = new List<List<Node>>();
        var current = new List<Node>();
        foreach (var node in tree)
        {
            // Only top-level semicolons split statements; a ';' inside parentheses sits in a
            // GroupNode and is emitted verbatim.
            if (node is TokNode { Tok.Kind: TK.Semi })
            {
                statements.Add(current);
                current = new List<Node>();
                continue;
            }
            current.Add(node);
        }
        // The last list is added even when empty; empty or whitespace-only statements are filtered
        // out below.
        statements.Add(current);

        var sb = new List<string>();
        foreach (var stmt in statements)
        {
            var translatedStmt = TranslateStatement(stmt);
            // Dropping blanks and joining with ";\n" removes trailing and repeated semicolons, so
            // "a; ;b;" becomes "a;\nb".
            if (!string.IsNullOrWhiteSpace(translatedStmt)) sb.Add(translatedStmt.Trim());
        }
        return string.Join(";\n", sb);
    }

    private static string TranslateStatement(List<Node> nodes)
    {
        // Statement-level parsing: pick out ON CONFLICT / REPLACE / INSERT OR and
        // strip SQLite-only keywords before emitting.
        int firstWordIdx = NextSig(nodes, 0);
        // A statement made only of whitespace or comments yields an empty string, which
        // TranslateCore drops.
        if (firstWordIdx < 0) return "";
        if (nodes[firstWordIdx] is TokNode { Tok.Kind: TK.Word } firstWord)
        {
            var lower = firstWord.Tok.Text.ToUpperInvariant();
            // Only the first word is checked; for these three and for BEGIN/END below, the rest of
            // the statement is discarded.
            if (lower is "PRAGMA" or "VACUUM" or "REINDEX")
            {
                return "DO 0"; // no-op; these are SQLite-only statements
            }
            // sqlite BEGIN [DEFERRED|IMMEDIATE|EXCLUSIVE] TRANSACTION vs MySQL's START TRANSACTION
            if (lower == "BEGIN")
            {
                // Any DEFERRED, IMMEDIATE, EXCLUSIVE or TRANSACTION words after BEGIN are
                // discarded with the rest of the statement.
                return "START TRANSACTION";
            }
            if (lower == "END")
            {
                return "COMMIT";
            }
        }

        // Each statement gets a fresh Ctx, so an INSERT in one statement never affects ON CONFLICT
        // handling in another.
        var ctx = new Ctx();
        var sb = new StringBuilder();
        Emit(nodes, ctx, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Appends each node's SQL to sb in order. Branches that consume look-ahead nodes set i to the
    /// last consumed index, so the loop's i++ resumes just after it. Whitespace and comment tokens
    /// are copied through, which keeps the original spacing.
    /// </summary>
    private static void Emit(List<Node> nodes, Ctx ctx, StringBuilder sb)
    {
        for (int i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            if (node is GroupNode g)
            {
                sb.Append('(');
                // Groups write into the same builder but get a fresh Ctx that inherits only
                // InUpsert. This way excluded.col inside a parenthesised part of the update list
                // is still rewritten, while INSERT state stays with its own level.
                Emit(g.Children, new Ctx { InUpsert = ctx.InUpsert }, sb);
                sb.Append(')');
                continue;
            }

            var tok = ((TokNode)node).Tok;
            switch (tok.Kind)
            {
                case TK.Str:
                    // Inside string literals, backslash is not a MySQL escape unless
                    // NO_BACKSLASH_ESCAPES is set.  SQLite always treats backslash literally,
                    // so double it so the MySQL literal still contains a single backslash.
                    sb.Append(tok.Text.Replace("\\", "\\\\"));
                    break;
                case TK.QIdent:
                    sb.Append(tok.Text); // already backtick-quoted
                    break;
                case TK.Punct when tok.Text == "==":
                    sb.Append('='); // SQLite-only '==' alias; MySQL only knows '='
                    break;
                case TK.Word:
                {
                    var upper = tok.Text.ToUpperInvariant();
                    if (upper == "INSERT")
                    {
                        sb.Append(tok.Text);
                        // handle "insert or ignore|replace into"
                        int next = NextSig(nodes, i + 1);
                        // Example: "insert or ignore into t" becomes "insert IGNORE into t".
                        // Moving i to the IGNORE token skips OR, IGNORE and the whitespace between
                        // them; the next iteration emits the space before INTO.
                        if (next >= 0 && IsWord(nodes[next], "OR"))
                        {
                            int afterOr = NextSig(nodes, next + 1);
                            if (afterOr >= 0 &&
                                nodes[afterOr] is TokNode { Tok.Kind: TK.Word } orWord)
                            {
                                var orUpper = orWord.Tok.Text.ToUpperInvariant();
                                if (orUpper == "IGNORE")
                                {
                                    sb.Append(" IGNORE");
                                    ctx.InsertHasIgnore = true;
                                }
                                else if (orUpper == "REPLACE")
                                {
                                    // The INSERT word was just appended, so shortening the builder
                                    // by its length removes exactly that word. Example: "insert or
                                    // replace into t" becomes "REPLACE into t".
                                    sb.Length -= tok.Text.Length; // drop "insert"
                                    sb.Append("REPLACE");
                                    ctx.InsertHasIgnore = true;  // treat as conflict-insert
                                }
                                // If OR is followed by something other than a word, i is not moved
                                // and OR is emitted as ordinary text.
                                i = afterOr; // skip the "or" token itself
                            }
                        }
                        else if (next >= 0 && IsWord(nodes[next], "IGNORE"))
                        {
                            // "insert ignore" is already MySQL syntax; the flag only stops a later
                            // DO NOTHING from inserting a second IGNORE.
                            ctx.InsertHasIgnore = true;
                        }
                        // Records the spot right after the verb where " IGNORE" would go. A later
                        // ON CONFLICT DO NOTHING uses it to reach back into text already emitted.
                        ctx.InsertPos = sb.Length;
                        break;
                    }
                    if (upper == "ON")
                    {
                        // possible "on conflict"
                        int c = NextSig(nodes, i + 1);
                        // Only the full ON CONFLICT [(...)] DO NOTHING|UPDATE SET sequence is
                        // rewritten. Any other ON, such as a join condition, falls through and is
                        // emitted unchanged.
                        if (c >= 0 && IsWord(nodes[c], "CONFLICT"))
                        {
                            int afterConflict = NextSig(nodes, c + 1);
                            // skip "(col,...)" target list
                            if (afterConflict >= 0 && nodes[afterConflict] is GroupNode)
                                afterConflict = NextSig(nodes, afterConflict + 1);
                            if (afterConflict >= 0 && IsWord(nodes[afterConflict], "DO"))
                            {
                                int afterDo = NextSig(nodes, afterConflict + 1);
                                if (afterDo >= 0 && IsWord(nodes[afterDo], "NOTHING"))
                                {
                                    // MySQL equivalent: INSERT IGNORE
                                    if (ctx.InsertPos >= 0 && !ctx.InsertHasIgnore)
                                    {
                                        sb.Insert(ctx.InsertPos, " IGNORE");
                                        ctx.InsertHasIgnore = true;
                                    }
                                    i = afterDo;
                                    break;
                                }
                                if (afterDo >= 0 && IsWord(nodes[afterDo], "UPDATE"))
                                {
                                    int set = NextSig(nodes, afterDo + 1);
                                    if (set >= 0 && IsWord(nodes[set], "SET"))
                                    {
                                        // The conflict target list is dropped. The whitespace
                                        // before the first assignment is emitted by the next
                                        // iteration.
                                        sb.Append("ON DUPLICATE KEY UPDATE");
                                        // Stays set for the rest of this statement, so
                                        // excluded.col references are rewritten in every later
                                        // assignment.
                                        ctx.InUpsert = true;
                                        i = set; // skip ON, CONFLICT (...), DO, UPDATE, SET
                                        break;
                                    }
                                }
                            }
                        }
                        sb.Append(tok.Text);
                        break;
                    }
                    // EXCLUDED, the '.' and the column must be directly adjacent; with whitespace
                    // around the dot the text is emitted unchanged. Example: excluded.qty becomes
                    // VALUES(qty), and excluded."qty" becomes VALUES(`qty`).
                    if (upper == "EXCLUDED" && ctx.InUpsert &&
                        i + 2 < nodes.Count && nodes[i + 1] is TokNode { Tok.Kind: TK.Punct } dot &&
                        dot.Tok.Text == "." &&
                        nodes[i + 2] is TokNode { Tok.Kind: TK.Word or TK.QIdent } col)
                    {
                        sb.Append("VALUES(").Append(QuoteIdent(col.Tok)).Append(')');
                        i += 2;
                        break;
                    }
                    if (upper == "COLLATE")
                    {
                        int name = NextSig(nodes, i + 1);
                        if (name >= 0 && nodes[name] is TokNode { Tok.Kind: TK.Word } collName)
                        {
                            var cl = collName.Tok.Text.ToUpperInvariant();
                            // Example: "name collate nocase = ?" becomes "name = ?". The space
                            // before COLLATE is trimmed from the output, and the space after the
                            // collation name comes from the next node.
                            if (cl == "NOCASE" || cl == "RTRIM")
                            {
                                // drop this collation; previous operand already emitted
                                TrimTrailingSpace(sb);
                                i = name;
                                break;
                            }
                            if (cl == "BINARY")
                            {
                                // SQLite's binary collation is byte-exact
                                sb.Append("COLLATE utf8mb4_bin");
                                i = name;
                                break;
                            }
                        }
                        sb.Append(tok.Text);
                        break;
                    }
                    if (upper == "LIMIT")
                    {
                        // SQLite: LIMIT -1 (= unlimited); MySQL requires unsigned non-negative
                        int n = NextSig(nodes, i + 1);
                        // Matches only a "-" immediately followed by the number 1, with no
                        // whitespace between them. Example: "LIMIT -1 OFFSET 5" becomes "LIMIT
                        // 18446744073709551615 OFFSET 5".
                        if (n >= 0 && n + 1 < nodes.Count &&
                            nodes[n] is TokNode { Tok.Kind: TK.Punct } neg && neg.Tok.Text == "-" &&
                            nodes[n + 1] is TokNode { Tok.Kind: TK.Num } num && num.Tok.Text == "1")
                        {
                            sb.Append("LIMIT 18446744073709551615");
                            i = n + 1;
                            break;
                        }
                        sb.Append(tok.Text);
                        break;
                    }
                    // generic: handle function-name functions that are MySQL-specific.
                    var nextIdx = NextSig(nodes, i + 1);
                    if (nextIdx >= 0 && nodes[nextIdx] is GroupNode callGroup && !PrecededByDot(nodes, i) &&
                        TryTranslateFunction(upper, callGroup, ctx, out var fnReplacement))
                    {
                        sb.Append(fnReplacement);
                        // The replacement already contains the rendered arguments, so the argument
                        // group is skipped as well.
                        i = nextIdx;
                        break;
                    }
                    sb.Append(tok.Text);
                    break;
                }
                default:
                    sb.Append(tok.Text);
                    break;
            }
        }
    }

    /// <summary>
    /// Either builds a full MySQL replacement for the call and returns true, or returns false so
    /// Emit outputs the name and then the group as usual, in which case the arguments are still
    /// translated recursively. Names arrive upper-cased.
    /// </summary>
    private static bool TryTranslateFunction(string name, GroupNode call, Ctx ctx, out string result)
    {
        result = "";
        switch (name)
        {
            case "LAST_INSERT_ROWID":
                result = "LAST_INSERT_ID()";
                return true;
            case "CHANGES":
                result = "ROW_COUNT()";
                return true;
            case "RANDOM":
                result = "FLOOR(RAND() * 9223372036854775807)";
                return true;
            case "LENGTH":
                // Arguments are rendered through Emit, so calls nested inside them are translated
                // too.
                result = "CHAR_LENGTH(" + Render(call.Children, ctx) + ")";
                return true;
            case "IIF":
                // IIF and IF take the same three arguments in the same order, so only the name
                // changes.
                result = "IF(" + Render(call.Children, ctx) + ")";
                return true;
            case "SUBSTR":
            case "IFNULL":
            case "SUBSTRING":
            case "INSTR":
                return false; // semantically compatible between engines
            case "MAX":
            case "MIN":
            {
                // Two-or-more-argument forms are scalar GREATEST/LEAST in MySQL;
                // single-argument forms are already aggregates, so leave them alone.
                var args = SplitArgs(call.Children);
                // SplitArgs counts top-level commas only, so max(a, f(b, c)) has two arguments and
                // becomes GREATEST(a, f(b, c)).
                if (args.Count < 2) return false;
                result = (name == "MAX" ? "GREATEST(" : "LEAST(") +
                         string.Join(", ", args.Select(a => Render(a, ctx).Trim())) + ")";
                return true;
            }
            case "GROUP_CONCAT":
            {
                var args = SplitArgs(call.Children);
                // Example: group_concat(name, ', ') becomes GROUP_CONCAT(name SEPARATOR ', '). The
                // one-argument form is left as is.
                if (args.Count != 2) return false;
                result = "GROUP_CONCAT(" + Render(args[0], ctx).Trim() +
                         " SEPARATOR " + Render(args[1], ctx).Trim() + ")";
                return true;
            }
            case "CAST":
                // SQLite type names are not valid MySQL cast targets; map them.
                result = "CAST(" + TranslateCastBody(call.Children, ctx) + ")";
                return true;
            case "JULIANDAY":
            case "UNIXEPOCH":
            case "DATE":
            case "TIME":
            case "DATETIME":
            {
                var args = SplitArgs(call.Children);
                // Bare "DATE" / "DATETIME" / "TIME" / "JULIANDAY" with no literal
                // time value (e.g. SELECT DATETIME()) mean "now", which SQLite's
                // own functions accept.  MySQL has no such bare function, so we
                // promote it to a 'now' argument before rendering.
                if (args.Count == 0 || args.All(a => NextSig(a, 0) < 0))
                {
                    args = new List<List<Node>> { new() { new TokNode(new Tok(TK.Str, "'now'")) } };
                }
                // Example: datetime('now', '-7 days') gives the value DATE_ADD(UTC_TIMESTAMP(),
                // INTERVAL -7 DAY), and the result is DATE_FORMAT(DATE_ADD(UTC_TIMESTAMP(),
                // INTERVAL -7 DAY), '%Y-%m-%d %H:%i:%s').
                var value = TimeExpression(args, 0, ctx);
                result = name switch
                {
                    "DATE" => "DATE_FORMAT(" + value + ", '%Y-%m-%d')",
                    "DATETIME" => "DATE_FORMAT(" + value + ", '%Y-%m-%d %H:%i:%s')",
                    "TIME" => "DATE_FORMAT(" + value + ", '%H:%i:%s')",
                    "UNIXEPOCH" => "UNIX_TIMESTAMP(CONVERT_TZ(" + value + ", '+00:00', @@session.time_zone))",
                    _ => "(UNIX_TIMESTAMP(CONVERT_TZ(" + value + ", '+00:00', @@session.time_zone)) / 86400.0 + 2440587.5)",
                };
                return true;
            }
            case "STRFTIME":
            {
                var args = SplitArgs(call.Children);
                // strftime() with no arguments is emitted unchanged.
                if (args.Count == 0) return false;
                // Null when the format is not a single string literal, for example a column or a
                // parameter.
                var fmt = LiteralString(args[0]);
                var defaultMod = new List<Node> { new TokNode(new Tok(TK.Str, "'now'")) };
                // A missing time value defaults to 'now', so strftime('%Y') formats the current
                // UTC time.
                if (args.Count == 1) args.Add(defaultMod);
                var value = TimeExpression(args, 1, ctx);

                if (fmt is null)
                {
                    // A non-literal format is passed through without its specifiers being
                    // converted.
                    result = $"DATE_FORMAT({value}, {Render(args[0], ctx).Trim()})";
                    return true;
                }
                // Only the exact format "%s" becomes a numeric epoch. A format that merely
                // contains %s goes through DATE_FORMAT, where %s means seconds.
                if (fmt == "%s")
                {
                    result = $"UNIX_TIMESTAMP(CONVERT_TZ({value}, '+00:00', @@session.time_zone))";
                    return true;
                }

                // Example: strftime('%H:%M', t) becomes DATE_FORMAT(t, '%H:%i').
                result = $"DATE_FORMAT({value}, {SqlString(ConvertStrftimeFormat(fmt!))})";
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Builds the base expression from args[valueIndex], then wraps it once for each later
    /// argument. Modifiers therefore apply left to right, with the first one innermost.
    /// </summary>
    private static string TimeExpression(List<List<Node>> args, int valueIndex, Ctx ctx)
    {
        // SELECT strftime('...', 'now') / '2024-01-02' / TIMESTAMP, modifiers
        string? literal = LiteralString(args[valueIndex]);
        string t;
        // 'now', in any case and with surrounding spaces, maps to UTC_TIMESTAMP(). Any other
        // value, literal or not, is rendered as written.
        if (literal != null && literal.Trim().Equals("now", StringComparison.OrdinalIgnoreCase))
        {
            t = "UTC_TIMESTAMP()";
        }
        else
        {
            t = Render(args[valueIndex], ctx).Trim();
        }

        for (int i = valueIndex + 1; i < args.Count; i++)
        {
            var mod = LiteralString(args[i]);
            // Non-literal modifiers are skipped rather than causing a failure.
            if (mod is null) continue;
            var m = mod.Trim().ToLowerInvariant();
            t = ApplyModifier(t, m);
        }
        return t;
    }

    /// <summary>
    /// Returns expr wrapped for one lower-cased modifier; an unknown modifier returns expr
    /// unchanged.
    /// </summary>
    private static string ApplyModifier(string expr, string mod)
    {
        switch (mod)
        {
            case "localtime":
                return $"CONVERT_TZ({expr}, '+00:00', @@session.time_zone)";
            case "utc":
                return $"CONVERT_TZ({expr}, @@session.time_zone, '+00:00')";
            case "start of day":
                return $"DATE_FORMAT({expr}, '%Y-%m-%d 00:00:00')";
            case "start of month":
                return $"DATE_FORMAT({expr}, '%Y-%m-01 00:00:00')";
            case "start of year":
                return $"DATE_FORMAT({expr}, '%Y-01-01 00:00:00')";
            case "unixepoch":
                // argument is an integer epoch; convert it to a UTC timestamp value.
                return $"CONVERT_TZ(FROM_UNIXTIME({expr}), @@session.time_zone, '+00:00')";
            default:
                {
                    var match = OffsetModifier.Match(mod);
                    if (!match.Success) return expr;
                    double n = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    var unit = match.Groups[2].Value.ToUpperInvariant();
                    // Fractional amounts become a whole number of seconds: "+1.5 hours" gives 1.5
                    // * 3600 = 5400, so DATE_ADD(x, INTERVAL 5400 SECOND). Math.Round rounds
                    // halves to even, so 2.5 seconds becomes 2.
                    if (n != Math.Floor(n))
                    {
                        double seconds = unit switch { "MINUTE" => n * 60, "HOUR" => n * 3600, "DAY" => n * 86400, _ => n };
                        return $"DATE_ADD({expr}, INTERVAL {Math.Round(seconds).ToString(CultureInfo.InvariantCulture)} SECOND)";
                    }
                    // Whole amounts keep their unit; for example, "+2 months" gives DATE_ADD(x,
                    // INTERVAL 2 MONTH).
                    return $"DATE_ADD({expr}, INTERVAL {((long)n).ToString(CultureInfo.InvariantCulture)} {unit})";
                }
        }
    }

    /// <summary>Convert SQLite strftime specifiers to MySQL DATE_FORMAT ones.</summary>
    private static string ConvertStrftimeFormat(string fmt)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < fmt.Length; i++)
        {
            char c = fmt[i];
            // A '%' that is the last character is copied literally, since no specifier follows it.
            if (c != '%' || i + 1 >= fmt.Length) { sb.Append(c); continue; }
            char d = fmt[++i];
            // Example: "%Y-%m-%dT%H:%M:%S" becomes "%Y-%m-%dT%H:%i:%s". Only specifier letters
            // change; literal characters such as '-', 'T' and ':' are copied as they are.
            sb.Append(d switch
            {
                'd' => "%d",
                'e' => "%e",
                'f' => "%s.%f",  // SS.mmmmmm  ->  MySQL: DATE_FORMAT yields seconds, then .%f adds fraction
                'H' => "%H",
                'I' => "%h",
                'j' => "%j",
                'k' => "%k",
                'l' => "%l",
                'm' => "%m",
                'M' => "%i",
                'p' => "%p",
                'P' => "%p",
                'S' => "%s",
                'w' => "%w",
                'W' => "%u",
                'Y' => "%Y",
                'F' => "%Y-%m-%d",
                'T' => "%H:%i:%s",
                'R' => "%H:%i",
                _ when d == '%' => "%%",
                _ => "%" + d, // unknown specifier: leave unchanged
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splits the CAST body at its last top-level AS. An AS inside nested parentheses belongs to a
    /// GroupNode and never matches. With no AS at all, the body is rendered unchanged.
    /// </summary>
    private static string TranslateCastBody(List<Node> children, Ctx ctx)
    {
        int asIdx = -1;
        for (int i = children.Count - 1; i >= 0; i--)
        {
            if (IsWord(children[i], "AS")) { asIdx = i; break; }
        }
        if (asIdx < 0) return Render(children, ctx);

        var value = Render(children.GetRange(0, asIdx), ctx).TrimEnd();
        var typeNodes = children.GetRange(asIdx + 1, children.Count - asIdx - 1);
        // Rendered with a fresh Ctx, since a type name has no upsert state to inherit.
        var typeSql = Render(typeNodes, new Ctx()).Trim();
        var upper = typeSql.ToUpperInvariant();

        string mapped;
        // The tests run in order on substrings, so "BIGINT" maps to SIGNED, "VARCHAR(20)" to CHAR
        // and "DOUBLE PRECISION" to DOUBLE; an unrecognised type is kept as written. Example:
        // CAST(price AS REAL) becomes CAST(price AS DOUBLE).
        if (upper.Contains("INT")) mapped = "SIGNED";
        else if (upper.Contains("CHAR") || upper.Contains("TEXT") || upper.Contains("CLOB")) mapped = "CHAR";
        else if (upper.Contains("REAL") || upper.Contains("FLOA") || upper.Contains("DOUB")) mapped = "DOUBLE";
        else if (upper.Contains("NUMERIC") || upper.Contains("DECIMAL")) mapped = "DECIMAL(38,10)";
        else if (upper.Contains("BLOB")) mapped = "BINARY";
        else mapped = typeSql;

        return value + " AS " + mapped;
    }

    /// <summary>
    /// Renders a node list into a standalone string with a child Ctx that keeps only InUpsert, so
    /// INSERT tracking inside an argument never reaches the caller's statement.
    /// </summary>
    private static string Render(List<Node> nodes, Ctx parent)
    {
        var sb = new StringBuilder();
        Emit(nodes, new Ctx { InUpsert = parent.InUpsert }, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Splits only at top-level commas, since commas inside nested parentheses live in GroupNodes.
    /// Empty input gives an empty list; "a," gives two lists, the second of them empty.
    /// </summary>
    private static List<List<Node>> SplitArgs(List<Node> children)
    {
        var result = new List<List<Node>>();
        var current = new List<Node>();
        foreach (var node in children)
        {
            if (node is TokNode { Tok.Kind: TK.Comma })
            {
                result.Add(current);
                current = new List<Node>();
                continue;
            }
            current.Add(node);
        }
        if (current.Count > 0 || result.Count > 0) result.Add(current);
        return result;
    }

    /// <summary>
    /// Returns the unquoted content when the argument is a single string literal with only
    /// whitespace or comments around it, and null otherwise. For example, 'it''s' yields it's, and
    /// an argument of only whitespace yields null.
    /// </summary>
    private static string? LiteralString(List<Node> arg)
    {
        string? value = null;
        foreach (var n in arg)
        {
            if (n is not TokNode { Tok: { Kind: TK.Ws or TK.Comment } })
            {
                if (value != null) return null; // expression, not a literal
                if (n is TokNode { Tok.Kind: TK.Str } s)
                {
                    var raw = s.Tok.Text;
                    value = raw[1..^1].Replace("''", "'");
                    continue;
                }
                return null;
            }
        }
        return value;
    }

    /// <summary>
    /// The output counterpart of LiteralString: wraps the value in single quotes, doubles its
    /// quotes, and doubles backslashes for the same reason as the TK.Str case in Emit.
    /// </summary>
    private static string SqlString(string value)
    {
        return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
    }

    /// <summary>
    /// Word tokens are returned bare. Quoted identifiers lose their outer quote characters and are
    /// rewrapped in backticks.
    /// </summary>
    private static string QuoteIdent(Tok tok)
    {
        if (tok.Kind == TK.Word) return tok.Text;
        var inner = tok.Text[1..^1];
        return "`" + inner.Replace("`", "``") + "`";
    }

    private static bool IsWord(Node n, string word) =>
        n is TokNode { Tok.Kind: TK.Word } tok && tok.Tok.Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks back past whitespace and comments to the nearest token and returns true only when that
    /// token is a '.'.
    /// </summary>
    private static bool PrecededByDot(List<Node> nodes, int i)
    {
        for (int j = i - 1; j >= 0; j--)
        {
            if (nodes[j] is TokNode { Tok.Kind: TK.Ws or TK.Comment }) continue;
            return nodes[j] is TokNode { Tok.Kind: TK.Punct } punct && punct.Tok.Text == ".";
        }
        return false;
    }

    /// <summary>
    /// Returns the index of the first node at or after start that is not whitespace or a comment,
    /// or -1 when no such node remains.
    /// </summary>
    private static int NextSig(List<Node> nodes, int start)
    {
        for (int i = start; i < nodes.Count; i++)
        {
            if (nodes[i] is TokNode { Tok.Kind: TK.Ws or TK.Comment }) continue;
            return i;
        }
        return -1;
    }

    /// <summary>
    /// Used when a COLLATE clause is dropped, so the space that preceded it does not remain in the
    /// output.
    /// </summary>
    private static void TrimTrailingSpace(StringBuilder sb)
    {
        while (sb.Length > 0 && char.IsWhiteSpace(sb[^1])) sb.Length--;
    }

    // ------------------------------------------------------------------
    // Tokenizer / tree builder
    // ------------------------------------------------------------------

    private enum TK
    {
        /// <summary>
        /// LParen and RParen never reach Emit: BuildTree turns each '(' into a GroupNode and
        /// consumes each ')' as the end of a group.
        /// </summary>
        Ws, Comment, Word, Str, QIdent, Num, Param, Punct, LParen, RParen, Comma, Semi
    }

    private sealed record Tok(TK Kind, string Text);

    private abstract class Node { }

    private sealed class TokNode(Tok tok) : Node
    {
        public Tok Tok { get; } = tok;
    }

    private sealed class GroupNode(List<Node> children) : Node
    {
        public List<Node> Children { get; } = children;
    }

    /// <summary>
    /// Emit state for one nesting level. InsertPos stays -1 until an INSERT is emitted at this
    /// level; after that it is an offset into the shared StringBuilder.
    /// </summary>
    private sealed class Ctx
    {
        public bool InUpsert;
        public bool InsertHasIgnore;
        public int InsertPos = -1;
    }

    /// <summary>
    /// Recursive descent over parentheses. It collects nodes from start until a ')' or the end of
    /// input and sets end to that ')' index or to tokens.Count, so an unclosed '(' runs to the end
    /// of the input.
    /// </summary>
    private static List<Node> BuildTree(List<Tok> tokens, int start, out int end)
    {
        var result = new List<Node>();
        int i = start;
        while (i < tokens.Count)
        {
            var tok = tokens[i];
            if (tok.Kind == TK.LParen)
            {
                var children = BuildTree(tokens, i + 1, out int closing);
                result.Add(new GroupNode(children));
                // Resumes right after the child group's closing ')'.
                i = closing + 1;
                continue;
            }
            if (tok.Kind == TK.RParen)
            {
                end = i;
                return result;
            }
            result.Add(new TokNode(tok));
            i++;
        }
        end = tokens.Count;
        return result;
    }

    /// <summary>
    /// A single forward pass that puts every input character into some token, so whitespace and
    /// comments survive into the output.
    /// </summary>
    private static List<Tok> Tokenize(string sql)
    {
        var tokens = new List<Tok>();
        int i = 0;
        int n = sql.Length;

        while (i < n)
        {
            char c = sql[i];
            int start = i;

            if (char.IsWhiteSpace(c))
            {
                while (i < n && char.IsWhiteSpace(sql[i])) i++;
                tokens.Add(new Tok(TK.Ws, sql[start..i]));
                continue;
            }

            // The comment stops before the newline, which then becomes a Ws token.
            if (c == '-' && i + 1 < n && sql[i + 1] == '-')
            {
                while (i < n && sql[i] != '\n') i++;
                tokens.Add(new Tok(TK.Comment, sql[start..i]));
                continue;
            }

            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unterminated block comment swallows the rest of the input.
                i = close < 0 ? n : close + 2;
                tokens.Add(new Tok(TK.Comment, sql[start..i]));
                continue;
            }

            if (c == '\'')
            {
                i++;
                while (i < n)
                {
                    if (sql[i] == '\'')
                    {
                        // A doubled quote is an escaped quote inside the literal. An unterminated
                        // literal runs to the end of the input.
                        if (i + 1 < n && sql[i + 1] == '\'') { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                tokens.Add(new Tok(TK.Str, sql[start..i]));
                continue;
            }

            // Double-quoted, bracketed and backtick identifiers are all normalised to backtick
            // form: "a""b" becomes `a"b` and [order] becomes `order`. A doubled ']' is not treated
            // as an escape.
            if (c == '"' || c == '`' || c == '[')
            {
                char close = c == '[' ? ']' : c;
                i++;
                while (i < n)
                {
                    if (sql[i] == close)
                    {
                        if (close != ']' && i + 1 < n && sql[i + 1] == close) { i += 2; continue; }
                        i++;
                        break;
                    }
                    i++;
                }
                string raw = sql[start..i];
                string inner = raw.Length >= 2 ? raw[1..^1] : raw;
                if (c != '`')
                {
                    inner = close == '"' ? inner.Replace("\"\"", "\"") : inner;
                }
                tokens.Add(new Tok(TK.QIdent, c == '`' ? raw : '`' + inner.Replace("`", "``") + '`'));
                continue;
            }

            // A leading dot counts as a number only when a digit follows, so ".5" is a number
            // while the dot in "t.col" stays punctuation.
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < n && Uri.IsHexDigit(sql[i])) i++;
                    tokens.Add(new Tok(TK.Num, sql[start..i]));
                    continue;
                }
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E'))
                {
                    int back = i;
                    i++;
                    if (i < n && (sql[i] == '+' || sql[i] == '-')) i++;
                    // The exponent is taken only when digits follow it. Otherwise i backs up, so
                    // "1e" becomes the number 1 followed by the word e.
                    if (i < n && char.IsDigit(sql[i])) { while (i < n && char.IsDigit(sql[i])) i++; }
                    else i = back;
                }
                tokens.Add(new Tok(TK.Num, sql[start..i]));
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                // '$' is allowed inside a word but never as its first character.
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$'))
                    i++;
                tokens.Add(new Tok(TK.Word, sql[start..i]));
                continue;
            }

            // Named parameters such as @id, :id and $id are kept whole; a bare '?' falls through
            // to single-character punctuation.
            if ((c == '@' || c == ':' || c == '$') && i + 1 < n && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_'))
            {
                i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                tokens.Add(new Tok(TK.Param, sql[start..i]));
                continue;
            }

            if (c == '(') { tokens.Add(new Tok(TK.LParen, "(")); i++; continue; }
            if (c == ')') { tokens.Add(new Tok(TK.RParen, ")")); i++; continue; }
            if (c == ',') { tokens.Add(new Tok(TK.Comma, ",")); i++; continue; }
            if (c == ';') { tokens.Add(new Tok(TK.Semi, ";")); i++; continue; }

            if (i + 1 < n)
            {
                var two = sql.Substring(i, 2);
                // Two-character operators are kept as one token, so '==' reaches Emit intact and
                // can be rewritten to '='.
                if (two is "<=" or ">=" or "<>" or "!=" or "==" or "||" or ">>" or "<<")
                {
                    tokens.Add(new Tok(TK.Punct, two));
                    i += 2;
                    continue;
                }
            }
            tokens.Add(new Tok(TK.Punct, c.ToString()));
            i++;
        }
        return tokens;
    }
}
