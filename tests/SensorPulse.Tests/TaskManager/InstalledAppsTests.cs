using System;
using Microsoft.Win32;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Tests.Database;
using Xunit;

namespace SensorPulse.Tests.TaskManager
{
    public class InstalledAppsTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SensorPulseTestStudio";

        [Fact]
        public void RegistryEnrichedEntry_IsSavedAndReadBackFromTheDatabase()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Pulse Test Studio™");
                key.SetValue("Publisher", "Pulse Labs");
                key.SetValue("DisplayVersion", "2.5.1");
                key.SetValue("InstallDate", "20230501");
                key.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
            }

            try
            {
                // As the Start Menu scan builds it from a shortcut named "Pulse Test Studio".
                var entry = new InstalledAppEntry { Name = "Pulse Test Studio", LaunchPath = @"C:\Start Menu\Pulse Test Studio.lnk", CategoryKey = "Games", IsGame = true };
                InstalledAppsRegistryHelper.Enrich(entry);

                using (var db = TestDatabase.Create(out var path))
                {
                    db.SaveInstalledApps(new[] { entry });

                    const string row = " FROM installed_apps WHERE LaunchPath = 'C:\\Start Menu\\Pulse Test Studio.lnk';";
                    Assert.Equal("Pulse Test Studio™", TestDatabase.Scalar(path, "SELECT Name" + row));
                    Assert.Equal("Pulse Labs|2.5.1|Games|1", TestDatabase.Scalar(path, "SELECT Publisher || '|' || Version || '|' || CategoryKey || '|' || IsGame" + row));
                    Assert.Equal(2048L * 1024, Convert.ToInt64(TestDatabase.Scalar(path, "SELECT DiskBytes" + row)));
                    Assert.Equal(new DateTime(2023, 5, 1), DatabaseTimestampHelper.Parse((string)TestDatabase.Scalar(path, "SELECT InstallDate" + row)));
                    Assert.Equal(entry.ScannedAt.Date, DatabaseTimestampHelper.Parse((string)TestDatabase.Scalar(path, "SELECT ScannedAt" + row)).Date);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }
    }
}
