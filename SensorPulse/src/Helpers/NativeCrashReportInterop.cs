/*
 * Builds crash-report text through native exports. A draft is copied into a fixed-size Unicode
 * struct and handed to the DLL, and the characters written back into a managed char buffer become
 * either UTF-8 JSON bytes or a details string; a separate export reads the tail of a log file.
 * Each Try method returns false when the library is unavailable, an entry point is missing, the
 * native call returns 0, or the reported length does not fit the buffer, so the caller can use its
 * managed path. ToNativeFields builds the struct for both struct-based calls, so every string fits
 * its inline field.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

/// <summary>
/// Bridges crash-report assembly to SensorPulse.Native.dll.
/// Returns false when the DLL or symbols are unavailable so callers can fall back to managed helpers.
/// </summary>
internal static class NativeCrashReportInterop
{
    /// <summary>
    /// Upper bound on the tail buffer; TryReadLogTail sizes its array as the smaller of this and
    /// the requested count, plus one character.
    /// </summary>
    private const int MaxLogTailChars = 8000;
    /// <summary>
    /// JSON buffer capacity in characters (65,536); a reported length equal to or above it is
    /// treated as failure and nothing is read back.
    /// </summary>
    private const int MaxJsonChars = 64 * 1024;
    private const int MaxDetailsChars = 64 * 1024;

    /// <summary>
    /// Sequential Unicode layout in which each string is marshalled as an inline fixed-length
    /// character array. ByValTStr keeps at most SizeConst - 1 characters plus a terminating null,
    /// which is why ToNativeFields cuts each value to one less than its SizeConst.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct NativeCrashReportFields
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2000)]
        public string Message;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ExceptionType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12000)]
        public string StackTrace;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AppVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string OsVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string LicenseState;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2000)]
        public string UserComment;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8000)]
        public string LogTail;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Source;
    }

    [DllImport(NativeToolsInterop.NativeDllName, EntryPoint = "SmNativeReadFileTail",
        CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeReadFileTail(string path, int maxChars, [Out] char[] outBuffer, int bufferChars, out int outLength);

    [DllImport(NativeToolsInterop.NativeDllName, EntryPoint = "SmNativeBuildCrashReportJson",
        CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeBuildCrashReportJson(
        ref NativeCrashReportFields fields,
        [Out] char[] outJson,
        int jsonBufferChars,
        out int outJsonLength);

    [DllImport(NativeToolsInterop.NativeDllName, EntryPoint = "SmNativeFormatCrashReportDetails",
        CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeFormatCrashReportDetails(
        ref NativeCrashReportFields fields,
        string? logFilePath,
        [Out] char[] outBuffer,
        int bufferChars,
        out int outLength);

    public static bool IsAvailable => NativeToolsInterop.IsAvailable;

    public static bool TryReadLogTail(string? path, int maxChars, out string tail)
    {
        tail = string.Empty;
        if (!IsAvailable || string.IsNullOrWhiteSpace(path) || maxChars <= 0)
        {
            return false;
        }

        // Example: maxChars 20000 gives an 8001-char buffer, while maxChars itself is still passed
        // to the native call unchanged.
        var buffer = new char[Math.Min(maxChars, MaxLogTailChars) + 1];
        try
        {
            if (SmNativeReadFileTail(path, maxChars, buffer, buffer.Length, out var outLength) == 0)
            {
                return false;
            }

            // A zero or negative length still counts as success and yields an empty tail.
            tail = outLength > 0 ? new string(buffer, 0, outLength) : string.Empty;
            return true;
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

    public static bool TrySerializePayload(ExceptionReportDraft draft, out byte[]? jsonUtf8)
    {
        jsonUtf8 = null;
        if (!IsAvailable || draft == null)
        {
            return false;
        }

        var fields = ToNativeFields(draft);
        var buffer = new char[MaxJsonChars];

        try
        {
            // Rejects a zero return code, an empty result, or a length that fills the whole
            // buffer, because the copy below treats outLength as the count of valid characters.
            if (SmNativeBuildCrashReportJson(ref fields, buffer, buffer.Length, out var outLength) == 0
                || outLength <= 0
                || outLength >= buffer.Length)
            {
                return false;
            }

            var text = new string(buffer, 0, outLength);
            // The native side writes UTF-16 characters; they are re-encoded to UTF-8 bytes for the
            // payload.
            jsonUtf8 = Encoding.UTF8.GetBytes(text);
            return jsonUtf8.Length > 0;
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

    public static bool TryFormatDetails(ExceptionReportDraft draft, string? logFilePath, out string? details)
    {
        details = null;
        if (!IsAvailable || draft == null)
        {
            return false;
        }

        var fields = ToNativeFields(draft);
        var buffer = new char[MaxDetailsChars];

        try
        {
            // logFilePath may be null and is passed through as given; the same three failure
            // checks as the JSON path apply.
            if (SmNativeFormatCrashReportDetails(ref fields, logFilePath, buffer, buffer.Length, out var outLength) == 0
                || outLength <= 0
                || outLength >= buffer.Length)
            {
                return false;
            }

            details = new string(buffer, 0, outLength);
            return true;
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

    private static NativeCrashReportFields ToNativeFields(ExceptionReportDraft draft)
    {
        // Example: a 2500-character message keeps its first 1999 characters, filling the 2000-char
        // field together with its terminator.
        return new NativeCrashReportFields
        {
            Message = Truncate(draft.Message, 1999),
            ExceptionType = Truncate(draft.ExceptionType, 255),
            StackTrace = Truncate(draft.StackTrace, 11999),
            AppVersion = Truncate(draft.AppVersion, 31),
            OsVersion = Truncate(draft.OsVersion, 127),
            LicenseState = Truncate(draft.LicenseState, 31),
            UserComment = Truncate(draft.UserComment, 1999),
            LogTail = Truncate(draft.LogTail, 7999),
            Source = Truncate(draft.Source, 63)
        };
    }

    private static string Truncate(string? value, int maxLength)
    {
        // Null and empty both become an empty string, so no struct field is null when marshalled.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }
}
