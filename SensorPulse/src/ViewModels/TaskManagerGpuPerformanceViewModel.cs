/*
 * Drives a GPU performance page showing adapter identity, load with a rolling history, temperature
 * and dedicated memory. InitializeAsync reads the adapter identity on a worker thread, pads the
 * history, takes one sample and starts a one-second timer. Each tick then calls the injected
 * metrics delegate and copies any values it supplies into bindable properties. OnActivated and
 * OnDeactivated start and stop that timer, and Dispose stops it. The load sits in a raw field, so
 * each change must raise the UtilizationDisplay notification by hand.
 */
using System;
using System.Globalization;
using System.Windows.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    public sealed class TaskManagerGpuPerformanceViewModel : ObservableObject, ITaskManagerPerformancePageViewModel
    {
        /// <summary>
        /// Called on every tick, and never null after construction because the constructor
        /// substitutes a delegate that returns Empty.
        /// </summary>
        private readonly Func<TaskManagerGpuSensorMetrics> _sensorProvider;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread, so SampleLiveMetrics can set
        /// bound properties without marshalling.
        /// </summary>
        private readonly DispatcherTimer _sampleTimer;

        /// <summary>
        /// Starts at 0 and changes only when a sample carries a load, so a missing reading keeps
        /// the previous number on screen.
        /// </summary>
        private double _gpuLoadPercent;
        private string _gpuName = "—";
        private string _gpuTemperature = "—";
        private string _dedicatedMemory = "—";
        private string _sharedMemory = "—";
        private string _driverVersion = "—";
        private string _driverDate = "—";
        private string _directXVersion = "—";

        public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

        public TaskManagerGpuPerformanceViewModel(Func<TaskManagerGpuSensorMetrics> sensorProvider)
        {
            _sensorProvider = sensorProvider ?? (() => TaskManagerGpuSensorMetrics.Empty);
            TotalHistory = new PerformanceHistoryBuffer(true);

            _sampleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _sampleTimer.Tick += (_, __) => SampleLiveMetrics();

            WindowTitle = Loc.Get("TaskManager.Performance.Gpu.Title");
            NavTitle = Loc.Get("TaskManager.Performance.Nav.Gpu");
        }

        public PerformanceHistoryBuffer TotalHistory { get; }

        public string WindowTitle { get; }

        public string NavTitle { get; }

        public string NavIconGlyph => "\uE7F4";

        /// <summary>
        /// Uses at most one decimal in the user's culture, e.g. 42.37 becomes "42.4 %" and 18
        /// becomes "18 %".
        /// </summary>
        public string UtilizationDisplay =>
            _gpuLoadPercent.ToString("0.#", CultureInfo.CurrentCulture) + " %";

        public string UtilizationLabel => Loc.Get("TaskManager.Performance.Utilization");

        public string GpuNameLabel => Loc.Get("TaskManager.Performance.Gpu.Name");

        public string DedicatedMemoryLabel => Loc.Get("TaskManager.Performance.Gpu.DedicatedMemory");

        public string SharedMemoryLabel => Loc.Get("TaskManager.Performance.Gpu.SharedMemory");

        public string DriverVersionLabel => Loc.Get("TaskManager.Performance.Gpu.DriverVersion");

        public string DriverDateLabel => Loc.Get("TaskManager.Performance.Gpu.DriverDate");

        public string DirectXVersionLabel => Loc.Get("TaskManager.Performance.Gpu.DirectXVersion");

        public string SensorsSectionTitle => Loc.Get("TaskManager.Performance.Sensors");

        public string GpuTemperatureLabel => Loc.Get("TaskManager.Performance.GpuTemperature");

        public string GpuName
        {
            get { return _gpuName; }
            private set { SetProperty(ref _gpuName, value); }
        }

        public string DedicatedMemory
        {
            get { return _dedicatedMemory; }
            private set { SetProperty(ref _dedicatedMemory, value); }
        }

        public string SharedMemory
        {
            get { return _sharedMemory; }
            private set { SetProperty(ref _sharedMemory, value); }
        }

        public string DriverVersion
        {
            get { return _driverVersion; }
            private set { SetProperty(ref _driverVersion, value); }
        }

        public string DriverDate
        {
            get { return _driverDate; }
            private set { SetProperty(ref _driverDate, value); }
        }

        public string DirectXVersion
        {
            get { return _directXVersion; }
            private set { SetProperty(ref _directXVersion, value); }
        }

        public string GpuTemperature
        {
            get { return _gpuTemperature; }
            private set { SetProperty(ref _gpuTemperature, value); }
        }

        /// <summary>
        /// An exception from the identity step or the first sample propagates to the caller, but
        /// the finally block still closes the loading overlay.
        /// </summary>
        public async System.Threading.Tasks.Task InitializeAsync()
        {
            try
            {
                LoadingOverlay.Begin("TaskManager.Performance.Gpu.LoadingTitle", "TaskManager.Performance.Gpu.LoadingStep");
                LoadingOverlay.Report(35, "TaskManager.Performance.Gpu.LoadingStep");

                // ConfigureAwait(true) resumes on the captured UI context, which the next calls
                // need because they touch the history buffer, bound properties and the
                // DispatcherTimer.
                await System.Threading.Tasks.Task.Run(LoadGpuIdentity).ConfigureAwait(true);

                // Padding comes before the first sample, so an empty buffer ends up as 0, 0, then
                // the first real load.
                BootstrapChart();
                SampleLiveMetrics();
                _sampleTimer.Start();
                LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
            }
            finally
            {
                LoadingOverlay.Complete();
            }
        }

        public void OnActivated()
        {
            _sampleTimer.Start();
        }

        public void OnDeactivated()
        {
            _sampleTimer.Stop();
        }

        public void Dispose()
        {
            _sampleTimer.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread and uses only the first adapter in the snapshot, pushing
        /// its values to the UI thread with a blocking Invoke. When Application.Current is null
        /// nothing is set.
        /// </summary>
        private void LoadGpuIdentity()
        {
            try
            {
                GpuVideoMemoryResolver.GpuMemorySnapshot snapshot =
                    GpuVideoMemoryResolver.CollectFastSnapshot();
                if (snapshot.DxgiAdapters.Count > 0)
                {
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        GpuName = snapshot.DxgiAdapters[0].Description ?? "—";
                        if (snapshot.DxgiAdapters[0].DedicatedVideoMemory > 0)
                        {
                            // Bytes to mebibytes: 8589934592 / 1048576 = 8192, shown as "0 / 8192
                            // MB" until a sample reports usage. A size of zero leaves the dash.
                            double dedicatedMb = snapshot.DxgiAdapters[0].DedicatedVideoMemory / (1024.0 * 1024.0);
                            DedicatedMemory = "0 / " + FormatMb(dedicatedMb);
                        }
                    });
                }
            }
            catch
            {
                // identity loads from sensors on first sample
            }
        }

        /// <summary>
        /// Adds copies of the current load until the buffer holds at least two values. A buffer
        /// that already holds two or more is left as it is.
        /// </summary>
        private void BootstrapChart()
        {
            while (TotalHistory.ValueCount < 2)
            {
                TotalHistory.Add(_gpuLoadPercent);
            }
        }

        private void SampleLiveMetrics()
        {
            TaskManagerGpuSensorMetrics metrics = _sensorProvider();

            // A blank name from the sensors does not overwrite the adapter description set
            // earlier.
            if (!string.IsNullOrWhiteSpace(metrics.GpuName))
            {
                GpuName = metrics.GpuName;
            }

            if (metrics.GpuLoadPercent.HasValue)
            {
                _gpuLoadPercent = metrics.GpuLoadPercent.Value;
                // History grows only on ticks that report a load, so gaps in readings shorten the
                // series instead of inserting zeros.
                TotalHistory.Add(_gpuLoadPercent);
                OnPropertyChanged("UtilizationDisplay");
            }

            // Unlike the load, the temperature falls back to a dash on every tick that has no
            // reading.
            GpuTemperature = metrics.GpuTemperatureC.HasValue
                ? metrics.GpuTemperatureC.Value.ToString("0.#", CultureInfo.CurrentCulture) + " °C"
                : "—";

            // Either half alone is enough to update, and the missing half prints as 0. For
            // example, a total of 8192 with no usage gives "0 / 8192 MB". With neither value, the
            // previous text stays.
            if (metrics.DedicatedMemoryUsedMb.HasValue || metrics.DedicatedMemoryTotalMb.HasValue)
            {
                DedicatedMemory = FormatMb(metrics.DedicatedMemoryUsedMb ?? 0) + " / " +
                                  FormatMb(metrics.DedicatedMemoryTotalMb ?? 0);
            }
        }

        private static string FormatMb(double megabytes)
        {
            return megabytes.ToString("0.#", CultureInfo.CurrentCulture) + " MB";
        }

        /// <summary>
        /// Stops live sampling, fills every field with fixed text and replaces the history with 60
        /// values. The timer stays stopped until OnActivated starts it again.
        /// </summary>
        internal void SeedScreenshotDemoData()
        {
            LoadingOverlay.Complete();
            _sampleTimer.Stop();

            GpuName = "NVIDIA GeForce RTX 5080";
            _gpuLoadPercent = 18;
            DedicatedMemory = "2.1 GB / 16.0 GB";
            SharedMemory = "0.2 GB";
            DriverVersion = "572.16";
            DriverDate = "12.02.2026";
            DirectXVersion = "12 (FL 12.2)";
            GpuTemperature = "48 °C";
            OnPropertyChanged("UtilizationDisplay");

            TotalHistory.Clear();
            for (int i = 0; i < 60; i++)
            {
                // i % 12 cycles through 0 to 11, so the series is a ramp 10, 11, ..., 21 repeated
                // five times.
                TotalHistory.Add(10 + (i % 12));
            }
        }
    }
}
