/*
 * Colours SQL text for display. Tokenize runs one regex over the text and sorts each match into
 * keyword, value, plain text or line break, splitting any match that spans lines. Apply then
 * replaces the inline collection's contents with one coloured Run per token and a LineBreak for
 * each break.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Colours SQL text as runs: keywords, literal values (quoted strings and numbers) and the
    /// rest. Line breaks become LineBreak elements so the lines match the editor's.
    /// </summary>
    internal static class SqlSyntaxHighlighter
    {
        /// <summary>
        /// Looked up ignoring case, and only for word matches, so quoted words are never keywords;
        /// aggregate names such as COUNT are coloured like keywords.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "LIKE", "GLOB", "BETWEEN",
            "EXISTS", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "CROSS", "FULL", "USING",
            "ORDER", "BY", "GROUP", "HAVING", "LIMIT", "OFFSET", "ASC", "DESC", "DISTINCT", "ALL",
            "UNION", "INTERSECT", "EXCEPT", "WITH", "RECURSIVE", "VALUES", "INSERT", "INTO", "UPDATE",
            "SET", "DELETE", "TRUNCATE", "TABLE", "VIEW", "INDEX", "TRIGGER", "CREATE", "DROP", "ALTER",
            "PRAGMA", "EXPLAIN", "QUERY", "PLAN", "CASE", "WHEN", "THEN", "ELSE", "END", "CAST",
            "COUNT", "SUM", "AVG", "MIN", "MAX", "UNIQUE", "PRIMARY", "KEY", "DEFAULT", "BEGIN",
            "IF", "BEFORE", "AFTER", "FOR", "EACH", "ROW", "COLLATE", "ESCAPE"
        };

        // Comments, string literals, quoted identifiers, numbers, words, line breaks, anything else.
        private static readonly Regex Tokens = new Regex(
            @"(?<comment>--[^\r\n]*|/\*.*?(\*/|$))|(?<value>'(?:[^']|'')*'?|\b\d+(\.\d+)?\b)|(?<ident>""(?:[^""]|"""")*""?|\[[^\]\r\n]*\]?)|(?<word>[A-Za-z_][A-Za-z0-9_]*)|(?<newline>\r\n|\r|\n)|(?<other>.)",
            RegexOptions.Singleline | RegexOptions.Compiled);

        public static void Apply(InlineCollection inlines, string text, Brush keywordBrush, Brush valueBrush, Brush textBrush)
        {
            if (inlines == null)
                return;

            // Cleared first, so each call replaces the earlier colouring instead of adding to it.
            inlines.Clear();
            foreach (var token in Tokenize(text ?? string.Empty))
            {
                switch (token.Kind)
                {
                    case SqlTokenKind.Keyword:
                        inlines.Add(new Run(token.Text) { Foreground = keywordBrush });
                        break;
                    case SqlTokenKind.Value:
                        inlines.Add(new Run(token.Text) { Foreground = valueBrush });
                        break;
                    case SqlTokenKind.NewLine:
                        inlines.Add(new LineBreak());
                        break;
                    default:
                        inlines.Add(new Run(token.Text) { Foreground = textBrush });
                        break;
                }
            }
        }

        /// <summary>
        /// Splits the text into tokens; neighbouring plain text is merged into one token, and
        /// each line break (a comment or literal spanning lines included) is its own token.
        /// </summary>
        internal static List<SqlToken> Tokenize(string text)
        {
            var tokens = new List<SqlToken>();
            foreach (Match match in Tokens.Matches(text ?? string.Empty))
            {
                SqlTokenKind kind;
                // The regex tries comments before literals at each position, so a -- inside a
                // quoted string stays part of the value. Comments and quoted identifiers fall
                // through to Text and are coloured as plain text, while numbers count as values.
                if (match.Groups["value"].Success)
                    kind = SqlTokenKind.Value;
                else if (match.Groups["word"].Success && Keywords.Contains(match.Value))
                    kind = SqlTokenKind.Keyword;
                else if (match.Groups["newline"].Success)
                {
                    // Line-break tokens carry no text; Apply turns each one into a LineBreak
                    // element.
                    tokens.Add(new SqlToken(SqlTokenKind.NewLine, string.Empty));
                    continue;
                }
                else
                    kind = SqlTokenKind.Text;

                // A comment or literal that spans lines is cut at each break with a NewLine token
                // between the pieces, e.g. a two-line block comment gives Text, NewLine, Text.
                var lines = Regex.Split(match.Value, @"\r\n|\r|\n");
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                        tokens.Add(new SqlToken(SqlTokenKind.NewLine, string.Empty));
                    // Empty pieces come from a match that starts or ends with a break; such a
                    // piece adds only its NewLine.
                    if (lines[i].Length == 0)
                        continue;

                    var last = tokens.Count > 0 ? tokens[tokens.Count - 1] : null;
                    // Adjacent plain text is merged, so "a, b" becomes one Text token instead of
                    // four; keywords and values are never merged.
                    if (kind == SqlTokenKind.Text && last != null && last.Kind == SqlTokenKind.Text)
                        last.Text += lines[i];
                    else
                        tokens.Add(new SqlToken(kind, lines[i]));
                }
            }

            return tokens;
        }

        internal enum SqlTokenKind
        {
            Text,
            Keyword,
            Value,
            NewLine
        }

        internal sealed class SqlToken
        {
            public SqlToken(SqlTokenKind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public SqlTokenKind Kind { get; }
            /// <summary>
            /// Settable only so that Tokenize can append to the last Text token.
            /// </summary>
            public string Text { get; set; }
        }
    }
}
