/*
 * Wraps native editor helpers: binary sniffing, encoding detection, whole-file reading into a
 * 4M-char buffer, and JSON syntax highlighting into fixed span records. Each Try method first sets
 * a fallback out value. It returns false when the library is unavailable, the input is blank, an
 * entry point is missing, or the native call returns 0, and copies native output into managed
 * values only on success. TryDetectEncoding turns the native integer code into an Encoding through
 * MapEncoding.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SensorPulse.Helpers;

/// <summary>
/// Bridges to SensorPulse.Native.dll for editor file I/O and syntax highlighting.
/// All methods are safe no-ops when the DLL is absent; callers must check <see cref="IsAvailable"/>.
/// </summary>
internal static class NativeEditorInterop
{
    // Reuses the NativeToolsInterop DLL name constant (same Native.dll entrypoints).
    private const string DllName = NativeToolsInterop.NativeDllName;

    /// <summary>
    /// Integer encoding codes exchanged with the native side; MapEncoding converts them to .NET
    /// Encoding instances.
    /// </summary>
    public const int EncodingUtf8 = 0;
    public const int EncodingUtf8Bom = 1;
    public const int EncodingUtf16Le = 2;
    public const int EncodingUtf16Be = 3;

    /// <summary>
    /// Syntax mode passed to SmNativeEditorHighlight; TryHighlightJson always sends SyntaxJson.
    /// </summary>
    public const int SyntaxPlain = 0;
    public const int SyntaxJson = 1;

    public const int HighlightText = 0;
    public const int HighlightKeyword = 1;
    public const int HighlightString = 2;
    public const int HighlightComment = 3;
    public const int HighlightNumber = 4;

    /// <summary>
    /// 4,194,304 chars (about 8 MB of UTF-16) are allocated on every read. A file whose text
    /// reaches this length is rejected rather than returned truncated.
    /// </summary>
    private const int MaxReadChars = 4 * 1024 * 1024;
    private const int MaxHighlightSpans = 8192;

    public static bool IsAvailable => NativeToolsInterop.IsAvailable;

    public static bool TryLooksBinary(string path, out bool isBinary)
    {
        // Defaults to true, so a caller that ignores the return value treats the file as binary.
        isBinary = true;
        if (!IsAvailable || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var rc = SmNativeEditorIsBinary(path);
            // Any nonzero native result means binary.
            isBinary = rc != 0;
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

    public static bool TryReadAllText(string path, out string? text)
    {
        text = null;
        if (!IsAvailable || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var buffer = new char[MaxReadChars];
        try
        {
            // The encoding reported by the native reader is discarded; TryDetectEncoding obtains
            // it with a separate call.
            var rc = SmNativeEditorReadTextFile(path, buffer, buffer.Length, out var outLength, out _);
            // An empty file (length 0) passes this check and yields an empty string.
            if (rc == 0 || outLength < 0 || outLength >= buffer.Length)
            {
                return false;
            }

            text = new string(buffer, 0, outLength);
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

    public static bool TryDetectEncoding(string path, out Encoding encoding)
    {
        encoding = Encoding.UTF8;
        if (!IsAvailable || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var rc = SmNativeEditorDetectEncoding(path, out var nativeEncoding);
            if (rc == 0)
            {
                return false;
            }

            encoding = MapEncoding(nativeEncoding);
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

    public static bool TryHighlightJson(string text, out NativeHighlightSpan[] spans)
    {
        spans = Array.Empty<NativeHighlightSpan>();
        if (!IsAvailable || string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Up to 8192 spans are collected, then copied into an array of exactly count elements.
        var buffer = new NativeHighlightSpan[MaxHighlightSpans];
        try
        {
            var rc = SmNativeEditorHighlight(text, SyntaxJson, buffer, buffer.Length, out var count);
            // A zero span count is treated as failure, so the caller receives false with an empty
            // array.
            if (rc == 0 || count <= 0)
            {
                return false;
            }

            spans = new NativeHighlightSpan[count];
            Array.Copy(buffer, spans, count);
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

    private static Encoding MapEncoding(int nativeEncoding)
    {
        // Both UTF-8 codes map to Encoding.UTF8, and any unrecognised code also falls back to
        // UTF-8.
        return nativeEncoding switch
        {
            EncodingUtf8 => Encoding.UTF8,
            EncodingUtf8Bom => Encoding.UTF8,
            EncodingUtf16Le => Encoding.Unicode,
            EncodingUtf16Be => Encoding.BigEndianUnicode,
            _ => Encoding.UTF8
        };
    }

    /// <summary>
    /// A Start, a Length and a Kind code, marshalled as three consecutive ints under the default
    /// sequential struct layout.
    /// </summary>
    internal struct NativeHighlightSpan
    {
        public int Start;
        public int Length;
        public int Kind;
    }

    [DllImport(DllName, EntryPoint = "SmNativeEditorIsBinary", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeEditorIsBinary(string path);

    [DllImport(DllName, EntryPoint = "SmNativeEditorDetectEncoding", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeEditorDetectEncoding(string path, out int outEncoding);

    [DllImport(DllName, EntryPoint = "SmNativeEditorReadTextFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeEditorReadTextFile(
        string path,
        [Out] char[] outBuffer,
        int bufferChars,
        out int outLength,
        out int outEncoding);

    [DllImport(DllName, EntryPoint = "SmNativeEditorHighlight", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeEditorHighlight(
        string text,
        int syntaxMode,
        [Out] NativeHighlightSpan[] spans,
        int maxSpans,
        out int outSpanCount);
}
