using System.IO;
using SensorPulse.Helpers;
using Xunit;

namespace SensorPulse.Tests.Foundations
{
    public class InstallationIdentityTests
    {
        [Fact]
        public void Id_IsMadeOnceAndKeptInTheDataFolder()
        {
            var id = InstallationIdentity.Id;

            Assert.Matches("^[0-9a-f]{32}$", id);
            Assert.Equal(id, InstallationIdentity.Id);
            Assert.Equal(id, File.ReadAllText(Path.Combine(AppPaths.DataFolder, "installation.id")).Trim());
            Assert.StartsWith(TestEnvironment.DataRoot, AppPaths.DataFolder);
        }
    }
}
