/*
 * Runs one benchmark at a time on a thread-pool task and publishes its state through properties
 * that read under a single lock. Start resets that state and captures the options under _sync,
 * starts the GPU scene on the calling thread, then hands off to RunTest. RunTest dispatches to a
 * Run* method. Most of these start background workers and let RunTimed sample a live metric into
 * LiveChart, progress and summary every 250 ms, while the fallback disk path reports through its
 * own callback. Finish then stores the score, the error or the cancellation, and raises
 * ProgressChanged. ProgressChanged fires from worker threads as well as from the caller of Start
 * and Stop, so handlers must marshal to the UI themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SensorPulse.Controls;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Runs one benchmark of the Tools hub at a time (CPU, CPU stress, memory, disk, GPU compute,
    /// GPU 3D) on a worker, with live metric, progress, summary, points and the peaks reported by
    /// the sensor sampler. The network test has its own service (NetworkSpeedTestService).
    /// </summary>
    public sealed class PerformanceTestService : IDisposable
    {
        /// <summary>
        /// Sampling period of RunTimed; it also caps each wait so the loop never overshoots the
        /// duration by more than one interval.
        /// </summary>
        private const int SampleIntervalMs = 250;
        /// <summary>
        /// 16 MiB; each memory worker allocates two blocks of this size.
        /// </summary>
        private const int MemoryBlockBytes = 16 * 1024 * 1024;
        /// <summary>
        /// A 192×192 product costs 2·192³ = 14,155,776 floating-point operations.
        /// </summary>
        private const int MatrixSize = 192;

        /// <summary>
        /// Guards every mutable field below, including the peaks fed by ReportStressSample.
        /// </summary>
        private readonly object _sync = new object();
        private readonly BenchmarkService _cpuBenchmark = new BenchmarkService();
        /// <summary>
        /// _cts and _task belong to the current run; Stop takes both and nulls them.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _task;
        private GpuStressGlControl _gpuControl;
        private CpuStressProfile _stressProfile = CpuStressProfile.SmallFft;
        private bool _gpuLiteMode;
        private string _diskTarget;
        private bool _running;
        private PerformanceTestType _activeTest;
        private double _progress;
        private double _currentMetric;
        private string _resultSummary = string.Empty;
        private double _peakTempC;
        private double _peakCpuTempC;
        private double _peakGpuLoad;
        private bool _lastRunCancelledByUser;
        private int _lastPoints;
        /// <summary>
        /// The _last* result fields change only on a successful run, so after a cancelled or failed
        /// run they still describe the previous success, while _lastPoints is reset to 0.
        /// </summary>
        private PerformanceTestType _lastCompletedType;
        private double _lastScore;
        private double _lastSecondaryMetric;
        private string _lastProfile = string.Empty;

        public BenchmarkSampleBuffer LiveChart { get; } = new BenchmarkSampleBuffer();

        public event EventHandler ProgressChanged;

        /// <summary>
        /// Each property is a separate locked read, so reading several of them is not one atomic
        /// snapshot.
        /// </summary>
        public bool IsRunning { get { lock (_sync) { return _running; } } }
        public PerformanceTestType ActiveTest { get { lock (_sync) { return _activeTest; } } }
        public double Progress { get { lock (_sync) { return _progress; } } }
        public double CurrentMetric { get { lock (_sync) { return _currentMetric; } } }
        public string ResultSummary { get { lock (_sync) { return _resultSummary; } } }
        public bool LastRunCancelledByUser { get { lock (_sync) { return _lastRunCancelledByUser; } } }
        public int LastPoints { get { lock (_sync) { return _lastPoints; } } }
        public PerformanceTestType LastCompletedType { get { lock (_sync) { return _lastCompletedType; } } }
        public double LastScore { get { lock (_sync) { return _lastScore; } } }
        public double LastSecondaryMetric { get { lock (_sync) { return _lastSecondaryMetric; } } }
        public string LastProfile { get { lock (_sync) { return _lastProfile; } } }
        public double LastPeakTempC { get { lock (_sync) { return _peakTempC; } } }
        public double LastPeakCpuTempC { get { lock (_sync) { return _peakCpuTempC; } } }
        public double LastPeakGpuLoad { get { lock (_sync) { return _peakGpuLoad; } } }

        /// <summary>
        /// Takes effect at the next Start; a running test keeps the values it captured.
        /// </summary>
        public void ConfigureStressOptions(CpuStressProfile profile, bool gpuLiteMode)
        {
            lock (_sync)
            {
                _stressProfile = profile;
                _gpuLiteMode = gpuLiteMode;
            }
        }

        /// <summary>
        /// Read at the next Start; null becomes an empty string there.
        /// </summary>
        public void ConfigureDiskTarget(string driveRoot)
        {
            lock (_sync)
            {
                _diskTarget = driveRoot;
            }
        }

        /// <summary>
        /// Start and RunGpu3D each read this under the lock, so replacing it during a run changes
        /// which control RunGpu3D uses.
        /// </summary>
        public void SetGpuStressControl(GpuStressGlControl control)
        {
            lock (_sync)
            {
                _gpuControl = control;
            }
        }

        /// <summary>
        /// Starts a run on a worker and returns at once. The GPU 3D scene is started here, on the
        /// caller's (UI) thread, because the control belongs to that thread.
        /// </summary>
        public void Start(PerformanceTestType type, int durationSeconds)
        {
            if (type == PerformanceTestType.Network)
            {
                throw new ArgumentException("The network test runs in NetworkSpeedTestService.", nameof(type));
            }

            // Stop blocks the calling thread for up to 4 s while the old run winds down.
            if (IsRunning)
            {
                Stop();
            }

            // The duration is clamped to 1–600 s: 0 becomes 1 and 900 becomes 600.
            int seconds = Math.Max(1, Math.Min(600, durationSeconds));
            CancellationToken token;
            GpuStressGlControl control;
            bool liteMode;
            CpuStressProfile stressProfile;
            string diskTarget;
            // Resets the live state and peaks; the _last* result fields other than the points and
            // the cancel flag are left as they were.
            lock (_sync)
            {
                _running = true;
                _activeTest = type;
                _progress = 0;
                _currentMetric = 0;
                _resultSummary = string.Empty;
                _peakTempC = 0;
                _peakCpuTempC = 0;
                _peakGpuLoad = 0;
                _lastRunCancelledByUser = false;
                _lastPoints = 0;
                _cts = new CancellationTokenSource();
                // The token is taken under the lock: a Stop() racing this start nulls _cts.
                token = _cts.Token;
                control = _gpuControl;
                liteMode = _gpuLiteMode;
                stressProfile = _stressProfile;
                diskTarget = _diskTarget ?? string.Empty;
            }

            LiveChart.Clear();
            // Without a control, no scene is started and RunGpu3D later throws, so the run ends
            // with an error summary.
            if (type == PerformanceTestType.Gpu3D && control != null)
            {
                control.SetPreviewMode(GpuStressGlControl.GpuPreviewMode.Stress, liteMode);
            }

            // Raised once before the worker starts, so listeners see the reset state at 0 %
            // progress.
            ProgressChanged?.Invoke(this, EventArgs.Empty);
            var task = Task.Run(() => RunTest(type, seconds, token, stressProfile, diskTarget));
            lock (_sync)
            {
                // The task is stored after it starts, under the lock, for Stop to wait on.
                _task = task;
            }
        }

        /// <summary>
        /// User stop: cancels the run and waits briefly. A stopped run scores nothing, so it is
        /// never recorded.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource cts;
            Task task;
            lock (_sync)
            {
                // Taking and nulling both fields under the lock means a second Stop finds nothing
                // to cancel or wait for.
                cts = _cts;
                task = _task;
                _cts = null;
                _task = null;
            }

            // Errors from cancelling, waiting or disposing are swallowed; a worker still busy
            // after 4 s keeps running and later calls Finish with its token cancelled.
            try { cts?.Cancel(); } catch { }
            try { task?.Wait(TimeSpan.FromSeconds(4)); } catch { }
            try { cts?.Dispose(); } catch { }

            lock (_sync)
            {
                // These are set whether or not a run was active, so calling Stop while idle (as
                // Dispose does) also marks the last run as cancelled with 0 points.
                _lastRunCancelledByUser = true;
                _lastPoints = 0;
                _running = false;
            }

            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sensor sample taken by the Tools hub during CPU stress and GPU 3D runs; only the peaks
        /// are kept. The peak temperature is the CPU's for CPU stress and the GPU's for GPU 3D.
        /// </summary>
        public void ReportStressSample(double? cpuTempC, double? gpuTempC, double? cpuLoad, double? gpuLoad)
        {
            lock (_sync)
            {
                // Samples outside a run are dropped, and Start resets the peaks, so the peaks
                // belong to one run.
                if (!_running)
                {
                    return;
                }

                // Peaks only rise, and null or NaN samples are ignored: with a peak of 71, a
                // sample of 68 or null leaves 71.
                _peakCpuTempC = Max(_peakCpuTempC, cpuTempC);
                _peakGpuLoad = Max(_peakGpuLoad, gpuLoad);
                // Any running test records peaks; the GPU temperature counts only for Gpu3D, and
                // the CPU temperature counts for every other test.
                _peakTempC = Max(_peakTempC, _activeTest == PerformanceTestType.Gpu3D ? gpuTempC : cpuTempC);
            }
        }

        public void Dispose()
        {
            Stop();
            _cpuBenchmark.Dispose();
        }

        private void RunTest(PerformanceTestType type, int seconds, CancellationToken token, CpuStressProfile stressProfile, string diskTarget)
        {
            // These stay at their defaults if the run is cancelled or fails before a metric
            // exists.
            double metric = 0;
            double secondary = 0;
            string profile = string.Empty;
            string error = null;

            try
            {
                switch (type)
                {
                    case PerformanceTestType.Cpu:
                        metric = RunCpu(seconds, token);
                        break;
                    case PerformanceTestType.CpuStress:
                        profile = stressProfile.ToString();
                        metric = RunCpuStress(stressProfile, seconds, token);
                        break;
                    case PerformanceTestType.Memory:
                        metric = RunMemory(seconds, token);
                        break;
                    case PerformanceTestType.Disk:
                        profile = diskTarget;
                        // Disk write speed is the primary metric and read speed the secondary.
                        var disk = RunDisk(diskTarget, seconds, token);
                        metric = disk.WriteMegabytesPerSecond;
                        secondary = disk.ReadMegabytesPerSecond;
                        break;
                    case PerformanceTestType.Gpu:
                        metric = RunGpuCompute(seconds, token);
                        break;
                    case PerformanceTestType.Gpu3D:
                        metric = RunGpu3D(seconds, token);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every exception, including RunGpu3D's missing-control error, becomes a localized
                // summary; disk failures use their own message key.
                error = type == PerformanceTestType.Disk
                    ? Loc.Format("Benchmark.Disk.Error", ex.Message)
                    : Loc.Format("Benchmark.Error", ex.Message);
            }

            // Cancellation is taken from the token, so a run that was cancelled and also threw is
            // reported as cancelled.
            Finish(type, metric, secondary, profile, error, token.IsCancellationRequested);
        }

        /// <summary>
        /// Precedence is cancelled, then error, then success; only success updates the score
        /// fields, and ProgressChanged fires in every case.
        /// </summary>
        private void Finish(PerformanceTestType type, double metric, double secondary, string profile, string error, bool cancelled)
        {
            lock (_sync)
            {
                _running = false;
                if (cancelled)
                {
                    // On cancel, the summary and progress keep their last running values.
                    _lastRunCancelledByUser = true;
                    _lastPoints = 0;
                }
                else if (error != null)
                {
                    _lastPoints = 0;
                    _resultSummary = error;
                }
                else
                {
                    // Points come from Score; the metric, secondary value and profile are saved
                    // alongside them for the LastScore, LastSecondaryMetric and LastProfile
                    // properties.
                    var points = Score(type, metric, secondary);
                    _lastCompletedType = type;
                    _lastScore = metric;
                    _lastSecondaryMetric = secondary;
                    _lastProfile = profile;
                    _lastPoints = points;
                    _currentMetric = metric;
                    _progress = 100;
                    _resultSummary = BuildResultSummary(type, metric, secondary, points);
                }
            }

            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cpu and any type not listed fall to CpuPoints; a disk run scores the combined speed, so
        /// write 400 and read 600 MB/s score as 500.
        /// </summary>
        internal static int Score(PerformanceTestType type, double metric, double secondary)
        {
            switch (type)
            {
                case PerformanceTestType.CpuStress:
                    return BenchmarkScoreCalculator.CpuStressPoints(metric);
                case PerformanceTestType.Memory:
                    return BenchmarkScoreCalculator.MemoryPoints(metric);
                case PerformanceTestType.Disk:
                    return BenchmarkScoreCalculator.StoragePoints(DiskScoreMegabytesPerSecond(metric, secondary));
                case PerformanceTestType.Gpu:
                    return BenchmarkScoreCalculator.GpuPoints(metric);
                case PerformanceTestType.Gpu3D:
                    return BenchmarkScoreCalculator.Gpu3DPoints(metric);
                default:
                    return BenchmarkScoreCalculator.CpuPoints(metric);
            }
        }

        private double RunCpu(int seconds, CancellationToken token)
        {
            // BenchmarkService ends itself after at least 5 s; the run's own duration is kept here
            // and Stop() fixes the final rate.
            _cpuBenchmark.Start(seconds);
            try
            {
                // The live sample ignores elapsed time and reads the service's running rate.
                RunTimed(PerformanceTestType.Cpu, seconds, token, elapsed => _cpuBenchmark.IterationsPerSecond);
            }
            finally
            {
                // The benchmark is stopped in finally so cancellation or an exception cannot leave
                // it running; the final rate is read after that.
                _cpuBenchmark.Stop();
            }

            return _cpuBenchmark.IterationsPerSecond;
        }

        private double RunCpuStress(CpuStressProfile profile, int seconds, CancellationToken token)
        {
            long passes = 0;
            // Every profile other than LargeFft uses the small FFT size.
            int fftSize = profile == CpuStressProfile.LargeFft ? CpuFftStressEngine.LargeFftSize : CpuFftStressEngine.SmallFftSize;
            using (var stressCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Totals arrive from every worker and can come out of order, so the largest is kept.
                var engine = Task.Run(() => CpuFftStressEngine.Run(fftSize, stressCts.Token, total => InterlockedMax(ref passes, total)));
                var elapsed = RunTimed(PerformanceTestType.CpuStress, seconds, token, t => Interlocked.Read(ref passes) / t);
                // Only the linked source is cancelled, because the run's own token stays
                // uncancelled when the duration simply ends.
                stressCts.Cancel();
                engine.Wait(TimeSpan.FromSeconds(3));
                // Passes per second over the whole run: 12,000 passes in 30.1 s gives about 398.7.
                return elapsed > 0 ? Interlocked.Read(ref passes) / elapsed : 0;
            }
        }

        /// <summary>RAM copy throughput: each worker copies a 16 MiB block into another, in MiB/s.</summary>
        private double RunMemory(int seconds, CancellationToken token)
        {
            long copied = 0;
            // Uses one to four copy workers, depending on the core count.
            var workers = Math.Max(1, Math.Min(4, Environment.ProcessorCount));
            using (var copyCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var tasks = new Task[workers];
                for (int w = 0; w < workers; w++)
                {
                    // LongRunning hints that each worker gets a dedicated thread instead of
                    // holding a pool thread for the whole run.
                    tasks[w] = Task.Factory.StartNew(() =>
                    {
                        var source = new byte[MemoryBlockBytes];
                        // Buffers are allocated inside each worker, so four workers hold 8 × 16
                        // MiB = 128 MiB.
                        var target = new byte[MemoryBlockBytes];
                        while (!copyCts.IsCancellationRequested)
                        {
                            Buffer.BlockCopy(source, 0, target, 0, MemoryBlockBytes);
                            // Bytes are counted only after a full block copy.
                            Interlocked.Add(ref copied, MemoryBlockBytes);
                        }
                    }, TaskCreationOptions.LongRunning);
                }

                // Bytes per second divided by 1,048,576: 120 copies of 16 MiB in 10 s is 1,920
                // MiB, or 192 MiB/s.
                var elapsed = RunTimed(PerformanceTestType.Memory, seconds, token, t => Interlocked.Read(ref copied) / t / (1024 * 1024));
                copyCts.Cancel();
                Task.WaitAll(tasks, TimeSpan.FromSeconds(3));
                return elapsed > 0 ? Interlocked.Read(ref copied) / elapsed / (1024 * 1024) : 0;
            }
        }

        /// <summary>
        /// Write then read on the chosen drive: the native benchmark when the library is there,
        /// else DiskBenchmarkHelper. Both need administrator rights.
        /// </summary>
        private DiskBenchmarkResult RunDisk(string driveRoot, int seconds, CancellationToken token)
        {
            // The native path needs elevation and the native library; otherwise, or when
            // TryRunDiskBenchmark returns false, the helper below runs instead.
            if (ProcessElevationHelper.IsElevated() && NativeToolsInterop.IsAvailable)
            {
                var directory = DiskBenchmarkHelper.GetBenchmarkDirectory(driveRoot);
                Directory.CreateDirectory(directory);
                // A fresh file name for each run keeps runs from reusing an old file.
                var filePath = Path.Combine(directory, "sensorpulse-bench-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // Half the duration goes to writing, with each phase at least 3 s: 10 s gives
                    // 5 + 5, 7 s gives 3 + 4, and 3 s gives 3 + 3 = 6 s.
                    var writeSeconds = Math.Max(3, seconds / 2);
                    if (NativeToolsInterop.TryRunDiskBenchmark(filePath, writeSeconds, Math.Max(3, seconds - writeSeconds), 4 * 1024 * 1024, token, out var write, out var read))
                    {
                        return new DiskBenchmarkResult { WriteMegabytesPerSecond = write, ReadMegabytesPerSecond = read };
                    }
                }
                finally
                {
                    // The file is deleted even after a failure, and a failed delete is ignored.
                    try { File.Delete(filePath); } catch { }
                }
            }

            // Only this fallback path reports live progress; the native path shows nothing until
            // Finish.
            return DiskBenchmarkHelper.Run(driveRoot, seconds, token, (progress, metric, _, writing, phase) =>
            {
                // Every callback is charted, including zero values during preparation.
                LiveChart.Add(metric);
                lock (_sync)
                {
                    _progress = progress;
                    _currentMetric = metric;
                    // Before the first measured window the phase text ("Preparing disk test…") is shown.
                    _resultSummary = metric > 0
                        ? Loc.Format(writing ? "Benchmark.Disk.Writing" : "Benchmark.Disk.Reading", metric.ToString("0.#"))
                        : phase;
                }

                ProgressChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// "Parallel matrix compute": dense matrix products over all cores, 2·n³ floating-point
        /// operations each, in GFLOPS.
        /// </summary>
        private double RunGpuCompute(int seconds, CancellationToken token)
        {
            // The products run on CPU cores through Parallel.For, with no GPU call in this method.
            const int n = MatrixSize;
            var a = new double[n * n];
            var b = new double[n * n];
            var c = new double[n * n];
            // A fixed seed gives the same input matrices on every run.
            var random = new Random(11);
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = random.NextDouble();
                b[i] = random.NextDouble();
            }

            long products = 0;
            using (var computeCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var worker = Task.Run(() =>
                {
                    while (!computeCts.IsCancellationRequested)
                    {
                        // Each iteration writes only its own row of c, so the parallel rows never
                        // write the same element.
                        Parallel.For(0, n, row =>
                        {
                            for (int col = 0; col < n; col++)
                            {
                                double sum = 0;
                                for (int k = 0; k < n; k++)
                                {
                                    sum += a[row * n + k] * b[k * n + col];
                                }

                                c[row * n + col] = sum;
                            }
                        });
                        // Counted only after a whole product completes; a product cut short by
                        // cancellation is not counted.
                        Interlocked.Increment(ref products);
                    }
                });

                // For example, 500 products in 10 s gives 500 × 14,155,776 / 10 / 1e9 ≈ 0.71
                // GFLOPS.
                double flopsPerProduct = 2.0 * n * n * n;
                var elapsed = RunTimed(PerformanceTestType.Gpu, seconds, token, t => Interlocked.Read(ref products) * flopsPerProduct / t / 1e9);
                computeCts.Cancel();
                worker.Wait(TimeSpan.FromSeconds(3));
                return elapsed > 0 ? Interlocked.Read(ref products) * flopsPerProduct / elapsed / 1e9 : 0;
            }
        }

        /// <summary>Average frames per second of the GPU stress scene over the run.</summary>
        private double RunGpu3D(int seconds, CancellationToken token)
        {
            GpuStressGlControl control;
            lock (_sync)
            {
                // Re-read under the lock; the scene itself was started in Start with the control
                // held at that time.
                control = _gpuControl;
            }

            if (control == null)
            {
                throw new InvalidOperationException(Loc.Get("Benchmark.Gpu3D.NoControl"));
            }

            double fpsSum = 0;
            int fpsSamples = 0;
            try
            {
                // The sampler runs only on this worker thread, so fpsSum needs no lock; zero
                // readings are charted but left out of the average, so samples of 0, 58 and 62
                // average 60.
                RunTimed(PerformanceTestType.Gpu3D, seconds, token, t =>
                {
                    var fps = control.FramesPerSecond;
                    if (fps > 0)
                    {
                        fpsSum += fps;
                        fpsSamples++;
                    }

                    return fps;
                });
            }
            finally
            {
                // StopStress is marshalled to the control's thread when needed, and runs after
                // cancellation or an exception too.
                if (control.InvokeRequired)
                {
                    control.BeginInvoke(new Action(control.StopStress));
                }
                else
                {
                    control.StopStress();
                }
            }

            return fpsSamples > 0 ? fpsSum / fpsSamples : 0;
        }

        /// <summary>
        /// Samples the live metric every 250 ms until the duration ends or the run is cancelled,
        /// and returns the elapsed seconds.
        /// </summary>
        private double RunTimed(PerformanceTestType type, int seconds, CancellationToken token, Func<double, double> sampleMetric)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!token.IsCancellationRequested && stopwatch.Elapsed.TotalSeconds < seconds)
            {
                // The wait returns early when the token is cancelled and never passes the end of
                // the run: with 9.9 of 10 s elapsed it waits 100 ms, and never less than 1 ms.
                token.WaitHandle.WaitOne(Math.Min(SampleIntervalMs, Math.Max(1, (int)((seconds - stopwatch.Elapsed.TotalSeconds) * 1000))));
                var elapsed = stopwatch.Elapsed.TotalSeconds;
                // A zero elapsed time gives metric 0 instead of a division by zero.
                var metric = elapsed > 0 ? sampleMetric(elapsed) : 0;
                LiveChart.Add(metric);
                lock (_sync)
                {
                    // Progress is capped at 100, since the last wait can end slightly past the
                    // duration.
                    _progress = Math.Min(100, elapsed / seconds * 100);
                    _currentMetric = metric;
                    _resultSummary = BuildRunningSummary(type, elapsed, metric);
                }

                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }

            // After a cancellation this is shorter than the requested duration, and callers divide
            // their totals by it.
            return stopwatch.Elapsed.TotalSeconds;
        }

        /// <summary>Caller holds _sync.</summary>
        private string BuildRunningSummary(PerformanceTestType type, double elapsed, double metric)
        {
            // The default branch covers Cpu and shows live points from the current rate.
            var secondsText = elapsed.ToString("0");
            switch (type)
            {
                case PerformanceTestType.CpuStress:
                    return Loc.Format("Benchmark.CpuStress.Running", secondsText, metric.ToString("0"), FormatPeak(_peakTempC));
                case PerformanceTestType.Memory:
                    return Loc.Format("Benchmark.Memory.Running", secondsText, metric.ToString("0.#"));
                case PerformanceTestType.Gpu:
                    return Loc.Format("Benchmark.Gpu.Running", secondsText, metric.ToString("0.##"));
                case PerformanceTestType.Gpu3D:
                    return Loc.Format("Benchmark.Gpu3D.Running", secondsText, metric.ToString("0"), FormatPeak(_peakTempC));
                default:
                    return Loc.Format("Benchmark.Running", secondsText, metric.ToString("0"), BenchmarkScoreCalculator.CpuPoints(metric));
            }
        }

        /// <summary>Caller holds _sync.</summary>
        private string BuildResultSummary(PerformanceTestType type, double metric, double secondary, int points)
        {
            switch (type)
            {
                case PerformanceTestType.CpuStress:
                    return Loc.Format("Benchmark.CpuStress.Result", metric.ToString("0"), FormatPeak(_peakTempC), points);
                case PerformanceTestType.Memory:
                    return Loc.Format("Benchmark.Memory.Result", metric.ToString("0.#"), points);
                case PerformanceTestType.Disk:
                    // A disk result shows write and read speeds plus the combined speed that was
                    // scored.
                    var score = DiskScoreMegabytesPerSecond(metric, secondary);
                    return Loc.Format("Benchmark.Disk.ResultDetailed", metric.ToString("0.#"), secondary.ToString("0.#"), score.ToString("0.#"), points);
                case PerformanceTestType.Gpu:
                    return Loc.Format("Benchmark.Gpu.Result", metric.ToString("0.##"), points);
                case PerformanceTestType.Gpu3D:
                    return Loc.Format("Benchmark.Gpu3D.Result", metric.ToString("0"), FormatPeak(_peakTempC), points);
                default:
                    return Loc.Format("Benchmark.Result", metric.ToString("0"), points);
            }
        }

        /// <summary>Mean of write and read speed, or the one that is positive, like DiskBenchmarkHelper.</summary>
        private static double DiskScoreMegabytesPerSecond(double write, double read)
        {
            // For example, write 0 and read 350 give 350, and both at 0 give 0.
            return write > 0 && read > 0 ? (write + read) / 2.0 : Math.Max(write, read);
        }

        private static string FormatPeak(double peak)
        {
            // 0 means no sample arrived, shown as a dash.
            return peak > 0 ? peak.ToString("0") : "—";
        }

        private static double Max(double current, double? sample)
        {
            return sample.HasValue && !double.IsNaN(sample.Value) && sample.Value > current ? sample.Value : current;
        }

        /// <summary>
        /// Compare-and-swap loop: it leaves once the target is already at least the value and
        /// retries when another thread changed the target in between, so 520 followed by 510 leaves
        /// 520.
        /// </summary>
        private static void InterlockedMax(ref long target, long value)
        {
            long seen;
            while (value > (seen = Interlocked.Read(ref target)))
            {
                if (Interlocked.CompareExchange(ref target, value, seen) == seen)
                {
                    return;
                }
            }
        }
    }
}
