/*
 * Checks that SnmpMonitorViewModel saves device edits to the test database as the V2 setting and
 * hands each change to its callback. Also checks that Load migrates the single-device V1 setting
 * and falls back to it when V2 cannot be parsed.
 */
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.Tests.Database;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Snmp
{
    public class SnmpSettingsTests
    {
        [Fact]
        public void DeviceEdits_AreSavedAsV2_AndHandedToTheMonitor()
        {
            using var database = TestDatabase.Create(out _);
            SnmpMonitoringSettings applied = null;
            using (var service = new SnmpMonitorService())
            {
                // The callback keeps the last settings it received and applies them to the
                // service, so the test can inspect what the monitor was given.
                var vm = new SnmpMonitorViewModel(database, service, null, s => { applied = s; service.ApplySettings(s); });
                vm.SnmpEnabled = true;
                vm.AddDeviceCommand.Execute(null);
                // The padded host still counts as configured, as the assertion on Devices[0]
                // shows.
                vm.SelectedDevice.Host = "  nas.local ";
                vm.SelectedDevice.TemplateId = "synology";
                // Turning off the first toggle of the synology template stores
                // "Snmp.Metric.CpuLoad" in DisabledMetrics.
                vm.SelectedDevice.SensorToggles[0].IsEnabled = false;
                // The copy becomes the selected device, gets its own Id, and takes the invalid
                // host set next.
                vm.DuplicateDeviceCommand.Execute(null);
                // 300 is out of range for an IPv4 part, so the copy shows a validation error and
                // does not count as configured.
                vm.SelectedDevice.Host = "10.0.0.300";
                Assert.True(vm.SelectedDevice.ShowHostValidationError);
                // The interval id "120" is stored as 120 seconds.
                vm.SnmpPollIntervalId = "120";

                Assert.True(SnmpSettingsStore.HasActiveDevices(applied));
                var stored = SnmpSettingsStore.Load(database);
                Assert.True(stored.Enabled);
                Assert.Equal(120, stored.PollIntervalSeconds);
                Assert.Equal(2, stored.Devices.Count);
                Assert.Equal("synology", stored.Devices[0].TemplateId);
                Assert.Equal(new[] { "Snmp.Metric.CpuLoad" }, stored.Devices[0].DisabledMetrics);
                Assert.NotEqual(stored.Devices[0].Id, stored.Devices[1].Id);
                Assert.True(SnmpSettingsStore.IsDeviceConfigured(stored.Devices[0]));
                Assert.False(SnmpSettingsStore.IsDeviceConfigured(stored.Devices[1]));

                // Removes the selected copy, leaving one stored device, and the status text counts
                // that one.
                vm.RemoveDeviceCommand.Execute(null);
                Assert.Single(SnmpSettingsStore.Load(database).Devices);
                Assert.Equal(Loc.Format("Snmp.Status.Pending", 1), vm.SnmpStatusText);
            }
        }

        [Fact]
        public void Load_MigratesTheSingleDeviceV1Setting_AndFallsBackToItWhenV2IsUnreadable()
        {
            using var database = TestDatabase.Create(out _);
            database.SetSetting(SnmpSettingsStore.LegacySettingKeyV1,
                "{\"enabled\":true,\"host\":\"192.168.1.1\",\"community\":\" lan \",\"templateId\":\"network_port1\",\"pollIntervalSeconds\":45,\"networkInterfaceIndex\":0," +
                "\"extraMetrics\":[{\"oid\":\"1.3.6.1.2.1.1.3.0\",\"name\":\"Up\",\"enabled\":true}]}");
            // Unreadable V2 JSON makes Load fall back to the V1 value above.
            database.SetSetting(SnmpSettingsStore.SettingKeyV2, "{not json");

            var settings = SnmpSettingsStore.Load(database);

            Assert.True(settings.Enabled);
            // The V1 interval of 45 is stored as 60.
            Assert.Equal(60, settings.PollIntervalSeconds);
            var device = Assert.Single(settings.Devices);
            // "network_port1" becomes template "network" with interface index 1, replacing the
            // stored 0.
            Assert.Equal("network", device.TemplateId);
            // The V1 community " lan " is trimmed, and its extraMetrics become ExtraSensors.
            Assert.Equal("lan", device.Community);
            Assert.Equal(1, device.NetworkInterfaceIndex);
            Assert.Equal("Up", Assert.Single(device.ExtraSensors).Name);
            Assert.True(SnmpSettingsStore.HasActiveDevices(settings));
        }
    }
}
