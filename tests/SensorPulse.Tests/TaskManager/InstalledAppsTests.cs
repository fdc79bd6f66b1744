/*
 * Writes a fake uninstall entry under the current user's registry, enriches an entry built from a
 * shortcut with it, and removes the key again.
 */
using System;
using Microsoft.Win32;
using SensorPulse.Helpers;
using SensorPulse.Models;
using Xunit;

namespace SensorPulse.Tests.TaskManager
{
    public class InstalledAppsTests
    {
        /// <summary>
        /// HKCU needs no admin rights, and the subkey name marks it as a test key.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SensorPulseTestStudio";

        [Fact]
        public void ShortcutEntry_IsEnrichedFromItsUninstallKey()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Pulse Test Studio™");
                key.SetValue("Publisher", "Pulse Labs");
                key.SetValue("DisplayVersion", "2.5.1");
                // InstallDate is read as yyyyMMdd, so "20230501" gives 1 May 2023.
                key.SetValue("InstallDate", "20230501");
                // EstimatedSize is scaled by 1024: 2048 becomes 2048 * 1024 bytes.
                key.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
            }

            try
            {
                // As the Start Menu scan builds it from a shortcut named "Pulse Test Studio".
                var entry = new InstalledAppEntry { Name = "Pulse Test Studio", LaunchPath = @"C:\Start Menu\Pulse Test Studio.lnk" };
                InstalledAppsRegistryHelper.Enrich(entry);

                // The registry DisplayName with "™" replaces the shortcut-derived name, so
                // matching tolerates that difference.
                Assert.Equal(("Pulse Test Studio™", "Pulse Labs", "2.5.1", 2048L * 1024, new DateTime(2023, 5, 1)),
                    (entry.Name, entry.Publisher, entry.Version, entry.DiskBytes.Value, entry.InstallDate.Value));
            }
            finally
            {
                // false keeps the cleanup from throwing if the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }
    }
}
