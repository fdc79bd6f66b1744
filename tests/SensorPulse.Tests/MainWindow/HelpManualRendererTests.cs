/*
 * Tests HelpManualRenderer.BuildDocument, which takes a whole manual's HTML, a topic id and CSS
 * and builds a page from that topic's section. The first test uses a small inline manual with a
 * nested section and checks the fallback for topics it should not cut out. The second reads the
 * manual that HelpService points to for English and German and checks that each F1 topic appears
 * as its own section, headed by its localized title.
 */
using System.IO;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Tests.Foundations;
using Xunit;

namespace SensorPulse.Tests.MainWindow
{
    public class HelpManualRendererTests
    {
        /// <summary>
        /// The tools section holds the tools-benchmark section and then a paragraph, so a correct
        /// cut for tools must run past the inner closing tag and keep After.
        /// </summary>
        private const string Manual =
            "<html><body><section id=\"overview\"><p>Contents</p></section>" +
            "<section id=\"tools\"><h2>Tools</h2><section id=\"tools-benchmark\"><p>Bench</p></section><p>After</p></section>" +
            "</body></html>";

        [Fact]
        public void Topic_ShowsItsWholeSection_AndUnknownTopicsShowTheManual()
        {
            var tools = HelpManualRenderer.BuildDocument(Manual, "tools", "body{}");
            Assert.Contains("<style>body{}</style>", tools);
            Assert.Contains("<p>Bench</p></section><p>After</p></section></body>", tools);
            Assert.DoesNotContain("Contents", tools);

            var bench = HelpManualRenderer.BuildDocument(Manual, "tools-benchmark", string.Empty);
            Assert.Contains("<body><section id=\"tools-benchmark\"><p>Bench</p></section></body>", bench);

            // An unknown topic and the overview topic both give the whole manual: Contents appears
            // for one and the tools section's After for the other.
            Assert.Contains("Contents", HelpManualRenderer.BuildDocument(Manual, "no-such-topic", string.Empty));
            Assert.Contains("After", HelpManualRenderer.BuildDocument(Manual, "overview", string.Empty));
        }

        /// <summary>The manuals shipped beside the program hold each topic F1 opens, headed by its title.</summary>
        [Fact]
        public void ShippedManuals_ShowEachF1Topic_InEnglishAndGerman()
        {
            try
            {
                foreach (var language in new[] { AppLanguage.English, AppLanguage.German })
                {
                    LocTests.SwitchTo(language);
                    Assert.False(LanguagePackService.CurrentLanguageNeedsLanguagePack());
                    var manual = File.ReadAllText(HelpService.GetManualFilePath());
                    foreach (var topic in new[] { "main-dashboard", "main-programs", "main-settings", "tools", "task-manager", "system-report" })
                    {
                        var page = HelpManualRenderer.BuildDocument(manual, topic, string.Empty);
                        Assert.Contains("<body><section id=\"" + topic + "\">", page);
                        // Ampersands in the localized title are escaped so that it matches the
                        // heading as written in the HTML manual.
                        Assert.Contains("<h2>" + Loc.Get("Help.Topic." + topic).Replace("&", "&amp;") + "</h2>", page);
                        Assert.EndsWith("</section></body></html>", page);
                    }
                }
            }
            finally
            {
                // Switches back to English so that later tests do not run under German.
                LocTests.SwitchTo(AppLanguage.English);
            }
        }
    }
}
