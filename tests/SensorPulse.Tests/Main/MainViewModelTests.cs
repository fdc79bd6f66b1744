using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.StandIn;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Main
{
    /// <summary>
    /// The main view model over a stand-in machine (a CPU with a package temperature and a load, a
    /// GPU load), its dispatcher pumped by the test: polls, tiles, groups, counts, alerts, filters,
    /// profiles and the local API.
    /// </summary>
    public sealed class MainViewModelTests : IDisposable
    {
        private const string PackageId = "/intelcpu/0/temperature/0";
        private readonly StandInSensor _package;
        private readonly MainViewModel _vm;

        public MainViewModelTests()
        {
            StandInMachine.Clear();
            var cpu = new StandInHardware(HardwareType.Cpu, "Intel Core i5-12400", "intelcpu", "0");
            _package = cpu.AddSensor(SensorType.Temperature, "CPU Package", 0, 60f);
            cpu.AddSensor(SensorType.Load, "CPU Total", 0, 20f);
            var gpu = new StandInHardware(HardwareType.GpuNvidia, "NVIDIA GeForce RTX 3060", "gpu-nvidia", "0");
            gpu.AddSensor(SensorType.Load, "GPU Core", 0, 35f);
            StandInMachine.Add(cpu);
            StandInMachine.Add(gpu);

            // Each test starts from its own empty database, so no setting carries over.
            DatabaseProviderConfigStore.Save(new DatabaseProviderConfig
            {
                SqlitePath = Path.Combine(TestEnvironment.DataRoot, "main-" + Guid.NewGuid().ToString("N") + ".db"),
            });
            _vm = new MainViewModel();
            Assert.True(PumpUntil(() => !_vm.IsInitializing && _vm.Sensors.Any(s => s.Identifier == PackageId)),
                $"init={_vm.IsInitializing} sensors={string.Join(",", _vm.Sensors.Select(s => s.Identifier))} err={_vm.HardwareError} progress={_vm.InitializationProgressText}");
        }

        public void Dispose()
        {
            _vm.Dispose();
            File.Delete(DatabaseProviderConfigStore.ConfigPath);
            StandInMachine.Clear();
            SensorReadingOptions.EngineOnlyMode = false;
        }

        /// <summary>Runs the view model's dispatcher (timers, posted work) until the condition holds.</summary>
        private static bool PumpUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var frame = new DispatcherFrame();
            var watch = Stopwatch.StartNew();
            var check = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(20) };
            check.Tick += (_, __) =>
            {
                if (condition() || watch.ElapsedMilliseconds > timeoutMs)
                {
                    check.Stop();
                    frame.Continue = false;
                }
            };
            check.Start();
            Dispatcher.PushFrame(frame);
            return condition();
        }

        private SensorViewModel Package => _vm.Sensors.Single(s => s.Identifier == PackageId);

        private void HeatPackageToCritical()
        {
            // A first reading counts as stable (normal); a rise to 95 °C above the 90 °C limit is critical.
            _package.Reading = 95f;
            _vm.RefreshNowCommand.Execute(null);
            Assert.True(PumpUntil(() => _vm.CriticalCount == 1 && _vm.Alerts.Count == 1));
        }

        [Fact]
        public void Polls_FillTilesGroupsCountsAndTheActiveAlert_AndDropItWhenCooled()
        {
            Assert.Equal(3, _vm.SensorCount);
            Assert.Contains(_vm.SensorGroups, group => group.Sensors.Contains(Package));
            Assert.Equal(60, Package.Value);
            Assert.Empty(_vm.Alerts);

            HeatPackageToCritical();
            Assert.Equal(SensorSeverity.Critical, Package.Severity);
            Assert.Equal(PackageId, _vm.Alerts[0].SensorIdentifier);
            Assert.Equal(2, _vm.NormalCount);

            _package.Reading = 50f;
            Assert.True(PumpUntil(() => _vm.Alerts.Count == 0 && _vm.CriticalCount == 0));
            Assert.Equal(50, Package.Value);

            // The first full read of the run was audited once in the log.
            ApplicationLogger.FlushPendingEntries();
            var log = string.Concat(Directory.GetFiles(ApplicationLogger.LogFolder, "SensorPulse-*.log").Select(File.ReadAllText));
            Assert.Contains("Cpu | Intel Core i5-12400 | total=2 | with value=2", log);
        }

        [Fact]
        public void SeverityFilterAndSearch_NarrowTheGroups()
        {
            HeatPackageToCritical();

            _vm.FilterBySeverityCommand.Execute("Critical");
            Assert.True(_vm.HasSeverityFilter);
            Assert.Equal(new[] { PackageId }, _vm.SensorGroups.SelectMany(g => g.Sensors).Select(s => s.Identifier));
            // The same card again clears the filter.
            _vm.FilterBySeverityCommand.Execute("Critical");
            Assert.Equal(SensorSeverityFilter.All, _vm.SelectedSeverityFilter);

            _vm.SensorSearchText = "gpu core";
            Assert.True(PumpUntil(() => _vm.SensorGroups.SelectMany(g => g.Sensors).All(s => s.Name == "GPU Core")));
            _vm.SensorSearchText = "no such sensor";
            Assert.True(PumpUntil(() => _vm.ShowSearchEmptyState));
            Assert.Contains("no such sensor", _vm.SearchEmptyMessage);
        }

        [Fact]
        public void Profiles_ApplyTheirSettings_AndAManualChangeMakesThemCustom()
        {
            _vm.SelectedMonitoringProfile = _vm.MonitoringProfileOptions.Single(o => o.Id == MonitoringProfileId.Night);

            Assert.Equal(60, _vm.SelectedRefreshOption.Seconds);
            Assert.True(_vm.EngineOnlyMode);
            Assert.True(_vm.SlowRefreshInBackground);
            Assert.Equal(MonitoringProfileId.Night, _vm.SelectedMonitoringProfile.Id);
            Assert.Equal("Night", _vm.Database.GetSetting(MonitoringProfileService.ActiveProfileSettingKey));

            _vm.SelectedRefreshOption = _vm.RefreshOptions.Single(o => o.Seconds == 5);
            Assert.Equal(MonitoringProfileId.Custom, _vm.SelectedMonitoringProfile.Id);
            Assert.Equal("Custom", _vm.Database.GetSetting(MonitoringProfileService.ActiveProfileSettingKey));
        }

        [Fact]
        public void LocalApi_AnswersWithTheViewModelsSensorsAndAlerts()
        {
            HeatPackageToCritical();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _vm.LocalApiPort = port;
            _vm.LocalApiEnabled = true;
            try
            {
                // The handlers run on the UI thread, so the dispatcher is pumped while the request waits.
                var sensors = Task.Run(() => new WebClient().DownloadString("http://127.0.0.1:" + port + "/api/sensors"));
                var alerts = Task.Run(() => new WebClient().DownloadString("http://127.0.0.1:" + port + "/api/alerts"));
                Assert.True(PumpUntil(() => sensors.IsCompleted && alerts.IsCompleted));

                Assert.Contains(PackageId, sensors.Result);
                Assert.Contains("GPU Core", sensors.Result);
                Assert.Contains(PackageId, alerts.Result);
            }
            finally
            {
                _vm.LocalApiEnabled = false;
            }
        }
    }
}
