/*
 * Carries the values read for one process as plain settable properties, with no logic or checks,
 * so whatever the reader fills in is passed on unchanged.
 */
using System;
using System.Diagnostics;

namespace SensorPulse.Models
{
    /// <summary>
    /// One process as read by TaskManagerService.CollectSnapshot: a plain copy of the values, which
    /// TaskManagerProcessRow.ApplyMetrics merges into the live row.
    /// </summary>
    public sealed class TaskManagerProcessMetrics
    {
        public int ProcessId { get; set; }
        /// <summary>
        /// Parent and child links are kept only as numbers, and this object holds no reference to
        /// the metrics of other processes.
        /// </summary>
        public int ParentProcessId { get; set; }
        public int ChildProcessCount { get; set; }
        public string Name { get; set; }
        public double CpuPercent { get; set; }
        public double WorkingSetMb { get; set; }
        public double PrivateMb { get; set; }
        public double VirtualMb { get; set; }
        public int ThreadCount { get; set; }
        public int HandleCount { get; set; }
        public ProcessPriorityClass PriorityClass { get; set; }
        public bool IsResponding { get; set; }
        public bool IsSuspended { get; set; }
        public bool IsWow64 { get; set; }
        public bool HasMainWindow { get; set; }
        public int SessionId { get; set; }
        /// <summary>
        /// Null when no start time was set, which gives this value a no-value state that the other
        /// properties lack.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public string ExecutablePath { get; set; }
        public string CommandLine { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
    }
}
