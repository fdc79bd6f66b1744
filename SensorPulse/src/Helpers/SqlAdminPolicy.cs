/*
 * Decides whether a SQL Admin statement may run, and what kind of statement it is, from a token
 * list rather than the raw text. Tokenize splits the text into words, quoted tokens and single
 * symbols and counts statements. Check, reached through TryValidate, reads the first token as the
 * verb and applies that verb's rule. IsReadQuery and AcceptsRowLimit classify a statement from the
 * same tokens, and a refusal comes back as a SqlAdminViolation that FormatViolationMessage turns
 * into localized text. Each call tokenizes its input afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SensorPulse.Helpers
{
    /// <summary>Why SQL Admin refused a statement; the names match the SqlAdmin.Policy.* texts.</summary>
    internal enum SqlAdminViolationKind
    {
        Forbidden,
        WritePragma,
        WithUnsupported,
        Union,
        ProtectedTable,
        Unsupported
    }

    internal sealed class SqlAdminViolation
    {
        public SqlAdminViolation(SqlAdminViolationKind kind, string keyword = null)
        {
            Kind = kind;
            Keyword = keyword;
        }

        public SqlAdminViolationKind Kind { get; }

        /// <summary>The refused command word, shown by the Forbidden text.</summary>
        public string Keyword { get; }
    }

    /// <summary>
    /// What SQL Admin may run: read queries (SELECT, WITH … SELECT, VALUES, EXPLAIN, read-only
    /// PRAGMA) plus INSERT, UPDATE and TRUNCATE outside the protected tables, one statement at a
    /// time. Comments and string literals are skipped when the keywords are matched; a statement
    /// that is only the "all sensor readings" marker comment passes.
    /// </summary>
    internal static class SqlAdminPolicy
    {
        /// <summary>
        /// Verbs refused with a named Forbidden message; a verb found neither here nor in Check's
        /// switch gets the generic Unsupported kind. Only the first token is looked up, so these
        /// words may still appear later in an allowed statement, such as END closing a CASE.
        /// </summary>
        private static readonly HashSet<string> ForbiddenVerbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DROP", "ALTER", "CREATE", "ATTACH", "DETACH", "VACUUM", "REINDEX", "ANALYZE", "BEGIN", "COMMIT",
            "END", "ROLLBACK", "SAVEPOINT", "RELEASE", "REPLACE", "DELETE"
        };

        public static bool TryValidate(string sql, out SqlAdminViolation violation)
        {
            violation = Check(sql);
            return violation == null;
        }

        /// <summary>
        /// The key is built from the enum name, e.g. ProtectedTable gives
        /// "SqlAdmin.Policy.ProtectedTable"; a null violation falls back to the Unsupported text,
        /// and a missing keyword is passed as an empty string.
        /// </summary>
        public static string FormatViolationMessage(SqlAdminViolation violation)
        {
            var kind = violation?.Kind ?? SqlAdminViolationKind.Unsupported;
            return Loc.Format("SqlAdmin.Policy." + kind, violation?.Keyword ?? string.Empty);
        }

        /// <summary>True for statements that return rows: SELECT, WITH … SELECT, VALUES, EXPLAIN, PRAGMA.</summary>
        public static bool IsReadQuery(string sql)
        {
            // Only the tokens are used here; the statement count is discarded, so a text holding
            // several statements is judged by its first one.
            var tokens = Tokenize(sql, out _);
            if (tokens.Count == 0)
                return false;

            switch (tokens[0].Upper)
            {
                case "SELECT":
                case "VALUES":
                case "EXPLAIN":
                case "PRAGMA":
                    return true;
                case "WITH":
                    // A WITH is a read only when its main statement, found outside the CTE
                    // parentheses, is SELECT or VALUES.
                    return IsSelectVerb(MainVerbAfterWith(tokens));
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when a LIMIT clause can be appended: a SELECT (also after WITH or EXPLAIN). PRAGMA and
        /// VALUES take none.
        /// </summary>
        public static bool AcceptsRowLimit(string sql)
        {
            var tokens = Tokenize(sql, out _);
            // EXPLAIN, QUERY and PLAN are removed wherever they appear, so "EXPLAIN QUERY PLAN
            // SELECT …" is judged by the SELECT behind them.
            tokens.RemoveAll(t => t.Upper == "EXPLAIN" || t.Upper == "QUERY" || t.Upper == "PLAN");
            if (tokens.Count == 0)
                return false;

            return tokens[0].Upper == "SELECT" || (tokens[0].Upper == "WITH" && MainVerbAfterWith(tokens) == "SELECT");
        }

        private static SqlAdminViolation Check(string sql)
        {
            var tokens = Tokenize(sql, out var statements);
            // Any second non-empty statement is refused. "SELECT 1;" and "SELECT 1; -- note" both
            // count as one, because neither a trailing semicolon nor a comment opens a statement.
            if (statements > 1)
                return new SqlAdminViolation(SqlAdminViolationKind.Unsupported);

            if (tokens.Count == 0)
            {
                // No tokens means the text held only whitespace, comments or semicolons; it passes
                // only when HardwareReadingTables.TryParseAllSensorReadingsAdminQuery accepts the
                // raw text.
                return HardwareReadingTables.TryParseAllSensorReadingsAdminQuery(sql, out _)
                    ? null
                    : new SqlAdminViolation(SqlAdminViolationKind.Unsupported);
            }

            // UNION is refused anywhere in the statement. A quoted name spelled UNION does not
            // match, because quoted tokens have an empty Upper.
            if (tokens.Any(t => t.Upper == "UNION"))
                return new SqlAdminViolation(SqlAdminViolationKind.Union);

            var verb = tokens[0].Upper;
            switch (verb)
            {
                case "SELECT":
                case "VALUES":
                case "EXPLAIN":
                    return null;
                case "WITH":
                    // Example: "WITH a AS (SELECT 1) INSERT INTO t SELECT * FROM a" yields INSERT
                    // and is refused; a WITH with no recognised main verb yields null and is
                    // refused as well.
                    return IsSelectVerb(MainVerbAfterWith(tokens))
                        ? null
                        : new SqlAdminViolation(SqlAdminViolationKind.WithUnsupported);
                case "PRAGMA":
                    return tokens.Any(t => t.Text == "=")
                        ? new SqlAdminViolation(SqlAdminViolationKind.WritePragma)
                        : null;
                case "INSERT":
                case "UPDATE":
                case "TRUNCATE":
                    var target = FindTargetTable(tokens);
                    if (target == null)
                        return new SqlAdminViolation(SqlAdminViolationKind.Unsupported);
                    return IsProtectedTable(target)
                        ? new SqlAdminViolation(SqlAdminViolationKind.ProtectedTable)
                        : null;
            }

            return ForbiddenVerbs.Contains(verb)
                ? new SqlAdminViolation(SqlAdminViolationKind.Forbidden, verb)
                : new SqlAdminViolation(SqlAdminViolationKind.Unsupported);
        }

        private static bool IsSelectVerb(string verb) => verb == "SELECT" || verb == "VALUES";

        /// <summary>The first statement verb outside the parentheses of the common table expressions.</summary>
        private static string MainVerbAfterWith(List<Token> tokens)
        {
            // Depth counts open parentheses so that verbs inside the CTE bodies are skipped; index
            // 0 is the WITH itself and is not scanned.
            var depth = 0;
            for (var i = 1; i < tokens.Count; i++)
            {
                var text = tokens[i].Text;
                if (text == "(")
                    depth++;
                else if (text == ")")
                    depth--;
                else if (depth == 0)
                {
                    switch (tokens[i].Upper)
                    {
                        case "SELECT":
                        case "VALUES":
                        case "INSERT":
                        case "UPDATE":
                        case "DELETE":
                        case "REPLACE":
                            return tokens[i].Upper;
                    }
                }
            }

            return null;
        }

        /// <summary>INSERT … INTO t, UPDATE [OR x] t, TRUNCATE [TABLE] t; a schema prefix is skipped.</summary>
        private static string FindTargetTable(List<Token> tokens)
        {
            int index;
            switch (tokens[0].Upper)
            {
                case "INSERT":
                    // Without INTO, FindIndex gives -1, so the index becomes 0 and the range check
                    // below returns null.
                    index = tokens.FindIndex(t => t.Upper == "INTO") + 1;
                    break;
                case "UPDATE":
                    // In "UPDATE OR IGNORE t" the table is the fourth token, index 3; in other
                    // UPDATE forms it is the second.
                    index = tokens.Count > 2 && tokens[1].Upper == "OR" ? 3 : 1;
                    break;
                default:
                    index = tokens.Count > 1 && tokens[1].Upper == "TABLE" ? 2 : 1;
                    break;
            }

            if (index <= 0 || index >= tokens.Count)
                return null;
            // A schema prefix such as main.t tokenizes as main, ".", t; the index + 2 test keeps
            // the jump inside the list.
            if (index + 2 < tokens.Count && tokens[index + 1].Text == ".")
                index += 2;

            var name = tokens[index];
            return name.Quoted || char.IsLetter(name.Text[0]) || name.Text[0] == '_' ? name.Text : null;
        }

        private static bool IsProtectedTable(string table)
        {
            // Protected are the settings table, any name containing license, the alert full-text
            // tables by prefix and SQLite's sqlite_ tables, all compared ignoring case.
            return string.Equals(table, HardwareReadingTables.Settings, StringComparison.OrdinalIgnoreCase)
                || table.IndexOf("license", StringComparison.OrdinalIgnoreCase) >= 0
                || table.StartsWith(HardwareReadingTables.AlertsFts, StringComparison.OrdinalIgnoreCase)
                || table.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase);
        }

        private sealed class Token
        {
            public Token(string text, bool quoted)
            {
                Text = text;
                Quoted = quoted;
                // Quoted tokens get an empty Upper so that no keyword test can match them, e.g. a
                // column quoted as "SELECT".
                Upper = quoted ? string.Empty : text.ToUpperInvariant();
            }

            public string Text { get; }
            public bool Quoted { get; }

            /// <summary>The word in capitals for keyword tests; empty for quoted names and literals.</summary>
            public string Upper { get; }
        }

        /// <summary>
        /// Splits the text into words, quoted names and single symbols, skipping comments; string
        /// literals become one quoted token. Counts the non-empty statements between semicolons.
        /// </summary>
        private static List<Token> Tokenize(string sql, out int statements)
        {
            var tokens = new List<Token>();
            statements = 0;
            var statementOpen = false;
            var text = sql ?? string.Empty;
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                // A -- comment runs to the end of its line; on the last line it runs to the end of
                // the text.
                if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    var end = text.IndexOf('\n', i);
                    i = end < 0 ? text.Length : end + 1;
                    continue;
                }

                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 2;
                    continue;
                }

                if (c == ';')
                {
                    statementOpen = false;
                    i++;
                    continue;
                }

                // The first real character after the start of the text or a semicolon opens a
                // statement. Comments and whitespace are skipped before this point, so they never
                // count.
                if (!statementOpen)
                {
                    statementOpen = true;
                    statements++;
                }

                // Single, double and back quotes close with the same character and a bracket
                // closes with ']'; '\0' means the character starts no quoted token.
                var close = c == '\'' || c == '"' || c == '`' ? c : c == '[' ? ']' : '\0';
                if (close != '\0')
                {
                    i++;
                    var value = new System.Text.StringBuilder();
                    while (i < text.Length)
                    {
                        if (text[i] == close)
                        {
                            // A doubled closing quote is an escaped quote inside the token, e.g.
                            // 'it''s'; brackets have no such escape.
                            if (close != ']' && i + 1 < text.Length && text[i + 1] == close)
                            {
                                value.Append(close);
                                i += 2;
                                continue;
                            }

                            break;
                        }

                        value.Append(text[i++]);
                    }

                    i++;
                    // String literals keep no content, only the text '' marked as quoted, so words
                    // inside them are never seen; quoted names keep their inner text.
                    tokens.Add(new Token(c == '\'' ? "''" : value.ToString(), quoted: true));
                    continue;
                }

                // Words also take digits and $, so 12 is a single word token, while 1.5 becomes 1,
                // "." and 5.
                if (char.IsLetterOrDigit(c) || c == '_' || c == '$')
                {
                    var start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '$'))
                        i++;
                    tokens.Add(new Token(text.Substring(start, i - start), quoted: false));
                    continue;
                }

                tokens.Add(new Token(c.ToString(), quoted: false));
                i++;
            }

            return tokens;
        }
    }
}
