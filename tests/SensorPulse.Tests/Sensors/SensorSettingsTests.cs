/*
 * Round-trips the JSON settings of alert thresholds, per-sensor overrides, mutes, fan curve
 * presets, alert actions and monitoring rules through a test SQLite database. Each test opens a
 * database of its own, writes through one service or store, and reads back through a new instance,
 * so the checks cover what was persisted and not only what is in memory. The tests also cover
 * damaged settings, cooldowns and identifiers that changed between runs.
 */
using System.Collections.Generic;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.Tests.Database;
using Xunit;

namespace SensorPulse.Tests.Sensors
{
    /// <summary>The JSON settings of alerts, fans, alert actions and rules on a SQLite file.</summary>
    public class SensorSettingsTests
    {
        /// <summary>
        /// The out value of Create is not needed here and is discarded.
        /// </summary>
        private static DatabaseService OpenDatabase() => TestDatabase.Create(out _);

        [Fact]
        public void AlertStores_RoundTripThresholdsOverridesAndMutes()
        {
            using var database = OpenDatabase();
            // Saved as "temperature" but read back as "Temperature", so the threshold lookup must
            // ignore case.
            AlertThresholdStore.Save(database, new[] { new SensorThreshold("temperature", 70, 85) { WarningHysteresis = 2, CarefulValue = 60 } });
            var alerts = new AlertService();
            AlertThresholdStore.LoadInto(alerts, database);
            var temperature = alerts.GetThreshold("Temperature");
            Assert.Equal((70.0, 85.0, 2.0, 60.0), (temperature.WarningValue, temperature.CriticalValue, temperature.WarningHysteresis, temperature.CarefulValue));
            // Fan was not saved, so its lower-is-worse setting comes from the built-in defaults.
            Assert.True(alerts.GetThreshold("Fan").LowerIsWorse);

            // The third constructor argument is read back as LowerIsWorse, as the assertion below
            // shows.
            SensorThresholdOverrideStore.SetOverride(database, "/cpu/t0", new SensorThreshold("/cpu/t0", 50, 60, true) { CriticalHysteresis = 1 });
            SensorThresholdOverrideStore.SetOverride(database, "/cpu/t1", new SensorThreshold("/cpu/t1", 1, 2));
            SensorThresholdOverrideStore.RemoveOverride(database, "/cpu/t1");
            // Removing t1 leaves only the t0 override.
            var stored = Assert.Single(SensorThresholdOverrideStore.Load(database));
            Assert.Equal(("/cpu/t0", 50.0, 60.0, true, 1.0), (stored.Key, stored.Value.WarningValue, stored.Value.CriticalValue, stored.Value.LowerIsWorse, stored.Value.CriticalHysteresis));

            MutedAlertsStore.Save(database, new[] { "/a", "/b", "/a" });
            // The duplicate "/a" collapses; the ids are sorted here because the loaded order is
            // not relied on.
            Assert.Equal(new[] { "/a", "/b" }, MutedAlertsStore.Load(database).OrderBy(id => id));

            // Damaged settings fall back to the built-in limits instead of failing.
            database.SetSetting(AlertThresholdStore.SettingKey, "{broken");
            Assert.Equal(80, AlertThresholdStore.Load(database).Single(t => t.SensorType == "Temperature").WarningValue);
        }

        [Fact]
        public void FanCurvePresets_AreStoredPerFanAndAutomaticCurvesStayOff()
        {
            using var database = OpenDatabase();
            // The stored flag turns automatic curves on, yet the load at the end of this test must
            // report them off.
            database.SetSetting(FanCurveStore.SettingKey, "{\"autoEnabled\":true,\"assignments\":[]}");
            // The hardware service is never started here; the preset logic does not read any fans.
            var fans = new FanControlService(new HardwareMonitorService());
            new FanCurveAutoService(fans, database).SetUserPreset("/lpc/nct6798d/control/0", "Nuvoton NCT6798D", "Fan #1", FanCurvePreset.Silent);

            var reloaded = new FanCurveAutoService(fans, database);
            // The control's identifier changed since; the preset is found again by board and fan name.
            var fan = new FanControlItem { Identifier = "/lpc/nct6798d/control/3", HardwareName = "Nuvoton NCT6798D", Name = "FAN 1", ControlMode = Loc.Get("Fan.Mode.Software") };
            // The stored control identifier ended in control/0, but the preset is matched again by
            // board name and fan name.
            Assert.Equal(FanCurvePreset.Silent, reloaded.GetDisplayPreset(fan));
            fan.ControlMode = Loc.Get("Fan.Mode.Default");
            // In Default mode the displayed preset is Manual, whatever preset is stored.
            Assert.Equal(FanCurvePreset.Manual, reloaded.GetDisplayPreset(fan));
            Assert.False(FanCurveStore.Load(database).AutoEnabled);
        }

        [Fact]
        public void AlertActions_SwitchTheProfileOnCriticalOnly()
        {
            using var database = OpenDatabase();
            var actions = new AlertActionService(database);
            actions.Settings.PlaySoundOnCritical = true;
            actions.Settings.SwitchProfileOnCritical = true;
            actions.Settings.CriticalProfile = MonitoringProfileId.Quiet;
            // Saves the settings so the new service below reads them from the database.
            actions.Save();

            var switched = new List<MonitoringProfileId>();
            var reloaded = new AlertActionService(database);
            // A Warning does nothing; only the Critical alert switches to the Quiet profile.
            reloaded.HandleAlert(SensorSeverity.Warning, switched.Add);
            reloaded.HandleAlert(SensorSeverity.Critical, switched.Add);
            Assert.Equal("Quiet", string.Join(",", switched));
        }

        [Fact]
        public void MonitoringRules_QuietAbove88AndUserRulesFireOncePerCooldown()
        {
            using var database = OpenDatabase();
            var engine = new MonitoringRuleEngine(database);
            engine.SaveRules(new[]
            {
                // The rule the "quiet above 88 °C" switch stores.
                new MonitoringRule { Id = "auto-quiet-high-temp", SensorType = "Temperature", Threshold = 88, ActionParameter = "Quiet" },
                new MonitoringRule { SensorIdentifier = "/gpu/0/load/0", Comparison = "LessThan", Threshold = 5, ActionParameter = "night" },
            });

            var applied = new List<MonitoringProfileId>();
            // 88 is not above 88 and a load of 50 is not below 5, so neither rule fires.
            engine.Evaluate(Samples(88, 50), applied.Add);
            Assert.Empty(applied);
            // 92 and a load of 3 fire both rules; the lower-case "night" parameter maps to the
            // Night profile.
            engine.Evaluate(Samples(92, 3), applied.Add);
            // A second matching sample right afterwards is inside each rule's cooldown, so nothing
            // more is applied.
            engine.Evaluate(Samples(95, 2), applied.Add);
            Assert.Equal("Quiet,Night", string.Join(",", applied));

            var reloaded = new MonitoringRuleEngine(database).Rules;
            Assert.Equal(2, reloaded.Count);
            // The GPU rule had no Id, so one must be assigned when the rules are stored.
            Assert.All(reloaded, rule => Assert.False(string.IsNullOrEmpty(rule.Id)));
            Assert.Equal(("Temperature", "GreaterThan", 88.0, "SwitchProfile"), (reloaded[0].SensorType, reloaded[0].Comparison, reloaded[0].Threshold, reloaded[0].Action));
        }

        /// <summary>
        /// Builds a CPU temperature sample and a GPU load sample whose identifiers match the rules
        /// saved above.
        /// </summary>
        private static List<SensorSample> Samples(double cpuTemperature, double gpuLoad) => new List<SensorSample>
        {
            new SensorSample { Info = new SensorInfo { Identifier = "/cpu/0/temperature/0", SensorType = "Temperature" }, Value = cpuTemperature },
            new SensorSample { Info = new SensorInfo { Identifier = "/gpu/0/load/0", SensorType = "Load" }, Value = gpuLoad },
        };
    }
}
