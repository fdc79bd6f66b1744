/*
 * Exercises LanguagePackService in the test data folder. InstallFromZip gets zips whose single
 * entry sits at different paths, and Uninstall is tried on an added and a bundled language.
 * Results are compared to localized message texts, and the PacksChanged event is counted.
 */
using System;
using System.IO;
using System.IO.Compression;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using Xunit;

namespace SensorPulse.Tests.Foundations
{
    public class LanguagePackServiceTests
    {
        /// <summary>
        /// Writes a zip with one entry at entryName holding a small HTML page; a new GUID in the
        /// file name keeps zips apart.
        /// </summary>
        private static string MakeZip(string entryName)
        {
            var path = Path.Combine(TestEnvironment.DataRoot, "pack-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
                writer.Write("<html><body><section id=\"tools\">Outils</section></body></html>");
            return path;
        }

        [Fact]
        public void InstallFromZip_UnpacksTheHelpFolder_AndRefusesAManualOutsideALanguageFolder()
        {
            var changes = 0;
            EventHandler onChanged = (_, _) => changes++;
            LanguagePackService.PacksChanged += onChanged;
            try
            {
                // "Help/index.html" sits directly under Help with no language folder. The install
                // reports failure and raises no PacksChanged.
                Assert.Equal(Loc.Get("Main.LanguagePack.ExtractFailed"), LanguagePackService.InstallFromZip(MakeZip("Help/index.html")));
                Assert.Equal(0, changes);

                Assert.Equal(Loc.Get("Main.LanguagePack.Success"), LanguagePackService.InstallFromZip(MakeZip("Help/fr/index.html")));
                Assert.Equal(1, changes);
                // The fr entry lands under AppPaths.DataFolder as Help/fr with the name
                // HelpService.ManualFileName.
                Assert.True(File.Exists(Path.Combine(AppPaths.DataFolder, "Help", "fr", HelpService.ManualFileName)));
                Assert.Equal(Loc.Get("Main.LanguagePack.Status.Installed"), LanguagePackService.GetStatusText("fr"));
            }
            finally
            {
                // The event is static, so the handler is removed even when an assert fails.
                LanguagePackService.PacksChanged -= onChanged;
            }
        }

        [Fact]
        public void Uninstall_RemovesAPack_AndRefusesTheBundledLanguages()
        {
            var pack = Path.Combine(AppPaths.DataFolder, "Help", "pl");
            Directory.CreateDirectory(pack);

            Assert.Equal(Loc.Get("Main.LanguagePack.UninstallSuccess"), LanguagePackService.Uninstall("pl"));
            Assert.False(Directory.Exists(pack));
            Assert.Equal(Loc.Get("Main.LanguagePack.CannotUninstallBundled"), LanguagePackService.Uninstall("de"));
        }
    }
}
