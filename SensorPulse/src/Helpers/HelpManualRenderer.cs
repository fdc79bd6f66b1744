/*
 * Render first builds a CSS block from the current theme colours. It then looks up a cache keyed
 * by manual path, topic, the file's last write time and that CSS. On a miss it reads the manual,
 * lets BuildDocument cut out the topic's element or the body, and wraps the result in a page with
 * the CSS inlined. The lock guards only the dictionary, not the file read or the build. Entries
 * are removed only by ClearRenderCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using SensorPulse.Localization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Turns the help manual into one themed HTML page per topic. The browser runs without scripts
    /// and NavigateToString has no fragment, so a topic is shown by cutting out the element whose id
    /// is the topic id; "overview" and unknown topics show the whole manual.
    /// </summary>
    public static class HelpManualRenderer
    {
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly object CacheLock = new object();

        public static string Render(string manualPath, string topicId)
        {
            var css = BuildThemeCss();
            // A changed file time or theme gives a new key, so edits to the manual and theme
            // switches render afresh. Older entries stay in the dictionary.
            var key = manualPath + "|" + topicId + "|" + File.GetLastWriteTimeUtc(manualPath).Ticks + "|" + css;
            lock (CacheLock)
            {
                if (Cache.TryGetValue(key, out var cached))
                    return cached;
            }

            var html = BuildDocument(File.ReadAllText(manualPath), topicId, css);
            lock (CacheLock)
                Cache[key] = html;
            return html;
        }

        public static void ClearRenderCache()
        {
            lock (CacheLock)
                Cache.Clear();
        }

        internal static string BuildDocument(string manualHtml, string topicId, string css)
        {
            // "overview" skips the search. A topic with no element of that id falls back to the
            // whole body.
            var content = (topicId == "overview" ? null : ExtractElementById(manualHtml, topicId)) ?? ExtractBody(manualHtml);
            return "<!DOCTYPE html><html lang=\"" + LocalizationService.GetLanguageFolder() + "\"><head><meta charset=\"utf-8\" />" +
                   "<style>" + css + "</style></head><body>" + content + "</body></html>";
        }

        /// <summary>The element carrying id="<paramref name="id"/>" with its content, or null.</summary>
        internal static string ExtractElementById(string html, string id)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(id))
                return null;

            // Finds the first opening tag whose id attribute is the escaped topic id in single or
            // double quotes, and captures its tag name.
            var start = Regex.Match(html, "<([a-zA-Z][a-zA-Z0-9]*)\\b[^>]*\\bid\\s*=\\s*[\"']" + Regex.Escape(id) + "[\"'][^>]*>");
            if (!start.Success)
                return null;

            // Walks the same-named open and close tags after the start tag until they balance.
            var tag = start.Groups[1].Value;
            var tags = new Regex("<(/?)" + tag + "\\b[^>]*>", RegexOptions.IgnoreCase);
            var depth = 1;
            for (var m = tags.Match(html, start.Index + start.Length); m.Success; m = m.NextMatch())
            {
                // Group 1 is "/" on a closing tag. For <div id="t"><div></div></div>, depth goes
                // 1, 2, 1, 0, and the cut ends after the last </div>.
                depth += m.Groups[1].Value.Length == 0 ? 1 : -1;
                if (depth == 0)
                    return html.Substring(start.Index, m.Index + m.Length - start.Index);
            }

            // Without a balancing close tag, everything from the start tag to the end of the
            // document is returned.
            return html.Substring(start.Index);
        }

        private static string ExtractBody(string html)
        {
            // Singleline lets the greedy group span lines up to the last </body>. With no body
            // element the whole text is used, and null becomes empty.
            var body = Regex.Match(html ?? string.Empty, "<body\\b[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return body.Success ? body.Groups[1].Value : html ?? string.Empty;
        }

        private static string BuildThemeCss()
        {
            var background = ToCss(ThemeColors.GetColor("BackgroundBrush", Color.FromRgb(0x0F, 0x11, 0x17)));
            var surface = ToCss(ThemeColors.GetColor("SurfaceBrush", Color.FromRgb(0x17, 0x1B, 0x26)));
            var border = ToCss(ThemeColors.GetColor("ControlBorderBrush", Color.FromRgb(0x2A, 0x31, 0x42)));
            var text = ToCss(ThemeColors.GetColor("TextBrush", Color.FromRgb(0xE8, 0xEA, 0xED)));
            var accent = ToCss(ThemeColors.GetColor("AccentBrush", Color.FromRgb(0x7A, 0xA2, 0xFF)));
            return "body{font-family:Segoe UI,Arial,sans-serif;background:" + background + ";color:" + text + ";margin:24px;line-height:1.5;}" +
                   "h1,h2,h3,h4{color:" + accent + ";}a{color:" + accent + ";}" +
                   "code,pre{background:" + surface + ";border:1px solid " + border + ";border-radius:4px;padding:1px 4px;}" +
                   "table{border-collapse:collapse;}th,td{border:1px solid " + border + ";padding:6px 8px;}";
        }

        /// <summary>
        /// Produces #RRGGBB in upper-case hex and drops alpha. For example, R 0x0F, G 0x11, B 0x17
        /// gives "#0F1117".
        /// </summary>
        private static string ToCss(Color color) =>
            "#" + color.R.ToString("X2", CultureInfo.InvariantCulture) + color.G.ToString("X2", CultureInfo.InvariantCulture) +
            color.B.ToString("X2", CultureInfo.InvariantCulture);
    }
}
