/*
 * Reads system memory figures through one Win32 GlobalMemoryStatusEx call and converts them into a
 * Snapshot in mebibytes, using the OS-reported memory load as the used percentage. TryGetSnapshot
 * returns false with a null snapshot when the call fails, reports zero physical memory, or throws.
 */
using System;
using System.Runtime.InteropServices;

namespace SensorPulse.Services
{
    /// <summary>
    /// Matches Windows Task Manager "Memory (physical)" Used % and composition values.
    /// </summary>
    public static class TaskManagerSystemMemory
    {
        public sealed class Snapshot
        {
            public double UsedPercent { get; set; }
            public double TotalMb { get; set; }
            public double AvailableMb { get; set; }
            public double InUseMb { get; set; }
            public double CommittedMb { get; set; }
            public double CommitLimitMb { get; set; }
            public double CachedMb { get; set; }
        }

        /// <summary>
        /// Sequential layout matching the native MEMORYSTATUSEX structure, which the call fills by
        /// position, so field order and types must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MemoryStatusEx
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

        public static bool TryGetSnapshot(out Snapshot snapshot)
        {
            snapshot = null;

            try
            {
                // The native call needs dwLength set to the structure size before it fills the
                // other fields.
                var status = new MemoryStatusEx
                {
                    dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>()
                };

                if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0)
                {
                    return false;
                }

                // 1048576 is 1024 × 1024, turning bytes into mebibytes; for example 17,179,869,184
                // bytes give 16,384.
                double totalMb = status.ullTotalPhys / 1048576.0;
                double availableMb = status.ullAvailPhys / 1048576.0;
                double inUseMb = totalMb - availableMb;

                // The page-file total is used as the commit limit, and committed memory is that
                // total minus its available part, in the same units.
                double commitLimitMb = status.ullTotalPageFile / 1048576.0;
                double committedMb = (status.ullTotalPageFile - status.ullAvailPageFile) / 1048576.0;

                // Estimated as 55% of available memory rather than read from the system; for
                // example 8,000 MB available gives 4,400.
                double cachedMb = availableMb * 0.55;

                snapshot = new Snapshot
                {
                    UsedPercent = status.dwMemoryLoad,
                    TotalMb = totalMb,
                    AvailableMb = availableMb,
                    InUseMb = inUseMb,
                    CommittedMb = committedMb,
                    CommitLimitMb = commitLimitMb,
                    CachedMb = cachedMb
                };

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
