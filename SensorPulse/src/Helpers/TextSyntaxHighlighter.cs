/*
 * Picks a syntax mode for an editor document and colours its text as WPF runs. ResolveMode maps
 * Auto to a mode by file extension. Apply asks Classify for one highlight kind per character, then
 * emits a Run whenever the kind changes and a LineBreak at each line end. Classify uses the native
 * JSON highlighter when it succeeds, a markup scanner for XML and HTML, and one code scanner for
 * the other modes, all writing the same kinds array through Mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Documents;
using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>Syntax of an editor document ("Editor.Syntax.*"); Auto follows the file extension.</summary>
    public enum TextSyntaxMode
    {
        Auto,
        PlainText,
        Sql,
        Json,
        Xml,
        CSharp,
        JavaScript,
        Batch,
        PowerShell,
        Ini,
        Log,
        Markdown,
        Html
    }

    /// <summary>
    /// Colours the editor's code-mode overlay: runs that cover the text exactly, line breaks
    /// included, so the overlay lines up with the transparent text box above it.
    /// </summary>
    public static class TextSyntaxHighlighter
    {
        /// <summary>
        /// Looked up ignoring case, so "Query.SQL" resolves to Sql; several extensions share a
        /// mode, e.g. .ts is coloured as JavaScript.
        /// </summary>
        private static readonly Dictionary<string, TextSyntaxMode> Extensions = new Dictionary<string, TextSyntaxMode>(StringComparer.OrdinalIgnoreCase)
        {
            [".sql"] = TextSyntaxMode.Sql,
            [".json"] = TextSyntaxMode.Json,
            [".jsonc"] = TextSyntaxMode.Json,
            [".xml"] = TextSyntaxMode.Xml,
            [".xaml"] = TextSyntaxMode.Xml,
            [".csproj"] = TextSyntaxMode.Xml,
            [".props"] = TextSyntaxMode.Xml,
            [".targets"] = TextSyntaxMode.Xml,
            [".config"] = TextSyntaxMode.Xml,
            [".cs"] = TextSyntaxMode.CSharp,
            [".csx"] = TextSyntaxMode.CSharp,
            [".js"] = TextSyntaxMode.JavaScript,
            [".jsx"] = TextSyntaxMode.JavaScript,
            [".ts"] = TextSyntaxMode.JavaScript,
            [".tsx"] = TextSyntaxMode.JavaScript,
            [".bat"] = TextSyntaxMode.Batch,
            [".cmd"] = TextSyntaxMode.Batch,
            [".ps1"] = TextSyntaxMode.PowerShell,
            [".psm1"] = TextSyntaxMode.PowerShell,
            [".ini"] = TextSyntaxMode.Ini,
            [".cfg"] = TextSyntaxMode.Ini,
            [".conf"] = TextSyntaxMode.Ini,
            [".log"] = TextSyntaxMode.Log,
            [".md"] = TextSyntaxMode.Markdown,
            [".markdown"] = TextSyntaxMode.Markdown,
            [".htm"] = TextSyntaxMode.Html,
            [".html"] = TextSyntaxMode.Html
        };

        private static readonly HashSet<string> SqlKeywords = Words(
            "select from where and or not insert into values update set delete create table view index drop alter add column primary key foreign references join inner left right outer full cross on group by order having limit offset as distinct union all case when then else end null is in like between exists begin commit rollback transaction pragma integer text real blob default unique asc desc count sum avg min max with");

        private static readonly HashSet<string> CSharpKeywords = Words(
            "using namespace class struct interface enum record public private protected internal static readonly const sealed abstract virtual override async await void var new return if else for foreach while do switch case default break continue try catch finally throw true false null this base int long double float decimal bool string object char byte get set value in out ref params is as typeof nameof lock event delegate yield");

        private static readonly HashSet<string> JavaScriptKeywords = Words(
            "var let const function return if else for while do switch case default break continue try catch finally throw new this class extends import export from as async await true false null undefined typeof instanceof in of yield delete void interface type");

        private static readonly HashSet<string> BatchKeywords = Words(
            "echo set if else goto call exit for in do not exist defined errorlevel setlocal endlocal pause shift start cd pushd popd del copy move mkdir rmdir");

        private static readonly HashSet<string> PowerShellKeywords = Words(
            "function param if else elseif foreach for while do switch return break continue try catch finally throw begin process end filter in trap exit");

        private static readonly HashSet<string> LogKeywords = Words(
            "error critical fatal warning warn info information debug trace automation");

        public static TextSyntaxMode ResolveMode(TextSyntaxMode mode, string filePath)
        {
            if (mode != TextSyntaxMode.Auto)
                return mode;

            var extension = string.IsNullOrWhiteSpace(filePath) ? null : Path.GetExtension(filePath);
            // A missing path, or an extension not in the table, gives PlainText, which Classify
            // leaves uncoloured.
            return extension != null && Extensions.TryGetValue(extension, out var resolved) ? resolved : TextSyntaxMode.PlainText;
        }

        public static void Apply(InlineCollection inlines, string text, TextSyntaxMode mode, Brush keyword, Brush value, Brush comment, Brush textBrush)
        {
            if (inlines == null)
                return;

            text ??= string.Empty;
            var kinds = Classify(text, mode);
            // Indexed by kind number: 0 plain text, 1 keyword, 2 and 4 both the value brush, 3
            // comment; Mark stores no other number.
            var brushes = new[] { textBrush, keyword, value, comment, value };
            var start = 0;
            for (var i = 0; i <= text.Length; i++)
            {
                var atEnd = i == text.Length;
                var newline = !atEnd && (text[i] == '\n' || text[i] == '\r');
                // A character of the same kind extends the current run; a change of kind, a line
                // break or the end of the text flushes it.
                if (!atEnd && !newline && kinds[i] == kinds[start])
                    continue;

                // Right after a line break, or for an empty text, i equals start, and no empty Run
                // is added.
                if (i > start)
                    inlines.Add(new Run(text.Substring(start, i - start)) { Foreground = brushes[kinds[start]] });
                if (newline)
                {
                    // "\r\n" is one line break, as in the text box.
                    if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    inlines.Add(new LineBreak());
                    // Break characters never go into a Run, since the next run starts after them;
                    // "ab", CR LF, "cd" yields Run ab, one LineBreak, Run cd.
                    start = i + 1;
                }
                else
                {
                    start = i;
                }
            }
        }

        /// <summary>One kind per character (NativeEditorInterop.Highlight* values).</summary>
        internal static int[] Classify(string text, TextSyntaxMode mode)
        {
            var kinds = new int[text.Length];
            // JSON first tries the native highlighter; when that reports failure, the text falls
            // through to ClassifyCode below with the JSON keyword set.
            if (mode == TextSyntaxMode.Json && NativeEditorInterop.TryHighlightJson(text, out var spans))
            {
                foreach (var span in spans)
                    Mark(kinds, span.Start, span.Length, span.Kind);
                return kinds;
            }

            switch (mode)
            {
                case TextSyntaxMode.Xml:
                case TextSyntaxMode.Html:
                    ClassifyMarkup(text, kinds);
                    break;
                // Plain text and an unresolved Auto leave every kind at 0, so Apply emits one
                // plain run per line.
                case TextSyntaxMode.PlainText:
                case TextSyntaxMode.Auto:
                    break;
                default:
                    ClassifyCode(text, mode, kinds);
                    break;
            }

            return kinds;
        }

        private static void ClassifyCode(string text, TextSyntaxMode mode, int[] kinds)
        {
            // The line-comment marker comes from EditorCommentHelper and is used only when it is
            // non-empty; the other outputs are ignored.
            EditorCommentHelper.TryGetLineComment(mode, out var lineComment, out _, out _);
            var blockComments = mode == TextSyntaxMode.Sql || mode == TextSyntaxMode.CSharp || mode == TextSyntaxMode.JavaScript || mode == TextSyntaxMode.Json;
            var keywords = KeywordsFor(mode);
            // lineStart is true at the start of a line and stays true over leading spaces and
            // tabs, so the line-start rules, such as INI sections or Markdown headings, also apply
            // to indented lines.
            var lineStart = true;
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == '\n')
                {
                    lineStart = true;
                    i++;
                    continue;
                }

                var trimmedStart = lineStart && (c == ' ' || c == '\t');
                // Batch matches its line-comment marker ignoring case, and only at the start of a
                // line; the other modes match it anywhere a token may begin.
                if (!string.IsNullOrEmpty(lineComment) && StartsAt(text, i, lineComment, mode == TextSyntaxMode.Batch)
                    && (mode != TextSyntaxMode.Batch || lineStart))
                {
                    // The comment stops before the '\n', which the next iteration reads to reset
                    // lineStart.
                    i = MarkUntil(kinds, text, i, "\n", NativeEditorInterop.HighlightComment, includeEnd: false);
                }
                else if (mode == TextSyntaxMode.Ini && lineStart && (c == '#' || c == ';'))
                {
                    i = MarkUntil(kinds, text, i, "\n", NativeEditorInterop.HighlightComment, includeEnd: false);
                }
                else if (mode == TextSyntaxMode.Ini && lineStart && c == '[')
                {
                    // An INI section header is coloured as a keyword through its closing ']'.
                    i = MarkUntil(kinds, text, i, "]", NativeEditorInterop.HighlightKeyword, includeEnd: true);
                }
                else if (mode == TextSyntaxMode.Markdown && lineStart && c == '#')
                {
                    i = MarkUntil(kinds, text, i, "\n", NativeEditorInterop.HighlightKeyword, includeEnd: false);
                }
                else if (blockComments && StartsAt(text, i, "/*", false))
                {
                    i = MarkUntil(kinds, text, i, "*/", NativeEditorInterop.HighlightComment, includeEnd: true);
                }
                else if (c == '"' || (c == '\'' && mode != TextSyntaxMode.Batch && mode != TextSyntaxMode.Markdown && mode != TextSyntaxMode.Log))
                {
                    // Apostrophes start strings except in batch, Markdown and log text, where they
                    // are ordinary characters; double quotes always start one.
                    var end = StringEnd(text, i, c);
                    // A JSON string followed by a colon is a key.
                    var kind = mode == TextSyntaxMode.Json && NextNonSpace(text, end) == ':' ? NativeEditorInterop.HighlightKeyword : NativeEditorInterop.HighlightString;
                    // Example: in {"id": 5} the string "id", quotes included, is followed by a
                    // colon and becomes a keyword, while 5 becomes a number.
                    Mark(kinds, i, end - i, kind);
                    i = end;
                }
                else if (char.IsDigit(c) && (i == 0 || !IsWordChar(text[i - 1])))
                {
                    // A number starts at a digit with no word character before it and runs over
                    // letters, digits and dots, so 0x1F and 1.5e3 are one number each, while the 2
                    // in v2 stays part of the word.
                    var end = i;
                    while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '.'))
                        end++;
                    Mark(kinds, i, end - i, NativeEditorInterop.HighlightNumber);
                    i = end;
                }
                else if (IsWordChar(c))
                {
                    // A word after $ in PowerShell is a variable and is marked from the $ on with
                    // the string kind; in INI text a word at the start of a line is the key and is
                    // marked as a keyword.
                    var end = i;
                    while (end < text.Length && IsWordChar(text[end]))
                        end++;
                    var word = text.Substring(i, end - i);
                    if (keywords != null && keywords.Contains(word))
                        Mark(kinds, i, end - i, NativeEditorInterop.HighlightKeyword);
                    else if (mode == TextSyntaxMode.PowerShell && i > 0 && text[i - 1] == '$')
                        Mark(kinds, i - 1, end - i + 1, NativeEditorInterop.HighlightString);
                    else if (mode == TextSyntaxMode.Ini && lineStart)
                        Mark(kinds, i, end - i, NativeEditorInterop.HighlightKeyword);
                    i = end;
                }
                else
                {
                    i++;
                }

                // Only leading whitespace keeps the line-start state; any other token ends it, and
                // a '\n', handled above, restores it.
                lineStart = trimmedStart;
            }
        }

        private static void ClassifyMarkup(string text, int[] kinds)
        {
            var i = 0;
            while (i < text.Length)
            {
                if (StartsAt(text, i, "<!--", false))
                {
                    i = MarkUntil(kinds, text, i, "-->", NativeEditorInterop.HighlightComment, includeEnd: true);
                }
                else if (text[i] == '<')
                {
                    // The tag name runs from '<' to the first '>' or whitespace, so "</div" or
                    // "<?xml" is one keyword mark.
                    var end = i + 1;
                    while (end < text.Length && text[end] != '>' && !char.IsWhiteSpace(text[end]))
                        end++;
                    Mark(kinds, i, end - i, NativeEditorInterop.HighlightKeyword);
                    i = end;
                    while (i < text.Length && text[i] != '>')
                    {
                        // Inside a tag, quoted attribute values are strings, while attribute names
                        // and '=' stay plain.
                        if (text[i] == '"' || text[i] == '\'')
                        {
                            var stringEnd = StringEnd(text, i, text[i]);
                            Mark(kinds, i, stringEnd - i, NativeEditorInterop.HighlightString);
                            i = stringEnd;
                        }
                        else
                        {
                            i++;
                        }
                    }

                    // The closing '>' is coloured like the tag name; in an unclosed tag the scan
                    // above has already run to the end of the text.
                    if (i < text.Length)
                        Mark(kinds, i++, 1, NativeEditorInterop.HighlightKeyword);
                }
                else
                {
                    i++;
                }
            }
        }

        private static HashSet<string> KeywordsFor(TextSyntaxMode mode)
        {
            switch (mode)
            {
                case TextSyntaxMode.Sql:
                    return SqlKeywords;
                case TextSyntaxMode.CSharp:
                    return CSharpKeywords;
                case TextSyntaxMode.JavaScript:
                    return JavaScriptKeywords;
                case TextSyntaxMode.Json:
                    // JSON knows only the literals true, false and null; a new set is built on
                    // each call.
                    return Words("true false null");
                case TextSyntaxMode.Batch:
                    return BatchKeywords;
                case TextSyntaxMode.PowerShell:
                    return PowerShellKeywords;
                case TextSyntaxMode.Log:
                    return LogKeywords;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Entries are split on single spaces, so each list must keep exactly one space between
        /// words, or an empty word is added.
        /// </summary>
        private static HashSet<string> Words(string words)
        {
            // Case-insensitive: SQL, batch, PowerShell and log levels are; C# and JS words are
            // lower case in practice.
            return new HashSet<string>(words.Split(' '), StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        private static bool StartsAt(string text, int index, string token, bool ignoreCase)
        {
            return string.Compare(text, index, token, 0, token.Length, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0
                   && index + token.Length <= text.Length;
        }

        /// <summary>
        /// Returns the index just past the closing quote, or the position of the line end or text
        /// end when the string is not closed. A backslash skips the next character, so for the text
        /// "a\"b" the escaped quote does not end the string and the result is 6.
        /// </summary>
        private static int StringEnd(string text, int start, char quote)
        {
            var i = start + 1;
            while (i < text.Length && text[i] != '\n')
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    i += 2;
                    continue;
                }

                if (text[i++] == quote)
                    break;
            }

            return i;
        }

        private static char NextNonSpace(string text, int index)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index]))
                index++;
            return index < text.Length ? text[index] : '\0';
        }

        private static int MarkUntil(int[] kinds, string text, int start, string end, int kind, bool includeEnd)
        {
            var found = text.IndexOf(end, start + 1, StringComparison.Ordinal);
            // A missing terminator makes the span run to the end of the text; includeEnd decides
            // whether the terminator is coloured. E.g. "-- x" plus a newline plus "SELECT",
            // scanned from 0 for "\n", marks 0 to 3 and returns 4.
            var stop = found < 0 ? text.Length : includeEnd ? found + end.Length : found;
            Mark(kinds, start, stop - start, kind);
            return stop;
        }

        private static void Mark(int[] kinds, int start, int length, int kind)
        {
            // The range is clipped to the array, and a negative length marks nothing; a kind
            // outside 0 to 4 is stored as 0, which keeps Apply's brush lookup in range.
            var stop = Math.Min(kinds.Length, start + Math.Max(0, length));
            for (var i = Math.Max(0, start); i < stop; i++)
                kinds[i] = kind < 0 || kind > 4 ? 0 : kind;
        }
    }
}
