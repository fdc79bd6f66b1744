using SensorPulse.Models;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Foundations
{
    public class SensorViewModelTests
    {
        private static SensorInfo Info(bool inactive = false) => new SensorInfo
        {
            Identifier = "/amdcpu/0/temperature/0",
            Name = "Core (Tctl)",
            HardwareName = "AMD Ryzen 7",
            HardwareType = "Cpu",
            SensorType = "Temperature",
            Unit = "°C",
            GroupKey = "cpu",
            IsInactive = inactive,
        };

        [Fact]
        public void Update_TracksValueMinMaxSeverityAndSparkline()
        {
            var vm = new SensorViewModel(Info());
            Assert.False(vm.HasReading);
            Assert.Equal(double.MaxValue, vm.Min);

            vm.Update(50, SensorSeverity.Normal, seedHistory: true);
            vm.Update(85.25, SensorSeverity.Warning);
            vm.Update(40, SensorSeverity.Normal);

            Assert.True(vm.HasReading);
            Assert.Equal(40, vm.Value);
            Assert.Equal(40, vm.Min);
            Assert.Equal(85.25, vm.Max);
            Assert.Equal(SensorSeverity.Normal, vm.Severity);
            Assert.Equal(new[] { 50.0, 50.0, 85.25, 40.0 }, vm.GetSamples());
            Assert.Equal(85.3.ToString("0.#"), vm.DisplayMax);
        }

        [Fact]
        public void SyncMetadataFrom_ReportsGroupAndInactiveChanges()
        {
            var vm = new SensorViewModel(Info());

            Assert.False(vm.SyncMetadataFrom(Info(), out var unchangedGroup));
            Assert.False(unchangedGroup);

            Assert.True(vm.SyncMetadataFrom(Info(inactive: true), out var groupChanged));
            Assert.True(groupChanged);
            Assert.True(vm.IsInactive);
        }
    }
}
