/*
 * Samples how busy each physical disk is from the PhysicalDisk % Disk Time counter, and labels
 * each disk from its counter instance name plus an optional hardware name. WarmUp builds one
 * DiskCounter for every instance except _Total. It reads each counter once, waits 120 ms, then
 * reads them all again so the first TrySample returns a measured rate. TrySample fills a caller
 * array by index, and GetDriveLetters, GetHardwareName and GetDisplayName answer for the same
 * indexes. One lock guards all state, and two volatile flags allow early exits without it. After
 * Dispose, _warmUpComplete stays set, so later WarmUp calls return at once and TrySample returns
 * false.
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
    /// PDH PhysicalDisk % Disk Time samples aligned with Task Manager disk cards.
    /// </summary>
    public sealed class TaskManagerDiskPerformanceSampler : IDisposable
    {
        /// <summary>
        /// One disk's instance name, the labels derived from it once at warm-up, and its live
        /// counter.
        /// </summary>
        private sealed class DiskCounter
        {
            public string InstanceName { get; set; }
            public string DriveLetters { get; set; }
            public string HardwareName { get; set; }
            public PerformanceCounter Counter { get; set; }
        }

        private readonly object _gate = new object();
        private DiskCounter[] _disks;
        private bool _primed;
        private volatile bool _warmUpComplete;
        private volatile bool _warmUpFailed;

        /// <summary>
        /// 0 before warm-up, after a failed warm-up and after Dispose; otherwise the minimum array
        /// length TrySample needs.
        /// </summary>
        public int VolumeCount => _disks?.Length ?? 0;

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
                    var category = new PerformanceCounterCategory("PhysicalDisk");
                    // Sorted by text, ordinal and ignoring case, so an instance beginning "10"
                    // comes before one beginning "2"; indexes follow this order.
                    string[] instanceNames = category.GetInstanceNames()
                        .Where(name => !string.Equals(name, "_Total", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    if (instanceNames.Length == 0)
                    {
                        throw new InvalidOperationException("No physical disk performance counter instances were found.");
                    }

                    _disks = new DiskCounter[instanceNames.Length];
                    for (int i = 0; i < instanceNames.Length; i++)
                    {
                        string instanceName = instanceNames[i];
                        // The returned bool is ignored. A blank name leaves diskIndex at -1, which
                        // ResolveHardwareName turns into no hardware name.
                        TryParseDiskIndex(instanceName, out int diskIndex);
                        _disks[i] = new DiskCounter
                        {
                            InstanceName = instanceName,
                            DriveLetters = FormatDriveLetters(instanceName),
                            HardwareName = ResolveHardwareName(diskIndex),
                            Counter = new PerformanceCounter("PhysicalDisk", "% Disk Time", instanceName, true)
                        };

                        // The first read of each counter happens as soon as it is created; the
                        // second pass after the pause below sets the rate baseline.
                        _disks[i].Counter.NextValue();
                    }

                    Thread.Sleep(120);
                    for (int i = 0; i < _disks.Length; i++)
                    {
                        _disks[i].Counter.NextValue();
                    }

                    _primed = true;
                    _warmUpFailed = false;
                    _warmUpComplete = true;
                }
                catch (Exception ex)
                {
                    // _warmUpComplete stays false, so a later WarmUp retries, and a success then
                    // clears _warmUpFailed.
                    DisposeLocked();
                    _warmUpFailed = true;
                    ApplicationLogger.LogError(ex, "Disk performance counters failed to initialize.", "TaskManagerDiskPerformanceSampler");
                }
            }
        }

        /// <summary>
        /// Writes each disk's clamped % Disk Time since its previous read into activePercents[i].
        /// Returns false for a null or too-short array, a failed or missing warm-up, or a read that
        /// throws (which is logged); entries written before a throw keep their new values.
        /// </summary>
        public bool TrySample(double[] activePercents)
        {
            if (activePercents == null || _warmUpFailed)
            {
                return false;
            }

            lock (_gate)
            {
                if (_disks == null || !_primed || activePercents.Length < _disks.Length)
                {
                    return false;
                }

                try
                {
                    for (int i = 0; i < _disks.Length; i++)
                    {
                        activePercents[i] = ClampPercent(_disks[i].Counter.NextValue());
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError(ex, "Disk performance counter sample failed.", "TaskManagerDiskPerformanceSampler");
                    return false;
                }
            }
        }

        public string GetDriveLetters(int index)
        {
            lock (_gate)
            {
                if (_disks == null || index < 0 || index >= _disks.Length)
                {
                    // A bad index, or no disks, gives the dash placeholder, the same one
                    // GetDisplayName uses.
                    return "—";
                }

                return _disks[index].DriveLetters;
            }
        }

        public string GetHardwareName(int index)
        {
            lock (_gate)
            {
                if (_disks == null || index < 0 || index >= _disks.Length)
                {
                    // Null here means either a bad index or a disk whose hardware name was not
                    // resolved; callers cannot tell these apart.
                    return null;
                }

                return _disks[index].HardwareName;
            }
        }

        public string GetDisplayName(int index)
        {
            lock (_gate)
            {
                if (_disks == null || index < 0 || index >= _disks.Length)
                {
                    return "—";
                }

                var disk = _disks[index];
                // For example, letters "C:" with hardware name "X" give "C: · X". With no hardware
                // name, only "C:" is returned.
                if (string.IsNullOrWhiteSpace(disk.HardwareName))
                {
                    return disk.DriveLetters;
                }

                return disk.DriveLetters + " · " + disk.HardwareName;
            }
        }

        /// <summary>
        /// Parses the text before the first space, or the whole trimmed name when there is no space
        /// or the space comes first, as an invariant integer; for example "1 D: E:" gives 1 and
        /// true.
        /// </summary>
        private static bool TryParseDiskIndex(string instanceName, out int diskIndex)
        {
            diskIndex = -1;
            if (string.IsNullOrWhiteSpace(instanceName))
            {
                return false;
            }

            int spaceIndex = instanceName.IndexOf(' ');
            string token = spaceIndex > 0
                ? instanceName.Substring(0, spaceIndex).Trim()
                : instanceName.Trim();

            return int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out diskIndex);
        }

        /// <summary>
        /// A negative index skips the catalog lookup. Only a successful lookup with a non-blank
        /// name is used, trimmed; anything else gives null.
        /// </summary>
        private static string ResolveHardwareName(int diskIndex)
        {
            if (diskIndex < 0)
            {
                return null;
            }

            if (StoragePhysicalDiskCatalog.TryGetFriendlyName(diskIndex, out string name)
                && !string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }

            return null;
        }

        /// <summary>
        /// Takes the part after the first space and joins its space-separated pieces with ", ". For
        /// example "1 D: E:" gives "D:, E:" and "0 C:" gives "C:". A name with no usable space,
        /// such as "0", comes back whole and trimmed.
        /// </summary>
        private static string FormatDriveLetters(string instanceName)
        {
            if (string.IsNullOrWhiteSpace(instanceName))
            {
                return "—";
            }

            int spaceIndex = instanceName.IndexOf(' ');
            string tail = spaceIndex > 0 && spaceIndex < instanceName.Length - 1
                ? instanceName.Substring(spaceIndex + 1).Trim()
                : instanceName.Trim();

            if (string.IsNullOrWhiteSpace(tail))
            {
                return instanceName.Trim();
            }

            string[] letters = tail.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (letters.Length == 0)
            {
                return tail;
            }

            if (letters.Length == 1)
            {
                return letters[0];
            }

            return string.Join(", ", letters);
        }

        /// <summary>
        /// Pins a reading into 0..100; for example 104.7 becomes 100 and -1 becomes 0.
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
        /// Caller must hold _gate. Clearing _primed makes TrySample refuse until another warm-up
        /// succeeds.
        /// </summary>
        private void DisposeLocked()
        {
            if (_disks != null)
            {
                for (int i = 0; i < _disks.Length; i++)
                {
                    // Each entry and its Counter are checked for null because a failed WarmUp can
                    // leave the array partly filled.
                    _disks[i]?.Counter?.Dispose();
                }

                _disks = null;
            }

            _primed = false;
        }
    }
}
