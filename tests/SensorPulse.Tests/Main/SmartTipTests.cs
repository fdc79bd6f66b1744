using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using Xunit;

namespace SensorPulse.Tests.Main
{
    public class SmartTipTests
    {
        private static SmartTipService.AnalysisContext Context(int coverage, bool engineOnly, bool saveToDb, int favourites,
            params HardwareHealthItem[] health) => new SmartTipService.AnalysisContext
            {
                EngineCoveragePercent = coverage,
                EngineOnlyMode = engineOnly,
                SaveReadingsToDatabase = saveToDb,
                FavoriteSensorCount = favourites,
                HealthItems = health,
            };

        [Fact]
        public void Analyze_PutsHealthWarningsFirst_AndOffersOneClickActions()
        {
            bool quiet = false, engineOnly = false, saveToDb = false;
            var context = Context(95, false, false, 2,
                new HardwareHealthItem
                {
                    Category = HardwareSensorHealthHelper.HealthCategory.BatteryCharge, DeviceName = "Battery",
                    Severity = SensorSeverity.Warning, Headline = "Battery low", Detail = "12 %",
                },
                new HardwareHealthItem
                {
                    Category = HardwareSensorHealthHelper.HealthCategory.StorageWear, DeviceName = "SSD",
                    Severity = SensorSeverity.Normal, Headline = "SSD healthy",
                });
            context.ApplyQuietProfile = () => quiet = true;
            context.EnableEngineOnly = () => engineOnly = true;
            context.EnableDatabaseSave = () => saveToDb = true;

            var tips = SmartTipService.Analyze(context).ToList();

            Assert.True(tips[0].IsWarning);
            Assert.Equal("Battery low – 12 %", tips[0].Message);
            Assert.DoesNotContain(tips, tip => tip.Message.Contains("SSD"));
            var engineTip = tips.Single(tip => tip.Id == "EngineOnlyRecommended");
            Assert.Contains("95", engineTip.Message);
            Assert.DoesNotContain(tips, tip => tip.Id == "LocalApiHint");

            tips[0].ActionCommand.Execute(null);
            engineTip.ActionCommand.Execute(null);
            tips.Single(tip => tip.Id == "EnableDatabaseForHistory").ActionCommand.Execute(null);
            Assert.True(quiet && engineOnly && saveToDb);
        }

        [Fact]
        public void Analyze_GivesOnlyTheApiHint_WhenNothingElseApplies()
        {
            // Engine-only already on, readings already stored: no configuration tip is left.
            var tips = SmartTipService.Analyze(Context(95, true, true, 3)).ToList();

            var expected = ProcessElevationHelper.IsElevated() ? "LocalApiHint" : "AdminMissingSensors";
            Assert.Equal(new[] { expected }, tips.Select(tip => tip.Id));
            Assert.Null(tips[0].ActionCommand);
        }
    }
}
