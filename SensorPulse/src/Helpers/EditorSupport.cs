/*
 * Provides the text editor's helpers: comment syntax per syntax mode and the string operations
 * that add, detect or remove it on one line, clamping of editor font sizes, the record of a find
 * hit, and conversion of rich-text documents to and from XAML and plain text. TryGetLineComment is
 * called first. Its three out values are then passed unchanged to IsCommentedLine, CommentLine and
 * UncommentLine, each of which switches to block mode whenever blockOpen is non-null. CommentLine
 * and UncommentLine keep the line's leading whitespace, so indentation survives a toggle.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>Line comment syntax per editor mode, for the toggle-comment command.</summary>
    public static class EditorCommentHelper
    {
        /// <summary>
        /// A line prefix, or for markup a block pair wrapped around the line; false for modes
        /// without comments (plain text, log).
        /// </summary>
        public static bool TryGetLineComment(TextSyntaxMode mode, out string prefix, out string? blockOpen, out string? blockClose)
        {
            // Both block values are cleared up front so every branch leaves the out parameters
            // assigned; only the markup cases set them.
            blockOpen = null;
            blockClose = null;
            switch (mode)
            {
                case TextSyntaxMode.Sql:
                    prefix = "--";
                    return true;
                case TextSyntaxMode.CSharp:
                case TextSyntaxMode.JavaScript:
                case TextSyntaxMode.Json:
                    prefix = "//";
                    return true;
                case TextSyntaxMode.PowerShell:
                    prefix = "#";
                    return true;
                case TextSyntaxMode.Batch:
                    prefix = "REM ";
                    return true;
                case TextSyntaxMode.Ini:
                    prefix = ";";
                    return true;
                case TextSyntaxMode.Xml:
                case TextSyntaxMode.Html:
                case TextSyntaxMode.Markdown:
                    // Markdown shares the HTML comment pair. Prefix is empty here, so callers must
                    // test blockOpen, not prefix, to tell block mode apart.
                    prefix = string.Empty;
                    blockOpen = "<!--";
                    blockClose = "-->";
                    return true;
                default:
                    prefix = string.Empty;
                    return false;
            }
        }

        public static bool IsCommentedLine(string line, string prefix, string? blockOpen, string? blockClose)
        {
            // Both checks run on the trimmed line, so indentation and trailing spaces do not
            // matter. In block mode both markers must be present, so "<!-- a" alone counts as
            // uncommented.
            var trimmed = (line ?? string.Empty).Trim();
            if (blockOpen != null)
                return trimmed.StartsWith(blockOpen, StringComparison.Ordinal) && trimmed.EndsWith(blockClose ?? string.Empty, StringComparison.Ordinal);
            // Batch's "REM " also counts as "::" and without its trailing space.
            if (prefix == "REM ")
                return trimmed.StartsWith("REM", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("::", StringComparison.Ordinal);
            // The prefix's trailing space is trimmed, so "//x" and "// x" both count as commented.
            return trimmed.StartsWith(prefix.Trim(), StringComparison.Ordinal);
        }

        /// <summary>The marker goes after the indentation, so indented code stays aligned.</summary>
        public static string CommentLine(string line, string prefix, string? blockOpen, string? blockClose)
        {
            line ??= string.Empty;
            // Indent is the number of leading whitespace characters. For example, "    x = 1"
            // gives 4, and with "//" the result is "    // x = 1".
            var indent = line.Length - line.TrimStart().Length;
            var body = line.Substring(indent);
            // Block mode puts one space inside each marker, so "  <a/>" becomes "  <!-- <a/> -->".
            // Line mode adds a space only when the prefix lacks one, so "REM " is not doubled.
            return blockOpen != null
                ? line.Substring(0, indent) + blockOpen + " " + body + " " + blockClose
                : line.Substring(0, indent) + prefix + (prefix.EndsWith(" ", StringComparison.Ordinal) ? string.Empty : " ") + body;
        }

        public static string UncommentLine(string line, string prefix, string? blockOpen, string? blockClose)
        {
            line ??= string.Empty;
            var indent = line.Length - line.TrimStart().Length;
            // Trailing whitespace is dropped first, so a block close at the end of the line is
            // found and the result never keeps trailing spaces.
            var body = line.Substring(indent).TrimEnd();
            if (blockOpen != null)
            {
                if (body.StartsWith(blockOpen, StringComparison.Ordinal))
                    body = body.Substring(blockOpen.Length);
                if (blockClose != null && body.EndsWith(blockClose, StringComparison.Ordinal))
                    body = body.Substring(0, body.Length - blockClose.Length);
                // Trimming removes the spaces CommentLine put inside the markers, so "  <!-- <a/>
                // -->" gives back "  <a/>". A marker that is absent is simply left alone.
                body = body.Trim();
            }
            else
            {
                // For Batch, "::" is tested before "REM", and "REM" matches in any case. For other
                // modes the trimmed prefix must lead the body. A null marker returns the line with
                // only its trailing whitespace removed.
                var marker = prefix == "REM "
                    ? (body.StartsWith("::", StringComparison.Ordinal) ? "::" : body.StartsWith("REM", StringComparison.OrdinalIgnoreCase) ? "REM" : null)
                    : body.StartsWith(prefix.Trim(), StringComparison.Ordinal) ? prefix.Trim() : null;
                if (marker != null)
                {
                    // Only the one space that CommentLine adds is removed, so "//  x" becomes " x"
                    // and any further spaces stay.
                    body = body.Substring(marker.Length);
                    if (body.StartsWith(" ", StringComparison.Ordinal))
                        body = body.Substring(1);
                }
            }

            return line.Substring(0, indent) + body;
        }
    }

    /// <summary>Font size bounds of the editor: 13 pt is 100 % zoom.</summary>
    public static class EditorFontSizeLimits
    {
        /// <summary>
        /// MinBase is half of the 13 pt that is 100 % zoom, so the base size spans 50 % to about
        /// 738 % (96 / 13). A selection may go further, from 4 to 144 pt.
        /// </summary>
        public const double MinBase = 6.5;
        public const double MaxBase = 96;
        public const double MinSelection = 4;
        public const double MaxSelection = 144;

        public static double ClampBase(double size) => Clamp(size, MinBase, MaxBase, 13);

        public static double ClampSelection(double size) => Clamp(size, MinSelection, MaxSelection, 13);

        /// <summary>
        /// NaN and infinities give the 13 pt default rather than a bound. Other values are clamped:
        /// 200 gives 96 for the base and 144 for a selection, and 3 gives 6.5 and 4.
        /// </summary>
        private static double Clamp(double size, double min, double max, double fallback) =>
            double.IsNaN(size) || double.IsInfinity(size) ? fallback : Math.Max(min, Math.Min(max, size));
    }

    /// <summary>One hit of find in open documents or find in folder.</summary>
    internal sealed class EditorFindMatchResult
    {
        public string FilePath { get; set; }
        public int LineNumber { get; set; }
        public string Preview { get; set; }
    }

    /// <summary>The rich-text mode's document as XAML, and its plain text.</summary>
    public static class EditorRichTextHelper
    {
        /// <summary>
        /// With non-empty text, the paragraph holds one Run of it in the default text brush, with
        /// CRLF pairs turned into LF. Zero margin and page padding start the text at the editor's
        /// edge.
        /// </summary>
        public static FlowDocument CreateEmptyDocument(string text)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            if (!string.IsNullOrEmpty(text))
                paragraph.Inlines.Add(new Run(text.Replace("\r\n", "\n")) { Foreground = GetDefaultTextBrush() });
            return new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
        }

        public static FlowDocument DeserializeDocument(string xaml)
        {
            if (string.IsNullOrWhiteSpace(xaml))
                return CreateEmptyDocument(string.Empty);
            try
            {
                // Parsed XAML whose root is not a FlowDocument yields an empty document. Text that
                // fails to parse is kept as plain text instead, so its content still shows. Only
                // XamlParseException is caught.
                return XamlReader.Parse(xaml) as FlowDocument ?? CreateEmptyDocument(string.Empty);
            }
            catch (XamlParseException)
            {
                return CreateEmptyDocument(xaml);
            }
        }

        public static string SerializeDocument(FlowDocument document)
        {
            // A null document is stored as an empty string, which DeserializeDocument turns back
            // into an empty document.
            return document == null ? string.Empty : XamlWriter.Save(document);
        }

        /// <summary>Without the newline WPF adds after the last paragraph.</summary>
        public static string ExtractPlainText(FlowDocument document)
        {
            if (document == null)
                return string.Empty;
            var text = new TextRange(document.ContentStart, document.ContentEnd).Text ?? string.Empty;
            // Only one trailing CRLF is removed: "ab\r\n" gives "ab", while CRLFs between
            // paragraphs stay.
            return text.EndsWith("\r\n", StringComparison.Ordinal) ? text.Substring(0, text.Length - 2) : text;
        }

        public static Brush GetDefaultTextBrush()
        {
            // The editor's own brush wins over the general text brush. With neither, or with no
            // Application.Current, white is used.
            return Application.Current?.TryFindResource("EditorTextBrush") as Brush
                   ?? Application.Current?.TryFindResource("TextBrush") as Brush
                   ?? Brushes.White;
        }
    }
}
