using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.StandIn;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.Tests.ReadingDetail;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Main
{
    /// <summary>
    /// The main view model over a stand-in machine (a CPU with a package temperature, a hotter core
    /// and a load; a GPU with core and D3D loads and core and hot-spot temperatures), its
    /// dispatcher pumped by the test: polls, tiles, groups, counts, alerts, filters, profiles,
    /// automation, exports, stored choices and the local API.
    /// </summary>
    public sealed class MainViewModelTests : IDisposable
    {
        private const string PackageId = "/intelcpu/0/temperature/0";
        private const string HotSpotId = "/gpu-nvidia/0/temperature/1";
        private readonly StandInSensor _package;
        private readonly StandInSensor _hotSpot;
        private readonly StandInHardware _gpu;
        private MainViewModel _vm;

        public MainViewModelTests()
        {
            StandInMachine.Clear();
            var cpu = new StandInHardware(HardwareType.Cpu, "Intel Core i5-12400", "intelcpu", "0");
            _package = cpu.AddSensor(SensorType.Temperature, "CPU Package", 0, 60f);
            cpu.AddSensor(SensorType.Load, "CPU Total", 0, 20f);
            cpu.AddSensor(SensorType.Temperature, "CPU Core #1", 1, 70f);
            var gpu = _gpu = new StandInHardware(HardwareType.GpuNvidia, "NVIDIA GeForce RTX 3060", "gpu-nvidia", "0");
            gpu.AddSensor(SensorType.Load, "GPU Core", 0, 35f);
            gpu.AddSensor(SensorType.Load, "D3D 3D", 1, 50f);
            gpu.AddSensor(SensorType.Temperature, "GPU Core", 0, 55f);
            _hotSpot = gpu.AddSensor(SensorType.Temperature, "GPU Hot Spot", 1, 66f);
            StandInMachine.Add(cpu);
            StandInMachine.Add(gpu);

            // Each test starts from its own empty database, so no setting carries over.
            DatabaseProviderConfigStore.Save(new DatabaseProviderConfig
            {
                SqlitePath = Path.Combine(TestEnvironment.DataRoot, "main-" + Guid.NewGuid().ToString("N") + ".db"),
            });
            _vm = StartViewModel();
        }

        public void Dispose()
        {
            _vm?.Dispose();
            File.Delete(DatabaseProviderConfigStore.ConfigPath);
            StandInMachine.Clear();
            SensorReadingOptions.EngineOnlyMode = false;
        }

        private static MainViewModel StartViewModel()
        {
            var vm = new MainViewModel();
            Assert.True(PumpUntil(() => !vm.IsInitializing && vm.Sensors.Any(s => s.Identifier == PackageId)),
                $"init={vm.IsInitializing} sensors={string.Join(",", vm.Sensors.Select(s => s.Identifier))} err={vm.HardwareError} progress={vm.InitializationProgressText}");
            return vm;
        }

        /// <summary>A new start of the program over the same database and machine.</summary>
        private void Restart()
        {
            _vm.Dispose();
            _vm = null;
            _vm = StartViewModel();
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

        private MonitoringProfileId Profile => _vm.SelectedMonitoringProfile.Id;

        /// <summary>The device reports a new value and a manual refresh shows it on the sensor's tile.</summary>
        private void Report(StandInSensor sensor, string id, float value)
        {
            sensor.Reading = value;
            _vm.RefreshNowCommand.Execute(null);
            Assert.True(PumpUntil(() => _vm.Sensors.Single(s => s.Identifier == id).Value == value));
        }

        private void HeatPackageToCritical()
        {
            // A first reading counts as stable (normal); a rise to 95 °C above the 90 °C limit is critical.
            _package.Reading = 95f;
            _vm.RefreshNowCommand.Execute(null);
            Assert.True(PumpUntil(() => _vm.CriticalCount == 1 && _vm.Alerts.Count == 1));
        }

        /// <summary>Log lines written since the given time (the log folder outlives a test run).</summary>
        private static string[] LogLinesSince(DateTime startUtc)
        {
            ApplicationLogger.FlushPendingEntries();
            var since = startUtc.ToString(ApplicationLogger.TimestampFormat, CultureInfo.InvariantCulture);
            return Directory.GetFiles(ApplicationLogger.LogFolder, "SensorPulse-*.log")
                .SelectMany(File.ReadAllLines)
                .Where(line => line.Length >= since.Length && string.CompareOrdinal(line, 0, since, 0, since.Length) >= 0)
                .ToArray();
        }

        [Fact]
        public void Polls_FillTilesGroupsCountsAndTheActiveAlert_AndDropItWhenCooled()
        {
            Assert.Equal(7, _vm.SensorCount);
            Assert.Contains(_vm.SensorGroups, group => group.Sensors.Contains(Package));
            Assert.Equal(60, Package.Value);
            Assert.Empty(_vm.Alerts);

            HeatPackageToCritical();
            Assert.Equal(SensorSeverity.Critical, Package.Severity);
            Assert.Equal(PackageId, _vm.Alerts[0].SensorIdentifier);
            Assert.Equal(6, _vm.NormalCount);

            _package.Reading = 50f;
            Assert.True(PumpUntil(() => _vm.Alerts.Count == 0 && _vm.CriticalCount == 0));
            Assert.Equal(50, Package.Value);

            // The first full read of the run was audited once in the log.
            ApplicationLogger.FlushPendingEntries();
            var log = string.Concat(Directory.GetFiles(ApplicationLogger.LogFolder, "SensorPulse-*.log").Select(File.ReadAllText));
            Assert.Contains("Cpu | Intel Core i5-12400 | total=3 | with value=3", log);
        }

        /// <summary>Collapses the package's group and waits for a regular poll (a manual refresh reads only open groups).</summary>
        private SensorGroupViewModel CollapseCpuGroupAndPoll()
        {
            var group = _vm.SensorGroups.Single(g => g.Sensors.Contains(Package));
            _vm.SetGroupExpanded(group.ExpanderKey, false);
            var lastUpdate = _vm.LastUpdate;
            Assert.True(PumpUntil(() => _vm.LastUpdate != lastUpdate));
            return group;
        }

        [Fact]
        public void CollapsedGroup_CountsEachSensorOnce()
        {
            Assert.Equal(3, CollapseCpuGroupAndPoll().Count);
        }

        [Fact]
        public void CollapsedGroupWarning_ReachesTheSummaryCards()
        {
            CollapseCpuGroupAndPoll();
            _package.Reading = 85f;
            Assert.True(PumpUntil(() => _vm.Alerts.Count == 1));
            Assert.Equal(1, _vm.WarningCount);
        }

        [Fact]
        public void SensorAppearingAfterTheStart_GetsATileInItsExpandedGroup()
        {
            _gpu.AddSensor(SensorType.Temperature, "GPU Memory Junction", 2, 70f);
            // The next full catalog scan (every 30 s) finds it.
            Assert.True(PumpUntil(() => _vm.SensorGroups.Any(g => g.Count == 5), 60000));
            // On the poll that brings it.
            Assert.Contains(_vm.Sensors, s => s.Identifier == "/gpu-nvidia/0/temperature/2");
        }

        [Fact]
        public void CriticalAlert_SwitchesToQuiet_WhenTheSettingIsOn()
        {
            _vm.AlertSwitchProfileOnCritical = true;
            HeatPackageToCritical();
            Assert.True(PumpUntil(() => Profile == MonitoringProfileId.Quiet));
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
        public void SectionCommands_ShowOnlyTheChosenSection()
        {
            bool[] Shown() => new[]
            {
                _vm.ShowSensorsSection, _vm.ShowProgramsSection, _vm.ShowToolsSection, _vm.ShowTaskManagerSection, _vm.ShowSystemReportSection,
            };

            _vm.ShowToolsSectionCommand.Execute(null);
            Assert.Equal(new[] { false, false, true, false, false }, Shown());
            _vm.ShowSensorsSectionCommand.Execute(null);
            Assert.Equal(new[] { true, false, false, false, false }, Shown());
        }

        [Fact]
        public void ProgramsSection_TakesTheCategoryFromTheFolderBelowStartMenuPrograms()
        {
            var startMenu = Path.Combine(TestEnvironment.DataRoot, "Start Menu");
            Directory.CreateDirectory(Path.Combine(startMenu, "Programs", "Tools"));
            File.WriteAllText(Path.Combine(startMenu, "Programs", "Tools", "Pulse Tool.lnk"), string.Empty);
            // Mono has no Start Menu folder, so the scan's first root is pointed at this one.
            var roots = (string[])typeof(InstalledAppsScanner).GetField("StartMenuRoots", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var saved = roots[0];
            roots[0] = startMenu;
            try
            {
                _vm.ShowProgramsSectionCommand.Execute(null);
                Assert.True(PumpUntil(() => _vm.FilteredPrograms.Count > 0));
                Assert.Equal("Tools", _vm.FilteredPrograms.Single().CategoryDisplayName);
            }
            finally
            {
                roots[0] = saved;
            }
        }

        [Fact]
        public void Favourite_GetsItsOwnGroup_AndAMutedSensorRaisesNoAlert()
        {
            _vm.ToggleFavoriteCommand.Execute(Package);
            Assert.Contains(_vm.SensorGroups, g => g.IsFavorites && g.Sensors.Contains(Package));
            _vm.ToggleFavoriteCommand.Execute(Package);
            Assert.DoesNotContain(_vm.SensorGroups, g => g.IsFavorites);

            _vm.ToggleMuteAlertsCommand.Execute(Package);
            _package.Reading = 95f;
            _vm.RefreshNowCommand.Execute(null);
            Assert.True(PumpUntil(() => _vm.CriticalCount == 1));
            Assert.Empty(_vm.Alerts);
            Assert.Empty(_vm.Database.GetRecentAlerts());
        }

        [Fact]
        public void UserChoices_AreKeptForTheNextStart()
        {
            var gpuGroup = _vm.SensorGroups.Single(g => g.Sensors.Any(s => s.HardwareName.Contains("RTX"))).ExpanderKey;
            _vm.SetGroupExpanded(gpuGroup, false);
            _vm.ToggleFavoriteCommand.Execute(Package);
            _vm.ToggleMuteAlertsCommand.Execute(Package);
            Assert.Equal(35, _vm.EnergyCostPerKwhCents);
            _vm.EnergyCostPerKwhCents = 42;
            _vm.AktivhalterEnabled = true;
            // Keep-awake intervals run from 10 s to an hour.
            _vm.AktivhalterIntervalSeconds = 5;

            Restart();

            Assert.False(_vm.GetGroupExpanded(gpuGroup));
            Assert.Contains(_vm.SensorGroups, g => g.IsFavorites && g.Sensors.Contains(Package));
            Assert.True(Package.IsAlertsMuted);
            Assert.Equal(42, _vm.EnergyCostPerKwhCents);
            Assert.True(_vm.AktivhalterEnabled);
            Assert.Equal(10, _vm.AktivhalterIntervalSeconds);
        }

        [Fact]
        public void OllamaSettings_AreSavedForTheNextStart_AndTheReadingAnalysisAsksThatServerAndModel()
        {
            using (var ollama = new OllamaReadingInsightServiceTests.FakeOllama("\"Fine.\""))
            {
                _vm.OllamaEndpoint = ollama.Endpoint;
                _vm.OllamaModel = "qwen";
                _vm.SaveStartupSettingsCommand.Execute(null);
                Assert.Equal(Loc.Get("Startup.Saved"), _vm.StartupSettingsStatusText);

                Restart();

                Assert.Equal(ollama.Endpoint, _vm.OllamaEndpoint);
                // The service as the reading detail creates it (the detail view model itself needs WPF's dispatcher).
                var insight = new OllamaReadingInsightService(_vm.Database).TryAnalyzeAsync(
                    _vm.CreateHistoryViewModel(PackageId).SelectedSensor, new SensorReading { Value = 60 }, null, null, null, null, CancellationToken.None);
                Assert.True(insight.Result.IsAvailable);
                Assert.Contains("\"model\":\"qwen\"", ollama.GenerateRequest);
            }
        }

        [Fact]
        public void SmartTips_AreRebuiltByAFullScan_HealthWarningsFirst_AndTheirActionsApply()
        {
            var battery = new StandInHardware(HardwareType.Battery, "Laptop Battery", "battery", "0");
            var charge = battery.AddSensor(SensorType.Level, "Charge Level", 0, 30f);
            StandInMachine.Add(battery);
            Restart();
            Report(charge, "/battery/0/level/0", 8f);
            _vm.ToggleFavoriteCommand.Execute(Package);
            _vm.SaveReadingsToDatabase = false;

            // Switching the reader to engine-only makes the next poll a full scan.
            _vm.EngineOnlyMode = true;
            Assert.True(PumpUntil(() => _vm.SmartTips.Any(t => t.IsWarning)));
            var tips = _vm.SmartTips.ToList();
            Assert.Equal("Health.BatteryCharge.Laptop Battery", tips[0].Id);
            tips[0].ActionCommand.Execute(null);
            Assert.Equal(MonitoringProfileId.Quiet, Profile);
            // Favourites without stored readings have no history.
            tips.Single(t => t.Id == "EnableDatabaseForHistory").ActionCommand.Execute(null);
            Assert.True(_vm.SaveReadingsToDatabase);
        }

        [Fact]
        public void CsvExport_WritesTheQuicklookRowOfAPoll_OncePerInterval()
        {
            var path = Path.Combine(TestEnvironment.DataRoot, "csv-" + Guid.NewGuid().ToString("N"), "metrics.csv");
            _vm.MetricsCsvExportPath = path;
            _vm.MetricsCsvExportEnabled = true;
            _vm.RefreshNowCommand.Execute(null);
            Assert.True(PumpUntil(() => File.Exists(path)));

            var lastUpdate = _vm.LastUpdate;
            _vm.RefreshNowCommand.Execute(null);
            Assert.True(PumpUntil(() => _vm.LastUpdate != lastUpdate));

            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.Equal("Timestamp,CpuLoadPercent,GpuLoadPercent,MemoryLoadPercent,CpuTempC,GpuTempC,ActiveAlertCount", lines[0]);
            // Picked from the poll: the package over the hotter core, the D3D load over the core
            // load, the hot spot over the GPU core.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,20,50,,60,66,0$", lines[1]);
        }

        [Fact]
        public void AutoQuiet_SwitchesToQuiet_WhenAFullScanFindsAHotTemperature()
        {
            _vm.AutoQuietOnHighTemperature = true;
            _package.Reading = 95f;

            Restart();

            Assert.True(_vm.AutoQuietOnHighTemperature);
            Assert.True(PumpUntil(() => Profile == MonitoringProfileId.Quiet));
        }

        [Fact]
        public void ProcessRule_SwitchesTheProfileWhileItsProcessRuns_OncePerCooldown()
        {
            // The overlay (and Gaming, which shows it) opens the overlay window (WPF), so this rule
            // only switches to Quiet.
            ProcessOverlayRuleStore.Save(_vm.Database, new ProcessOverlayRuleStore.Settings
            {
                Enabled = true,
                ProcessImageName = Process.GetCurrentProcess().ProcessName + ".exe",
                EnableOverlay = false,
                ProfileId = "Quiet",
            });
            Restart();
            Assert.True(PumpUntil(() => Profile == MonitoringProfileId.Quiet));

            // Benchmark turns engine-only mode on, which makes the next poll a full scan; within the
            // cooldown the rule leaves the user's choice alone.
            var fullScans = 0;
            _vm.DeviceHealthDataUpdated += (_, __) => fullScans++;
            _vm.SelectedMonitoringProfile = _vm.MonitoringProfileOptions.Single(o => o.Id == MonitoringProfileId.Benchmark);
            Assert.True(PumpUntil(() => fullScans > 0));
            Assert.Equal(MonitoringProfileId.Benchmark, Profile);
        }

        [Fact]
        public void HistoryWindow_ListsTheSensorsAndEnergyCost_WithTheChosenSensorSelected()
        {
            var history = _vm.CreateHistoryViewModel(PackageId);
            Assert.Equal(PackageId, history.SelectedSensor.Identifier);
            Assert.Equal(7, history.Sensors.Count(s => s.HardwareType != "EnergyCost"));
            Assert.Contains(history.Sensors, s => s.HardwareType == "EnergyCost");

            // Energy cost is only stored, and offered, while readings are saved.
            _vm.SaveReadingsToDatabase = false;
            history = _vm.CreateHistoryViewModel("/no/such/sensor");
            Assert.Null(history.SelectedSensor);
            Assert.DoesNotContain(history.Sensors, s => s.HardwareType == "EnergyCost");
        }

        [Fact]
        public void TaskManagerCpuPage_ShowsThePackageTemperatureOfThePoll()
        {
            // The performance window's other pages need WPF collection views; the CPU page is made
            // by the same factory the window's shell uses.
            using (var cpu = _vm.CreateTaskManagerCpuPerformanceViewModel(0, 0, 0))
            {
                var init = cpu.InitializeAsync();
                Assert.True(PumpUntil(() => init.IsCompleted));
                // The package, not the hotter core.
                Assert.Equal("60 °C", cpu.CpuTemperature);
            }
        }

        [Fact]
        public void SuddenTemperatureRise_LogsOneAnomalyWarning()
        {
            var start = DateTime.UtcNow;
            Report(_hotSpot, HotSpotId, 79f);
            Report(_hotSpot, HotSpotId, 66f);
            // A second jump within 30 minutes is not logged again.
            Report(_hotSpot, HotSpotId, 79f);

            Assert.Single(LogLinesSince(start), line => line.Contains("[WARNING] [LocalAnomalyDetectionService] Local anomaly detected for " + HotSpotId + ": jump 13"));
        }

        [Fact]
        public void LocalApi_AnswersWithTheViewModelsSensorsAlertsAndQuicklook_UntilDisposed()
        {
            HeatPackageToCritical();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var root = "http://127.0.0.1:" + port + "/api/";

            _vm.LocalApiPort = port;
            _vm.LocalApiEnabled = true;
            // The handlers run on the UI thread, so the dispatcher is pumped while the requests wait.
            var sensors = Task.Run(() => new WebClient().DownloadString(root + "sensors"));
            var alerts = Task.Run(() => new WebClient().DownloadString(root + "alerts"));
            var quicklook = Task.Run(() => new WebClient().DownloadString(root + "quicklook"));
            Assert.True(PumpUntil(() => sensors.IsCompleted && alerts.IsCompleted && quicklook.IsCompleted));

            Assert.Contains(PackageId, sensors.Result);
            Assert.Contains("GPU Core", sensors.Result);
            Assert.Contains(PackageId, alerts.Result);
            // The tiles' hottest CPU and GPU temperatures, the D3D load over the core load, one alert.
            Assert.Equal("{\"cpuLoadPercent\":20,\"gpuLoadPercent\":50,\"memoryLoadPercent\":null,\"cpuTempC\":95,\"gpuTempC\":66,\"activeAlertCount\":1}",
                quicklook.Result);

            // Shutting the program down closes the port.
            _vm.Dispose();
            _vm = null;
            Assert.ThrowsAny<WebException>(() => new WebClient().DownloadString(root + "health"));
        }
    }
}
