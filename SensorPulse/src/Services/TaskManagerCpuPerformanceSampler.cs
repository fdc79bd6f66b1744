/*
 * Samples overall and per-logical-processor CPU usage from the Processor performance counter
 * category. WarmUp must run first. It builds one read-only % Processor Time counter for _Total and
 * one for each numbered instance, then reads every counter twice, 120 ms apart. TrySample then
 * reads all counters under the same lock and writes clamped percentages into storage the caller
 * owns. Dispose releases the counters but leaves _warmUpComplete set, so later WarmUp calls do
 * nothing and TrySample returns false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Reads PDH logical processor counters using the same HKEY_PERFORMANCE_DATA path as Windows Task Manager.
    /// </summary>
    public sealed class TaskManagerCpuPerformanceSampler : IDisposable
    {
        private readonly object _gate = new object();
        private PerformanceCounter _totalCounter;
        private PerformanceCounter[] _coreCounters;
        /// <summary>
        /// Set only after both baseline reads succeed and cleared by DisposeLocked, so TrySample
        /// refuses counters that were never primed or were released.
        /// </summary>
        private bool _primed;
        /// <summary>
        /// Volatile so the unlocked early checks in WarmUp and TrySample see values another thread
        /// wrote under the lock.
        /// </summary>
        private volatile bool _warmUpComplete;
        private volatile bool _warmUpFailed;

        /// <summary>
        /// Count of numbered Processor instances found by WarmUp. It stays 0 until a warm-up
        /// succeeds, and it is the minimum length TrySample needs for its per-core array.
        /// </summary>
        public int LogicalProcessorCount { get; private set; }

        /// <summary>
        /// Initializes PDH counters and performs the first (baseline) reads used by Task Manager.
        /// </summary>
        public void WarmUp()
        {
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

                try
                {
                    var category = new PerformanceCounterCategory("Processor");
                    // Drops _Total and any name that is not a plain integer, then sorts by number
                    // so index i is processor i; for example 0, 1, 2, …, 9, 10 rather than the
                    // text order 0, 1, 10, 2.
                    string[] instanceNames = category.GetInstanceNames()
                        .Where(name => !string.Equals(name, "_Total", StringComparison.OrdinalIgnoreCase))
                        .Where(name => int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                        .OrderBy(name => int.Parse(name, CultureInfo.InvariantCulture))
                        .ToArray();

                    if (instanceNames.Length == 0)
                    {
                        throw new InvalidOperationException("No logical processor performance counter instances were found.");
                    }

                    LogicalProcessorCount = instanceNames.Length;
                    _totalCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                    _coreCounters = new PerformanceCounter[instanceNames.Length];

                    for (int i = 0; i < instanceNames.Length; i++)
                    {
                        _coreCounters[i] = new PerformanceCounter("Processor", "% Processor Time", instanceNames[i], true);
                    }

                    _totalCounter.NextValue();
                    for (int i = 0; i < _coreCounters.Length; i++)
                    {
                        _coreCounters[i].NextValue();
                    }

                    // The second read below measures usage over this 120 ms gap, so the first
                    // TrySample afterwards measures from here.
                    Thread.Sleep(120);
                    _totalCounter.NextValue();
                    for (int i = 0; i < _coreCounters.Length; i++)
                    {
                        _coreCounters[i].NextValue();
                    }

                    _primed = true;
                    _warmUpFailed = false;
                    _warmUpComplete = true;
                }
                catch (Exception ex)
                {
                    // Releases any counters built before the failure. _warmUpComplete stays false,
                    // so a later WarmUp retries, and a success clears _warmUpFailed again.
                    DisposeLocked();
                    _warmUpFailed = true;
                    ApplicationLogger.LogError(ex, "CPU per-core performance counters failed to initialize.", "TaskManagerCpuPerformanceSampler");
                }
            }
        }

        /// <summary>
        /// Writes overall usage to totalPercent and per-processor usage to
        /// corePercents[0..LogicalProcessorCount-1], each covering the time since that counter was
        /// last read. Returns false, with totalPercent 0, for a null or too-short array, a missing
        /// warm-up, or a read that throws; entries past the count are left untouched.
        /// </summary>
        public bool TrySample(out double totalPercent, double[] corePercents)
        {
            totalPercent = 0;
            if (corePercents == null)
            {
                return false;
            }

            if (_warmUpFailed)
            {
                return false;
            }

            lock (_gate)
            {
                if (_totalCounter == null || _coreCounters == null || !_primed)
                {
                    return false;
                }

                if (corePercents.Length < _coreCounters.Length)
                {
                    return false;
                }

                try
                {
                    totalPercent = ClampPercent(_totalCounter.NextValue());
                    for (int i = 0; i < _coreCounters.Length; i++)
                    {
                        corePercents[i] = ClampPercent(_coreCounters[i].NextValue());
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError(ex, "CPU per-core performance counter sample failed.", "TaskManagerCpuPerformanceSampler");
                    return false;
                }
            }
        }

        /// <summary>
        /// Pins a reading into 0..100; for example -0.2 becomes 0 and 100.4 becomes 100.
        /// </summary>
        private static double ClampPercent(double value)
        {
            if (value < 0)
            {
                return 0;
            }

            if (value > 100)
            {
                return 100;
            }

            return value;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                DisposeLocked();
            }
        }

        /// <summary>
        /// Caller must hold _gate. It checks for null first, so it can clean up after a warm-up
        /// that stopped partway.
        /// </summary>
        private void DisposeLocked()
        {
            _totalCounter?.Dispose();
            _totalCounter = null;

            if (_coreCounters != null)
            {
                for (int i = 0; i < _coreCounters.Length; i++)
                {
                    _coreCounters[i]?.Dispose();
                }

                _coreCounters = null;
            }

            _primed = false;
        }
    }
}
