/*
 * Tests the setup program's install helpers inside a throwaway folder under the temp path: zip
 * extraction over an earlier install, the write probe for an install folder, copying the embedded
 * package with progress, the silent installer runner and shortcut creation. xUnit builds a new
 * instance for each test, so each test gets its own folder from the constructor and loses it in
 * Dispose. Several tests assert that folder is empty afterwards, which is how they show a helper
 * left no files behind.
 */
extern alias SensorPulseSetup;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SensorPulse.Shared;
using SensorPulseSetup::SensorPulse.Setup.Helpers;
using SensorPulseSetup::SensorPulse.Setup.Services;
using Xunit;

namespace SensorPulse.Tests.Setup
{
    public class SetupInstallTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (32 hex digits, no hyphens) keeps the folder unique for each test
        /// instance, so an empty-folder assertion never sees another test's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "SensorPulse.Tests." + Guid.NewGuid().ToString("N"));

        public SetupInstallTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            // Recursive delete removes whatever the test extracted or created; it throws if a file
            // in the tree is still open.
            Directory.Delete(_root, true);
        }

        [Fact]
        public void InstallFromZip_ExtractsOverAnEarlierInstallAndReturnsTheExecutable()
        {
            // CreateZip writes each entry's own name as its content, so the extracted exe holds
            // "SensorPulse.exe" and can be told apart from the "old" file written below.
            var zipPath = CreateZip("SensorPulse.exe", "Redist/", "Lang/de.txt");
            var installFolder = Path.Combine(_root, "install");
            Directory.CreateDirectory(installFolder);
            // Stands in for an earlier install; extraction has to overwrite this file rather than
            // fail on it.
            File.WriteAllText(Path.Combine(installFolder, "SensorPulse.exe"), "old");

            var executablePath = InstallService.InstallFromZip(zipPath, installFolder);

            Assert.Equal(Path.Combine(installFolder, "SensorPulse.exe"), executablePath);
            Assert.Equal("SensorPulse.exe", File.ReadAllText(executablePath));
            Assert.True(Directory.Exists(Path.Combine(installFolder, "Redist")));
            Assert.True(File.Exists(Path.Combine(installFolder, "Lang", "de.txt")));
        }

        [Fact]
        public void InstallFromZip_RefusesAnEntryThatLeavesTheFolder()
        {
            // "../outside.txt" resolves to _root itself, one level above the install folder.
            var zipPath = CreateZip("SensorPulse.exe", "../outside.txt");

            Assert.Throws<InvalidDataException>(() => InstallService.InstallFromZip(zipPath, Path.Combine(_root, "install")));
            // Checks that no file was written outside even though extraction threw.
            Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        }

        [Fact]
        public void CanWriteToFolder_ProbesTheNearestExistingFolderAndLeavesNoTrace()
        {
            // The Programs\SensorPulse path does not exist, so the probe has to use the nearest
            // existing parent, here _root; the next line shows it left neither a probe file nor a
            // created folder.
            Assert.True(InstallPaths.CanWriteToFolder(Path.Combine(_root, "Programs", "SensorPulse")));
            Assert.Empty(Directory.EnumerateFileSystemEntries(_root));

            // A blank path and a relative path are both reported as not writable.
            Assert.False(InstallPaths.CanWriteToFolder("  "));
            Assert.False(InstallPaths.CanWriteToFolder(Path.Combine("Programs", "SensorPulse")));
        }

        [Fact]
        public async Task EmbeddedPackage_IsCopiedWholeWithProgressRisingToOne()
        {
            var targetZipPath = Path.Combine(_root, "temp", "SensorPulse.Payload.zip");
            var progress = new RecordedProgress();

            // The temp subfolder does not exist beforehand, so the call has to create it before
            // writing the zip.
            var result = await new EmbeddedPackageSource().PreparePackageAsync(targetZipPath, progress, CancellationToken.None);

            Assert.Equal(targetZipPath, result);
            Assert.Equal(1d, progress.Values[progress.Values.Count - 1]);
            // The recorded list equals its own sorted copy only when the reported values never go
            // down.
            Assert.Equal(progress.Values.OrderBy(value => value), progress.Values);
            using (var archive = ZipFile.OpenRead(targetZipPath))
            {
                Assert.NotNull(archive.GetEntry("SensorPulse.exe"));
                Assert.NotNull(archive.GetEntry("Redist/"));
            }
        }

        [Fact]
        public void PawnIoSilentInstall_WithoutTheInstaller_ReturnsFalse()
        {
            // Neither the installer path under Redist nor the empty path exists, so both runs must
            // return false.
            Assert.False(PawnIoSilentInstall.TryRun(Path.Combine(_root, "Redist", "PawnIO_setup.exe"), true, 1000));
            Assert.False(PawnIoSilentInstall.TryRun("", false, 1000));
        }

        [Fact]
        public void Shortcuts_WithoutComOrShellFolders_AreSkippedWithoutFailingTheInstall()
        {
            // Mono has no WScript.Shell (GetTypeFromProgID throws) and no Start-menu folder.
            ShortcutService.CreateStartMenuShortcut(Path.Combine(_root, "SensorPulse.exe"), _root);
            // Both calls must return without throwing on a platform without COM; the assertion
            // below shows neither left a file.
            ShortcutService.CreateDesktopShortcut(Path.Combine(_root, "SensorPulse.exe"), _root);

            Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
        }

        /// <summary>Each entry holds its own name; a name ending in "/" is a folder entry.</summary>
        private string CreateZip(params string[] entryNames)
        {
            var zipPath = Path.Combine(_root, "package.zip");
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var entryName in entryNames)
                {
                    // In Create mode a ZipArchive allows only one open entry stream at a time, so
                    // each writer is closed before the next entry is created.
                    using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
                    {
                        // Folder entries ("Redist/") get empty content; file entries get their own
                        // name.
                        writer.Write(entryName.EndsWith("/") ? "" : entryName);
                    }
                }
            }

            return zipPath;
        }

        /// <summary>
        /// Records each Report call in order and at once, unlike Progress&lt;T&gt;, which posts to
        /// the synchronization context, so every value is in the list by the time the awaited call
        /// returns.
        /// </summary>
        private sealed class RecordedProgress : IProgress<double>
        {
            public List<double> Values { get; } = new List<double>();

            public void Report(double value)
            {
                Values.Add(value);
            }
        }
    }
}
