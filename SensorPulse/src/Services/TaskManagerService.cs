/*
 * Builds task-manager process snapshots by walking Process.GetProcesses and joining each process
 * to a cached WMI Win32_Process row by pid, which supplies the parent pid, name, path and command
 * line. Each snapshot is serialized by _snapshotGate. The per-pid state it shares with the Mark*
 * calls, GetParentMap and Dispose (CPU samples, cached slow reads, suspended flags and the parent
 * map) sits behind _gate. A pid that is missing from a snapshot has its CPU sample and cached slow
 * reads dropped and loses its suspended flag. Owner and file-version details are read on demand by
 * EnrichDetails, outside the snapshot path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Reads the process list for the task manager. CPU % is measured between two snapshots of the
    /// same service, so the first sight of a process reads 0. Parent ids, paths and command lines
    /// come from WMI Win32_Process; the slow per-process reads (responding, window, start time,
    /// bitness) are taken for the requested pids and remembered for the others.
    /// </summary>
    public sealed class TaskManagerService : IDisposable
    {
        /// <summary>
        /// The same string goes to both Invalidate and Query, so forceFreshHardware drops exactly
        /// the rows this service reads.
        /// </summary>
        private const string ProcessWql = "SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process";
        /// <summary>
        /// These are the Win32 PROCESS_QUERY_LIMITED_INFORMATION and TOKEN_QUERY access rights,
        /// used by ReadIsWow64 and ReadOwner.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;

        /// <summary>
        /// _snapshotGate keeps snapshots from overlapping, so each CPU sample pair spans one whole
        /// interval between snapshots. _gate guards the per-pid collections, which other threads
        /// also touch through the Mark* methods, GetParentMap and Dispose.
        /// </summary>
        private readonly object _snapshotGate = new object();
        private readonly object _gate = new object();
        /// <summary>
        /// Holds the last CPU time and UTC wall time per pid. MeasureCpu reads each entry and
        /// replaces it.
        /// </summary>
        private readonly Dictionary<int, (TimeSpan Cpu, DateTime At)> _cpuSamples = new Dictionary<int, (TimeSpan, DateTime)>();
        /// <summary>
        /// An entry is created the first time a pid is seen, even if it is never read slowly. Prune
        /// removes it when the pid disappears from a snapshot.
        /// </summary>
        private readonly Dictionary<int, SlowMetrics> _slowMetrics = new Dictionary<int, SlowMetrics>();
        /// <summary>
        /// The set is filled only by the Mark* methods and trimmed to the live pids in each
        /// snapshot.
        /// </summary>
        private readonly HashSet<int> _suspended = new HashSet<int>();
        /// <summary>
        /// The map is swapped for a new dictionary in each snapshot rather than edited in place, so
        /// copying it under _gate gives a consistent view.
        /// </summary>
        private Dictionary<int, int> _parentMap = new Dictionary<int, int>();

        private sealed class SlowMetrics
        {
            /// <summary>
            /// The default is true, so a process that has not had a slow pass yet shows as
            /// responding.
            /// </summary>
            public bool IsResponding = true;
            public bool HasMainWindow;
            public bool IsWow64;
            public DateTime? StartTime;
            public string ExecutablePath;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr process, out bool wow64Process);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

        /// <summary>
        /// Slow metrics are read for slowTargetIds only (all processes when null); the others keep
        /// what an earlier slow pass found. forceFreshHardware bypasses the cached WMI rows.
        /// </summary>
        public TaskManagerSnapshot CollectSnapshot(bool includeSlowMetrics = true, ISet<int> slowTargetIds = null, bool forceFreshHardware = false)
        {
            lock (_snapshotGate)
            {
                if (forceFreshHardware)
                    WmiQueryCache.Invalidate(ProcessWql);

                // Rows are indexed by pid. A row without ProcessId lands under -1, and a duplicate
                // pid keeps the later row.
                var wmiRows = new Dictionary<int, WmiQueryCache.WmiRow>();
                foreach (var row in WmiQueryCache.Query(ProcessWql, WmiQueryCache.TaskManagerTtl))
                    wmiRows[row.GetInt32("ProcessId", -1)] = row;

                // One timestamp serves every process, so all CPU samples in a snapshot share the
                // same wall time.
                var now = DateTime.UtcNow;
                // Clamping to 1 keeps the CPU divisor in MeasureCpu from being zero.
                var processorCount = Math.Max(1, Environment.ProcessorCount);
                var metrics = new List<TaskManagerProcessMetrics>();
                var seen = new HashSet<int>();
                var parentMap = new Dictionary<int, int>();
                double totalCpu = 0;
                double totalWorkingSet = 0;

                foreach (var process in Process.GetProcesses())
                {
                    // The using block disposes each Process object, including those skipped by
                    // continue.
                    using (process)
                    {
                        int pid;
                        try
                        {
                            // Id can throw InvalidOperationException for a process that is no
                            // longer available; such an entry is skipped.
                            pid = process.Id;
                        }
                        catch (InvalidOperationException)
                        {
                            continue;
                        }

                        if (!seen.Add(pid))
                            continue;

                        // wmi is null when the cached rows predate the process. ReadFastMetrics
                        // then reports parent 0 and falls back to ProcessName.
                        wmiRows.TryGetValue(pid, out var wmi);
                        var item = ReadFastMetrics(process, pid, wmi);
                        item.CpuPercent = MeasureCpu(pid, item.TotalProcessorTime, now, processorCount);
                        // The slow read runs only when slow metrics are on and the pid is targeted
                        // (a null target set means every pid). Otherwise the cached values are
                        // copied.
                        ApplySlowMetrics(process, item, includeSlowMetrics && (slowTargetIds == null || slowTargetIds.Contains(pid)));

                        parentMap[pid] = item.ParentProcessId;
                        // Pid 0 is left out of the CPU total, but its working set still counts.
                        if (pid != 0)
                            totalCpu += item.CpuPercent;
                        totalWorkingSet += item.WorkingSetMb;
                        metrics.Add(item);
                    }
                }

                // Parent 0 and a self-parent are ignored. Example: pids 10 and 11 with parent 4
                // give childCounts[4] = 2.
                var childCounts = new Dictionary<int, int>();
                foreach (var item in metrics)
                {
                    if (item.ParentProcessId > 0 && item.ParentProcessId != item.ProcessId)
                        childCounts[item.ParentProcessId] = childCounts.TryGetValue(item.ParentProcessId, out var count) ? count + 1 : 1;
                }

                lock (_gate)
                {
                    // Suspended flags for pids that have gone are dropped, so a reused pid does
                    // not inherit the flag.
                    _suspended.IntersectWith(seen);
                    foreach (var item in metrics)
                    {
                        item.ChildProcessCount = childCounts.TryGetValue(item.ProcessId, out var count) ? count : 0;
                        item.IsSuspended = _suspended.Contains(item.ProcessId);
                    }

                    _parentMap = parentMap;
                    Prune(_cpuSamples, seen);
                    Prune(_slowMetrics, seen);
                }

                // The sum of per-process percentages is clamped to 0–100. Physical memory reads 0
                // when the system memory query fails.
                return new TaskManagerSnapshot
                {
                    Processes = metrics,
                    TotalCpuPercent = Math.Max(0, Math.Min(100, totalCpu)),
                    TotalWorkingSetMb = totalWorkingSet,
                    TotalPhysicalMemoryMb = TaskManagerSystemMemory.TryGetSnapshot(out var memory) ? memory.TotalMb : 0,
                    LogicalProcessors = processorCount
                };
            }
        }

        /// <summary>Pid → parent pid of the last snapshot (taken now if there was none).</summary>
        public IReadOnlyDictionary<int, int> GetParentMap()
        {
            // The caller gets a copy, so later snapshots do not change it.
            lock (_gate)
            {
                if (_parentMap.Count > 0)
                    return new Dictionary<int, int>(_parentMap);
            }

            // With no snapshot yet, the map is built from WMI rows and returned without being
            // stored in _parentMap, so each call queries again until a snapshot runs.
            var map = new Dictionary<int, int>();
            foreach (var row in WmiQueryCache.Query(ProcessWql, WmiQueryCache.TaskManagerTtl))
                map[row.GetInt32("ProcessId", -1)] = row.GetInt32("ParentProcessId");
            return map;
        }

        /// <summary>
        /// A suspended process reports no state of its own, so the service keeps the flag until
        /// the process is resumed or exits.
        /// </summary>
        public void MarkSuspended(int processId)
        {
            // The flag lasts until MarkResumed, MarkResumedTree, or a snapshot in which the pid is
            // missing.
            lock (_gate)
                _suspended.Add(processId);
        }

        public void MarkResumed(int processId)
        {
            lock (_gate)
                _suspended.Remove(processId);
        }

        /// <summary>
        /// The tree comes from the parent map the caller passes in, for example one from
        /// GetParentMap, not from _parentMap.
        /// </summary>
        public void MarkSuspendedTree(int rootPid, IReadOnlyDictionary<int, int> parentMap)
        {
            lock (_gate)
                _suspended.UnionWith(ProcessTreeHelper.CollectTree(rootPid, parentMap));
        }

        public void MarkResumedTree(int rootPid, IReadOnlyDictionary<int, int> parentMap)
        {
            lock (_gate)
                _suspended.ExceptWith(ProcessTreeHelper.CollectTree(rootPid, parentMap));
        }

        /// <summary>
        /// Fills company, description and version from the executable, the command line when it is
        /// blank, and the owner as DOMAIN\user. Runs on a worker thread against a scratch row.
        /// </summary>
        public void EnrichDetails(TaskManagerProcessRow row)
        {
            // A null row is ignored.
            if (row == null)
                return;

            // Version fields are read only when the file exists; otherwise they keep whatever the
            // row already had.
            if (!string.IsNullOrWhiteSpace(row.ExecutablePath) && File.Exists(row.ExecutablePath))
            {
                var version = FileVersionInfo.GetVersionInfo(row.ExecutablePath);
                row.Company = version.CompanyName;
                row.Description = version.FileDescription;
                row.ProductVersion = version.ProductVersion;
            }

            if (string.IsNullOrWhiteSpace(row.CommandLine))
            {
                // The pid is an int, so the query text is purely numeric. The rows are cached
                // under this per-pid query with the task-manager TTL.
                var rows = WmiQueryCache.Query("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + row.ProcessId, WmiQueryCache.TaskManagerTtl);
                if (rows.Count > 0)
                    row.CommandLine = rows[0].GetString("CommandLine");
            }

            try
            {
                row.UserName = ReadOwner(row.ProcessId);
            }
            catch (Exception)
            {
                // Protected processes deny the token; the user stays blank.
            }
        }

        /// <summary>
        /// Dispose only clears the cached state; no native handles are held between calls.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _cpuSamples.Clear();
                _slowMetrics.Clear();
                _suspended.Clear();
                _parentMap = new Dictionary<int, int>();
            }
        }

        private static TaskManagerProcessMetrics ReadFastMetrics(Process process, int pid, WmiQueryCache.WmiRow wmi)
        {
            // The WMI fields come first. PriorityClass starts at Normal, so a failed priority read
            // shows Normal.
            var item = new TaskManagerProcessMetrics
            {
                ProcessId = pid,
                ParentProcessId = wmi?.GetInt32("ParentProcessId") ?? 0,
                Name = wmi?.GetString("Name"),
                ExecutablePath = wmi?.GetString("ExecutablePath"),
                CommandLine = wmi?.GetString("CommandLine"),
                PriorityClass = ProcessPriorityClass.Normal
            };

            // Each read may fail on its own (access denied, or the process exited meanwhile); a
            // failed read leaves the default.
            Try(() => item.Name = string.IsNullOrWhiteSpace(item.Name) ? process.ProcessName : item.Name);
            // Byte counts are divided by 1048576 to give MiB; for example, 209715200 bytes becomes
            // 200.
            Try(() => item.WorkingSetMb = process.WorkingSet64 / 1048576d);
            Try(() => item.PrivateMb = process.PrivateMemorySize64 / 1048576d);
            Try(() => item.VirtualMb = process.VirtualMemorySize64 / 1048576d);
            Try(() => item.ThreadCount = process.Threads.Count);
            Try(() => item.HandleCount = process.HandleCount);
            Try(() => item.SessionId = process.SessionId);
            Try(() => item.PriorityClass = process.PriorityClass);
            // TotalProcessorTime stays zero when it cannot be read, and MeasureCpu then sees that
            // zero as the new sample.
            Try(() => item.TotalProcessorTime = process.TotalProcessorTime);
            return item;
        }

        /// <summary>
        /// Share of all logical processors since the previous snapshot. A new pid, or one whose CPU
        /// time went backwards (a reused pid), reads 0.
        /// </summary>
        private double MeasureCpu(int pid, TimeSpan cpu, DateTime now, int processorCount)
        {
            // Example: a previous sample of 2.0 s CPU, then 2.5 s taken 1000 ms later on 4
            // processors, gives 500 / (1000 × 4) × 100 = 12.5 %.
            lock (_gate)
            {
                var percent = 0d;
                if (_cpuSamples.TryGetValue(pid, out var previous) && cpu >= previous.Cpu)
                {
                    var wall = (now - previous.At).TotalMilliseconds;
                    if (wall > 0)
                        percent = (cpu - previous.Cpu).TotalMilliseconds / (wall * processorCount) * 100d;
                }

                // The sample is stored even when the result is 0, so the next snapshot has a
                // baseline.
                _cpuSamples[pid] = (cpu, now);
                return Math.Max(0, Math.Min(100, percent));
            }
        }

        private void ApplySlowMetrics(Process process, TaskManagerProcessMetrics item, bool readNow)
        {
            SlowMetrics slow;
            // Only the lookup or creation of the cache entry is locked. The slow reads below run
            // outside _gate and write into the shared entry.
            lock (_gate)
            {
                if (!_slowMetrics.TryGetValue(item.ProcessId, out slow))
                {
                    slow = new SlowMetrics();
                    _slowMetrics[item.ProcessId] = slow;
                }
            }

            if (readNow)
            {
                Try(() => slow.IsResponding = process.Responding);
                Try(() => slow.HasMainWindow = process.MainWindowHandle != IntPtr.Zero);
                Try(() => slow.StartTime = process.StartTime);
                Try(() => slow.IsWow64 = ReadIsWow64(item.ProcessId));
                // MainModule is read only when WMI gave no executable path.
                if (string.IsNullOrWhiteSpace(item.ExecutablePath))
                    Try(() => slow.ExecutablePath = process.MainModule?.FileName);
            }

            item.IsResponding = slow.IsResponding;
            item.HasMainWindow = slow.HasMainWindow;
            item.StartTime = slow.StartTime;
            item.IsWow64 = slow.IsWow64;
            // The cached path fills the item only when the WMI path is blank, so a WMI path always
            // wins.
            if (string.IsNullOrWhiteSpace(item.ExecutablePath))
                item.ExecutablePath = slow.ExecutablePath;
        }

        private static bool ReadIsWow64(int pid)
        {
            // A process that cannot be opened reads as not WoW64.
            var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (handle == IntPtr.Zero)
                return false;

            try
            {
                // wow64 counts only when IsWow64Process succeeded.
                return IsWow64Process(handle, out var wow64) && wow64;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        private static string ReadOwner(int pid)
        {
            var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero)
                return null;

            try
            {
                if (!OpenProcessToken(process, TokenQuery, out var token))
                    return null;

                try
                {
                    using (var identity = new WindowsIdentity(token))
                        return identity.Name;
                }
                finally
                {
                    // The token and process handles are closed in finally blocks, so they are
                    // released even if WindowsIdentity throws.
                    CloseHandle(token);
                }
            }
            finally
            {
                CloseHandle(process);
            }
        }

        private static void Prune<T>(Dictionary<int, T> map, HashSet<int> alive)
        {
            // The keys are collected first because removing entries while enumerating a Dictionary
            // throws.
            var stale = new List<int>();
            foreach (var pid in map.Keys)
            {
                if (!alive.Contains(pid))
                    stale.Add(pid);
            }

            foreach (var pid in stale)
                map.Remove(pid);
        }

        /// <summary>
        /// Any exception from the read is swallowed, so one failed property never aborts the
        /// snapshot.
        /// </summary>
        private static void Try(Action read)
        {
            try
            {
                read();
            }
            catch (Exception)
            {
            }
        }
    }
}
