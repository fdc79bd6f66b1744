/*
 * Drives AlertService with timed readings to check when Process emits an alert entry, meaning a
 * severity change, an escalation within the guard, or a repeat, and when it stays silent. It also
 * covers how Evaluate applies hysteresis, per-sensor overrides built through the threshold view
 * model, muting, and the special rules for battery, wear, fan and never-moving readings. Each test
 * starts from a new AlertService, so no state carries over between them.
 */
using System;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Sensors
{
    public class AlertServiceTests
    {
        /// <summary>
        /// Base time for readings; offsets are given in minutes.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0);

        /// <summary>
        /// Reorders the arguments into SensorPresentationTests.Info's order and fixes the hardware
        /// name to "Test hardware".
        /// </summary>
        private static SensorInfo Info(string id, string name, string type, string unit, string hardwareType) =>
            SensorPresentationTests.Info(id, name, hardwareType, "Test hardware", type, unit);

        private static readonly SensorInfo CpuTemp = Info("/intelcpu/0/temperature/0", "CPU Package", "Temperature", "°C", "Cpu");

        /// <summary>A reading inside a session that has already moved between 40 and 60.</summary>
        private static AlertEntry Process(AlertService alerts, SensorInfo info, double value, double minutes, out SensorSeverity severity) =>
            alerts.Process(info, value, T0.AddMinutes(minutes), 40, 60, true, out severity);

        [Fact]
        public void Process_EmitsOnChangeEscalationAndRepeatOnly()
        {
            var alerts = new AlertService();

            // 85 lies between the default Temperature limits of 80 and 90, so the result is
            // Warning, and the first change emits an entry.
            var warning = Process(alerts, CpuTemp, 85, 0, out var severity);
            Assert.Equal(SensorSeverity.Warning, severity);
            Assert.Equal(Loc.Format("Alert.Message.Format", Loc.GetSeverity(SensorSeverity.Warning, true), "CPU Package", "Test hardware",
                SensorUnitHelper.Format("Temperature", "°C", 85, null)), warning.Message);
            // A minute later the severity is still Warning, so no entry is emitted.
            Assert.Null(Process(alerts, CpuTemp, 86, 1, out _));

            // Within the two-minute guard only Warning -> Critical gets through.
            Assert.Equal(SensorSeverity.Critical, Process(alerts, CpuTemp, 91, 1.5, out _).Severity);
            // Dropping back to Warning half a minute after the critical alert is held back, but
            // the returned severity is still Warning.
            Assert.Null(Process(alerts, CpuTemp, 85, 2, out severity));
            Assert.Equal(SensorSeverity.Warning, severity);
            // Five minutes after the last emitted alert, the same Warning is emitted again as a
            // repeat.
            Assert.NotNull(Process(alerts, CpuTemp, 85, 6.5, out _));

            // Returning to Normal emits nothing.
            Assert.Null(Process(alerts, CpuTemp, 50, 7, out severity));
            Assert.Equal(SensorSeverity.Normal, severity);
        }

        [Fact]
        public void Evaluate_UsesHysteresisOverridesMuteAndHealthRules()
        {
            var alerts = new AlertService();
            // The warning limit is 80 with a hysteresis of 5, so a Warning holds down to 75: 82
            // enters it, 77 keeps it and 74 releases it.
            alerts.ApplyThresholds(new[] { new SensorThreshold("Temperature", 80, 90) { WarningHysteresis = 5 } });
            Process(alerts, CpuTemp, 82, 0, out _);
            Process(alerts, CpuTemp, 77, 1, out var held);
            Process(alerts, CpuTemp, 74, 2, out var released);
            Assert.Equal((SensorSeverity.Warning, SensorSeverity.Normal), (held, released));

            // Edited in the threshold dialog's view model, then stored as this sensor's override.
            var edit = new ThresholdItemViewModel(alerts.GetThreshold("Temperature"), "CPU Package (Test hardware)") { WarningValue = 55, CriticalValue = 58 };
            // The per-sensor override of 55/58 replaces the type limits, so 59 is Critical even
            // though it is below 80.
            alerts.SetSensorOverride(CpuTemp.Identifier, edit.ToModel());
            Assert.Equal(SensorSeverity.Critical, alerts.Evaluate(CpuTemp, 59, 40, 60, true));

            // Muting suppresses the entry but not the evaluation, so the out severity still
            // reports Critical.
            alerts.SetMuted(CpuTemp.Identifier, true);
            Assert.Null(Process(alerts, CpuTemp, 95, 10, out var muted));
            Assert.Equal(SensorSeverity.Critical, muted);

            var battery = Info("/battery/0/level/0", "Charge Level", "Level", "%", "Battery");
            var wear = Info("/nvme/0/level/0", "Percentage Used", "Level", "%", "Storage");
            var fan = Info("/lpc/nct/fan/0", "Fan #2", "Fan", "RPM", "SuperIO");
            // A battery level of 8% rates as Critical, while a reading of 0 in a session whose
            // minimum is also 0 is expected to stay Normal.
            Assert.Equal(SensorSeverity.Critical, alerts.Evaluate(battery, 8, 8, 60, true));
            Assert.Equal(SensorSeverity.Normal, alerts.Evaluate(battery, 0, 0, 60, true));
            Assert.Equal(SensorSeverity.Warning, alerts.Evaluate(wear, 93, 80, 90, true));
            // A fan at 0 RPM with a session minimum of 0 is expected to stay Normal.
            Assert.Equal(SensorSeverity.Normal, alerts.Evaluate(fan, 0, 0, 900, true));
            // A reading that never moved this session is treated as a fixed value, not an alarm.
            Assert.Equal(SensorSeverity.Normal, alerts.Evaluate(Info("/x/temperature/1", "Probe", "Temperature", "°C", "Cpu"), 95));
        }
    }
}
