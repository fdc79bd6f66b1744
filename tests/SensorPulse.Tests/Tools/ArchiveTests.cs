/*
 * Round-trips files through the archive service in the first test. It lists a folder, zips the
 * listed paths while counting progress reports, extracts over an existing file, and re-zips a
 * folder whose own archive lies inside it. The second test checks the failure paths: a cancelled
 * token, a source with no files, and an entry whose name climbs out of the extraction folder. Each
 * test works in its own temporary folder made by NewFolder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Tools
{
    public class ArchiveTests
    {
        /// <summary>
        /// A new GUID folder on every call keeps the tests from sharing files.
        /// </summary>
        private static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "SensorPulse.Tests", "zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void CreateAndExtract_RoundTripsAFolderAndAFile_AndListsFoldersFirst()
        {
            var root = NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "Logs", "Sub"));
            File.WriteAllText(Path.Combine(root, "Logs", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(root, "Logs", "Sub", "b.txt"), "beta");
            File.WriteAllText(Path.Combine(root, "report.csv"), "1,2");
            var service = new ArchiveCompressionService();

            var listing = service.ListDirectory(root);
            // Folders come before files in the listing, so "Logs" precedes "report.csv".
            Assert.Equal(new[] { "Logs", "report.csv" }, listing.Select(e => e.Name));
            Assert.True(listing[0].IsDirectory);

            var archive = Path.Combine(root, "out", "pack.zip");
            var reports = 0;
            // Listed folders are zipped recursively, with entry names relative to the listed item
            // and separated by forward slashes.
            service.CreateZipArchive(archive, listing.Select(e => e.FullPath).ToList(), CompressionLevel.Optimal,
                new SyncProgress(_ => reports++), CancellationToken.None);
            using (var zip = ZipFile.OpenRead(archive))
                Assert.Equal(new[] { "Logs/a.txt", "Logs/Sub/b.txt", "report.csv" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            // One progress report per file added: three files give three reports.
            Assert.Equal(3, reports);

            var target = Path.Combine(root, "unpacked");
            // A stale report.csv already sits in the target, so extraction must overwrite "old"
            // with "1,2".
            File.WriteAllText(Path.Combine(NewFolderAt(target), "report.csv"), "old");
            service.ExtractZipArchive(archive, target, null, CancellationToken.None);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "Logs", "Sub", "b.txt")));
            Assert.Equal("1,2", File.ReadAllText(Path.Combine(target, "report.csv")));

            // Packing the folder again into the archive that already lies inside it.
            service.CreateZipArchive(archive, new[] { root }, CompressionLevel.Fastest, null, CancellationToken.None);
            // The archive from the first pass must be skipped instead of being packed into itself.
            using (var zip = ZipFile.OpenRead(archive))
                Assert.DoesNotContain(zip.Entries, e => e.Name == "pack.zip");
        }

        [Fact]
        public void Create_CancelledOrEmpty_Throws_AndExtract_RefusesAnEntryEscapingTheFolder()
        {
            var root = NewFolder();
            File.WriteAllText(Path.Combine(root, "x.txt"), "x");
            var service = new ArchiveCompressionService();
            var archive = Path.Combine(root, "c.zip");
            using (var cts = new CancellationTokenSource())
            {
                // The token is cancelled before the call, so CreateZipArchive must throw instead
                // of finishing.
                cts.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() =>
                    service.CreateZipArchive(archive, new[] { Path.Combine(root, "x.txt") }, CompressionLevel.Fastest, null, cts.Token));
            }

            Directory.CreateDirectory(Path.Combine(root, "empty"));
            // A source holding no files is an error rather than a way to produce an empty zip.
            Assert.Throws<InvalidOperationException>(() =>
                service.CreateZipArchive(archive, new[] { Path.Combine(root, "empty") }, CompressionLevel.Fastest, null, CancellationToken.None));

            var evil = Path.Combine(root, "evil.zip");
            // Builds an archive by hand with a "../" entry, which extraction must refuse.
            using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("../escaped.txt").Open()))
                writer.Write("bad");
            var target = Path.Combine(root, "target");
            Assert.Throws<InvalidOperationException>(() => service.ExtractZipArchive(evil, target, null, CancellationToken.None));
            // The refusal must come before anything is written outside the target folder.
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
        }

        private static string NewFolderAt(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Reports inline on the calling thread; Progress&lt;T&gt; would post to a captured
        /// context, and the count could still be unchanged when it is asserted.
        /// </summary>
        private sealed class SyncProgress : IProgress<ArchiveCompressionProgress>
        {
            private readonly Action<ArchiveCompressionProgress> _report;

            public SyncProgress(Action<ArchiveCompressionProgress> report)
            {
                _report = report;
            }

            public void Report(ArchiveCompressionProgress value) => _report(value);
        }
    }
}
