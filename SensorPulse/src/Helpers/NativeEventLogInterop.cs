/*
 * Loads Windows event-log entries through one native export and turns each fixed-size native
 * record into a LogViewerService.LogEntry. TryLoadRecent clamps its inputs, links the
 * CancellationToken to an int flag passed by reference, fills a preallocated record array, and
 * maps the first outCount records through MapEntry. A false return tells the caller to read the
 * log another way. A true return with an empty list covers both cancellation before the call and a
 * query that found nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

/// <summary>
/// Native PInvoke bridge for reading Windows Event Logs via <c>SensorPulse.Native.dll</c>.
///
/// <para>Managed code here handles marshalling, cancellation, and reconstructing the
/// public <see cref="LogViewerService.LogEntry"/> shape.</para>
///
/// <para>Callers must first check <see cref="NativeToolsInterop.IsAvailable"/>;
/// when the bridge cannot be used the caller falls back to managed reading.</para>
/// </summary>
internal static class NativeEventLogInterop
{
    /// <summary>
    /// Hard cap on records per call; requests are clamped to between 1 and this value.
    /// </summary>
    private const int MaxEntries = 10000;
    private const int ErrorMessageChars = 512;

    [DllImport(NativeToolsInterop.NativeDllName, EntryPoint = "SmNativeLoadEventLog",
        CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeLoadEventLog(
        string logName,
        string levelFilter,
        string searchText,
        int timeWindowMinutes,
        long customFromUtcMs,
        long customToUtcMs,
        int maxEntries,
        [Out] NativeEventLogEntry[] entries,
        int maxBufferEntries,
        out int outCount,
        out int win32Error,
        ref int cancelFlag,
        [Out] string errorMessage,
        int errorMessageChars);

    /// <summary>
    /// Attempt to load event-log entries through the native bridge.
    /// Returns <c>false</c> when the bridge is unavailable OR the native call
    /// reports an error (in which case the caller should fall back).
    /// </summary>
    public static bool TryLoadRecent(
        string logName,
        string levelFilter,
        string searchText,
        int timeWindowMinutes,
        long customFromUtcMs,
        long customToUtcMs,
        int maxEntries,
        CancellationToken cancellationToken,
        out IReadOnlyList<LogViewerService.LogEntry> entries,
        out int win32Error)
    {
        entries = Array.Empty<LogViewerService.LogEntry>();
        win32Error = 0;
        if (!NativeToolsInterop.IsAvailable || string.IsNullOrWhiteSpace(logName))
        {
            return false;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            // Already cancelled: returns true with no entries, so the caller stops instead of
            // falling back.
            return true;
        }

        // Example: 0 becomes 1, 50000 becomes 10000, 200 stays 200. The native record array is
        // sized to exactly this count.
        maxEntries = Math.Max(1, Math.Min(maxEntries, MaxEntries));
        var buffer = new NativeEventLogEntry[maxEntries];
        // A 512-character string of nulls is allocated and passed as the native error-message
        // buffer.
        var errorMessage = new string('\0', ErrorMessageChars);
        var cancelFlag = 0;
        // The native side polls cancelFlag between event reads.
        using var registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => cancelFlag = 1)
            : default;

        // Nulls become defaults ("All", empty search), and negative window or time bounds become 0
        // before the call. A zero return code means failure and triggers the fallback, though
        // win32Error is still returned through its out parameter.
        if (SmNativeLoadEventLog(
                logName,
                levelFilter ?? "All",
                searchText ?? string.Empty,
                Math.Max(0, timeWindowMinutes),
                Math.Max(0, customFromUtcMs),
                Math.Max(0, customToUtcMs),
                maxEntries,
                buffer,
                buffer.Length,
                out var nativeCount,
                out win32Error,
                ref cancelFlag,
                errorMessage,
                ErrorMessageChars) == 0)
        {
            return false;
        }

        // A successful call with no records returns true with an empty list.
        if (nativeCount <= 0)
        {
            entries = Array.Empty<LogViewerService.LogEntry>();
            return true;
        }

        var list = new List<LogViewerService.LogEntry>(nativeCount);
        for (var i = 0; i < nativeCount; i++)
        {
            list.Add(MapEntry(buffer[i]));
        }

        entries = list;
        return true;
    }

    private static LogViewerService.LogEntry MapEntry(NativeEventLogEntry native)
    {
        // A zero timestamp is replaced by the current UTC time; any other value is read as Unix
        // milliseconds.
        var ts = native.TimestampUtcMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(native.TimestampUtcMs).UtcDateTime
            : DateTime.UtcNow;
        var message = native.Message ?? string.Empty;
        // Blank message fallback: an event id above zero gives the formatted
        // Logs.Windows.EventIdOnly text (for example for id 7036), otherwise a dash is used.
        if (string.IsNullOrWhiteSpace(message) && native.EventId > 0)
        {
            message = Loc.Format("Logs.Windows.EventIdOnly", native.EventId);
        }
        else if (string.IsNullOrWhiteSpace(message))
        {
            message = "—";
        }

        // A blank level defaults to INFO, a blank source falls back to the log name, and an event
        // id of zero or less becomes null.
        return new LogViewerService.LogEntry
        {
            TimestampUtc = ts,
            Level = string.IsNullOrWhiteSpace(native.Level) ? "INFO" : native.Level,
            Product = "Windows",
            Source = string.IsNullOrWhiteSpace(native.Source) ? native.LogName ?? string.Empty : native.Source,
            Message = message.Trim(),
            FileName = native.LogName ?? string.Empty,
            EventId = native.EventId > 0 ? native.EventId : null
        };
    }

    /// <summary>
    /// Must match the native record: a 64-bit timestamp, four inline UTF-16 string fields sized by
    /// SizeConst, and an int event id, with 8-byte packing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    private struct NativeEventLogEntry
    {
        public long TimestampUtcMs;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Level;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Source;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
        public string Message;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string LogName;
        public int EventId;
    }
}
