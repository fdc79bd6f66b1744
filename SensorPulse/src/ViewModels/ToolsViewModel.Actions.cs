/*
 * Drives the benchmark, history and log actions of the tools view model on the UI thread. A start
 * first stops any running network or performance test, then validates the chosen type and launches
 * either the network speed test or the performance test. Both launches bump a run serial that tags
 * the active run. Results are recorded from the status refresh and after a stop, into a scoreboard
 * and a history store; the serial keeps each run from being recorded twice. Log refreshes run on
 * the thread pool under a version counter and a cancellation source, then marshal their entries
 * back to the UI context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using System.Threading.Tasks;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
namespace SensorPulse.ViewModels
{
    public sealed partial class ToolsViewModel
    {
        private async Task StartBenchmarkAsync()
        {
            // A start issued while a stop is still in progress is ignored rather than queued.
            if (IsBenchmarkStopping)
            {
                return;
            }

            // Starting while anything is running acts as a restart: the running test is stopped
            // and awaited before the new one is configured.
            if (IsBenchmarkRunning || _networkSpeedTest.IsRunning || _performanceTest.IsRunning)
            {
                await StopBenchmarkAsync().ConfigureAwait(true);
                // After the await, another stop may have begun meanwhile; in that case this start
                // gives up instead of racing it.
                if (IsBenchmarkStopping)
                {
                    return;
                }
            }

            // Network runs use a separate service and validation path, so they skip the stress,
            // disk and GPU setup below.
            if (SelectedBenchmarkType == PerformanceTestType.Network)
            {
                await StartNetworkBenchmarkAsync().ConfigureAwait(true);
                return;
            }

            // Stress options are pushed for every non-network type, before the type-specific
            // targets are set.
            _performanceTest.ConfigureStressOptions(SelectedCpuStressProfile, Gpu3DLiteMode);

            if (SelectedBenchmarkType == PerformanceTestType.Disk)
            {
                // An empty or whitespace drive means no usable target, and the run is refused with
                // a status message instead of starting.
                var drive = ResolveBenchmarkDrive();

                if (string.IsNullOrWhiteSpace(drive))
                {
                    BenchmarkStatus = Loc.Get("Benchmark.Disk.SelectDrive");

                    return;
                }

                _performanceTest.ConfigureDiskTarget(drive);
            }

            if (SelectedBenchmarkType == PerformanceTestType.Gpu3D)
            {
                // Raising the preview visibility first and then yielding at Loaded priority lets
                // queued layout and render work run, so the 3D control can be shown before
                // TryEnsureReady checks it.
                OnPropertyChanged(nameof(BenchmarkGpu3DPreviewVisible));
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);

                // Without an attached control that reports ready, the GPU 3D test cannot run; the
                // start is abandoned with a status message.
                if (_gpu3DControl == null || !_gpu3DControl.TryEnsureReady())
                {
                    BenchmarkStatus = Loc.Get("Benchmark.Gpu3D.NoControl");

                    return;
                }

                _main.HideBenchmarkOverlay();
                _performanceTest.SetGpuStressControl(_gpu3DControl);
            }
            else
            {
                _main.HideBenchmarkOverlay();
                // Non-3D runs clear any previously attached GPU control so the performance test
                // does not keep driving it.
                _performanceTest.SetGpuStressControl(null);
            }

            OnPropertyChanged(nameof(BenchmarkGpu3DPreviewVisible));
            // The live chart, value and progress are reset before Start so the display does not
            // show the previous run's data.
            _performanceTest.LiveChart.Clear();
            BenchmarkLiveValue = string.Empty;
            BenchmarkProgress = 0;
            OnPropertyChanged(nameof(BenchmarkLiveChart));

            // Type and duration are captured before the possible await below, so the run uses the
            // values as they were when the start was requested.
            var benchmarkType = SelectedBenchmarkType;
            var benchmarkDuration = BenchmarkDurationSeconds;
            // Defensive stop on the thread pool so Start always begins from an idle performance
            // test without blocking the UI thread.
            if (_performanceTest.IsRunning)
            {
                await Task.Run(() => _performanceTest.Stop()).ConfigureAwait(true);
            }

            _performanceTest.Start(benchmarkType, benchmarkDuration);

            // The serial only advances when Start actually left the test running; a failed start
            // keeps the old serial, so the previous run's result logic is unaffected.
            if (_performanceTest.IsRunning)
            {
                _benchmarkRunSerial++;
                _activeBenchmarkRunSerial = _benchmarkRunSerial;
                _activeBenchmarkRunType = SelectedBenchmarkType;
            }

            // Running state and status are refreshed from the test itself, not from the request,
            // so a start that failed shows as idle.
            SetBenchmarkRunning(_performanceTest.IsRunning);
            UpdateBenchmarkStatus();
        }

        private void StopBenchmark()
        {
            // The interlocked flag lets only one stop request through at a time; a second click
            // while one is pending returns immediately.
            if (System.Threading.Interlocked.CompareExchange(ref _benchmarkStopInProgress, 1, 0) != 0)
            {
                return;
            }

            // With nothing running there is no work to wait for, so the UI is set to idle and the
            // flag released here, since StopBenchmarkAsync's finally would not run.
            if (!_networkSpeedTest.IsRunning && !_performanceTest.IsRunning)
            {
                SetBenchmarkRunning(false);
                System.Threading.Interlocked.Exchange(ref _benchmarkStopInProgress, 0);
                return;
            }

            // Fire-and-forget: StopBenchmarkAsync releases the flag in its finally block once both
            // tests have stopped.
            _ = StopBenchmarkAsync();
        }

        private async Task StopBenchmarkAsync()
        {
            // Which tests to stop is decided up front, so only the tests running at this moment
            // are stopped, even if state changes during the await.
            var stoppingNetwork = _networkSpeedTest.IsRunning;
            var stoppingPerformance = _performanceTest.IsRunning;

            try
            {
                // IsBenchmarkStopping blocks new starts and keeps result recording off until the
                // finally block clears it.
                IsBenchmarkStopping = true;
                BenchmarkStatus = Loc.Get("Benchmark.Stopping.Status");
                BenchmarkStoppingOverlay.BeginIndeterminate("Benchmark.Stopping.Title", "Benchmark.Stopping.Status", Array.Empty<object>());
                _main.HideBenchmarkOverlay();

                // The Stop calls run on the thread pool so a slow shutdown does not freeze the UI;
                // ConfigureAwait(true) resumes on the UI context for the status updates.
                await Task.Run(() =>
                {
                    if (stoppingNetwork)
                    {
                        _networkSpeedTest.Stop();
                    }

                    if (stoppingPerformance)
                    {
                        _performanceTest.Stop();
                    }
                }).ConfigureAwait(true);

                UpdateNetworkSpeedTestStatus();
                UpdateBenchmarkStatus();
            }
            finally
            {
                // The cleanup runs even if a Stop call throws, so the overlay, the stopping flag
                // and the interlocked guard are always released.
                BenchmarkStoppingOverlay.Complete();
                // IsBenchmarkStopping is cleared before the recording calls because both of them
                // return early while it is set.
                IsBenchmarkStopping = false;
                System.Threading.Interlocked.Exchange(ref _benchmarkStopInProgress, 0);
                TryRecordNetworkBenchmarkResult();
                TryRecordPerformanceBenchmarkResult();
                SyncGpu3DIdlePreview();
            }
        }

        private async Task StartNetworkBenchmarkAsync()
        {
            // Adapter checks run in order: none selected, not connected, then no IPv4 address;
            // each sets its own status and aborts.
            if (SelectedNetworkAdapter == null)
            {
                BenchmarkStatus = Loc.Get("Network.SpeedTest.SelectAdapter");

                return;
            }

            if (!SelectedNetworkAdapter.IsConnected)
            {
                BenchmarkStatus = Loc.Format("Network.SpeedTest.InactiveAdapter", SelectedNetworkAdapter.Name);

                return;
            }

            if (!TryGetSelectedAdapterAddress(out var localIp))
            {
                BenchmarkStatus = Loc.Get("Network.SpeedTest.NoIpv4");

                return;
            }

            // Adapter details and duration are copied on the UI thread before the background stop,
            // so the run uses the selection as it was when started.
            var interfaceId = SelectedNetworkAdapter.InterfaceId;
            var adapterName = SelectedNetworkAdapter.Name;
            var durationSeconds = BenchmarkDurationSeconds;

            // Both tests are stopped off the UI thread so the network test starts with no
            // performance test competing for resources.
            await Task.Run(() =>
            {
                if (_performanceTest.IsRunning)
                {
                    _performanceTest.Stop();
                }

                if (_networkSpeedTest.IsRunning)
                {
                    _networkSpeedTest.Stop();
                }
            }).ConfigureAwait(true);

            _networkSpeedTest.Start(interfaceId, localIp, adapterName, durationSeconds);

            // As with the performance path, the serial only advances when the speed test actually
            // started, and the run is tagged as Network.
            if (_networkSpeedTest.IsRunning)
            {
                _benchmarkRunSerial++;
                _activeBenchmarkRunSerial = _benchmarkRunSerial;
                _activeBenchmarkRunType = PerformanceTestType.Network;
            }

            SyncNetworkBenchmarkUi();
        }

        private void SyncNetworkBenchmarkUi()
        {
            // Network status is shown only while the Network card is selected; otherwise the
            // performance view owns the status fields.
            if (SelectedBenchmarkType != PerformanceTestType.Network)
            {
                return;
            }

            UpdateNetworkSpeedTestStatus();
        }

        /// <summary>
        /// A network result is recorded only once the test has finished, no stop is in progress,
        /// the user did not stop it, the active run was a network run and it has not been recorded
        /// yet.
        /// </summary>
        private void TryRecordNetworkBenchmarkResult()
        {
            if (IsBenchmarkStopping
                || _networkSpeedTest.LastRunCancelledByUser
                || _activeBenchmarkRunType != PerformanceTestType.Network
                || _networkSpeedTest.IsRunning
                || _activeBenchmarkRunSerial <= 0)
            {
                return;
            }

            // Values fall back in steps: last value, then peak value per direction, then the
            // current metric for both. For example, last download 0 with peak 850 gives download
            // 850, while an upload of 40 is kept.
            var download = _networkSpeedTest.LastDownloadMbps;
            var upload = _networkSpeedTest.LastUploadMbps;
            var metric = _networkSpeedTest.CurrentMetric;

            if (download <= 0)
            {
                download = _networkSpeedTest.PeakDownloadMbps;
            }

            if (upload <= 0)
            {
                upload = _networkSpeedTest.PeakUploadMbps;
            }

            // The current metric is used only when neither direction produced any value.
            if (download <= 0 && upload <= 0 && metric > 0)
            {
                download = metric;
                upload = metric;
            }

            if (download <= 0 && upload <= 0)
            {
                return;
            }

            // Points come from the highest of download, upload and metric; with 850, 40 and 0, the
            // calculator receives 850.
            var points = BenchmarkScoreCalculator.NetworkPoints(Math.Max(Math.Max(download, upload), metric));
            // Comparing against the last recorded serial makes this safe to call repeatedly from
            // status updates and from stop cleanup without duplicate records.
            if (points <= 0 || _activeBenchmarkRunSerial == _lastRecordedBenchmarkSerial)
            {
                return;
            }

            var adapterName = SelectedNetworkAdapter?.Name ?? string.Empty;
            // For network runs, download goes into the metric slot, upload into the secondary
            // slot, and the adapter name into the profile slot of the history entry.
            OnBenchmarkRunCompleted(PerformanceTestType.Network, points, download, upload, adapterName);
            // The serial is marked as recorded only after the record call returns.
            _lastRecordedBenchmarkSerial = _activeBenchmarkRunSerial;
        }

        private void TryRecordPerformanceBenchmarkResult()
        {
            if (IsBenchmarkStopping
                || _performanceTest.LastRunCancelledByUser
                || _activeBenchmarkRunType == PerformanceTestType.Network
                || _performanceTest.IsRunning
                || _activeBenchmarkRunSerial <= 0)
            {
                return;
            }

            if (_performanceTest.LastPoints <= 0)
            {
                return;
            }

            // Duplicate guard: a run whose serial was already recorded is not recorded again, even
            // though this method is reached from several paths.
            if (_activeBenchmarkRunSerial == _lastRecordedBenchmarkSerial)
            {
                return;
            }

            // Only the type and points are passed, so the history entry takes its metric,
            // secondary metric and profile from the performance test's last values.
            OnBenchmarkRunCompleted(_performanceTest.LastCompletedType, _performanceTest.LastPoints);
            _lastRecordedBenchmarkSerial = _activeBenchmarkRunSerial;
        }

        private void UpdateBenchmarkStatus()
        {
            // The network path refreshes its own status; the branch below copies progress, live
            // value and summary from the performance test.
            if (SelectedBenchmarkType == PerformanceTestType.Network)
            {
                SyncNetworkBenchmarkUi();
            }
            else
            {
                if (_performanceTest.IsRunning)
                {
                    // Temperatures are sampled only while the performance test is running; the
                    // sampler itself rejects types other than CPU stress and GPU 3D.
                    SampleBenchmarkTemperatures();
                }

                BenchmarkProgress = _performanceTest.Progress;
                BenchmarkLiveValue = FormatBenchmarkLiveValue(
                    _performanceTest.ActiveTest,
                    _performanceTest.CurrentMetric);
                // An empty or whitespace summary falls back to the idle text.
                BenchmarkStatus = string.IsNullOrWhiteSpace(_performanceTest.ResultSummary)
                    ? Loc.Get("Benchmark.Idle")
                    : _performanceTest.ResultSummary;
                OnPropertyChanged(nameof(BenchmarkGpu3DPreviewVisible));
            }

            // The running flag reflects either service, so a network run keeps the UI in running
            // state even when a performance type is selected.
            SetBenchmarkRunning(_performanceTest.IsRunning || _networkSpeedTest.IsRunning);
            // Each status refresh also tries both recorders; the serial and the IsRunning checks
            // make these calls no-ops until a run has actually finished.
            TryRecordPerformanceBenchmarkResult();
            TryRecordNetworkBenchmarkResult();

            // The overlay is hidden only when neither service is running.
            if (!_performanceTest.IsRunning && !_networkSpeedTest.IsRunning)
            {
                _main.HideBenchmarkOverlay();
            }
        }

        private void SampleBenchmarkTemperatures()
        {
            if (!_performanceTest.IsRunning)
            {
                return;
            }

            // The in-flight flag allows one sensor read at a time; ticks that arrive during a slow
            // read are dropped, not queued.
            if (System.Threading.Interlocked.CompareExchange(ref _benchmarkTempSampleInFlight, 1, 0) != 0)
            {
                return;
            }

            // The test type is read before Task.Run so the background sample is reported for the
            // type active when it was scheduled.
            var test = _performanceTest.ActiveTest;
            // Only CPU stress and GPU 3D take temperature samples; for other types the flag is
            // released at once so later ticks can still sample.
            if (test != PerformanceTestType.CpuStress && test != PerformanceTestType.Gpu3D)
            {
                System.Threading.Interlocked.Exchange(ref _benchmarkTempSampleInFlight, 0);
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    var metrics = StressMetricsSampler.Sample(ResolveBenchmarkGpuHardwareName());

                    // CPU stress reports only the CPU values and passes null for both GPU fields,
                    // so GPU readings are not attached to a CPU-only run.
                    if (test == PerformanceTestType.CpuStress)
                    {
                        _performanceTest.ReportStressSample(
                            metrics.CpuTemp,
                            null,
                            metrics.CpuLoad,
                            null);
                    }
                    else
                    {
                        _performanceTest.ReportStressSample(
                            metrics.CpuTemp,
                            metrics.GpuTemp,
                            metrics.CpuLoad,
                            metrics.GpuLoad);
                    }
                }
                catch
                {
                    // Ignore sensor read failures during benchmark.
                }
                finally
                {
                    // The flag is released in finally so a failed sensor read does not block every
                    // later sample.
                    System.Threading.Interlocked.Exchange(ref _benchmarkTempSampleInFlight, 0);
                }
            });
        }

        private void SelectBenchmark(object? parameter)
        {
            PerformanceTestType type;

            // The parameter can be the enum itself or any object whose text parses as an enum
            // name, such as a string "Disk" from a command parameter; Enum.TryParse also accepts
            // numeric text.
            if (parameter is PerformanceTestType parsedType)
            {
                type = parsedType;
            }
            else if (parameter != null && Enum.TryParse(parameter.ToString(), out PerformanceTestType enumType))
            {
                type = enumType;
            }
            else
            {
                return;
            }

            // The disk benchmark needs an elevated process; without it the selection is silently
            // left unchanged, matching the disabled card.
            if (type == PerformanceTestType.Disk && !ProcessElevationHelper.IsElevated())
            {
                return;
            }

            SelectedBenchmarkType = type;
        }

        public void AttachGpu3DControl(SensorPulse.Controls.GpuStressGlControl control)
        {
            // StartBenchmarkAsync checks this control for null and readiness before each GPU 3D
            // run and hands it to the performance test.
            _gpu3DControl = control;
        }

        private void UpdateBenchmarkCardSelection()
        {
            foreach (var card in BenchmarkCards)
            {
                // Exactly the cards whose type matches the current selection are marked selected;
                // all the others are cleared.
                card.IsSelected = card.TestType == SelectedBenchmarkType;
            }
        }

        /// <summary>
        /// Only the Disk card's availability depends on elevation; the other cards keep whatever
        /// enabled state they already have.
        /// </summary>
        private void UpdateBenchmarkCardAvailability()
        {
            var diskDisabledReason = Loc.Get("Benchmark.Disk.AdminStartToolTip");
            var isElevated = ProcessElevationHelper.IsElevated();

            foreach (var card in BenchmarkCards)
            {
                if (card.TestType == PerformanceTestType.Disk)
                {
                    card.IsEnabled = isElevated;
                    // The disabled tooltip is set only when the card is disabled and cleared
                    // otherwise.
                    card.DisabledToolTip = isElevated ? null : diskDisabledReason;
                }
            }
        }

        /// <summary>
        /// A fixed list of seven cards, one per benchmark type, each with a localized title and
        /// subtitle, an accent colour and a geometry path string for its icon.
        /// </summary>
        private static IReadOnlyList<BenchmarkCardViewModel> CreateBenchmarkCards() =>
        
        [
            new BenchmarkCardViewModel(
                PerformanceTestType.Cpu,
                Loc.Get("Benchmark.Type.Cpu"),
                Loc.Get("Benchmark.Card.Cpu.Subtitle"),
                Color.FromRgb(0x5B, 0x9A, 0xFF),
                "M4,4 H20 V20 H4 Z M8,8 H16 V16 H8 Z"),
            new BenchmarkCardViewModel(
                PerformanceTestType.CpuStress,
                Loc.Get("Benchmark.Type.CpuStress"),
                Loc.Get("Benchmark.Card.CpuStress.Subtitle"),
                Color.FromRgb(0xFF, 0x9F, 0x43),
                "M4,18 L8,6 L12,14 L16,8 L20,18 Z"),
            new BenchmarkCardViewModel(
                PerformanceTestType.Memory,
                Loc.Get("Benchmark.Type.Memory"),
                Loc.Get("Benchmark.Card.Memory.Subtitle"),
                Color.FromRgb(0x4F, 0xD1, 0xA5),
                "M6,18 V10 H10 V18 M14,18 V6 H18 V18"),
            new BenchmarkCardViewModel(
                PerformanceTestType.Disk,
                Loc.Get("Benchmark.Type.Disk"),
                Loc.Get("Benchmark.Card.Disk.Subtitle"),
                Color.FromRgb(0xC4, 0xB5, 0xFD),
                "M5,8 H19 V16 H5 Z M7,16 V18 H17 V16"),
            new BenchmarkCardViewModel(
                PerformanceTestType.Network,
                Loc.Get("Benchmark.Type.Network"),
                Loc.Get("Benchmark.Card.Network.Subtitle"),
                Color.FromRgb(0x4F, 0xD1, 0xC5),
                "M4,10 H20 V14 H4 Z M6,14 V18 H8 V14 M16,14 V18 H18 V14 M10,6 H14 V10 H10 Z"),
            new BenchmarkCardViewModel(
                PerformanceTestType.Gpu,
                Loc.Get("Benchmark.Type.Gpu"),
                Loc.Get("Benchmark.Card.Gpu.Subtitle"),
                Color.FromRgb(0xFF, 0x6B, 0x81),
                "M4,6 H20 V14 H4 Z M8,14 V18 H16 V14"),
            new BenchmarkCardViewModel(
                PerformanceTestType.Gpu3D,
                Loc.Get("Benchmark.Type.Gpu3D"),
                Loc.Get("Benchmark.Card.Gpu3D.Subtitle"),
                Color.FromRgb(0xFF, 0xD6, 0x66),
                "M12,4 L20,8 V16 L12,20 L4,16 V8 Z M12,8 L8,10 V14 L12,16 L16,14 V10 Z")
        ];

        private static string FormatBenchmarkLiveValue(PerformanceTestType testType, double metric)
        {
            // Zero or negative metrics produce an empty string, so no live value is shown before
            // the test reports a measurement.
            if (metric <= 0)
            {
                return string.Empty;
            }

            switch (testType)
            {
                // Memory and disk share MB/s with one decimal, for example 1234.56 becomes "1234.6
                // MB/s"; numbers use the current culture's decimal separator.
                case PerformanceTestType.Memory:
                case PerformanceTestType.Disk:
                    return metric.ToString("0.#") + " MB/s";
                case PerformanceTestType.Network:
                    return NetworkTrafficFormatter.FormatMegabitsPerSecond(metric);
                // GPU compute keeps up to two decimals, for example 12.345 becomes "12.35 GFLOPS";
                // frame and FFT rates are rounded to whole numbers.
                case PerformanceTestType.Gpu:
                    return metric.ToString("0.##") + " GFLOPS";
                case PerformanceTestType.Gpu3D:
                    return metric.ToString("0") + " FPS";
                case PerformanceTestType.CpuStress:
                    return metric.ToString("0") + " FFT/s";
                // Every other type, including the plain CPU test, falls through to an
                // iterations-per-second label.
                default:
                    return metric.ToString("0") + " iter/s";
            }
        }

        private void OnBenchmarkRunCompleted(
            PerformanceTestType testType,
            int points,
            double? metric = null,
            double? secondaryMetric = null,
            string? profile = null)
        {
            // The scoreboard is updated before the history write, so a failed history insert still
            // leaves the new score on screen.
            UpdateBenchmarkScoreboard(testType, points);
            RecordBenchmarkRunToHistory(testType, points, metric, secondaryMetric, profile);
        }

        private void UpdateBenchmarkScoreboard(PerformanceTestType testType, int points)
        {
            switch (testType)
            {
                // Scores are kept per category, not per test: GPU and GPU 3D share the GPU score,
                // and CPU and CPU stress share the CPU score, so the latest run in a category
                // overwrites the earlier one.
                case PerformanceTestType.Memory:
                    BenchmarkMemoryScore = points;
                    break;
                case PerformanceTestType.Disk:
                    BenchmarkDiskScore = points;
                    break;
                case PerformanceTestType.Network:
                    BenchmarkNetworkScore = points;
                    break;
                case PerformanceTestType.Gpu:
                case PerformanceTestType.Gpu3D:
                    BenchmarkGpuScore = points;
                    break;
                case PerformanceTestType.CpuStress:
                    BenchmarkCpuScore = points;
                    break;
                default:
                    BenchmarkCpuScore = points;
                    break;
            }

            // The total and the percentage properties are derived from the category scores, so
            // they are notified after every change, along with the save command's state.
            OnPropertyChanged(nameof(BenchmarkTotalScore));
            NotifyBenchmarkScoreVisuals();
            OnPropertyChanged(nameof(HasCompleteBenchmarkScoreSet));
            SaveBenchmarkScoreSnapshotCommand?.RaiseCanExecuteChanged();
        }

        private void NotifyBenchmarkScoreVisuals()
        {
            OnPropertyChanged(nameof(BenchmarkCpuScorePercent));
            OnPropertyChanged(nameof(BenchmarkMemoryScorePercent));
            OnPropertyChanged(nameof(BenchmarkDiskScorePercent));
            OnPropertyChanged(nameof(BenchmarkNetworkScorePercent));
            OnPropertyChanged(nameof(BenchmarkGpuScorePercent));
            OnPropertyChanged(nameof(BenchmarkTotalScorePercent));
        }

        private void RecordBenchmarkRunToHistory(
            PerformanceTestType testType,
            int points,
            double? metric = null,
            double? secondaryMetric = null,
            string? profile = null)
        {
            // Network runs do not go through the performance test, so its peaks belong to an
            // earlier run and are not stored with them.
            var ownPeaks = testType != PerformanceTestType.Network;
            try
            {
                // Null metric, secondary metric or profile arguments fall back to the performance
                // test's last values; the network path supplies its own, so none of these
                // fallbacks are used there.
                _benchmarkHistory.InsertRun(
                    testType,
                    BenchmarkDurationSeconds,
                    metric ?? _performanceTest.LastScore,
                    points,
                    DateTime.Now,
                    ownPeaks ? _performanceTest.LastPeakTempC : 0,
                    secondaryMetric ?? _performanceTest.LastSecondaryMetric,
                    ownPeaks ? _performanceTest.LastPeakCpuTempC : 0,
                    ownPeaks ? _performanceTest.LastPeakGpuLoad : 0,
                    profile ?? _performanceTest.LastProfile);
            }
            catch
            {
            }
            finally
            {
                // The visible history is reloaded whether or not the insert succeeded.
                RefreshBenchmarkRunHistoryCore();
            }
        }

        private void SaveBenchmarkScoreSnapshot()
        {
            // The save is refused unless the command's own condition holds, so a direct call
            // cannot bypass it.
            if (!CanSaveBenchmarkScoreSnapshot)
            {
                return;
            }

            var snapshot = BuildBenchmarkScoreSnapshot();

            try
            {
                _benchmarkHistory.InsertScoreSnapshot(snapshot);
                RefreshBenchmarkScoreSnapshotHistoryCore();
                // After a successful insert, the current scoreboard is stored as the last saved
                // one; ClearBenchmarkScoreSnapshots resets it to null.
                _lastSavedBenchmarkScoreboard = BenchmarkScoreboardSnapshot.FromCurrent(this);
                ExportStatus = Loc.Get("Benchmark.Score.Saved");
            }
            catch (Exception ex)
            {
                ExportStatus = Loc.Format("Export.Error", ex.Message);
            }
            finally
            {
                // Command state is re-evaluated in finally so the save button updates after both
                // success and failure.
                SaveBenchmarkScoreSnapshotCommand.RaiseCanExecuteChanged();
            }
        }

        private BenchmarkScoreSnapshotEntry BuildBenchmarkScoreSnapshot()
        {
            // Scores are read from the scoreboard as it stands now, and the hardware labels from
            // the selections at save time.
            return new BenchmarkScoreSnapshotEntry
            {
                Timestamp = DateTime.Now,
                CpuScore = BenchmarkCpuScore,
                MemoryScore = BenchmarkMemoryScore,
                DiskScore = BenchmarkDiskScore,
                NetworkScore = BenchmarkNetworkScore,
                GpuScore = BenchmarkGpuScore,
                TotalScore = BenchmarkTotalScore,
                CpuHardware = ResolveSnapshotCpuHardware(),
                MemoryHardware = ResolveSnapshotMemoryHardware(),
                DiskHardware = ResolveSnapshotDiskHardware(),
                NetworkHardware = ResolveSnapshotNetworkHardware(),
                GpuHardware = ResolveSnapshotGpuHardware()
            };
        }

        private string? ResolveSnapshotCpuHardware()
        {
            // The CPU name is taken from the system information rows first and falls back to
            // CpuIdentityHelper detection when the row is missing or blank.
            var fromSystemInfo = LookupSystemInfoValue("System.Row.Cpu");
            if (!string.IsNullOrWhiteSpace(fromSystemInfo))
            {
                return fromSystemInfo;
            }

            return SensorPulse.Helpers.CpuIdentityHelper.Detect()?.Name;
        }

        private string? ResolveSnapshotMemoryHardware()
        {
            return LookupSystemInfoValue("System.Row.Memory");
        }

        private string? ResolveSnapshotDiskHardware()
        {
            // The drive picked for the disk benchmark wins over the general storage selection;
            // both may be null, giving a null label.
            if (SelectedBenchmarkDiskDrive != null)
            {
                return SelectedBenchmarkDiskDrive.DisplayLabel;
            }

            return SelectedStorageDrive?.DisplayLabel;
        }

        private string? ResolveSnapshotNetworkHardware()
        {
            return SelectedNetworkAdapter?.DisplayLabel;
        }

        private string? ResolveSnapshotGpuHardware()
        {
            // The GPU picked for the benchmark wins over the GPU row from the system information.
            if (SelectedBenchmarkGpu != null)
            {
                return SelectedBenchmarkGpu.DisplayLabel;
            }

            return LookupSystemInfoValue("System.Row.Gpu");
        }

        private string? LookupSystemInfoValue(string labelKey)
        {
            // Rows are matched by their displayed, localized label, so the key is localized first;
            // the first row whose label matches exactly with an ordinal comparison wins, and no
            // match returns null.
            var label = Loc.Get(labelKey);
            foreach (var row in SystemInfo)
            {
                if (string.Equals(row.Label, label, StringComparison.Ordinal))
                {
                    return row.DisplayValue;
                }
            }

            return null;
        }

        private void RefreshBenchmarkScoreSnapshotHistoryCore()
        {
            // The store is queried with a count of 30; clearing and re-adding keeps the same
            // collection instance that the view is bound to.
            var snapshots = _benchmarkHistory.GetRecentScoreSnapshots(30);
            BenchmarkScoreSnapshots.Clear();

            foreach (var item in snapshots)
            {
                BenchmarkScoreSnapshots.Add(item);
            }

            OnPropertyChanged(nameof(BenchmarkScoreSnapshotEntryCountDisplay));
            // Clear-command and save-command states are refreshed because both depend on whether
            // any snapshots are listed.
            RaiseClearHistoryCommandsCanExecuteChanged();
            SaveBenchmarkScoreSnapshotCommand.RaiseCanExecuteChanged();
        }

        private void RefreshBenchmarkRunHistoryCore()
        {
            // The run list is reloaded the same way, again with a count of 30, and then the count,
            // the display text and the tooltip bound to it are notified.
            var runs = _benchmarkHistory.GetRecentRuns(30);
            BenchmarkHistory.Clear();

            foreach (var item in runs)
            {
                BenchmarkHistory.Add(item);
            }

            OnPropertyChanged(nameof(BenchmarkHistoryEntryCountDisplay));
            OnPropertyChanged(nameof(BenchmarkHistoryCount));
            OnPropertyChanged(nameof(BenchmarkHistoryRailToolTip));
            RaiseClearHistoryCommandsCanExecuteChanged();
        }

        private void RefreshBenchmarkHistoryCore()
        {
            // Only the run history is refreshed here; the score snapshot list has its own refresh.
            RefreshBenchmarkRunHistoryCore();
        }

        private void ClearBenchmarkHistory()
        {
            // A declined confirmation leaves both the store and the list untouched.
            if (!ThemedDialogHelper.ShowYesNo(
                    _ownerWindow,
                    Loc.Get("Benchmark.History.Clear.Confirm.Title"),
                    Loc.Get("Benchmark.History.Clear.Confirm.Message")))
            {
                return;
            }

            try
            {
                // The in-memory list is cleared only after the store delete succeeds; if it
                // throws, the list keeps its entries and the error is shown in the export status.
                _benchmarkHistory.DeleteAllRuns();
                BenchmarkHistory.Clear();
                OnPropertyChanged(nameof(BenchmarkHistoryEntryCountDisplay));
                OnPropertyChanged(nameof(BenchmarkHistoryCount));
                OnPropertyChanged(nameof(BenchmarkHistoryRailToolTip));
                ExportStatus = Loc.Get("Benchmark.History.Cleared");
                RaiseClearHistoryCommandsCanExecuteChanged();
            }
            catch (Exception ex)
            {
                ExportStatus = Loc.Format("Export.Error", ex.Message);
            }
        }

        private void ClearBenchmarkScoreSnapshots()
        {
            if (!ThemedDialogHelper.ShowYesNo(
                    _ownerWindow,
                    Loc.Get("Benchmark.Score.History.Clear.Confirm.Title"),
                    Loc.Get("Benchmark.Score.History.Clear.Confirm.Message")))
            {
                return;
            }

            try
            {
                // As with run history, the visible list is cleared only after the store delete
                // succeeds.
                _benchmarkHistory.DeleteAllScoreSnapshots();
                BenchmarkScoreSnapshots.Clear();
                // Forgetting the last saved scoreboard keeps the cleared history from still
                // counting as a saved snapshot.
                _lastSavedBenchmarkScoreboard = null;
                OnPropertyChanged(nameof(BenchmarkScoreSnapshotEntryCountDisplay));
                ExportStatus = Loc.Get("Benchmark.Score.History.Cleared");
                RaiseClearHistoryCommandsCanExecuteChanged();
                SaveBenchmarkScoreSnapshotCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                ExportStatus = Loc.Format("Export.Error", ex.Message);
            }
        }

        private void SaveFanCurveSettings()
        {
            foreach (var fan in Fans)
            {
                // Each fan's current preset is stored under its identifier, hardware name and
                // display name; an empty fan list just shows the saved status.
                _fanCurveAuto.SetUserPreset(fan.Identifier, fan.HardwareName, fan.Name, fan.CurvePreset);
            }

            ExportStatus = Loc.Get("Fan.Curve.Saved");
        }

        private void RefreshLogs()
        {
            // Each refresh takes a new version number, and the previous load's token source is
            // cancelled and disposed before a new one is made.
            var version = System.Threading.Interlocked.Increment(ref _logsRefreshVersion);
            DisposeLogLoadCancellation();

            _logLoadCancellation = new CancellationTokenSource();
            var loadToken = _logLoadCancellation.Token;

            BeginLogsLoadingStatus();

            if (IsWindowsLogSection)
            {
                // Query inputs are copied on the UI thread before the background task starts, so
                // edits made during the load do not affect this query.
                var logName = WindowsEventLogName;
                var levelFilter = WindowsLogLevelFilter;
                var searchText = LogSearchText;
                ResolveLogTimeQuery(out var timeWindowMinutes, out var customFromUtc, out var customToUtc);

                Task.Run(() =>
                    {
                        // A load already cancelled before it starts returns an empty set without
                        // touching the event log.
                        if (loadToken.IsCancellationRequested)
                        {
                            return Array.Empty<LogViewerService.LogEntry>();
                        }

                        try
                        {
                            return _windowsEventLog.LoadRecent(logName, levelFilter, searchText, timeWindowMinutes, customFromUtc, customToUtc, loadToken);
                        }
                        catch (Exception ex)
                        {
                            // A failure caused by cancellation yields an empty set; any other
                            // failure is shown in the list as a single ERROR entry with the
                            // exception message, sourced to the log name.
                            if (loadToken.IsCancellationRequested)
                            {
                                return Array.Empty<LogViewerService.LogEntry>();
                            }

                            return new[]
                            {
                                new LogViewerService.LogEntry
                                {
                                    TimestampUtc = DateTime.UtcNow,
                                    Level = "ERROR",
                                    Product = LogSectionWindows,
                                    Source = logName,
                                    FileName = logName,
                                    Message = ex.Message
                                }
                            };
                        }
                    })
                    .ContinueWith(
                        task => ApplyLogEntries(
                            task.Result,
                            version,
                            true,
                            _logsLoadingStopwatch?.Elapsed ?? TimeSpan.Zero,
                            loadToken.IsCancellationRequested),
                        TaskScheduler.FromCurrentSynchronizationContext());

                return;
            }

            // The application log branch resolves the same time window into its own variables and
            // reads the type filter and search text as it starts.
            ResolveLogTimeQuery(out var sensorPulseTimeWindowMinutes, out var sensorPulseCustomFromUtc, out var sensorPulseCustomToUtc);

            Task.Run(() =>
                {
                    if (loadToken.IsCancellationRequested)
                    {
                        return Array.Empty<LogViewerService.LogEntry>();
                    }

                    try
                    {
                        return _logViewer.LoadRecent(
                            SensorPulseLogTypeFilter,
                            LogSearchText,
                            sensorPulseTimeWindowMinutes,
                            sensorPulseCustomFromUtc,
                            sensorPulseCustomToUtc,
                            loadToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return Array.Empty<LogViewerService.LogEntry>();
                    }
                })
                .ContinueWith(
                    task => ApplyLogEntries(
                        task.Result,
                        version,
                        false,
                        _logsLoadingStopwatch?.Elapsed ?? TimeSpan.Zero,
                        loadToken.IsCancellationRequested),
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void CancelLogLoad()
        {
            // Cancels the running load but keeps its token source, so RefreshLogs can still cancel
            // and dispose it later.
            _logLoadCancellation?.Cancel();
        }

        private void DisposeLogLoadCancellation()
        {
            // Cancel, then dispose, then null, so no later call can use a disposed source.
            _logLoadCancellation?.Cancel();
            _logLoadCancellation?.Dispose();
            _logLoadCancellation = null;
        }
    }
}
