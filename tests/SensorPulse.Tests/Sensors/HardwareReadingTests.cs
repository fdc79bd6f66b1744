/*
 * Exercises the hardware reader against an in-memory hardware tree that is rebuilt in the
 * constructor and cleared in Dispose. The tests cover start-up progress, full and targeted reads,
 * refresh, restart, the read timeout event, shutdown, the watchdog timer, engine-only mode, fan
 * control and the PCI bus mutex. StandInMachine and SensorReadingOptions.EngineOnlyMode are
 * static, so every test must leave them reset through Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.StandIn;
using SensorPulse.Helpers;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Sensors
{
    /// <summary>
    /// HardwareMonitorService, its watchdog and FanControlService over a stand-in machine with a
    /// CPU, an NVIDIA GPU without temperature (so the direct NVML read is tried and nvml.dll is
    /// missing), an NVMe drive, a board with one controllable fan and an idle network adapter.
    /// </summary>
    public sealed class HardwareReadingTests : IDisposable
    {
        /// <summary>
        /// Identifier of the CPU's second load sensor (index 1), used for targeted reads.
        /// </summary>
        private const string SecondCoreLoad = "/intelcpu/0/load/1";
        private readonly StandInHardware _cpu = new StandInHardware(HardwareType.Cpu, "Intel Core i7-12700K", "intelcpu", "0");
        private readonly StandInHardware _gpu = new StandInHardware(HardwareType.GpuNvidia, "NVIDIA GeForce RTX 4070", "gpu-nvidia", "0");
        /// <summary>
        /// Receives whatever the fan service writes to the board's control sensor, so the tests can
        /// inspect the software value and control mode.
        /// </summary>
        private readonly StandInControl _fanControl = new StandInControl();

        public HardwareReadingTests()
        {
            // Clears the static machine first, in case an earlier test left hardware behind.
            StandInMachine.Clear();
            _cpu.AddSensor(SensorType.Temperature, "CPU Package", 0, 61f);
            _cpu.AddSensor(SensorType.Load, "CPU Core", 0, 20f);
            _cpu.AddSensor(SensorType.Load, "CPU Core", 1, 40f);
            _gpu.AddSensor(SensorType.Load, "GPU Core", 0, 35f);
            var disk = new StandInHardware(HardwareType.Storage, "Samsung SSD 980 PRO 1TB", "nvme", "0");
            disk.AddSensor(SensorType.Temperature, "Temperature", 0, 38f);
            // This sensor is expected to be dropped from reads; ReadAll later asserts that its
            // identifier is absent.
            disk.AddSensor(SensorType.Temperature, "Warning Temperature", 1, 70f);
            var board = new StandInHardware(HardwareType.Motherboard, "ASUS ROG STRIX", "motherboard");
            var superIo = board.AddSubHardware(new StandInHardware(HardwareType.SuperIO, "Nuvoton NCT6798D", "lpc", "nct6798d"));
            superIo.AddSensor(SensorType.Fan, "Fan #1", 0, 900f);
            // The control sensor shares the fan's index 0 and is backed by _fanControl, which
            // makes it the one controllable fan.
            superIo.AddSensor(SensorType.Control, "Fan #1", 0, 40f, _fanControl);
            var nic = new StandInHardware(HardwareType.Network, "Ethernet", "nic", "0");
            // A constant zero throughput is expected to mark the adapter's sensor as inactive.
            nic.AddSensor(SensorType.Throughput, "Upload Speed", 0, 0f);
            foreach (var hardware in new IHardware[] { _cpu, _gpu, disk, board, nic })
                StandInMachine.Add(hardware);
        }

        public void Dispose()
        {
            StandInMachine.Clear();
            // Engine-only mode is a static switch set by one test, so it is reset here for the
            // tests that follow.
            SensorReadingOptions.EngineOnlyMode = false;
        }

        [Fact]
        public void StartAndReadAll_ReportWarmupAndMergeNamedGroupedSamples()
        {
            var progress = new List<string>();
            using var hardware = new HardwareMonitorService();
            // The progress callback runs on another thread, so the list is locked both here and
            // when it is read.
            hardware.Start((done, total) => { lock (progress) progress.Add(done + "/" + total); });
            Assert.True(SpinWait.SpinUntil(() => { lock (progress) return progress.Contains("2/2"); }, 5000));
            // Warm-up reports two steps, and the first report is expected to be 1/2.
            Assert.Equal("1/2", progress[0]);

            // The argument is a timeout in milliseconds; ReadAll returns an empty read when the
            // timeout passes, as a later test shows.
            var byId = hardware.ReadAll(10000).ToDictionary(s => s.Info.Identifier);

            var package = byId["/intelcpu/0/temperature/0"];
            Assert.Equal((61.0, "°C", "Cpu", "cpu"), (package.Value, package.Info.Unit, package.Info.HardwareType, package.Info.GroupKey));
            // The CPU load sensor with index 1 is named with the one-based suffix #2.
            Assert.Equal("CPU Core #2", byId[SecondCoreLoad].Info.Name);
            // The GPU has no temperature, so nvml.dll is tried; its absence must not empty the read.
            Assert.Equal(35, byId["/gpu-nvidia/0/load/0"].Value);
            Assert.False(byId.ContainsKey("/nvme/0/temperature/1"));
            Assert.Equal("nvme:0", byId["/nvme/0/temperature/0"].Info.HardwareInstanceId);
            Assert.True(byId["/nic/0/throughput/0"].Info.IsInactive);
            Assert.True(hardware.IsSensorCatalogReady);
        }

        [Fact]
        public void ReadSensors_ReturnsOnlyTheTargetsNamedAndGroupedAsInAFullRead()
        {
            using var hardware = new HardwareMonitorService();
            hardware.Start();

            // Before any full read the owning hardware is unknown, so the whole tree is read.
            var beforeCatalog = Assert.Single(hardware.ReadSensors(new[] { SecondCoreLoad }, highPriority: true));
            // The full read fills the catalog, so later targeted reads can look up the owning
            // hardware.
            hardware.ReadAll(10000);
            ((StandInSensor)_cpu.Sensors[2]).Reading = 44f;
            // The new reading of 44 proves that the targeted read updates the hardware instead of
            // returning the cached value.
            var afterCatalog = Assert.Single(hardware.ReadSensors(new[] { SecondCoreLoad }));

            Assert.Equal(("CPU Core #2", "cpu"), (beforeCatalog.Info.Name, beforeCatalog.Info.GroupKey));
            Assert.Equal(("CPU Core #2", "cpu", 44.0), (afterCatalog.Info.Name, afterCatalog.Info.GroupKey, afterCatalog.Value));
            // An empty list of targets gives an empty result.
            Assert.Empty(hardware.ReadSensors(new string[0]));

            // A hardware update that throws on the reader gives an empty read, not an exception.
            _cpu.Updating = () => throw new InvalidOperationException("device gone");
            // The exception thrown by the hardware update must not escape ReadSensors.
            Assert.Empty(hardware.ReadSensors(new[] { SecondCoreLoad }));
        }

        [Fact]
        public void RefreshRestartTimeoutAndShutdown()
        {
            using var hardware = new HardwareMonitorService();
            hardware.Start();
            var package = (StandInSensor)_cpu.Sensors[0];
            package.Reading = 75f;
            // Refresh updates the hardware, so Value picks up the new reading.
            hardware.Refresh();
            Assert.Equal(75f, package.Value);

            // A restart detects the hardware again: a device that went away is no longer read.
            StandInMachine.Clear();
            // After the clear, only the CPU is put back, so the restart sees a machine without the
            // GPU.
            StandInMachine.Add(_cpu);
            hardware.Restart();
            Assert.DoesNotContain(hardware.ReadAll(10000), s => s.Info.HardwareType == "GpuNvidia");

            var timedOut = 0;
            Action<int> onTimeout = ms => timedOut = ms;
            using var gate = new ManualResetEventSlim();
            // Every CPU update now blocks for up to ten seconds, which forces the 300 ms read
            // below to time out.
            _cpu.Updating = () => gate.Wait(10000);
            // ReadTimedOut is static, so the handler is removed in the finally block to keep it
            // from reaching other tests.
            HardwareMonitorService.ReadTimedOut += onTimeout;
            try
            {
                Assert.Empty(hardware.ReadAll(300));
                // The event passes the timeout that expired, in milliseconds.
                Assert.Equal(300, timedOut);
            }
            finally
            {
                HardwareMonitorService.ReadTimedOut -= onTimeout;
                // Opening the gate releases the reader thread still blocked in the update.
                gate.Set();
            }

            // Once PrepareForShutdown has run, both kinds of read return nothing, even though the
            // hardware would respond again.
            hardware.PrepareForShutdown();
            _cpu.Updating = null;
            Assert.Empty(hardware.ReadAll(5000));
            Assert.Empty(hardware.ReadSensors(new[] { SecondCoreLoad }));
        }

        [Fact]
        public void Watchdog_RestartsTheReaderOnlyWhenEnabledPollsStall()
        {
            using var hardware = new HardwareMonitorService();
            hardware.Start();
            var messages = new List<string>();
            // Watchdog messages are collected in the list, so the number of restarts can be
            // counted.
            using var watchdog = new HardwareReaderWatchdogService(hardware, messages.Add);
            watchdog.Configure(enabled: true, refreshSeconds: 10);

            var updatesBefore = _cpu.UpdateCount;
            // With a 10-second refresh, 41 seconds without success triggers a restart, which
            // updates the CPU again.
            StallAndTick(watchdog, secondsSinceSuccess: 41);
            Assert.Equal(new[] { Loc.Get("Watchdog.Restarted") }, messages);
            Assert.True(_cpu.UpdateCount > updatesBefore);

            // 39 seconds is not enough, and a disabled watchdog ignores even 300 seconds, so only
            // the first restart message exists.
            StallAndTick(watchdog, secondsSinceSuccess: 39);
            watchdog.Configure(enabled: false, refreshSeconds: 10);
            StallAndTick(watchdog, secondsSinceSuccess: 300);
            Assert.Single(messages);
        }

        [Fact]
        public void EngineOnlyMode_NeverOpensTheHardwareLibrary()
        {
            // Set before the service is created, so Start already follows engine-only mode.
            SensorReadingOptions.EngineOnlyMode = true;
            var progress = new List<string>();
            using var hardware = new HardwareMonitorService();
            hardware.Start((done, total) => progress.Add(done + "/" + total));

            // Warm-up jumps straight to 2/2 without an intermediate step.
            Assert.Equal(new[] { "2/2" }, progress);
            // The engine DLL is absent here, so nothing is read at all.
            Assert.Empty(hardware.ReadAll(10000));
            // The hardware tree is never updated in this mode.
            Assert.Equal(0, _cpu.UpdateCount);
        }

        [Fact]
        public void Fans_AreListedSetAndReleasedInAdminModeOnly()
        {
            using var hardware = new HardwareMonitorService();
            hardware.Start();
            var fans = new FanControlService(hardware);

            var fan = Assert.Single(fans.GetControllableFans());
            Assert.Equal(("Fan #1", 900f, 40f, true), (fan.Name, fan.CurrentRpm, fan.CurrentPercent, fan.CanControl));
            Assert.Equal(Loc.Get("Fan.Mode.Default"), fan.ControlMode);

            // Whether fans can be driven depends on FanControlGuard.IsUserControlAllowed, so the
            // test checks the outcome matching either case.
            var allowed = FanControlGuard.IsUserControlAllowed;
            // A request of 120% is accepted when control is allowed and then stored as 100, as the
            // next lines show.
            Assert.Equal(allowed, fans.TrySetFanSpeed(fan.ControlIdentifier, 120));
            if (allowed)
            {
                Assert.Equal(100f, _fanControl.SoftwareValue);
                Assert.Equal(100f, Assert.Single(fans.GetControllableFans()).CurrentPercent);
                // Releasing a fan returns its control to Default mode.
                Assert.True(fans.TryReleaseFanControl(fan.ControlIdentifier));
                Assert.Equal(ControlMode.Default, _fanControl.ControlMode);

                Assert.True(fans.TrySetFanSpeed(fan.ControlIdentifier, 55));
                // ReleaseAllAppliedFans returns the fan set just above to Default as well.
                fans.ReleaseAllAppliedFans();
                Assert.Equal(ControlMode.Default, _fanControl.ControlMode);
            }
            else
            {
                // When control is not allowed, the control is never written.
                Assert.Null(_fanControl.SoftwareValue);
            }

            // RPM-only rows carry a "fan:" identifier and can never be driven.
            Assert.False(fans.TrySetFanSpeed("fan:/lpc/nct6798d/fan/0", 50));
        }

        /// <summary>
        /// Uses reflection to backdate the private _lastSuccessUtc field and to call the private
        /// OnTimer handler with a null state, so a stall is simulated without waiting; renaming
        /// either member breaks this helper at run time.
        /// </summary>
        private static void StallAndTick(HardwareReaderWatchdogService watchdog, int secondsSinceSuccess)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(HardwareReaderWatchdogService).GetField("_lastSuccessUtc", flags)
                .SetValue(watchdog, DateTime.UtcNow.AddSeconds(-secondsSinceSuccess));
            typeof(HardwareReaderWatchdogService).GetMethod("OnTimer", flags).Invoke(watchdog, new object[] { null });
        }

        [Fact]
        public void PciBusMutex_KeepsOtherReadersOutUntilReleased()
        {
            // Another thread of its own (a task's Result may run the task inline, on the owner).
            bool OnOtherThread(Func<bool> wait)
            {
                // Runs the wait on a dedicated thread and joins it, so the result comes from a
                // thread other than the one holding the mutex.
                var acquired = false;
                var thread = new Thread(() => acquired = wait());
                thread.Start();
                thread.Join();
                return acquired;
            }

            // Reader threads of earlier tests may still hold the mutex for a moment.
            Assert.True(PciBusMutexHelper.Wait(5000));
            // While this thread holds the mutex, another thread must not get it within 50 ms.
            try
            {
                Assert.False(OnOtherThread(() => PciBusMutexHelper.Wait(50)));
            }
            finally
            {
                // Released in finally, so a failed assertion cannot leave the mutex held for later
                // tests.
                PciBusMutexHelper.Release();
            }

            // Once released, another thread can take and release the mutex.
            Assert.True(OnOtherThread(() =>
            {
                var acquired = PciBusMutexHelper.Wait(5000);
                PciBusMutexHelper.Release();
                return acquired;
            }));
        }
    }
}
