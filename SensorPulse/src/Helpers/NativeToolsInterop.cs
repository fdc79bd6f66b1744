/*
 * Central gateway to the native helper library. It owns the DLL name that the other interop
 * classes reuse, probes once whether the library answers, and wraps exports for large-file
 * scanning, a disk benchmark, process snapshots and CPU/FFT stress loops. The scan, benchmark and
 * FFT calls share one pattern: a local int cancel flag is set to 1 by a CancellationToken
 * registration and passed by reference to native code. In the scan and benchmark, a token that is
 * cancelled by the time the call returns turns the result into false. The availability result is
 * computed on first access and kept for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SensorPulse.Models;

namespace SensorPulse.Helpers;

/// <summary>
/// Bridges to SensorPulse.Native.dll for CPU/disk hotspots. All methods are safe no-ops when the DLL is absent.
/// </summary>
internal static class NativeToolsInterop
{
    private const string DllName = "SensorPulse.Native.dll";

    /// <summary>
    /// Exposed so the other interop classes bind to the same library file.
    /// </summary>
    internal const string NativeDllName = DllName;

    private const int MaxLargeFileEntries = 128;
    private const int MaxProcessEntries = 2048;

    /// <summary>
    /// Lazy runs ProbeAvailability once, on first access and thread-safely under its default mode,
    /// then caches the result. A library that fails the probe stays unavailable for the rest of the
    /// process.
    /// </summary>
    private static readonly Lazy<bool> IsAvailableLazy = new(ProbeAvailability);

    /// <summary>
    /// One static 2048-entry buffer reused by every TryQueryProcesses call, so its contents reflect
    /// the most recent query.
    /// </summary>
    private static readonly NativeProcessEntry[] ProcessQueryBuffer = new NativeProcessEntry[MaxProcessEntries];

    public static bool IsAvailable => IsAvailableLazy.Value;

    public static bool TryScanLargeFiles(
        string root,
        int topCount,
        bool useLargeFetch,
        CancellationToken cancellationToken,
        IProgress<ScanProgressReport>? progress,
        out IReadOnlyList<LargeFileRow>? rows)
    {
        rows = null;

        if (!IsAvailable || string.IsNullOrWhiteSpace(root) || topCount <= 0)
        {
            return false;
        }

        var cancelFlag = 0;
        using var registration = cancellationToken.Register(() => cancelFlag = 1);
        // The buffer holds at most 128 rows even if more are requested; topCount itself still goes
        // to native code unchanged.
        var buffer = new NativeLargeFileEntry[Math.Min(topCount, MaxLargeFileEntries)];

        var nativeRc = SmNativeScanLargeFiles(
            root,
            topCount,
            useLargeFetch ? 1 : 0,
            ref cancelFlag,
            (files, dirs, pCurrentDir) =>
            {
                // Invoked by native code during the scan. A non-null directory pointer is read as
                // a UTF-16 string, and the current cancel flag is returned so native code learns
                // of cancellation at each progress report.
                progress?.Report(new ScanProgressReport
                {
                    FilesScanned = files,
                    DirectoriesScanned = dirs,
                    CurrentDirectory = pCurrentDir == IntPtr.Zero
                        ? null
                        : Marshal.PtrToStringUni(pCurrentDir)
                });
                return cancelFlag;
            },
            buffer,
            buffer.Length,
            out var count,
            out _,
            out _);

        // A cancelled token discards the results even when the native scan reported success.
        if (nativeRc == 0 || cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // count comes from native; a value past the buffer is cut to it rather than overrunning.
        count = Math.Max(0, Math.Min(count, buffer.Length));
        // Rows are ranked from 1 in the order native code wrote them; file name, extension and
        // display size are derived from the path and the byte count.
        var converted = new List<LargeFileRow>(count);
        for (var i = 0; i < count; i++)
        {
            var path = buffer[i].Path ?? string.Empty;
            var size = buffer[i].SizeBytes;
            converted.Add(new LargeFileRow
            {
                Rank = i + 1,
                Path = path,
                FileName = Path.GetFileName(path),
                Extension = Path.GetExtension(path),
                SizeBytes = size,
                SizeDisplay = FormatSize(size)
            });
        }

        rows = converted;
        return true;
    }

    public static bool TryRunDiskBenchmark(
        string filePath,
        int writeSeconds,
        int readSeconds,
        int blockSizeBytes,
        CancellationToken cancellationToken,
        out double writeMbps,
        out double readMbps)
    {
        writeMbps = 0;
        readMbps = 0;

        if (!IsAvailable || string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var cancelFlag = 0;
        using var registration = cancellationToken.Register(() => cancelFlag = 1);

        SmDiskBenchResult result = default;
        // The result struct is filled by reference; on a zero return or cancellation both out
        // rates stay 0.
        var nativeRc = SmNativeRunDiskBenchmark(filePath, writeSeconds, readSeconds, blockSizeBytes, ref cancelFlag, ref result);

        if (nativeRc == 0 || cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        writeMbps = result.WriteMegabytesPerSecond;
        readMbps = result.ReadMegabytesPerSecond;
        return true;
    }

    public static bool TryQueryProcesses(out int count)
    {
        count = 0;
        if (!IsAvailable)
        {
            return false;
        }

        // Succeeds only when the native call returns nonzero and reports at least one process; the
        // records remain in the shared static buffer.
        return QueryProcessesInto(ProcessQueryBuffer, ProcessQueryBuffer.Length, out count) != 0 && count > 0;
    }

    /// <summary>
    /// Caller supplies the output buffer so it can be reused across calls.
    /// Returns the native rc; the caller should check <paramref name="count"/>
    /// for the number of valid entries.
    /// </summary>
    internal static int QueryProcessesInto(NativeProcessEntry[] buffer, int maxEntries, out int count)
    {
        count = 0;
        if (!IsAvailable || buffer == null || maxEntries <= 0)
        {
            return 0;
        }

        // maxEntries is passed as given, so the caller keeps it no larger than buffer.Length.
        return SmNativeQueryProcesses(buffer, maxEntries, out count);
    }

    /// <summary>
    /// Variant of <see cref="QueryProcessesInto"/> that also passes the PIDs in
    /// <paramref name="detailProcessIds"/> to the native side for detailed queries.
    /// </summary>
    internal static int QueryProcessesFilteredInto(
        NativeProcessEntry[] buffer,
        int maxEntries,
        out int count,
        int[] detailProcessIds,
        int detailProcessIdCount)
    {
        count = 0;
        if (!IsAvailable || buffer == null || maxEntries <= 0)
        {
            return 0;
        }

        // Same guard as QueryProcessesInto; the id array and its count go to native code
        // unchanged.
        return SmNativeQueryProcessesFiltered(buffer, maxEntries, out count, detailProcessIds, detailProcessIdCount);
    }

    public static void RunCpuStressLoop(long iterationBudget, CancellationToken cancellationToken)
    {
        if (!IsAvailable || iterationBudget <= 0)
        {
            return;
        }

        long done = 0;
        while (!cancellationToken.IsCancellationRequested && done < iterationBudget)
        {
            // Small batches so cancellation and the budget are rechecked promptly.
            var remaining = iterationBudget - done;
            // Example: a budget of 10000 runs batches of 4096, 4096 and 1808. done advances by the
            // count that native code returns, not by the batch size requested.
            var batch = remaining > 4096 ? 4096 : remaining;
            done += SmNativeCpuStressIterations(batch);
        }
    }

    public static long RunFftStress(int fftSize, CancellationToken cancellationToken)
    {
        if (!IsAvailable)
        {
            return 0;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return 0;
        }

        // A short native pass deadline keeps cancellation responsive.
        var cancelFlag = 0;
        // Declared outside the try so that finally can dispose it whether or not registration
        // happened; disposing a default registration does nothing.
        CancellationTokenRegistration registration = default;
        try
        {
            if (cancellationToken.CanBeCanceled)
            {
                registration = cancellationToken.Register(() => cancelFlag = 1);
            }

            // Register runs the callback at once if the token is already cancelled, so this check
            // catches cancellation that arrived just before registration.
            if (cancelFlag != 0 || cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            // One native pass with a 50 ms duration argument; the native long result is returned
            // as is.
            return SmNativeFftStressPasses(fftSize, 50, ref cancelFlag);
        }
        catch (ObjectDisposedException)
        {
            return 0;
        }
        finally
        {
            // Disposal errors are swallowed so cleanup never replaces the method's result.
            try { registration.Dispose(); } catch { }
        }
    }

    private static bool ProbeAvailability()
    {
        try
        {
            // Only this export is probed, so a DLL that is present but lacks other exports still
            // reports as available.
            return SmNativeIsAvailable() != 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static string FormatSize(long bytes)
    {
        // Binary multiples with one-letter labels and up to two decimals in the current culture:
        // 1536 bytes gives 1.5 KB, 3221225472 gives 3 GB, and 500 gives 500 B.
        if (bytes >= 1L << 40)
        {
            return (bytes / (double)(1L << 40)).ToString("0.##", CultureInfo.CurrentCulture) + " TB";
        }

        if (bytes >= 1L << 30)
        {
            return (bytes / (double)(1L << 30)).ToString("0.##", CultureInfo.CurrentCulture) + " GB";
        }

        if (bytes >= 1L << 20)
        {
            return (bytes / (double)(1L << 20)).ToString("0.##", CultureInfo.CurrentCulture) + " MB";
        }

        if (bytes >= 1024)
        {
            return (bytes / 1024.0).ToString("0.##", CultureInfo.CurrentCulture) + " KB";
        }

        return bytes.ToString(CultureInfo.CurrentCulture) + " B";
    }

    /// <summary>
    /// Native progress callback signature; its int return value is how the scan lambda hands back
    /// the cancel flag.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int SmProgressCallback(int filesScanned, int directoriesScanned, IntPtr currentDirectory);

    /// <summary>
    /// An inline 520-char UTF-16 path followed by a 64-bit size; the layout must match the native
    /// record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NativeLargeFileEntry
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string Path;

        public long SizeBytes;
    }

    /// <summary>
    /// Two int ids, an inline 260-char name, then three unsigned 64-bit counters; field order and
    /// sizes must match what native code writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NativeProcessEntry
    {
        public int ProcessId;
        public int ParentProcessId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Name;

        public ulong WorkingSetBytes;
        public ulong KernelTime100ns;
        public ulong UserTime100ns;
    }

    /// <summary>
    /// Two doubles in the default sequential layout, filled by reference by the disk benchmark
    /// export.
    /// </summary>
    internal struct SmDiskBenchResult
    {
        public double WriteMegabytesPerSecond;
        public double ReadMegabytesPerSecond;
    }

    [DllImport(DllName, EntryPoint = "SmNativeIsAvailable", CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeIsAvailable();

    [DllImport(DllName, EntryPoint = "SmNativeScanLargeFiles", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeScanLargeFiles(
        string rootPath,
        int topCount,
        int useLargeFetch,
        ref int cancelFlag,
        SmProgressCallback progressCallback,
        [Out] NativeLargeFileEntry[] entries,
        int maxEntries,
        out int outCount,
        out int filesScanned,
        out int directoriesScanned);

    [DllImport(DllName, EntryPoint = "SmNativeRunDiskBenchmark", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeRunDiskBenchmark(
        string filePath,
        int writeSeconds,
        int readSeconds,
        int blockSizeBytes,
        ref int cancelFlag,
        ref SmDiskBenchResult result);

    [DllImport(DllName, EntryPoint = "SmNativeQueryProcesses", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeQueryProcesses([Out] NativeProcessEntry[] entries, int maxEntries, out int outCount);

    [DllImport(DllName, EntryPoint = "SmNativeQueryProcessesFiltered", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeQueryProcessesFiltered(
        [Out] NativeProcessEntry[] entries,
        int maxEntries,
        out int outCount,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] int[] detailProcessIds,
        int detailProcessIdCount);

    [DllImport(DllName, EntryPoint = "SmNativeCpuStressIterations", CallingConvention = CallingConvention.StdCall)]
    private static extern long SmNativeCpuStressIterations(long iterationCount);

    [DllImport(DllName, EntryPoint = "SmNativeFftStressPasses", CallingConvention = CallingConvention.StdCall)]
    private static extern long SmNativeFftStressPasses(int fftSize, int durationMilliseconds, ref int cancelFlag);

    /// <summary>
    /// A new instance is created for each callback; CurrentDirectory is null when native code
    /// passes a null pointer.
    /// </summary>
    public sealed class ScanProgressReport
    {
        public int FilesScanned;
        public int DirectoriesScanned;
        public string? CurrentDirectory;
    }
}
