/*
 * Walks the application through a fixed series of screens and saves each one as a PNG file.
 * RunAsync must be called first: it sizes and shows the main window, waits for sensor data,
 * applies demo data and the screenshot language, and then calls CaptureAllAsync. Each capture
 * builds a window owned by the main window, sizes it with PrepareChildWindow, waits on polling
 * loops and SettleAsync delays, then renders it to a file. Most waits simply continue when they
 * time out; the SQL admin wait throws instead. All the work awaits on the WPF UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Services
{
    public sealed class WebsiteScreenshotCapture
    {
        private readonly MainWindow _mainWindow;
        private readonly MainViewModel _viewModel;
        private readonly string _outputDirectory;
        /// <summary>
        /// Stays null until RunAsync sets it to _outputDirectory. CurrentOutputDirectory falls back
        /// to the constructor value, so both resolve to the same folder here.
        /// </summary>
        private string _activeOutputDirectory;

        public WebsiteScreenshotCapture(MainWindow mainWindow, MainViewModel viewModel, string outputDirectory)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _outputDirectory = outputDirectory ?? throw new ArgumentNullException(nameof(outputDirectory));
        }

        public async Task RunAsync()
        {
            // The window must be shown before the readiness wait. Demo programs and the language
            // are applied only afterward, and a 500 ms settle lets bindings refresh before the
            // first capture.
            PrepareMainWindow();
            await WaitForReadyAsync();

            _viewModel.SuppressMarketingOverlaysForScreenshot();
            _viewModel.ApplyScreenshotDemoPrograms();
            LocalizationService.Apply(ScreenshotMode.Language);
            _activeOutputDirectory = _outputDirectory;
            await SettleAsync(500);

            await CaptureAllAsync();
        }

        /// <summary>
        /// Captures run one after another, and each awaits its window's close before the next
        /// begins. An exception, such as the one thrown by the SQL admin wait, ends the sequence,
        /// so Automation, Help and Overlay would then produce no files.
        /// </summary>
        private async Task CaptureAllAsync()
        {
            await CaptureDashboardAsync();
            await CaptureProgramsAsync();
            await CaptureSettingsAsync();
            await CaptureHistoryAsync();
            await CaptureHistoryReadingDetailAsync();
            await CaptureAlertDetailAsync();
            await CaptureToolsTabsAsync();
            await CaptureTaskManagerAsync();
            await CaptureTaskManagerPerformanceAsync();
            await CaptureSystemReportAsync();
            await CaptureThresholdEditAsync();
            await CaptureExceptionReportAsync();
            await CaptureBenchmarkRunDetailAsync();
            await CaptureSqlAdminAsync();
            await CaptureAutomationAsync();
            await CaptureHelpAsync();
            await CaptureOverlayAsync();
        }

        /// <summary>
        /// The main window gets a fixed 1680×920 size at (40, 40) so main-window shots share one
        /// size. Child windows are placed relative to this position.
        /// </summary>
        private void PrepareMainWindow()
        {
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Width = 1680;
            _mainWindow.Height = 920;
            _mainWindow.Left = 40;
            _mainWindow.Top = 40;
            WindowThemeHelper.Attach(_mainWindow);
            WindowThemeHelper.Apply(_mainWindow);
            _mainWindow.Show();
            _mainWindow.Activate();
        }

        /// <summary>
        /// Polls every 250 ms while the view model is initializing or has no sensors, for up to
        /// 90000 ms (360 polls). On timeout it carries on regardless, then waits a further 600 ms.
        /// </summary>
        private async Task WaitForReadyAsync()
        {
            for (var waited = 0; (_viewModel.IsInitializing || _viewModel.Sensors.Count == 0) && waited < 90000; waited += 250)
            {
                await Task.Delay(250);
            }

            await Task.Delay(600);
        }

        private async Task CaptureDashboardAsync()
        {
            _viewModel.ShowSensorsSectionCommand.Execute(null);
            await SettleAsync();
            // The collapse/expand pass runs before the capture, so the saved image shows the
            // groups in their expanded state.
            await RunDashboardInteractionSmokeAsync();
            CaptureMain("screenshot-dashboard.png");
        }

        private async Task RunDashboardInteractionSmokeAsync()
        {
            // With no sensor groups, the collapse/expand pass is skipped.
            if (_viewModel.SensorGroups.Count == 0)
            {
                return;
            }

            ApplicationLogger.LogInfo("UI smoke: collapse all sensor groups", nameof(WebsiteScreenshotCapture));
            _viewModel.CollapseAllGroupsCommand.Execute(null);
            await SettleAsync(450);

            ApplicationLogger.LogInfo("UI smoke: expand all sensor groups", nameof(WebsiteScreenshotCapture));
            _viewModel.ExpandAllGroupsCommand.Execute(null);
            await SettleAsync(450);
        }

        private async Task CaptureProgramsAsync()
        {
            _viewModel.ShowProgramsSectionCommand.Execute(null);
            _viewModel.ApplyScreenshotDemoPrograms();
            // Without this wait, the capture could run before the filtered program list fills.
            await WaitForProgramsAsync();
            CaptureMain("screenshot-programs.png");
        }

        /// <summary>
        /// Polls every 300 ms for up to 30000 ms (100 polls) until FilteredPrograms has entries. If
        /// the section was switched away meanwhile, it shows it again. On timeout it still settles
        /// and the caller captures whatever is shown.
        /// </summary>
        private async Task WaitForProgramsAsync()
        {
            for (var waited = 0; waited < 30000; waited += 300)
            {
                if (_viewModel.FilteredPrograms.Count > 0)
                {
                    break;
                }

                if (!_viewModel.ShowProgramsSection)
                {
                    _viewModel.ShowProgramsSectionCommand.Execute(null);
                }

                await Task.Delay(300);
            }

            await SettleAsync();
        }

        private async Task CaptureSettingsAsync()
        {
            // Returns the main window to the sensors section before the settings window opens over
            // it.
            _viewModel.ShowSensorsSectionCommand.Execute(null);
            await SettleAsync();

            _mainWindow.OpenSettingsWindowForScreenshot();
            await SettleAsync(400);
            // No file is written, and no error raised, unless the window reports the settings
            // window open and a visible SettingsWindow exists.
            if (_mainWindow.IsSettingsWindowOpen)
            {
                var settings = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault(w => w.IsVisible);
                if (settings != null)
                {
                    CaptureAndClose(settings, "screenshot-settings.png");
                }
            }
        }

        private async Task CaptureHistoryAsync()
        {
            var history = new HistoryWindow(_viewModel.CreateHistoryViewModel())
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(history, 1280, 900);
            history.Show();
            await WaitForWindowReadyAsync(history);
            await SettleAsync(400);
            CaptureAndClose(history, "screenshot-history.png");
        }

        private async Task CaptureHistoryReadingDetailAsync()
        {
            // A separate history view model is used here, with the first sensor preselected so a
            // chart can load.
            var historyVm = _viewModel.CreateHistoryViewModel();
            if (historyVm.Sensors.Count > 0)
            {
                historyVm.PrepareInitialSensor(historyVm.Sensors[0]);
            }
            var history = new HistoryWindow(historyVm)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(history, 1280, 900);
            history.Show();
            await WaitForWindowReadyAsync(history, 20000);

            // Waits while loading or while no chart readings exist. Each step also yields to the
            // dispatcher, so real elapsed time can exceed the 20000 ms count.
            for (var waited = 0; waited < 20000 && (historyVm.IsLoading || historyVm.ChartReadings == null || historyVm.ChartReadings.Count == 0); waited += 300)
            {
                await SettleAsync(300);
            }

            await SettleAsync(400);

            // Prefers the first reading with a non-Normal severity, and otherwise the last
            // reading. If there are no readings, it falls back to the synthetic detail below.
            var reading = historyVm.ChartReadings?.FirstOrDefault(r => r.Severity != SensorSeverity.Normal)
                          ?? historyVm.ChartReadings?.LastOrDefault();
            var detailVm = reading != null
                ? historyVm.CreateReadingDetailViewModel(reading)
                : BuildDemoReadingDetail(historyVm);
            // A null detail view model, which happens only when there are no sensors, skips the
            // detail file; the history window is still closed after this block.
            if (detailVm != null)
            {
                var detail = new HistoryReadingDetailWindow(detailVm)
                {
                    Owner = _mainWindow
                };
                PrepareChildWindow(detail, 600, 680);
                detail.Show();
                await SettleAsync(500);
                CaptureAndClose(detail, "screenshot-history-reading-detail.png");
            }

            history.Close();
        }

        /// <summary>
        /// Builds a Warning reading of 72 from the first sensor, stamped 8 minutes ago. Its chart
        /// context reports minimum 65, maximum 78 and average 71 over a 30-minute range label with
        /// 142 points. Returns null when the history has no sensors.
        /// </summary>
        private static HistoryReadingDetailViewModel BuildDemoReadingDetail(HistoryViewModel historyVm)
        {
            var sensor = historyVm.Sensors.FirstOrDefault();
            if (sensor == null)
            {
                return null;
            }

            var reading = new SensorReading
            {
                SensorIdentifier = sensor.Identifier,
                SensorName = sensor.Name,
                HardwareName = sensor.HardwareName,
                SensorType = sensor.SensorType,
                Unit = sensor.Unit,
                HardwareType = sensor.HardwareType,
                Value = 72,
                DisplayValue = SensorUnitHelper.Format(sensor.SensorType, sensor.Unit, 72, "0.##"),
                Timestamp = DateTime.Now.AddMinutes(-8),
                Severity = SensorSeverity.Warning
            };

            var context = new ReadingDetailChartContext
            {
                ChartReadings = new System.Collections.Generic.List<SensorReading> { reading },
                RangeLabel = Loc.Format("History.TimeRange.ManyMinutes", 30),
                MinimumDisplay = SensorUnitHelper.Format(sensor.SensorType, sensor.Unit, 65, "0.#"),
                MaximumDisplay = SensorUnitHelper.Format(sensor.SensorType, sensor.Unit, 78, "0.#"),
                AverageDisplay = SensorUnitHelper.Format(sensor.SensorType, sensor.Unit, 71, "0.#"),
                MinimumTimestamp = DateTime.Now.AddMinutes(-30).ToString("g"),
                MaximumTimestamp = DateTime.Now.ToString("g"),
                RawDataPointCount = 142
            };

            return new HistoryReadingDetailViewModel(sensor, reading, new AlertService(), null, context);
        }

        private async Task CaptureToolsTabsAsync()
        {
            var toolsVm = _viewModel.CreateToolsViewModel();
            var tools = new ToolsWindow(toolsVm)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(tools, 1400, 860);
            tools.Show();
            await WaitForWindowReadyAsync(tools, 45000);
            // Alert history is refreshed before seeding, so the demo alert is added only if the
            // refreshed list is still empty.
            toolsVm.RefreshAlertHistoryCommand.Execute(null);
            toolsVm.SeedScreenshotDemoAlertIfEmpty();
            toolsVm.SeedScreenshotWindowsHealthIfNeeded();

            // Each entry pairs a tab index with its output file and an extra settle time. Indexes
            // 10 and 11 are not captured.
            var tabShots = new[]
            {
                (Index: 0, File: "screenshot-tools-thresholds.png", SettleMs: 450),
                (Index: 1, File: "screenshot-tools-alert-history.png", SettleMs: 450),
                (Index: 2, File: "screenshot-tools-system.png", SettleMs: 1200),
                (Index: 3, File: "screenshot-tools-health.png", SettleMs: 1200),
                (Index: 4, File: "screenshot-tools-storage.png", SettleMs: 1500),
                (Index: 5, File: "screenshot-tools-fan-control.png", SettleMs: 700),
                (Index: 6, File: "screenshot-tools-cpu-info.png", SettleMs: 1000),
                (Index: 7, File: "screenshot-tools-gpu-info.png", SettleMs: 1000),
                (Index: 8, File: "screenshot-tools-benchmark.png", SettleMs: 900),
                (Index: 9, File: "screenshot-tools-compression.png", SettleMs: 700),
                (Index: 12, File: "screenshot-tools-logs.png", SettleMs: 800),
            };

            // The same window is reused for every tab. Each tab is prepared, given up to 20000 ms
            // to report ready, settled, re-themed and captured without closing.
            foreach (var tab in tabShots)
            {
                toolsVm.PrepareScreenshotTab(tab.Index);
                await toolsVm.WaitForScreenshotTabReadyAsync(tab.Index, 20000);
                await SettleAsync(tab.SettleMs);
                WindowThemeHelper.Apply(tools);
                var path = Path.Combine(CurrentOutputDirectory, tab.File);
                WindowScreenshotHelper.CaptureWindow(tools, path);
            }

            // screenshot-tools.png is a copy of the thresholds tab image and overwrites any
            // existing file of that name.
            var primaryPath = Path.Combine(CurrentOutputDirectory, "screenshot-tools.png");
            File.Copy(Path.Combine(CurrentOutputDirectory, "screenshot-tools-thresholds.png"), primaryPath, true);
            tools.Close();
        }

        private async Task CaptureSystemReportAsync()
        {
            // A separate tools view model is created only to collect system info for the report
            // HTML; it is never shown in a window.
            var toolsVm = _viewModel.CreateToolsViewModel();
            toolsVm.RefreshSystemInfoCommand.Execute(null);
            await SettleAsync(400);
            var html = SystemReportBuilder.BuildReportHtml(
                toolsVm.SystemInfo.ToList(),
                Array.Empty<IReadOnlyDictionary<string, string>>(),
                _viewModel.Sensors,
                Array.Empty<AlertEntry>(),
                null,
                SystemReportExportScope.Both);
            var report = new SystemReportWindow(html)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(report, 1200, 820);
            report.Show();
            // The longest settle of any capture, 1800 ms, is applied before this report window is
            // captured.
            await SettleAsync(1800);
            CaptureAndClose(report, "screenshot-system-report.png");
        }

        private async Task CaptureThresholdEditAsync()
        {
            var threshold = new ThresholdItemViewModel(new SensorPulse.Models.SensorThreshold("Temperature", 80, 90, false));
            var dialog = new ThresholdEditWindow(threshold)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(dialog, 560, 500);
            dialog.Show();
            await SettleAsync(350);
            CaptureAndClose(dialog, "screenshot-threshold-edit.png");
        }

        private async Task CaptureExceptionReportAsync()
        {
            var exception = new InvalidOperationException("Screenshot demo – optional error report dialog.");
            var dialog = new ExceptionReportWindow(exception, "WebsiteScreenshot", _mainWindow, true);
            PrepareChildWindow(dialog, 680, 560);
            dialog.Show();
            await SettleAsync(350);
            CaptureAndClose(dialog, "screenshot-exception-report.png");
        }

        private async Task CaptureTaskManagerAsync()
        {
            var taskVm = _viewModel.CreateTaskManagerViewModel();
            taskVm.UseScreenshotDemoData();
            var taskManager = new TaskManagerWindow(taskVm)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(taskManager, 1500, 880);
            taskManager.Show();
            await WaitForWindowReadyAsync(taskManager);
            await SettleAsync(800);
            CaptureAndClose(taskManager, "screenshot-task-manager.png");
        }

        private async Task CaptureTaskManagerPerformanceAsync()
        {
            // Fixed process, thread and handle counts are passed in with demo mode on, so the
            // window shows these numbers rather than live ones.
            var performanceVm = _viewModel.CreateTaskManagerPerformanceShellViewModel(
                processCount: 345,
                threadCount: 9638,
                handleCount: 184921,
                initialPage: TaskManagerPerformancePage.Cpu,
                screenshotDemoMode: true);
            var performance = new TaskManagerPerformanceWindow(performanceVm)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(performance, 980, 760);
            performance.Show();
            await WaitForWindowReadyAsync(performance);
            await SettleAsync(600);
            CaptureAndClose(performance, "screenshot-task-manager-performance.png");
        }

        private async Task CaptureAlertDetailAsync()
        {
            var alert = BuildDemoAlert();
            var detail = new AlertDetailWindow(alert, null)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(detail, 640, 620);
            detail.Show();
            await SettleAsync();
            CaptureAndClose(detail, "screenshot-alert-detail.png");
        }

        private async Task CaptureBenchmarkRunDetailAsync()
        {
            var run = new BenchmarkRunEntry
            {
                TestType = "CpuStress",
                DurationSeconds = 60,
                Metric = 8420,
                PeakCpuTempC = 78,
                PeakTempC = 78,
                Profile = "SmallFft",
                Points = 24,
                Timestamp = DateTime.Now.AddMinutes(-12)
            };
            run.NotifyLocalizedTextChanged();

            var detail = new BenchmarkRunDetailWindow(run)
            {
                Owner = _mainWindow
            };
            PrepareChildWindow(detail, 760, 640);
            detail.Show();
            await SettleAsync(400);
            CaptureAndClose(detail, "screenshot-benchmark-run-detail.png");
        }

        private async Task CaptureSqlAdminAsync()
        {
            var sqlVm = _viewModel.CreateSqlAdminViewModel();
            var sql = new SqlAdminWindow(sqlVm)
            {
                Owner = _mainWindow,
            };
            PrepareChildWindow(sql, 1320, 800);
            sql.Show();
            await WaitForWindowReadyAsync(sql, 15000);
            await SettleAsync(300);
            // If DataContext is not a SqlAdminViewModel, no query runs and the window is captured
            // as it is.
            if (sql.DataContext is SqlAdminViewModel vm)
            {
                vm.SelectedMainTabIndex = 0;
                await WaitForSqlAdminResultsAsync(vm);
            }

            CaptureAndClose(sql, "screenshot-sql-admin.png");
        }

        /// <summary>
        /// Tries the preferred views in order and skips any not in ViewNames. A query that times
        /// out moves on to the next view. It returns at the first view whose results have rows, and
        /// throws if none do; that exception leaves CaptureAllAsync.
        /// </summary>
        private async Task WaitForSqlAdminResultsAsync(SqlAdminViewModel vm, int timeoutMs = 45000)
        {
            var preferredTables = new[]
            {
                HardwareReadingTables.GetComponentViewName("readings_cpu"),
                HardwareReadingTables.GetComponentViewName("readings_gpu"),
                HardwareReadingTables.GetComponentViewName("readings_memory"),
                HardwareReadingTables.GetComponentViewName("readings_storage"),
            };

            foreach (var tableName in preferredTables)
            {
                if (!vm.ViewNames.Contains(tableName))
                {
                    continue;
                }

                vm.SelectedTable = tableName;
                await SettleAsync(250);
                vm.ExecuteCommand.Execute(null);
                try
                {
                    await WaitForSqlQueryRowsAsync(vm, timeoutMs);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                // If Results is null, the lifted comparison is false, so the next table is tried.
                if (vm.Results?.Rows.Count > 0)
                {
                    return;
                }
            }

            throw new InvalidOperationException("SQL Admin screenshot requires a query result with data.");
        }

        private static async Task WaitForSqlQueryRowsAsync(SqlAdminViewModel vm, int timeoutMs)
        {
            // Keeps waiting, up to timeoutMs in 200 ms steps, while the view model is busy, its
            // overlay is initializing, or the results are missing or empty.
            for (var waited = 0;
                waited < timeoutMs
                && (vm.IsBusy || vm.LoadingOverlay.IsInitializing || vm.Results == null || vm.Results.Rows.Count == 0);
                waited += 200)
            {
                await SettleAsync(200);
            }

            // The loop can end either by meeting its conditions or by timing out. Re-checking them
            // here separates the two, so a timeout becomes an InvalidOperationException that the
            // caller catches.
            if (vm.IsBusy || vm.LoadingOverlay.IsInitializing || vm.Results == null || vm.Results.Rows.Count == 0)
            {
                throw new InvalidOperationException(
                    "SQL Admin query did not return visible rows for screenshot capture.");
            }

            await SettleAsync(400);
        }

        /// <summary>
        /// Opens a new SQL admin window on tab 1. Unlike CaptureSqlAdminAsync, it runs no readiness
        /// wait or query.
        /// </summary>
        private async Task CaptureAutomationAsync()
        {
            var sqlVm = _viewModel.CreateSqlAdminViewModel();
            var sql = new SqlAdminWindow(sqlVm)
            {
                Owner = _mainWindow,
            };
            PrepareChildWindow(sql, 1320, 800);
            sql.Show();
            await SettleAsync(400);
            if (sql.DataContext is SqlAdminViewModel vm)
            {
                vm.SelectedMainTabIndex = 1;
            }
            await SettleAsync(400);
            CaptureAndClose(sql, "screenshot-automation.png");
        }

        private async Task CaptureHelpAsync()
        {
            var help = new HelpWindow();
            help.Owner = _mainWindow;
            PrepareChildWindow(help, 1040, 780);
            // The help topic is chosen before Show, and the window's own readiness task decides
            // when it is captured.
            help.NavigateToTopic("main-dashboard");
            help.Show();
            await help.WaitForScreenshotReadyAsync();
            CaptureAndClose(help, "screenshot-help.png");
        }

        private async Task CaptureOverlayAsync()
        {
            // Demo values are applied to the shared overlay view model before the window binds to
            // it.
            _viewModel.Overlay.ApplyDemoValuesForScreenshot();
            var overlay = new OverlayWindow(_viewModel.Overlay, 100)
            {
                Opacity = 1.0
            };
            overlay.WindowStartupLocation = WindowStartupLocation.Manual;
            overlay.Left = 120;
            overlay.Top = 120;
            overlay.Show();
            await SettleAsync(400);
            // Measuring with infinite space yields the content's natural size. Width adds 24 with
            // a floor of 320, and height adds 24 with a floor of 180. For example, a desired
            // 250.3×140 becomes ceil 251+24=275, raised to 320, and 140+24=164, raised to 180.
            overlay.OverlayRoot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = overlay.OverlayRoot.DesiredSize;
            var width = Math.Max(320, (int)Math.Ceiling(desired.Width) + 24);
            var height = Math.Max(180, (int)Math.Ceiling(desired.Height) + 24);
            var path = Path.Combine(CurrentOutputDirectory, "screenshot-overlay.png");
            // Only the overlay's root visual is rendered, at the computed size, onto a canvas of
            // the helper's target dimensions.
            WindowScreenshotHelper.CaptureVisual(
                overlay.OverlayRoot,
                width,
                height,
                path,
                canvasWidth: WindowScreenshotHelper.TargetWidth,
                canvasHeight: WindowScreenshotHelper.TargetHeight);
            overlay.Close();
        }

        /// <summary>
        /// Builds a fixed Warning alert of 86 °C stamped 3 minutes ago. Its message is localized
        /// from the severity, names and formatted value.
        /// </summary>
        private static AlertEntry BuildDemoAlert()
        {
            var value = SensorUnitHelper.Format("Temperature", "°C", 86, "0.##");
            return new AlertEntry
            {
                SensorIdentifier = "screenshot-demo",
                SensorName = "GPU Hot Spot",
                HardwareName = "NVIDIA GeForce RTX 5070",
                Value = 86,
                Unit = "°C",
                Severity = SensorSeverity.Warning,
                Timestamp = DateTime.Now.AddMinutes(-3),
                Message = Loc.Format("Alert.Message.Format", Loc.GetSeverity(SensorSeverity.Warning), "GPU Hot Spot", "NVIDIA GeForce RTX 5070", value)
            };
        }

        /// <summary>
        /// Places the window 40 px right and 30 px down from the main window. The theme is attached
        /// here but applied only at capture time.
        /// </summary>
        private void PrepareChildWindow(Window window, double width, double height)
        {
            window.WindowState = WindowState.Normal;
            window.Width = width;
            window.Height = height;
            window.Left = _mainWindow.Left + 40;
            window.Top = _mainWindow.Top + 30;
            WindowThemeHelper.Attach(window);
        }

        /// <summary>
        /// Resolves to _outputDirectory until RunAsync assigns _activeOutputDirectory.
        /// </summary>
        private string CurrentOutputDirectory => _activeOutputDirectory ?? _outputDirectory;

        private void CaptureMain(string fileName)
        {
            WindowThemeHelper.Apply(_mainWindow);
            var path = Path.Combine(CurrentOutputDirectory, fileName);
            WindowScreenshotHelper.CaptureWindow(_mainWindow, path);
        }

        private void CaptureMainWithPopup(string fileName)
        {
            var path = Path.Combine(CurrentOutputDirectory, fileName);
            var bounds = WindowScreenshotHelper.GetDeviceBounds(_mainWindow);
            WindowScreenshotHelper.CaptureScreenRegion(bounds, path);
        }

        /// <summary>
        /// The theme is re-applied just before rendering, and the window is closed only after the
        /// file is written.
        /// </summary>
        private void CaptureAndClose(Window window, string fileName)
        {
            WindowThemeHelper.Apply(window);
            var path = Path.Combine(CurrentOutputDirectory, fileName);
            WindowScreenshotHelper.CaptureWindow(window, path);
            window.Close();
        }

        /// <summary>
        /// Returns at once for a null window or a DataContext that is not an
        /// IAsyncWindowInitializer. Otherwise it polls every 150 ms while the loading overlay
        /// initializes, and on timeout returns without error.
        /// </summary>
        private static async Task WaitForWindowReadyAsync(Window window, int timeoutMs = 15000)
        {
            if (!(window?.DataContext is IAsyncWindowInitializer initializer))
            {
                return;
            }

            for (var waited = 0;
                waited < timeoutMs && initializer.LoadingOverlay.IsInitializing;
                waited += 150)
            {
                await SettleAsync(150);
            }
        }

        private static async Task SettleAsync(int milliseconds = 250)
        {
            // The empty callback is queued at Render priority, so it runs only after dispatcher
            // work already waiting at that priority or higher, including pending layout and render
            // passes. The Task.Delay then adds the fixed wait.
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await Task.Delay(milliseconds);
        }
    }
}
