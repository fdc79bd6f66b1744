/*
 * Creates and extracts zip archives through the native SensorPulse library, forwarding progress to
 * an IProgress and passing on cancellation. Both methods follow the same pattern. A token
 * registration sets a cancel flag, a callback reports each item and returns that flag, and success
 * needs a nonzero native result with the token not cancelled. A false return covers an unavailable
 * library, bad arguments, a native failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

internal static class NativeZipInterop
{
    private const string DllName = "SensorPulse.Native.dll";
    /// <summary>
    /// Requests with more than 65536 files are refused before any native call.
    /// </summary>
    private const int MaxZipFileItems = 65536;

    /// <summary>
    /// Each path is embedded as a fixed 520-character UTF-16 array to match the native record
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeZipFileItem
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string SourcePath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string EntryName;
    }

    /// <summary>
    /// Native code calls this with the item counts and a pointer to the current item's UTF-16 name,
    /// and reads the returned int as the cancel flag.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int SmZipProgressCallback(int processedItems, int totalItems, IntPtr currentItem);

    [DllImport(
        DllName,
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Unicode)]
    private static extern int SmNativeCreateZipArchive(
        string archivePath,
        [In] NativeZipFileItem[] files,
        int fileCount,
        int compressionLevel,
        ref int cancelFlag,
        SmZipProgressCallback progressCallback);

    [DllImport(
        DllName,
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Unicode)]
    private static extern int SmNativeExtractZipArchive(
        string archivePath,
        string destinationDirectory,
        ref int cancelFlag,
        SmZipProgressCallback progressCallback);

    public static bool TryCreateZipArchive(
        string archivePath,
        IReadOnlyList<ArchiveCompressionService.ArchiveFileItem> files,
        CompressionLevel level,
        CancellationToken cancellationToken,
        IProgress<ArchiveCompressionProgress>? progress)
    {
        if (!NativeToolsInterop.IsAvailable
            || string.IsNullOrWhiteSpace(archivePath)
            || files is null
            || files.Count == 0
            || files.Count > MaxZipFileItems)
        {
            return false;
        }

        // Null source or entry names are passed as empty strings.
        var items = new NativeZipFileItem[files.Count];
        for (var i = 0; i < files.Count; i++)
        {
            items[i] = new NativeZipFileItem
            {
                SourcePath = files[i].SourcePath ?? string.Empty,
                EntryName = files[i].EntryName ?? string.Empty
            };
        }

        // The lambdas capture cancelFlag, so it lives in a closure object. That way the token
        // registration, the callback's return value and the ref handed to native code all share
        // the same storage.
        var cancelFlag = 0;
        using var registration = cancellationToken.Register(() => cancelFlag = 1);
        SmZipProgressCallback callback = (processed, total, currentItemPtr) =>
        {
            progress?.Report(new ArchiveCompressionProgress(
                processed,
                total,
                currentItemPtr == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(currentItemPtr) ?? string.Empty));
            return cancelFlag;
        };

        var code = SmNativeCreateZipArchive(
            archivePath,
            items,
            items.Length,
            MapCompressionLevel(level),
            ref cancelFlag,
            callback);

        // A cancelled token counts as failure even when the native call completed.
        return code != 0 && !cancellationToken.IsCancellationRequested;
    }

    public static bool TryExtractZipArchive(
        string archivePath,
        string destinationDirectory,
        CancellationToken cancellationToken,
        IProgress<ArchiveCompressionProgress>? progress)
    {
        if (!NativeToolsInterop.IsAvailable
            || string.IsNullOrWhiteSpace(archivePath)
            || !File.Exists(archivePath)
            || string.IsNullOrWhiteSpace(destinationDirectory))
        {
            return false;
        }

        var cancelFlag = 0;
        using var registration = cancellationToken.Register(() => cancelFlag = 1);
        SmZipProgressCallback callback = (processed, total, currentItemPtr) =>
        {
            progress?.Report(new ArchiveCompressionProgress(
                processed,
                total,
                currentItemPtr == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(currentItemPtr) ?? string.Empty));
            return cancelFlag;
        };

        var code = SmNativeExtractZipArchive(archivePath, destinationDirectory, ref cancelFlag, callback);
        return code != 0 && !cancellationToken.IsCancellationRequested;
    }

    /// <summary>
    /// Native levels: Fastest maps to 1, NoCompression maps to 0, and any other level, such as
    /// Optimal or SmallestSize, maps to 6.
    /// </summary>
    private static int MapCompressionLevel(CompressionLevel level) =>
        level switch
        {
            CompressionLevel.Fastest => 1,
            CompressionLevel.NoCompression => 0,
            _ => 6
        };
}
