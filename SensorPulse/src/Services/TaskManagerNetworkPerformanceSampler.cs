/*
 * Measures send, receive and combined throughput in megabits per second for each adapter that is
 * up, is not loopback and reports IP statistics. WarmUp fixes the adapter list in name order and
 * stores each adapter's byte counts with a Stopwatch timestamp as a baseline. Each TrySample finds
 * the adapter again by Id and divides the byte growth since that baseline by the elapsed time. It
 * then moves the baseline forward, so each call measures the gap since the previous one. Adapters
 * that appear after WarmUp are never added. Dispose drops the list but leaves _initialized set, so
 * later WarmUp calls do nothing and TrySample returns false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Per-adapter Mbps aligned with Task Manager Ethernet / Wi-Fi throughput cards.
    /// </summary>
    public sealed class TaskManagerNetworkPerformanceSampler : IDisposable
    {
        /// <summary>
        /// Per-adapter baseline: the Id used to find the adapter again, its display name, the byte
        /// totals from the last read, and the Stopwatch timestamp of that read.
        /// </summary>
        private sealed class AdapterCounter
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public long LastBytes { get; set; }
            public long LastSentBytes { get; set; }
            public long LastReceivedBytes { get; set; }
            public long LastSampleTicks { get; set; }
        }

        private readonly object _gate = new object();
        private AdapterCounter[] _adapters;
        /// <summary>
        /// Set once the list is built, even if it is empty, so WarmUp never rescans; volatile for
        /// the unlocked check.
        /// </summary>
        private volatile bool _initialized;

        public int AdapterCount => _adapters?.Length ?? 0;

        public void WarmUp()
        {
            if (_initialized)
            {
                return;
            }

            lock (_gate)
            {
                if (_initialized)
                {
                    return;
                }

                // Only adapters that are Up and not loopback, ordered by name so indexes stay
                // stable between samples. An adapter whose statistics throw is left out.
                _adapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(IsUsableAdapter)
                    .Where(HasStatistics)
                    .OrderBy(nic => nic.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(nic =>
                    {
                        var stats = nic.GetIPStatistics();
                        return new AdapterCounter
                        {
                            Id = nic.Id,
                            Name = nic.Name,
                            LastBytes = GetTotalBytes(nic),
                            LastSentBytes = stats.BytesSent,
                            LastReceivedBytes = stats.BytesReceived,
                            LastSampleTicks = Stopwatch.GetTimestamp()
                        };
                    })
                    .ToArray();

                _initialized = true;
            }
        }

        /// <summary>
        /// Fills index i of all three arrays for adapter i. Returns false for any null or too-short
        /// array, an empty or released list, or an exception (which is logged); entries written
        /// earlier in the same call keep their new values.
        /// </summary>
        public bool TrySample(double[] totalMegabits, double[] sendMegabits, double[] receiveMegabits)
        {
            if (totalMegabits == null || sendMegabits == null || receiveMegabits == null)
            {
                return false;
            }

            lock (_gate)
            {
                if (_adapters == null || _adapters.Length == 0)
                {
                    return false;
                }

                if (totalMegabits.Length < _adapters.Length || sendMegabits.Length < _adapters.Length || receiveMegabits.Length < _adapters.Length)
                {
                    return false;
                }

                try
                {
                    long now = Stopwatch.GetTimestamp();
                    for (int i = 0; i < _adapters.Length; i++)
                    {
                        var adapter = _adapters[i];
                        // Enumerates all interfaces again to match this Id. An adapter that is
                        // gone, or an enumeration that throws, reports 0 for all three rates and
                        // keeps its old baseline.
                        var nic = FindAdapter(adapter.Id);

                        if (nic == null)
                        {
                            totalMegabits[i] = 0;
                            sendMegabits[i] = 0;
                            receiveMegabits[i] = 0;
                            continue;
                        }

                        long sentBytes = nic.GetIPStatistics().BytesSent;
                        long receivedBytes = nic.GetIPStatistics().BytesReceived;
                        long bytes = sentBytes + receivedBytes;

                        double deltaSeconds = (now - adapter.LastSampleTicks) / (double)Stopwatch.Frequency;
                        // Gaps of 0.05 s or less, and a zero timestamp, only reset the baseline
                        // and report 0, so a tiny divisor is never used.
                        if (deltaSeconds <= 0.05 || adapter.LastSampleTicks == 0)
                        {
                            adapter.LastBytes = bytes;
                            adapter.LastSentBytes = sentBytes;
                            adapter.LastReceivedBytes = receivedBytes;
                            adapter.LastSampleTicks = now;
                            totalMegabits[i] = 0;
                            sendMegabits[i] = 0;
                            receiveMegabits[i] = 0;
                            continue;
                        }

                        long deltaBytes = bytes - adapter.LastBytes;
                        long deltaSentBytes = sentBytes - adapter.LastSentBytes;
                        long deltaReceivedBytes = receivedBytes - adapter.LastReceivedBytes;

                        // A counter that went down since the baseline counts as no traffic, never
                        // as a negative rate.
                        if (deltaBytes < 0)
                        {
                            deltaBytes = 0;
                        }

                        if (deltaSentBytes < 0)
                        {
                            deltaSentBytes = 0;
                        }

                        if (deltaReceivedBytes < 0)
                        {
                            deltaReceivedBytes = 0;
                        }

                        // The baseline moves to this read, so the next call measures from now.
                        adapter.LastBytes = bytes;
                        adapter.LastSentBytes = sentBytes;
                        adapter.LastReceivedBytes = receivedBytes;
                        adapter.LastSampleTicks = now;

                        sendMegabits[i] = ToMegabitsPerSecond(deltaSentBytes, deltaSeconds);
                        receiveMegabits[i] = ToMegabitsPerSecond(deltaReceivedBytes, deltaSeconds);
                        totalMegabits[i] = ToMegabitsPerSecond(deltaBytes, deltaSeconds);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError(ex, "Network adapter sample failed.", "TaskManagerNetworkPerformanceSampler");
                    return false;
                }
            }
        }

        /// <summary>
        /// Dash for a bad index or no list; otherwise the name captured at warm-up, which is not
        /// refreshed later.
        /// </summary>
        public string GetAdapterName(int index)
        {
            lock (_gate)
            {
                if (_adapters == null || index < 0 || index >= _adapters.Length)
                {
                    return "—";
                }

                return _adapters[index].Name;
            }
        }

        /// <summary>
        /// First interface whose Id matches ignoring case, or null when none matches or enumeration
        /// throws.
        /// </summary>
        private static NetworkInterface FindAdapter(string id)
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(nic => string.Equals(nic.Id, id, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        private static long GetTotalBytes(NetworkInterface nic)
        {
            var stats = nic.GetIPStatistics();
            return stats.BytesSent + stats.BytesReceived;
        }

        /// <summary>
        /// Rejects null entries, adapters whose status is not Up, and loopback adapters.
        /// </summary>
        private static bool IsUsableAdapter(NetworkInterface nic)
        {
            if (nic == null)
            {
                return false;
            }

            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                return false;
            }

            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Calls GetIPStatistics once as a probe; any exception leaves the adapter out at warm-up.
        /// </summary>
        private static bool HasStatistics(NetworkInterface nic)
        {
            try
            {
                nic.GetIPStatistics();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Multiplies bytes by 8, divides by seconds, and reports decimal megabits; for example
        /// 12,500,000 bytes over 1.0 s is 100,000,000 bits/s, which returns 100. Zero or negative
        /// bytes or time give 0.
        /// </summary>
        private static double ToMegabitsPerSecond(long deltaBytes, double elapsedSeconds)
        {
            if (deltaBytes <= 0 || elapsedSeconds <= 0)
            {
                return 0;
            }

            double bitsPerSecond = deltaBytes * 8.0 / elapsedSeconds;
            return bitsPerSecond / 1000000.0;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _adapters = null;
            }
        }
    }
}
