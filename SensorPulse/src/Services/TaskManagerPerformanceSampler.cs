/*
 * Records one reading per call into up to five history buffers for CPU, memory, disk, GPU and
 * network, and defines a snapshot type that holds per-process metrics with machine totals. CPU and
 * memory values come from the caller. Disk load uses a read-only busy-time counter and falls back
 * to an average of drive used percentages, cached process-wide for 30 seconds. Network rate comes
 * from the change in interface byte totals between calls. WarmUp takes the first counter reading
 * and byte baseline ahead of time, _gate serializes access to that state, and Dispose clears it so
 * the instance can be warmed again.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using SensorPulse.Models;

namespace SensorPulse.Services;

public sealed class TaskManagerSnapshot
{
    /// <summary>
    /// Shared instance with no processes and all totals zero.
    /// </summary>
    public static TaskManagerSnapshot Empty { get; } = new()
    {
        Processes = Array.Empty<TaskManagerProcessMetrics>()
    };

    public IReadOnlyList<TaskManagerProcessMetrics> Processes { get; set; } = Array.Empty<TaskManagerProcessMetrics>();

    public double TotalCpuPercent { get; set; }

    public double TotalWorkingSetMb { get; set; }

    public double TotalPhysicalMemoryMb { get; set; }

    public int LogicalProcessors { get; set; }
}

/// <summary>
/// Samples machine-wide counters that normally require a warm-up cycle on Windows.
/// The first disk/network query only establishes a baseline, so Task Manager history
/// can otherwise show a flat zero line until another sample arrives.
/// </summary>
public sealed class TaskManagerPerformanceSampler : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// -1 marks that no byte baseline exists yet, so the next network read records one instead of
    /// computing a rate.
    /// </summary>
    private long _lastNetworkBytes = -1;
    private PerformanceCounter? _diskBusyCounter;
    /// <summary>
    /// False until the counter has had its first read, whose value is discarded.
    /// </summary>
    private bool _diskCounterPrimed;
    /// <summary>
    /// Stopwatch timestamp of the last baseline, converted to seconds with Stopwatch.Frequency.
    /// </summary>
    private long _lastNetworkSampleTicks;
    /// <summary>
    /// Volatile so the unlocked first check in WarmUp sees a warm-up completed on another thread.
    /// </summary>
    private volatile bool _warmUpComplete;

    // WMI volume enumeration is too heavy for a 1 Hz Task Manager loop — cache it.
    private static readonly TimeSpan StorageCacheTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Static, so every sampler instance shares one cached value and one refresh time.
    /// </summary>
    private static class StorageUsedPercentCache
    {
        private static readonly object Gate = new();
        private static DateTime _lastRefreshUtc = DateTime.MinValue;
        private static double? _cachedPercent;

        public static double? GetAverageUsedPercent()
        {
            var now = DateTime.UtcNow;
            lock (Gate)
            {
                // Only a non-null value is served from the cache, so a null result is recomputed
                // on every call rather than held for the TTL.
                if (_cachedPercent.HasValue && now - _lastRefreshUtc < StorageCacheTtl)
                {
                    return _cachedPercent;
                }

                var drives = StorageMonitorService.Collect();
                if (drives == null || drives.Count == 0)
                {
                    _cachedPercent = null;
                    _lastRefreshUtc = now;
                    return null;
                }

                var sum = 0.0;
                var count = 0;
                foreach (var drive in drives)
                {
                    // Drives without a numeric used percent are left out of the average: drives at
                    // 40 and 60 plus one without a value give 50.
                    if (drive.UsedPercentNumeric is double p)
                    {
                        sum += p;
                        count++;
                    }
                }

                _cachedPercent = count > 0 ? ClampPercent(sum / count) : null;
                _lastRefreshUtc = now;
                return _cachedPercent;
            }
        }
    }

    /// <summary>Prepares disk and network counters before the first visible history sample.</summary>
    public void WarmUp()
    {
        // Fast path without the lock; the second check inside the lock keeps two threads from both
        // priming.
        if (_warmUpComplete)
        {
            return;
        }

        lock (_gate)
        {
            if (_warmUpComplete)
            {
                return;
            }

            PrimeDiskCounterLocked();
            PrimeNetworkBaselineLocked();
            // Fills the static storage cache, so a later disk fallback does not pay for drive
            // enumeration on the first sample.
            TryGetStorageUsedPercent();
            _warmUpComplete = true;
        }
    }

    /// <summary>
    /// Polls counters cheaply enough for a 1 Hz Task Manager refresh.
    /// GPU load is supplied by callers that already poll LibreHardwareMonitor.
    /// </summary>
    public void Sample(
        double cpuPercent,
        double workingSetMb,
        double physicalMemoryMb,
        Func<double?> gpuLoadProvider,
        PerformanceHistoryBuffer? cpuHistory,
        PerformanceHistoryBuffer? memoryHistory,
        PerformanceHistoryBuffer? diskHistory,
        PerformanceHistoryBuffer? gpuHistory,
        PerformanceHistoryBuffer? networkHistory)
    {
        cpuHistory?.Add(cpuPercent);

        if (memoryHistory != null)
        {
            // A non-positive physical memory gives 0 instead of a division by zero; otherwise 4096
            // MB of 16384 MB gives 25. The value is not clamped.
            var memoryPercent = physicalMemoryMb <= 0
                ? 0d
                : workingSetMb * 100d / physicalMemoryMb;
            memoryHistory.Add(memoryPercent);
        }

        if (diskHistory != null)
        {
            // The storage fallback applies only when the counter read fails; an unprimed first
            // read returns 0, not null, so it is charted as 0.
            var diskPercent = TryGetDiskBusyPercent() ?? TryGetStorageUsedPercent();
            if (diskPercent.HasValue)
            {
                diskHistory.Add(diskPercent.Value);
            }
        }

        if (gpuHistory != null)
        {
            double? gpuPercent = null;
            try
            {
                // A null provider, or one that throws, leaves gpuPercent null, and no GPU value is
                // added for this call.
                gpuPercent = gpuLoadProvider?.Invoke();
            }
            catch
            {
                gpuPercent = null;
            }

            if (gpuPercent.HasValue)
            {
                gpuHistory.Add(gpuPercent.Value);
            }
        }

        if (networkHistory != null)
        {
            // A failed read or a too-short interval gives null and adds nothing, so this history
            // can skip a tick.
            var networkMbps = TryGetNetworkMegabitsPerSecond();
            if (networkMbps.HasValue)
            {
                networkHistory.Add(networkMbps.Value);
            }
        }
    }

    private static double? TryGetStorageUsedPercent()
    {
        try
        {
            return StorageUsedPercentCache.GetAverageUsedPercent();
        }
        catch
        {
            return null;
        }
    }

    private double? TryGetDiskBusyPercent()
    {
        lock (_gate)
        {
            try
            {
                if (_diskBusyCounter == null)
                {
                    // Created lazily when WarmUp was skipped or its priming failed; the last
                    // argument opens the counter read-only.
                    _diskBusyCounter = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total", true);
                    _diskCounterPrimed = false;
                }

                // The first read only sets the counter's baseline, so 0 is reported for it and
                // real values start with the next call.
                if (!_diskCounterPrimed)
                {
                    _diskBusyCounter.NextValue();
                    _diskCounterPrimed = true;
                    return 0d;
                }

                return ClampPercent(_diskBusyCounter.NextValue());
            }
            catch
            {
                // The counter is kept after a failed read, so the next call tries it again.
                return null;
            }
        }
    }

    private void PrimeDiskCounterLocked()
    {
        try
        {
            // Reads twice 120 ms apart while holding _gate, so the first Sample gets a computed
            // value; disk and network reads on other threads wait out this delay.
            _diskBusyCounter ??= new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total", true);
            _diskBusyCounter.NextValue();
            Thread.Sleep(120);
            _diskBusyCounter.NextValue();
            _diskCounterPrimed = true;
        }
        catch
        {
            // On failure the counter is dropped, so TryGetDiskBusyPercent creates and primes a
            // fresh one later.
            _diskBusyCounter?.Dispose();
            _diskBusyCounter = null;
            _diskCounterPrimed = false;
        }
    }

    /// <summary>
    /// Bounds a value to 0 through 100; NaN is neither below 0 nor above 100, so it passes through
    /// unchanged.
    /// </summary>
    private static double ClampPercent(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        return value > 100 ? 100 : value;
    }

    /// <summary>
    /// Uses the same interface filter as TryGetNetworkMegabitsPerSecond, so the baseline and later
    /// totals cover the same interfaces. On failure the baseline is cleared, and the next read sets
    /// a new one.
    /// </summary>
    private void PrimeNetworkBaselineLocked()
    {
        try
        {
            long total = 0;
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up, and loopback interfaces, are left out of the total.
                if (network.OperationalStatus != OperationalStatus.Up ||
                    network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                var stats = network.GetIPStatistics();
                total += stats.BytesReceived + stats.BytesSent;
            }

            _lastNetworkBytes = total;
            _lastNetworkSampleTicks = Stopwatch.GetTimestamp();
        }
        catch
        {
            _lastNetworkBytes = -1;
            _lastNetworkSampleTicks = 0;
        }
    }

    private double? TryGetNetworkMegabitsPerSecond()
    {
        lock (_gate)
        {
            try
            {
                long total = 0;
                foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.OperationalStatus != OperationalStatus.Up ||
                        network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    var stats = network.GetIPStatistics();
                    total += stats.BytesReceived + stats.BytesSent;
                }

                var now = Stopwatch.GetTimestamp();
                // Without a baseline, this call only records one and reports 0.
                if (_lastNetworkBytes < 0)
                {
                    _lastNetworkBytes = total;
                    _lastNetworkSampleTicks = now;
                    return 0d;
                }

                var elapsedSeconds = (now - _lastNetworkSampleTicks) / (double)Stopwatch.Frequency;
                // An interval of 50 ms or less returns null and keeps the old baseline, so the
                // next call measures across the longer span.
                if (elapsedSeconds <= 0.05)
                {
                    return null;
                }

                var deltaBytes = total - _lastNetworkBytes;
                // The total can shrink when an interface goes down or its counters reset between
                // calls; that case is reported as 0 instead of a negative rate.
                if (deltaBytes < 0)
                {
                    deltaBytes = 0;
                }

                // The baseline advances only when a rate is computed. For example, 1,250,000 bytes
                // over 1 second gives 1,250,000 × 8 / 1,000,000 = 10 Mbps.
                _lastNetworkBytes = total;
                _lastNetworkSampleTicks = now;

                // Megabits per second: (bytes * 8) / elapsedSeconds / 1e6
                return deltaBytes / elapsedSeconds * 8d / 1_000_000d;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Leaves the instance usable: a later WarmUp or Sample recreates the counter and the network
    /// baseline.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _diskBusyCounter?.Dispose();
            _diskBusyCounter = null;
            _diskCounterPrimed = false;
            _lastNetworkBytes = -1;
            _lastNetworkSampleTicks = 0;
            _warmUpComplete = false;
        }
    }
}
