/*
 * Measures throughput on one network adapter by pushing data over a TCP connection whose two ends
 * are both bound to the adapter's local address, while sampling the adapter's IPv4 byte counters.
 * Start resets the shared state under _sync and runs RunTest on the thread pool. RunTest loops
 * PumpChunk until the duration elapses or the token is cancelled, turning counter deltas into
 * per-direction rate samples and a combined figure that feed the three chart buffers. The worker
 * publishes the live LocalAdapterThroughputTest under the lock so Stop, on another thread, can
 * close its blocking sockets. After the loop, ResolveSessionRates turns byte totals into final
 * Mbit/s, and FinalizeSessionResults fills in a partial or stopped result when the run did not
 * finish normally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Short, bind-aware throughput test for a selected network adapter.
    /// </summary>
    public sealed class NetworkSpeedTestService : IDisposable
    {
        private const int ChunkBytes = 4 * 1024 * 1024;

        private static readonly Uri[] DownloadEndpoints =
        {
            new Uri("http://speedtest.tele2.net/10MB.zip"),
            new Uri("https://speed.cloudflare.com/__down?bytes=" + ChunkBytes)
        };

        private static readonly Uri[] UploadEndpoints =
        {
            new Uri("http://speedtest.tele2.net/upload.php"),
            new Uri("https://speed.cloudflare.com/__up")
        };

        /// <summary>
        /// Guards every mutable field below. Each public getter takes it, so readers on other
        /// threads see values written by the worker. The chart buffers are written outside it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// _cts, _task and _throughputTest are handoff slots: Stop takes them and sets them to null
        /// under the lock, so only one caller ever cancels or aborts a given run.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _task;
        /// <summary>
        /// Set by the worker once its connection exists, so Stop can close sockets that the worker
        /// is blocked on.
        /// </summary>
        private LocalAdapterThroughputTest _throughputTest;
        private bool _running;
        /// <summary>
        /// Percentage from 0 to 100 of the requested duration that has elapsed.
        /// </summary>
        private double _progress;
        /// <summary>
        /// The combined Mbit/s figure shown while running, and the final result afterwards.
        /// </summary>
        private double _currentMetric;
        private double _lastDownloadMbps;
        private double _lastUploadMbps;
        private double _peakDownloadMbps;
        private double _peakUploadMbps;
        /// <summary>
        /// Highest combined value seen in the run. FinalizeSessionResults falls back to it when the
        /// byte-based rates come out as zero.
        /// </summary>
        private double _peakCombinedMbps;
        /// <summary>
        /// _sessionBytesReceived and _sessionBytesSent are adapter counter deltas since the
        /// baseline taken at the start of the run. _sessionTotalBytes is the running total of bytes
        /// counted by PumpChunk.
        /// </summary>
        private long _sessionBytesReceived;
        private long _sessionBytesSent;
        private long _sessionTotalBytes;
        /// <summary>
        /// Elapsed time and link speed are kept in fields so FinalizeSessionResults can work
        /// without RunTest's locals.
        /// </summary>
        private double _sessionElapsedSeconds;
        private long _sessionLinkSpeedBps;
        private bool _lastRunCancelledByUser;
        private string _resultSummary = string.Empty;
        private int _durationSeconds = 30;
        private string _sessionAdapterName = string.Empty;

        /// <summary>
        /// LiveChart gets one combined Mbit/s value per loop iteration when that value is positive.
        /// ReceiveRateChart and SendRateChart get one counter-derived rate per window of at least
        /// 0.25 s, and only for a direction that moved bytes in that window.
        /// </summary>
        public BenchmarkSampleBuffer LiveChart { get; } = new BenchmarkSampleBuffer();
        public BenchmarkSampleBuffer ReceiveRateChart { get; } = new BenchmarkSampleBuffer();
        public BenchmarkSampleBuffer SendRateChart { get; } = new BenchmarkSampleBuffer();

        /// <summary>
        /// Raised on the thread-pool worker as well as on the thread calling Start or Stop, so a
        /// handler cannot assume it runs on any particular thread.
        /// </summary>
        public event EventHandler ProgressChanged;

        public bool IsRunning { get { lock (_sync) { return _running; } } }
        public double Progress { get { lock (_sync) { return _progress; } } }
        public string ResultSummary { get { lock (_sync) { return _resultSummary; } } }
        public double CurrentMetric { get { lock (_sync) { return _currentMetric; } } }
        public double LastDownloadMbps { get { lock (_sync) { return _lastDownloadMbps; } } }
        public double LastUploadMbps { get { lock (_sync) { return _lastUploadMbps; } } }
        public double PeakDownloadMbps { get { lock (_sync) { return _peakDownloadMbps; } } }
        public double PeakUploadMbps { get { lock (_sync) { return _peakUploadMbps; } } }
        public bool LastRunCancelledByUser { get { lock (_sync) { return _lastRunCancelledByUser; } } }
        public long SessionBytesReceived { get { lock (_sync) { return _sessionBytesReceived; } } }
        public long SessionBytesSent { get { lock (_sync) { return _sessionBytesSent; } } }

        /// <summary>
        /// Returns at once. The validation exceptions are thrown before any state changes; after
        /// that, all result fields are reset under the lock, the charts are cleared and listeners
        /// are notified before the worker starts.
        /// </summary>
        public void Start(string interfaceId, IPAddress bindAddress, string adapterName, int durationSeconds)
        {
            if (string.IsNullOrWhiteSpace(interfaceId))
            {
                throw new ArgumentException("Interface id is required.", nameof(interfaceId));
            }

            if (bindAddress == null)
            {
                throw new ArgumentNullException(nameof(bindAddress));
            }

            // Clamps the duration to between 5 and 600 seconds: 2 becomes 5, 30 stays 30 and 1000
            // becomes 600.
            int seconds = Math.Max(5, Math.Min(600, durationSeconds));
            CancellationToken token;
            lock (_sync)
            {
                _lastRunCancelledByUser = false;
                _running = true;
                _progress = 0;
                // This text stays in place until the first loop iteration replaces it with a live
                // figure.
                _resultSummary = Loc.Format("Network.SpeedTest.Starting", adapterName);
                _currentMetric = 0;
                _lastDownloadMbps = 0;
                _lastUploadMbps = 0;
                _peakDownloadMbps = 0;
                _peakUploadMbps = 0;
                _peakCombinedMbps = 0;
                _sessionBytesReceived = 0;
                _sessionBytesSent = 0;
                _sessionTotalBytes = 0;
                _durationSeconds = seconds;
                _cts = new CancellationTokenSource();
                // Taken under the lock: a Stop() right after this block nulls _cts.
                token = _cts.Token;
            }

            // The chart buffers are cleared outside the lock, after the reset fields are already
            // visible.
            LiveChart.Clear();
            ReceiveRateChart.Clear();
            SendRateChart.Clear();
            // Lets the UI show the reset state before the worker produces its first values.
            ProgressChanged?.Invoke(this, EventArgs.Empty);

            // The worker receives the token copy and the clamped seconds as arguments, so it never
            // reads _cts or _durationSeconds again.
            _task = Task.Run(() => RunTest(interfaceId, bindAddress, adapterName, seconds, token));
        }

        /// <summary>
        /// Stops a run from any thread. Fields are swapped out under the lock so a second call
        /// finds nothing left to abort or cancel. The steps run in order: cancel, abort sockets,
        /// wait briefly, dispose. Each step swallows its own exceptions so a failure in one cannot
        /// skip the rest.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource cts;
            Task task;
            LocalAdapterThroughputTest throughputTest;
            lock (_sync)
            {
                cts = _cts;
                task = _task;
                throughputTest = _throughputTest;
                _cts = null;
                _task = null;
                _throughputTest = null;
            }

            try
            {
                // Cancelling comes first, so the worker already sees the stop when the sockets
                // close below and treats the failed socket call as cancellation, not an error.
                cts?.Cancel();
            }
            catch
            {
            }

            try
            {
                // PumpChunk blocks in synchronous socket Write and Read calls that only check the
                // token between calls. Closing the sockets makes the blocked call return or throw
                // so the worker can reach its finally blocks.
                throughputTest?.Abort();
            }
            catch
            {
            }

            try
            {
                // Waits at most 600 ms. If the worker is still running, Stop goes on anyway; the
                // worker's finally block later runs FinalizeSessionResults, sets _running to false
                // and raises ProgressChanged again.
                task?.Wait(TimeSpan.FromMilliseconds(600));
            }
            catch
            {
            }

            try
            {
                cts?.Dispose();
            }
            catch
            {
            }

            lock (_sync)
            {
                // Set without any check, so it also becomes true when no run was active, for
                // example when Dispose calls Stop.
                _lastRunCancelledByUser = true;
                _running = false;
            }

            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RunTest(
            string interfaceId,
            IPAddress bindAddress,
            string adapterName,
            int durationSeconds,
            CancellationToken token)
        {
            // Times the whole run, including the link speed lookup, the counter baseline and the
            // connection setup. It drives the duration limit, the progress percentage and the
            // final averages.
            var stopwatch = Stopwatch.StartNew();
            bool cancelled = false;

            try
            {
                // Link speed is in bits per second, or -1 when the adapter can't be found or
                // queried. A value that isn't positive turns off every cap below.
                long linkSpeed = GetLinkSpeed(interfaceId);
                lock (_sync)
                {
                    _sessionAdapterName = adapterName;
                    _sessionLinkSpeedBps = linkSpeed;
                    _sessionElapsedSeconds = 0;
                }

                // chartSw throttles notifications to one per 250 ms. statsSw measures the window
                // since the counters were last turned into a rate sample.
                var chartSw = Stopwatch.StartNew();
                var statsSw = Stopwatch.StartNew();
                // Holds cumulative bytes, not a rate: each PumpChunk adds 524,288, so 100 chunks
                // give 52,428,800.
                long lastTickerBps = 0;
                // Best single-window rate from either direction in this run. It only rises, which
                // keeps the combined figure from dropping below an earlier peak.
                double peakSampleMbps = 0;

                // Without a baseline there is nothing to compare against. The throw lands in the
                // general catch and becomes an error summary.
                if (!TryGetAdapterCounters(interfaceId, out var baselineRx, out var baselineTx))
                {
                    throw new InvalidOperationException(Loc.Get("Network.SpeedTest.AdapterStatsUnavailable"));
                }

                var lastRx = baselineRx;
                var lastTx = baselineTx;

                // The connection is made before the loop starts. The using block closes it on
                // every exit path, including a socket failure caused by Stop.
                using (var throughput = LocalAdapterThroughputTest.Start(bindAddress, token))
                {
                    lock (_sync)
                    {
                        _throughputTest = throughput;
                    }

                    try
                    {
                        while (!token.IsCancellationRequested && stopwatch.Elapsed.TotalSeconds < durationSeconds)
                        {
                            // Blocks until 256 KiB has been written and read back, then reports
                            // 524,288 bytes.
                            long pumped = throughput.PumpChunk(token);
                            lastTickerBps += pumped;

                            // The counters are read on every iteration, but lastRx and lastTx move
                            // only when a window closes. Deltas therefore build up over several
                            // short iterations until 0.25 s has passed.
                            if (TryGetAdapterCounters(interfaceId, out var nowRx, out var nowTx))
                            {
                                // Clamping to zero stops a counter that resets or goes backwards
                                // from producing a negative rate.
                                long dRx = Math.Max(0, nowRx - lastRx);
                                long dTx = Math.Max(0, nowTx - lastTx);
                                double dt = statsSw.Elapsed.TotalSeconds;

                                // Example: dRx of 5,000,000 bytes over 0.5 s gives 5,000,000 × 8 /
                                // 0.5 / 1,000,000 = 80 Mbit/s.
                                if (dt >= 0.25)
                                {
                                    // Per-window samples are capped at 110% of the link speed. On
                                    // a 1,000,000,000 bit/s link the cap is 1,100 Mbit/s. An
                                    // unknown link speed gives 0, which means no cap.
                                    double maxMbps = linkSpeed > 0 ? (linkSpeed / 1_000_000.0) * 1.10 : 0;

                                    // A window with no received bytes adds no sample, so the two
                                    // direction charts can hold different numbers of points.
                                    if (dRx > 0)
                                    {
                                        double mbps = (dRx * 8.0) / dt / 1_000_000.0;
                                        if (maxMbps > 0)
                                        {
                                            mbps = Math.Min(mbps, maxMbps);
                                        }

                                        ReceiveRateChart.Add(mbps);
                                        peakSampleMbps = Math.Max(peakSampleMbps, mbps);
                                        lock (_sync)
                                        {
                                            _peakDownloadMbps = Math.Max(_peakDownloadMbps, mbps);
                                        }
                                    }

                                    if (dTx > 0)
                                    {
                                        double mbps = (dTx * 8.0) / dt / 1_000_000.0;
                                        if (maxMbps > 0)
                                        {
                                            mbps = Math.Min(mbps, maxMbps);
                                        }

                                        SendRateChart.Add(mbps);
                                        peakSampleMbps = Math.Max(peakSampleMbps, mbps);
                                        lock (_sync)
                                        {
                                            _peakUploadMbps = Math.Max(_peakUploadMbps, mbps);
                                        }
                                    }

                                    // The window baselines advance only here, after a window has
                                    // been closed.
                                    lastRx = nowRx;
                                    lastTx = nowTx;

                                    statsSw.Restart();
                                }

                                // Session totals are refreshed on every successful counter read,
                                // whether or not a window closed.
                                lock (_sync)
                                {
                                    _sessionBytesReceived = Math.Max(0, nowRx - baselineRx);
                                    _sessionBytesSent = Math.Max(0, nowTx - baselineTx);
                                }
                            }

                            // Average pump rate over the whole run. Example: 52,428,800 bytes
                            // after 2 s gives 52,428,800 × 8 / 2 / 1,000,000 ≈ 209.7 Mbit/s.
                            double current = MeasureThroughputMbps(lastTickerBps, stopwatch.Elapsed.TotalSeconds);
                            // The combined figure is the larger of the best window rate and the
                            // running average, then capped at 105% of the link speed. That is
                            // tighter than the 110% cap on the individual samples.
                            double combined = Math.Max(peakSampleMbps, current);
                            if (linkSpeed > 0 && combined > 0)
                            {
                                combined = Math.Min(combined, (linkSpeed / 1_000_000.0) * 1.05);
                            }

                            lock (_sync)
                            {
                                _sessionTotalBytes = lastTickerBps;
                                _currentMetric = combined;
                                // Example: after 12 s of a 30 s run, progress is 12 / 30 × 100 =
                                // 40.
                                _progress = Math.Min(
                                    100.0,
                                    stopwatch.Elapsed.TotalSeconds / durationSeconds * 100.0);
                                _sessionElapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                                _resultSummary = Loc.Format(
                                    "Network.SpeedTest.RunningLocal",
                                    adapterName,
                                    stopwatch.Elapsed.TotalSeconds.ToString("0"),
                                    combined.ToString("0.#"),
                                    FormatLinkSpeed(linkSpeed));
                            }

                            // Zero values are neither charted nor counted as a peak.
                            if (combined > 0)
                            {
                                lock (_sync)
                                {
                                    _peakCombinedMbps = Math.Max(_peakCombinedMbps, combined);
                                }
                                LiveChart.Add(combined);
                            }

                            // The loop can run many times between notifications; listeners see at
                            // most one per 250 ms from this point.
                            if (chartSw.ElapsedMilliseconds >= 250)
                            {
                                ProgressChanged?.Invoke(this, EventArgs.Empty);
                                chartSw.Restart();
                            }
                        }
                    }
                    finally
                    {
                        lock (_sync)
                        {
                            // Clears the slot only if it still holds this instance. Stop may
                            // already have taken it and set it to null.
                            if (ReferenceEquals(_throughputTest, throughput))
                            {
                                _throughputTest = null;
                            }
                        }
                    }
                }

                // The loop can also end because the token was cancelled, without any exception. In
                // that case the code below records a result just as it does for a completed run.
                // The 1 ms floor prevents division by zero.
                double elapsed = Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);

                long sessionRx;
                long sessionTx;
                lock (_sync)
                {
                    sessionRx = _sessionBytesReceived;
                    sessionTx = _sessionBytesSent;
                }

                // Combines the counter deltas with the pumped byte total into download, upload and
                // overall rates.
                ResolveSessionRates(
                    sessionRx,
                    sessionTx,
                    lastTickerBps,
                    elapsed,
                    linkSpeed,
                    out double downloadMbps,
                    out double uploadMbps,
                    out double resultMbps);

                // An error is raised only when the rates and all three byte totals are zero. Any
                // traffic at all produces a result.
                if (resultMbps <= 0 &&
                    sessionRx <= 0 &&
                    sessionTx <= 0 &&
                    lastTickerBps <= 0)
                {
                    throw new InvalidOperationException(Loc.Get("Network.SpeedTest.NoTraffic"));
                }

                // Setting progress to 100 together with a positive download or upload rate is what
                // makes FinalizeSessionResults keep this result unchanged.
                lock (_sync)
                {
                    _lastDownloadMbps = downloadMbps;
                    _lastUploadMbps = uploadMbps;
                    _peakDownloadMbps = Math.Max(_peakDownloadMbps, downloadMbps);
                    _peakUploadMbps = Math.Max(_peakUploadMbps, uploadMbps);
                    _currentMetric = resultMbps;
                    _progress = 100;
                    _resultSummary = Loc.Format(
                        "Network.SpeedTest.ResultLocal",
                        adapterName,
                        resultMbps.ToString("0.#"),
                        downloadMbps.ToString("0.#"),
                        uploadMbps.ToString("0.#"),
                        FormatLinkSpeed(linkSpeed),
                        NetworkTrafficFormatter.FormatBytes(sessionRx),
                        NetworkTrafficFormatter.FormatBytes(sessionTx));
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested)
            {
                // Cancellation, or a socket failure caused by Stop closing the sockets, leaves the
                // summary for FinalizeSessionResults, which decides between a stopped message and
                // a partial result.
                cancelled = true;
            }
            catch (Exception ex)
            {
                // Progress is left where it stopped. FinalizeSessionResults may still fill in the
                // rates, but it keeps this error text as the summary.
                lock (_sync)
                {
                    _resultSummary = Loc.Format("Network.SpeedTest.Error", adapterName, ex.Message);
                }

                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                // Runs on every exit path, before _running is cleared, so anyone who sees
                // IsRunning as false also sees the final figures.
                FinalizeSessionResults(stopwatch.Elapsed.TotalSeconds, cancelled);
                lock (_sync)
                {
                    _running = false;
                }

                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs under the lock after every run. It fills in the rates from the stored session
        /// fields when the run did not record a result: after an error, after cancellation, or when
        /// both final rates came out as zero.
        /// </summary>
        private void FinalizeSessionResults(double elapsedSeconds, bool cancelled)
        {
            lock (_sync)
            {
                // A run that completed with a nonzero rate already holds its final result.
                if (_progress >= 100 && (_lastDownloadMbps > 0 || _lastUploadMbps > 0))
                {
                    return;
                }

                // Falls back to the last elapsed time recorded by the loop if the passed value
                // isn't positive, with a 1 ms floor.
                elapsedSeconds = Math.Max(
                    0.001,
                    elapsedSeconds > 0 ? elapsedSeconds : _sessionElapsedSeconds);

                ResolveSessionRates(
                    _sessionBytesReceived,
                    _sessionBytesSent,
                    _sessionTotalBytes,
                    elapsedSeconds,
                    _sessionLinkSpeedBps,
                    out double downloadMbps,
                    out double uploadMbps,
                    out double resultMbps);

                // When the byte totals give nothing but the live display showed a value, that peak
                // becomes the result for both directions.
                if (resultMbps <= 0 && _peakCombinedMbps > 0)
                {
                    resultMbps = _peakCombinedMbps;
                    downloadMbps = resultMbps;
                    uploadMbps = resultMbps;
                }

                // With no rate at all, a cancelled run gets the stopped message. Other runs keep
                // their current summary, such as an error text.
                if (resultMbps <= 0)
                {
                    if (cancelled)
                    {
                        _resultSummary = Loc.Format("Network.SpeedTest.Stopped", _sessionAdapterName);
                    }

                    return;
                }

                _lastDownloadMbps = downloadMbps;
                _lastUploadMbps = uploadMbps;
                _peakDownloadMbps = Math.Max(_peakDownloadMbps, downloadMbps);
                _peakUploadMbps = Math.Max(_peakUploadMbps, uploadMbps);
                _currentMetric = resultMbps;
                // A cancelled run keeps its partial progress percentage. Any other run is marked
                // as 100.
                _progress = cancelled ? Math.Min(100, _progress) : 100;
                // When the run wasn't cancelled, the existing summary is kept, for example the
                // error message from the general catch.
                _resultSummary = cancelled
                    ? Loc.Format(
                        "Network.SpeedTest.StoppedWithResult",
                        _sessionAdapterName,
                        resultMbps.ToString("0.#"),
                        downloadMbps.ToString("0.#"),
                        uploadMbps.ToString("0.#"))
                    : _resultSummary;
            }
        }

        /// <summary>
        /// Converts a byte total into average Mbit/s over the elapsed time, with a 1 ms floor.
        /// Example: 1,000,000 bytes in 0.5 s gives 16 Mbit/s. A total that isn't positive gives 0.
        /// </summary>
        private static double MeasureThroughputMbps(long totalBytes, double elapsedSeconds)
        {
            if (totalBytes <= 0)
            {
                return 0;
            }

            return (totalBytes * 8.0) / Math.Max(0.001, elapsedSeconds) / 1_000_000;
        }

        /// <summary>
        /// Rates come from the counter deltas. If both are zero but bytes were pumped, the pumped
        /// rate is split evenly between the two directions. The result is the largest of the three
        /// values. Example: 10,000,000 pumped bytes in 4 s with zero counters gives 20 Mbit/s
        /// overall and 10 in each direction. On a 10,000,000 bit/s link the 10.5 Mbit/s cap then
        /// reduces the overall rate to 10.5.
        /// </summary>
        private static void ResolveSessionRates(
            long sessionRx,
            long sessionTx,
            long totalBytes,
            double elapsedSeconds,
            long linkSpeedBps,
            out double downloadMbps,
            out double uploadMbps,
            out double resultMbps)
        {
            elapsedSeconds = Math.Max(0.001, elapsedSeconds);

            double throughputMbps = MeasureThroughputMbps(totalBytes, elapsedSeconds);
            downloadMbps = (sessionRx * 8.0) / elapsedSeconds / 1_000_000;
            uploadMbps = (sessionTx * 8.0) / elapsedSeconds / 1_000_000;

            if (throughputMbps > 0 && downloadMbps <= 0 && uploadMbps <= 0)
            {
                downloadMbps = throughputMbps * 0.5;
                uploadMbps = throughputMbps * 0.5;
            }

            resultMbps = Math.Max(Math.Max(downloadMbps, uploadMbps), throughputMbps);

            if (linkSpeedBps > 0)
            {
                double maxMbps = (linkSpeedBps / 1_000_000.0) * 1.05;
                downloadMbps = Math.Min(downloadMbps, maxMbps);
                uploadMbps = Math.Min(uploadMbps, maxMbps);
                resultMbps = Math.Min(resultMbps, maxMbps);
            }
        }

        private void PollAdapterTraffic(
            string interfaceId,
            ref long lastRx,
            ref long lastTx,
            ref long baselineRx,
            ref long baselineTx,
            Stopwatch statsSw)
        {
            if (!TryGetAdapterCounters(interfaceId, out var nowRx, out var nowTx))
            {
                return;
            }

            double dt = Math.Max(0.001, statsSw.Elapsed.TotalSeconds);
            long dRx = Math.Max(0, nowRx - lastRx);
            long dTx = Math.Max(0, nowTx - lastTx);

            if (dRx > 0)
            {
                double mbps = (dRx * 8.0) / dt / 1_000_000.0;
                ReceiveRateChart.Add(mbps);
            }

            if (dTx > 0)
            {
                double mbps = (dTx * 8.0) / dt / 1_000_000.0;
                SendRateChart.Add(mbps);
            }

            lock (_sync)
            {
                _sessionBytesReceived = Math.Max(0, nowRx - baselineRx);
                _sessionBytesSent = Math.Max(0, nowTx - baselineTx);
            }

            lastRx = nowRx;
            lastTx = nowTx;
            statsSw.Restart();
        }

        /// <summary>
        /// The output values are zero whenever this returns false. The interface list is fetched
        /// fresh on each call, and RunTest calls this once per loop iteration.
        /// </summary>
        private static bool TryGetAdapterCounters(string interfaceId, out long bytesReceived, out long bytesSent)
        {
            bytesReceived = 0;
            bytesSent = 0;

            // Matches by interface Id, ignoring case, and takes the first match.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => string.Equals(n.Id, interfaceId, StringComparison.OrdinalIgnoreCase));

            if (nic == null)
            {
                return false;
            }

            try
            {
                // Only IPv4 statistics are read. Any exception from the query is treated as "no
                // counters".
                var stats = nic.GetIPv4Statistics();
                bytesReceived = stats.BytesReceived;
                bytesSent = stats.BytesSent;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static long DownloadChunk(IPAddress bindAddress, CancellationToken token)
        {
            Exception lastError = null;
            foreach (Uri uri in DownloadEndpoints)
            {
                try
                {
                    return DownloadFromEndpoint(bindAddress, uri, token);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    lastError = ex;
                }
            }

            throw lastError ?? new IOException("Download failed.");
        }

        private static long UploadChunk(IPAddress bindAddress, CancellationToken token)
        {
            byte[] payload = new byte[ChunkBytes];
            new Random(31).NextBytes(payload);

            Exception lastError = null;
            foreach (Uri uri in UploadEndpoints)
            {
                try
                {
                    UploadToEndpoint(bindAddress, uri, payload, token);
                    return payload.Length;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    lastError = ex;
                }
            }

            throw lastError ?? new IOException("Upload failed.");
        }

        private static long DownloadFromEndpoint(IPAddress bindAddress, Uri uri, CancellationToken token)
        {
            bool useSsl = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
            int port = uri.Port > 0 ? uri.Port : useSsl ? 443 : 80;

            using (Stream stream = OpenBoundStream(bindAddress, uri.Host, port, useSsl, token))
            {
                WriteHttpGet(stream, uri);
                SkipHttpHeaders(stream, token);
                return ReadStreamBody(stream, token, ChunkBytes);
            }
        }

        private static void UploadToEndpoint(
            IPAddress bindAddress,
            Uri uri,
            byte[] payload,
            CancellationToken token)
        {
            bool useSsl = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
            int port = uri.Port > 0 ? uri.Port : useSsl ? 443 : 80;

            using (Stream stream = OpenBoundStream(bindAddress, uri.Host, port, useSsl, token))
            {
                WriteHttpPost(stream, uri, payload);
                SkipHttpHeaders(stream, token);
                DrainStream(stream, token);
            }
        }

        private static Stream OpenBoundStream(
            IPAddress localIp,
            string host,
            int port,
            bool useSsl,
            CancellationToken token)
        {
            var socket = new Socket(localIp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(new IPEndPoint(localIp, 0));
                token.ThrowIfCancellationRequested();
                socket.Connect(host, port);

                var network = new NetworkStream(socket, ownsSocket: true);
                if (!useSsl)
                {
                    return network;
                }

                var ssl = new SslStream(network, leaveInnerStreamOpen: false);
                ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
                return ssl;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        private static void WriteHttpGet(Stream stream, Uri uri)
        {
            string request =
                "GET " + uri.PathAndQuery + " HTTP/1.1\r\n"
                + "Host: " + uri.Host + "\r\n"
                + "User-Agent: SensorPulse NetworkSpeedTest\r\n"
                + "Connection: close\r\n\r\n";
            byte[] data = System.Text.Encoding.ASCII.GetBytes(request);
            stream.Write(data, 0, data.Length);
        }

        private static void WriteHttpPost(Stream stream, Uri uri, byte[] payload)
        {
            string headers =
                "POST " + uri.PathAndQuery + " HTTP/1.1\r\n"
                + "Host: " + uri.Host + "\r\n"
                + "User-Agent: SensorPulse NetworkSpeedTest\r\n"
                + "Content-Type: application/octet-stream\r\n"
                + "Content-Length: " + payload.Length + "\r\n"
                + "Connection: close\r\n\r\n";
            byte[] headerBytes = System.Text.Encoding.ASCII.GetBytes(headers);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(payload, 0, payload.Length);
        }

        private static void SkipHttpHeaders(Stream stream, CancellationToken token)
        {
            int state = 0;
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }

                token.ThrowIfCancellationRequested();
                if (b == '\r')
                {
                    state = 1;
                    continue;
                }

                if (state == 1 && b == '\n')
                {
                    state = 2;
                    continue;
                }

                if (state == 2 && b == '\r')
                {
                    state = 3;
                    continue;
                }

                if (state == 3 && b == '\n')
                {
                    return;
                }

                state = 0;
            }
        }

        private static long ReadStreamBody(Stream stream, CancellationToken token, int maxBytes)
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                total += read;
                if (total >= maxBytes)
                {
                    break;
                }
            }

            return total;
        }

        private static void DrainStream(Stream stream, CancellationToken token)
        {
            var buffer = new byte[8192];
            while (stream.Read(buffer, 0, buffer.Length) > 0)
            {
                token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Returns the adapter's reported speed in bits per second. It returns -1 when no interface
        /// matches or when listing the interfaces throws.
        /// </summary>
        private static long GetLinkSpeed(string interfaceId)
        {
            try
            {
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => string.Equals(n.Id, interfaceId, StringComparison.OrdinalIgnoreCase));
                return nic?.Speed ?? -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Example: 1,000,000,000 becomes "1000 Mbit/s" and 2,500,000 becomes "2.5 Mbit/s", using
        /// the current culture's decimal separator. A value that isn't positive gives the localized
        /// "unknown" text.
        /// </summary>
        private static string FormatLinkSpeed(long bitsPerSecond)
        {
            if (bitsPerSecond <= 0)
            {
                return Loc.Get("Network.SpeedTest.LinkSpeedUnknown");
            }

            return (bitsPerSecond / 1_000_000.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)
                + " Mbit/s";
        }

        /// <summary>
        /// Goes through Stop, so disposing also sets LastRunCancelledByUser and raises
        /// ProgressChanged.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Sends and drains payloads on a TCP connection bound to the selected local
        /// interface address. This is still intended for short diagnostic runs; use
        /// iPerf or similar tools for full line-rate characterization.
        /// </summary>
        private sealed class LocalAdapterThroughputTest : IDisposable
        {
            /// <summary>
            /// _client and _stream are the sending end used by PumpChunk. _serverClient is the
            /// accepted end read and written by EchoLoop. _echoCts stops the echo task.
            /// </summary>
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            private readonly byte[] _buffer;
            private readonly TcpClient _serverClient;
            private readonly CancellationTokenSource _echoCts;

            /// <summary>
            /// Opens a listener on the bind address, connects a client bound to that same address,
            /// accepts once and stops listening. The accepted socket is echoed on the thread pool,
            /// and the echo task is not kept anywhere.
            /// </summary>
            public static LocalAdapterThroughputTest Start(IPAddress bindAddress, CancellationToken token)
            {
                // Port 0 lets the operating system pick a free port, which is then read back for
                // the connect.
                var listener = new TcpListener(bindAddress, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;

                var client = new TcpClient(bindAddress.AddressFamily);
                client.Client.Bind(new IPEndPoint(bindAddress, 0));
                client.Connect(bindAddress, port);

                // The client has already connected, so this accept returns that pending
                // connection.
                var server = listener.AcceptTcpClient();
                listener.Stop();

                // Linked to the run token, so either a Stop-driven cancel or Abort/Dispose ends
                // the echo loop between reads.
                var echoCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                var serverStream = server.GetStream();
                // Passing the token to Task.Run means the echo never starts if cancellation has
                // already happened.
                Task.Run(() => EchoLoop(serverStream, echoCts.Token), echoCts.Token);

                return new LocalAdapterThroughputTest(client, server, echoCts);
            }

            private LocalAdapterThroughputTest(
                TcpClient client,
                TcpClient serverClient,
                CancellationTokenSource echoCts)
            {
                _client = client;
                _serverClient = serverClient;
                _echoCts = echoCts;
                _stream = client.GetStream();
                // 256 KiB of seeded pseudo-random bytes. PumpChunk reads the echo back into this
                // same buffer, which leaves its contents unchanged.
                _buffer = new byte[256 * 1024];
                var rng = new Random(17);
                rng.NextBytes(_buffer);
            }

            /// <summary>
            /// Writes the whole buffer, then reads until the same number of bytes has come back or
            /// the stream ends. The return value is fixed at 524,288 bytes whatever the read loop
            /// received.
            /// </summary>
            public long PumpChunk(CancellationToken token)
            {
                token.ThrowIfCancellationRequested();

                // Send a full buffer then drain the echo.
                _stream.Write(_buffer, 0, _buffer.Length);

                int remaining = _buffer.Length;
                int offset = 0;
                while (remaining > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Each read lands at the current offset, so the echoed data is reassembled in
                    // place across partial reads.
                    int read = _stream.Read(_buffer, offset, remaining);
                    if (read <= 0)
                    {
                        break;
                    }

                    offset += read;
                    remaining -= read;
                }

                // 2x: one buffer sent by us + one buffer echoed back (both flow through NICs).
                return _buffer.Length * 2L;
            }

            /// <summary>
            /// Copies whatever arrives back to the sender, up to 64 KiB per read. The loop ends at
            /// end of stream, on cancellation checked between reads, or on any exception such as
            /// the socket being closed by Abort, which is swallowed.
            /// </summary>
            private static void EchoLoop(NetworkStream stream, CancellationToken token)
            {
                var buffer = new byte[65536];
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            break;
                        }

                        stream.Write(buffer, 0, read);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Closes without disposing, so a synchronous Read or Write that is blocked on either
            /// end returns or throws. Each step has its own try so one failure cannot skip the
            /// rest.
            /// </summary>
            public void Abort()
            {
                try
                {
                    _echoCts?.Cancel();
                }
                catch
                {
                }

                try
                {
                    _stream?.Close();
                }
                catch
                {
                }

                try
                {
                    _client?.Client?.Close();
                }
                catch
                {
                }

                try
                {
                    _serverClient?.Client?.Close();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Can run after Abort has already closed everything, because Stop and the worker's
            /// using block may both reach this object. Each step is wrapped on its own so a failure
            /// in one cannot skip the rest.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    _echoCts.Cancel();
                }
                catch
                {
                }

                try
                {
                    _stream?.Dispose();
                }
                catch
                {
                }

                try
                {
                    _client?.Dispose();
                }
                catch
                {
                }

                try
                {
                    _serverClient?.Dispose();
                }
                catch
                {
                }

                try
                {
                    _echoCts?.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
