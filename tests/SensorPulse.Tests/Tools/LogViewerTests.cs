/*
 * Writes marked entries through ApplicationLogger and reads them back through LogViewerService,
 * filtering by type, search text, age in minutes and a from/to window. A unique marker per run
 * separates these entries from anything else in the same log. The second test points the viewer at
 * a hand-written log file to check how a continued message is parsed, the age cutoff and clearing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Tools
{
    public class LogViewerTests
    {
        [Fact]
        public void EntriesWrittenByTheLogger_ReadBackFilteredAndSearched_NewestFirst()
        {
            var marker = Guid.NewGuid().ToString("N");
            ApplicationLogger.LogInfo("first " + marker, "ViewerTest");
            ApplicationLogger.LogWarning("second " + marker, "ViewerTest");
            ApplicationLogger.LogError(new InvalidOperationException("boom"), "third " + marker, "ViewerTest");

            var viewer = new LogViewerService();
            // 60 keeps only recent entries, while the 0 used below sets no age limit, as the
            // old-file test shows.
            var all = viewer.LoadRecent(LogViewerService.LogTypeFilter.All, marker, 60, null, null, CancellationToken.None);
            Assert.Equal(3, all.Count);
            // Newest first: the first result is no older than the last.
            Assert.True(all[0].TimestampUtc >= all[2].TimestampUtc);
            Assert.All(all, e => Assert.Equal("ViewerTest", e.DisplaySource));

            var errors = viewer.LoadRecent(LogViewerService.LogTypeFilter.Error, marker, 0, null, null, CancellationToken.None);
            var error = Assert.Single(errors);
            Assert.Contains("InvalidOperationException: boom", error.Message);
            // Message includes the exception text, while MessagePreview holds only the text the
            // caller logged.
            Assert.Equal("third " + marker, error.MessagePreview);

            var warning = Assert.Single(viewer.LoadRecent(LogViewerService.LogTypeFilter.Warning, marker, 0, null, null, CancellationToken.None));
            Assert.Equal("WARNING", warning.Level);

            // A window two to three days back cannot include entries written moments ago.
            var past = viewer.LoadRecent(LogViewerService.LogTypeFilter.All, marker, 0, DateTime.UtcNow.AddDays(-3), DateTime.UtcNow.AddDays(-2), CancellationToken.None);
            Assert.Empty(past);

            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() =>
                    viewer.LoadRecent(LogViewerService.LogTypeFilter.All, null, 0, null, null, cts.Token));
            }
        }

        [Fact]
        public void OldFiles_AreSkippedByTheTimeWindow_AndClearEmptiesTheFiles()
        {
            var folder = Path.Combine(Path.GetTempPath(), "SensorPulse.Tests", "logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The second line has no timestamp or level, so it belongs to the entry above it.
            File.WriteAllText(Path.Combine(folder, "SensorPulse-20200101.log"),
                "2020-01-01 10:00:00.000Z [AUTOMATION] [Rules] switched profile\nsecond line\n");
            var viewer = new LogViewerService(folder);

            var old = Assert.Single(viewer.LoadRecent(LogViewerService.LogTypeFilter.Automation, null, 0, null, null, CancellationToken.None));
            // The continuation line is joined with Environment.NewLine.
            Assert.Equal("switched profile" + Environment.NewLine + "second line", old.Message);
            Assert.Equal(new DateTime(2020, 1, 1, 10, 0, 0, DateTimeKind.Utc), old.TimestampUtc);
            // With a 60-minute limit the old file's entry is left out.
            Assert.Empty(viewer.LoadRecent(LogViewerService.LogTypeFilter.All, null, 60, null, null, CancellationToken.None));

            // ClearLogs returns the number of files it cleared, and nothing is read back
            // afterwards.
            Assert.Equal(1, viewer.ClearLogs());
            Assert.Empty(viewer.LoadRecent(LogViewerService.LogTypeFilter.All, null, 0, null, null, CancellationToken.None));
        }
    }
}
