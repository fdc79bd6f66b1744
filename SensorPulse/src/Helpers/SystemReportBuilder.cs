/*
 * Builds a self-contained HTML system report and writes it to disk as UTF-8 with a byte-order
 * mark. Every build and write overload funnels into BuildReportHtml taking SystemReportSourceData.
 * That method emits the document head with theme-derived CSS, then, by export scope, a plain
 * summary (stability, health cards, warning and critical alerts) and/or a technical part (hardware
 * tables, every sensor, every recent alert), and finally closes the body. Colours come from the
 * running WPF theme through ReportThemePalette, with fixed hex fallbacks. Input values and
 * localized strings pass through HtmlEncode before they are appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    public static class SystemReportBuilder
    {
        public static string BuildReportHtml(
            IReadOnlyList<ToolsKeyValueRow> systemInfo,
            IReadOnlyList<IReadOnlyDictionary<string, string>> gpuPanels,
            IEnumerable<SensorViewModel> sensors,
            IEnumerable<AlertEntry> recentAlerts,
            IReadOnlyList<HardwareHealthItem> healthItems = null,
            SystemReportExportScope scope = SystemReportExportScope.Both)
        {
            // Packs the loose arguments into a source object; the stability fields (throttling
            // flag, stats, benchmarks) are not set here, so the stability block shows whatever
            // SystemReportSourceData holds by default.
            return BuildReportHtml(new SystemReportSourceData
            {
                SystemInfo = systemInfo,
                GpuPanels = gpuPanels,
                Sensors = sensors,
                RecentAlerts = recentAlerts,
                HealthItems = healthItems
            }, scope);
        }

        public static string BuildReportHtml(
            SystemReportSourceData source,
            SystemReportExportScope scope = SystemReportExportScope.Both)
        {
            // Only the source itself is mandatory; each of its members may be null, and the
            // matching section then shows an empty message or a header-only table.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            var healthItems = source.HealthItems;
            // Health items are derived from the sensors only when none are supplied; with neither,
            // healthItems stays null and the summary shows the empty-health message. An empty but
            // non-null list is kept as is and not re-analysed.
            if (healthItems == null && source.Sensors != null)
                healthItems = HardwareHealthAnalyzer.Analyze(source.Sensors);

            var builder = new StringBuilder();
            AppendDocumentStart(builder);

            // Both sets the two flags; a scope value outside the three named ones sets neither, so
            // the report holds only the title and meta line.
            bool includePlain = scope == SystemReportExportScope.PlainSummary
                                || scope == SystemReportExportScope.Both;
            bool includeTechnical = scope == SystemReportExportScope.Technical
                                    || scope == SystemReportExportScope.Both;

            if (includePlain)
                AppendPlainSummarySection(builder, healthItems, source.RecentAlerts, source);

            // With both parts, a horizontal rule comes before the technical header; a
            // technical-only report gets the header without the rule, and a plain-only report gets
            // neither.
            if (includePlain && includeTechnical)
                AppendTechnicalDivider(builder);
            else if (includeTechnical)
                AppendTechnicalHeader(builder);

            if (includeTechnical)
            {
                AppendHardwareSection(builder, source.SystemInfo, source.GpuPanels);
                AppendSensorSection(builder, source.Sensors);
                AppendAlertSection(builder, source.RecentAlerts);
            }

            // Closes the body and html elements opened in AppendDocumentStart, so it must stay the
            // last append.
            builder.AppendLine("</body></html>");
            return builder.ToString();
        }

        public static string GetDefaultFileName(SystemReportExportScope scope)
        {
            string baseName;
            // Scope picks the base name; Both and any other value share the plain base, and
            // ExportFileNameHelper adds the date part and the html extension.
            switch (scope)
            {
                case SystemReportExportScope.PlainSummary:
                    baseName = "system-report-short";
                    break;
                case SystemReportExportScope.Technical:
                    baseName = "system-report-full";
                    break;
                default:
                    baseName = "system-report";
                    break;
            }

            return ExportFileNameHelper.BuildDatedFileName(baseName, "html");
        }

        public static void WriteReport(
            string filePath,
            SystemReportSourceData source,
            SystemReportExportScope scope = SystemReportExportScope.Both)
        {
            // A null source throws ArgumentNullException here, before the file is touched.
            var html = BuildReportHtml(source, scope);
            WriteHtmlToFile(filePath, html);
        }

        public static void WriteReport(
            string filePath,
            IReadOnlyList<ToolsKeyValueRow> systemInfo,
            IReadOnlyList<IReadOnlyDictionary<string, string>> gpuPanels,
            IEnumerable<SensorViewModel> sensors,
            IEnumerable<AlertEntry> recentAlerts,
            IReadOnlyList<HardwareHealthItem> healthItems = null,
            SystemReportExportScope scope = SystemReportExportScope.Both)
        {
            WriteReport(filePath, new SystemReportSourceData
            {
                SystemInfo = systemInfo,
                GpuPanels = gpuPanels,
                Sensors = sensors,
                RecentAlerts = recentAlerts,
                HealthItems = healthItems
            }, scope);
        }

        public static void WriteHtmlToFile(string filePath, string html)
        {
            // A blank path is rejected up front; a null html argument writes an empty file.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path is required.", nameof(filePath));

            // The true flag makes UTF8Encoding prepend the UTF-8 byte-order mark, and
            // File.WriteAllText replaces any existing file at the path.
            File.WriteAllText(filePath, html ?? string.Empty, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        /// <summary>
        /// CSS colour strings captured once per report; each property pairs a theme resource key
        /// with a fixed hex fallback, and all are read while the head is written.
        /// </summary>
        internal sealed class ReportThemePalette
        {
            public string PageBackground { get; private set; }
            public string Surface { get; private set; }
            public string SurfaceAlt { get; private set; }
            public string Border { get; private set; }
            public string Text { get; private set; }
            public string Muted { get; private set; }
            public string Heading { get; private set; }

            public static ReportThemePalette Create()
            {
                return new ReportThemePalette
                {
                    PageBackground = Resolve("BackgroundBrush", "#0F1117"),
                    Surface = Resolve("SurfaceBrush", "#171B26"),
                    SurfaceAlt = Resolve("SurfaceElevatedBrush", "#141824"),
                    Border = Resolve("ControlBorderBrush", "#2A3142"),
                    Text = Resolve("TextBrush", "#E8EAED"),
                    Muted = Resolve("TextMutedBrush", "#9AA3B5"),
                    Heading = Resolve("AccentBrush", "#7AA2FF")
                };
            }

            /// <summary>
            /// Where WPF's assemblies cannot load (a report built outside the app, as under Mono),
            /// the fixed colour is used as it is when the theme key is missing.
            /// </summary>
            internal static string Resolve(string resourceKey, string fallbackHex)
            {
                try
                {
                    return ThemeCss(resourceKey, fallbackHex);
                }
                catch (FileNotFoundException)
                {
                    return fallbackHex;
                }
                catch (TypeLoadException)
                {
                    return fallbackHex;
                }
            }

            /// <summary>
            /// NoInlining keeps the call that touches ThemeColors and System.Windows.Media in a
            /// separate method, so a failure to load those types is raised when this method is
            /// compiled, which happens at the call inside Resolve's try block and can be caught
            /// there.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static string ThemeCss(string resourceKey, string fallbackHex)
            {
                return ToCss(ThemeColors.GetColor(resourceKey, ColorFromHex(fallbackHex)));
            }

            private static Color ColorFromHex(string hex)
            {
                return (Color)ColorConverter.ConvertFromString(hex);
            }

            private static string ToCss(Color color)
            {
                // Emits #RRGGBB from the red, green and blue bytes and drops alpha; a colour with
                // A=0x80, R=0x12, G=0xAB, B=0xFF becomes #12ABFF.
                return "#" + color.R.ToString("X2", CultureInfo.InvariantCulture)
                       + color.G.ToString("X2", CultureInfo.InvariantCulture)
                       + color.B.ToString("X2", CultureInfo.InvariantCulture);
            }
        }

        private static void AppendDocumentStart(StringBuilder builder)
        {
            // The palette is resolved here, so each report picks up the theme active at build
            // time.
            var palette = ReportThemePalette.Create();
            // The language attribute is the current localization folder name.
            string lang = LocalizationService.GetLanguageFolder();
            builder.AppendLine("<!DOCTYPE html>");
            builder.AppendLine("<html lang=\"" + lang + "\"><head><meta charset=\"utf-8\" /><meta name=\"color-scheme\" content=\"dark\" />");
            builder.AppendLine("<title>" + HtmlEncode(Loc.Get("SystemReport.Window.Title")) + "</title>");
            builder.AppendLine("<style>");
            builder.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;background:" + palette.PageBackground + ";color:" + palette.Text + ";margin:24px;}");
            builder.AppendLine("h1,h2,h3{color:" + palette.Heading + ";}p,li{line-height:1.5;font-size:14px;color:" + palette.Text + ";}");
            builder.AppendLine("table{border-collapse:collapse;width:100%;margin:12px 0 24px;}");
            builder.AppendLine("th,td{border:1px solid " + palette.Border + ";padding:8px 10px;text-align:left;font-size:13px;}");
            builder.AppendLine("th{background:" + palette.Surface + ";width:220px;color:" + palette.Text + ";}");
            builder.AppendLine("tr:nth-child(even){background:" + palette.SurfaceAlt + ";}");
            builder.AppendLine(".meta{color:" + palette.Muted + ";font-size:12px;margin-bottom:20px;}");
            builder.AppendLine(".card{border:1px solid " + palette.Border + ";border-radius:8px;padding:12px 14px;margin:10px 0;background:" + palette.SurfaceAlt + ";color:" + palette.Text + ";}");
            // Severity accent and badge colours are fixed literals and do not follow the theme.
            builder.AppendLine(".ok{border-left:4px solid #4ade80;}.warn{border-left:4px solid #fbbf24;}.crit{border-left:4px solid #f87171;}");
            builder.AppendLine(".badge{display:inline-block;font-size:11px;font-weight:600;padding:2px 8px;border-radius:999px;margin-bottom:6px;}");
            builder.AppendLine(".badge-ok{background:#14532d;color:#bbf7d0;}.badge-warn{background:#78350f;color:#fde68a;}.badge-crit{background:#7f1d1d;color:#fecaca;}");
            builder.AppendLine(".divider{border:0;border-top:1px solid " + palette.Border + ";margin:28px 0;}");
            builder.AppendLine(".section-lead{color:" + palette.Muted + ";font-size:13px;margin:0 0 16px;}");
            // Scrollbar CSS is produced by WebContentThemeStyles and dropped inside the same style
            // block.
            builder.AppendLine(WebContentThemeStyles.BuildScrollbarRules());
            builder.AppendLine("</style></head><body>");
            builder.AppendLine("<h1>" + HtmlEncode(Loc.Get("SystemReport.Window.Title")) + "</h1>");
            // Local time is formatted with the invariant culture, so the stamp reads the same in
            // every language.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            builder.AppendLine("<p class=\"meta\">" + HtmlEncode(Loc.Format("SystemReport.Meta", stamp, Environment.MachineName)) + "</p>");
        }

        private static void AppendPlainSummarySection(
            StringBuilder builder,
            IReadOnlyList<HardwareHealthItem> healthItems,
            IEnumerable<AlertEntry> recentAlerts,
            SystemReportSourceData source)
        {
            builder.AppendLine("<h2>" + HtmlEncode(Loc.Get("SystemReport.Section.PlainSummary")) + "</h2>");
            builder.AppendLine("<p class=\"section-lead\">" + HtmlEncode(Loc.Get("SystemReport.PlainSummary.Lead")) + "</p>");

            // Within the summary, stability comes first, then health cards, then alerts.
            AppendStabilitySection(builder, source);

            builder.AppendLine("<h3>" + HtmlEncode(Loc.Get("ItReport.Section.Health")) + "</h3>");
            if (healthItems == null || healthItems.Count == 0)
            {
                builder.AppendLine("<p>" + HtmlEncode(Loc.Get("ItReport.Health.Empty")) + "</p>");
            }
            else
            {
                foreach (var item in healthItems)
                {
                    // Critical maps to crit, Warning to warn, and any other severity to ok; these
                    // class names must match the .crit, .warn and .ok and badge rules written in
                    // AppendDocumentStart.
                    string card = item.Severity == SensorSeverity.Critical ? "crit"
                        : item.Severity == SensorSeverity.Warning ? "warn" : "ok";
                    string badge = item.Severity == SensorSeverity.Critical ? "badge-crit"
                        : item.Severity == SensorSeverity.Warning ? "badge-warn" : "badge-ok";
                    builder.AppendLine("<div class=\"card " + card + "\">");
                    builder.AppendLine("<span class=\"badge " + badge + "\">" + HtmlEncode(item.StatusLabel) + "</span>");
                    builder.AppendLine("<div><strong>" + HtmlEncode(item.Headline) + "</strong></div>");
                    builder.AppendLine("<div>" + HtmlEncode(item.Detail) + "</div>");
                    builder.AppendLine("</div>");
                }
            }

            builder.AppendLine("<h3>" + HtmlEncode(Loc.Get("ItReport.Section.Alerts")) + "</h3>");
            // Null entries are skipped, only warning and critical alerts are kept, and at most the
            // first 12 in the given order are taken; 20 alerts of which 15 qualify yield the first
            // 12 qualifying ones.
            var alertList = recentAlerts == null
                ? null
                : recentAlerts.Where(a => a != null
                                          && (a.Severity == SensorSeverity.Warning
                                              || a.Severity == SensorSeverity.Critical))
                    .Take(12)
                    .ToList();

            // A null alert list and a list with no qualifying entries both show the empty message.
            if (alertList == null || alertList.Count == 0)
            {
                builder.AppendLine("<p>" + HtmlEncode(Loc.Get("ItReport.Alerts.Empty")) + "</p>");
                // Returning here keeps an empty table out of the summary.
                return;
            }

            builder.AppendLine("<table><thead><tr>");
            builder.AppendLine("<th>" + HtmlEncode(Loc.Get("ItReport.Column.Time")) + "</th>");
            builder.AppendLine("<th>" + HtmlEncode(Loc.Get("ItReport.Column.Level")) + "</th>");
            builder.AppendLine("<th>" + HtmlEncode(Loc.Get("ItReport.Column.Issue")) + "</th>");
            builder.AppendLine("</tr></thead><tbody>");
            foreach (var alert in alertList)
            {
                builder.AppendLine("<tr><td>" + HtmlEncode(alert.Timestamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)) + "</td><td>" + HtmlEncode(alert.SeverityText) + "</td><td>" + HtmlEncode(BuildPlainAlertSummary(alert)) + "</td></tr>");
            }

            builder.AppendLine("</tbody></table>");
        }

        private static void AppendStabilitySection(StringBuilder builder, SystemReportSourceData source)
        {
            // A null source skips the whole stability block, heading included.
            if (source == null)
                return;

            builder.AppendLine("<h3>" + HtmlEncode(Loc.Get("SystemReport.Section.Stability")) + "</h3>");

            // The verdict card is written even when there are no stats or benchmarks.
            string verdictText = source.ThrottlingRiskDetected
                ? Loc.Get("SystemReport.Stability.Verdict.Risk")
                : Loc.Get("SystemReport.Stability.Verdict.Ok");
            string cardClass = source.ThrottlingRiskDetected ? "warn" : "ok";
            builder.AppendLine("<div class=\"card " + cardClass + "\">" + HtmlEncode(verdictText) + "</div>");

            var stats = source.StabilityStats;
            if (stats == null || stats.Count == 0)
            {
                builder.AppendLine("<p>" + HtmlEncode(Loc.Get("SystemReport.Stability.History.Empty")) + "</p>");
            }
            else
            {
                builder.AppendLine("<table><thead><tr>");
                builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.Sensor")) + "</th>");
                builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.Min")) + "</th>");
                builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.Max")) + "</th>");
                builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.Avg")) + "</th>");
                builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.Samples")) + "</th>");
                builder.AppendLine("</tr></thead><tbody>");
                foreach (var stat in stats)
                {
                    // Null stat entries are skipped, but the table header is already written, so a
                    // list of only nulls gives a header-only table.
                    if (stat == null)
                        continue;
                    // Min, max and average share the stat's unit through FormatStat; the sample
                    // count is written as an invariant integer.
                    builder.AppendLine("<tr><td>" + HtmlEncode(stat.SensorName) + "</td><td>" + HtmlEncode(FormatStat(stat.Min, stat.Unit)) + "</td><td>" + HtmlEncode(FormatStat(stat.Max, stat.Unit)) + "</td><td>" + HtmlEncode(FormatStat(stat.Average, stat.Unit)) + "</td><td>" + stat.SampleCount.ToString(CultureInfo.InvariantCulture) + "</td></tr>");
                }

                builder.AppendLine("</tbody></table>");
            }

            var benchmarks = source.RecentBenchmarks;
            // The benchmarks heading is always written once the stability block starts, followed
            // by either the empty message or the table.
            builder.AppendLine("<h4>" + HtmlEncode(Loc.Get("SystemReport.Stability.Benchmarks")) + "</h4>");
            if (benchmarks == null || benchmarks.Count == 0)
            {
                builder.AppendLine("<p>" + HtmlEncode(Loc.Get("SystemReport.Stability.Benchmarks.Empty")) + "</p>");
                return;
            }

            builder.AppendLine("<table><thead><tr>");
            builder.AppendLine("<th>" + HtmlEncode(Loc.Get("ItReport.Column.Time")) + "</th>");
            builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.Test")) + "</th>");
            builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.Result")) + "</th>");
            builder.AppendLine("<th>" + HtmlEncode(Loc.Get("SystemReport.Stability.Column.PeakTemp")) + "</th>");
            builder.AppendLine("</tr></thead><tbody>");
            foreach (var run in benchmarks)
            {
                if (run == null)
                    continue;
                builder.AppendLine("<tr><td>" + HtmlEncode(run.Timestamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)) + "</td><td>" + HtmlEncode(run.DisplayTestType) + "</td><td>" + HtmlEncode(run.DisplayMetric) + "</td><td>" + HtmlEncode(run.DisplayPeakTemp) + "</td></tr>");
            }

            builder.AppendLine("</tbody></table>");
        }

        private static string FormatStat(double value, string unit)
        {
            // At most one decimal, with a dot separator and no trailing zero; 71.24 with unit "°C"
            // gives "71.2 °C", and 60 gives "60 °C", or just "60" when the unit is blank.
            string numeric = value.ToString("0.#", CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(unit) ? numeric : numeric + " " + unit;
        }

        private static string BuildPlainAlertSummary(AlertEntry alert)
        {
            // A non-blank message wins; otherwise the sensor name and display value are joined
            // with a middle dot, skipping blank parts, so a name alone gives just the name and
            // neither gives an empty cell.
            if (!string.IsNullOrWhiteSpace(alert.Message))
                return alert.Message;

            return string.Join(" · ", new[] { alert.SensorName, alert.DisplayValue }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        private static void AppendTechnicalDivider(StringBuilder builder)
        {
            builder.AppendLine("<hr class=\"divider\" />");
            AppendTechnicalHeader(builder);
        }

        private static void AppendTechnicalHeader(StringBuilder builder)
        {
            builder.AppendLine("<h2>" + HtmlEncode(Loc.Get("SystemReport.Section.Technical")) + "</h2>");
            builder.AppendLine("<p class=\"section-lead\">" + HtmlEncode(Loc.Get("SystemReport.Technical.Lead")) + "</p>");
        }

        private static void AppendHardwareSection(
            StringBuilder builder,
            IReadOnlyList<ToolsKeyValueRow> systemInfo,
            IReadOnlyList<IReadOnlyDictionary<string, string>> gpuPanels)
        {
            bool hasSystem = systemInfo != null && systemInfo.Count > 0;
            bool hasGpu = gpuPanels != null && gpuPanels.Count > 0;
            // With no system rows and no GPU panels, nothing is written, not even the Hardware
            // heading.
            if (!hasSystem && !hasGpu)
                return;

            // Headings and column titles in the technical part are fixed English text, unlike the
            // localized summary.
            builder.AppendLine("<h3>Hardware</h3>");

            if (hasSystem)
            {
                builder.AppendLine("<h4>System</h4><table><tbody>");
                foreach (var row in systemInfo)
                {
                    builder.AppendLine("<tr><th>" + HtmlEncode(row.Label) + "</th><td>" + HtmlEncode(row.Value) + "</td></tr>");
                }

                builder.AppendLine("</tbody></table>");
            }

            if (!hasGpu)
                return;

            for (int g = 0; g < gpuPanels.Count; g++)
            {
                var panel = gpuPanels[g];
                // Null or empty panels are skipped but still counted, so numbering follows list
                // position: panels [A, null, B] give the headings GPU 1 and GPU 3.
                if (panel == null || panel.Count == 0)
                    continue;

                // A single panel is headed just GPU, without a number.
                string heading = gpuPanels.Count > 1
                    ? "GPU " + (g + 1).ToString(CultureInfo.InvariantCulture)
                    : "GPU";
                builder.AppendLine("<h4>" + HtmlEncode(heading) + "</h4><table><tbody>");
                foreach (var kvp in panel)
                {
                    builder.AppendLine("<tr><th>" + HtmlEncode(kvp.Key) + "</th><td>" + HtmlEncode(kvp.Value) + "</td></tr>");
                }

                builder.AppendLine("</tbody></table>");
            }
        }

        private static void AppendSensorSection(StringBuilder builder, IEnumerable<SensorViewModel> sensors)
        {
            builder.AppendLine("<h3>Sensors</h3><table><thead><tr>");
            builder.AppendLine("<th>Hardware</th><th>Sensor</th><th>Type</th><th>Value</th><th>Unit</th><th>Severity</th>");
            builder.AppendLine("</tr></thead><tbody>");

            // The table shell is written even for null or empty sensors, giving a header-only
            // table.
            if (sensors != null)
            {
                foreach (var sensor in sensors)
                {
                    // Severity is rendered with the enum's ToString, so the member name appears
                    // untranslated.
                    builder.AppendLine("<tr><td>" + HtmlEncode(sensor.HardwareName) + "</td><td>" + HtmlEncode(sensor.Name) + "</td><td>" + HtmlEncode(sensor.SensorType) + "</td><td>" + HtmlEncode(sensor.DisplayValue) + "</td><td>" + HtmlEncode(sensor.Unit) + "</td><td>" + HtmlEncode(sensor.Severity.ToString()) + "</td></tr>");
                }
            }

            builder.AppendLine("</tbody></table>");
        }

        private static void AppendAlertSection(StringBuilder builder, IEnumerable<AlertEntry> recentAlerts)
        {
            builder.AppendLine("<h3>Recent Alerts</h3><table><thead><tr>");
            builder.AppendLine("<th>Time</th><th>Severity</th><th>Sensor</th><th>Value</th><th>Message</th>");
            builder.AppendLine("</tr></thead><tbody>");

            if (recentAlerts != null)
            {
                foreach (var alert in recentAlerts)
                {
                    // Unlike the summary, every alert is listed regardless of severity or count,
                    // and the time includes seconds.
                    builder.AppendLine("<tr><td>" + HtmlEncode(alert.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "</td><td>" + HtmlEncode(alert.SeverityText) + "</td><td>" + HtmlEncode(alert.SensorName) + "</td><td>" + HtmlEncode(alert.DisplayValue) + "</td><td>" + HtmlEncode(alert.Message) + "</td></tr>");
                }
            }

            builder.AppendLine("</tbody></table>");
        }

        private static string HtmlEncode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // The ampersand must be replaced first; otherwise the ampersands in the &lt;, &gt; and
            // &quot; produced by later steps would be escaped again into &amp;lt; and the like.
            // Null and empty input both give an empty string.
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
    }
}
