using SensorPulse.Helpers;
using Xunit;

namespace SensorPulse.Tests.MainWindow
{
    public class HelpManualRendererTests
    {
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

            Assert.Contains("Contents", HelpManualRenderer.BuildDocument(Manual, "no-such-topic", string.Empty));
            Assert.Contains("After", HelpManualRenderer.BuildDocument(Manual, "overview", string.Empty));
        }
    }
}
