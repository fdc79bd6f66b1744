/*
 * Captures WPF windows, screen regions and visuals into GDI+ bitmaps and writes them to disk.
 * Window capture renders through PrintWindow after flushing layout and applying theme helpers;
 * region capture copies straight from the screen; visual capture renders off-screen and can
 * composite onto a solid backdrop. The Capture* methods that take a path pass the bitmap to
 * SaveNormalized, which fits it to a fixed canvas (1920x1080 by default), lets
 * ScreenshotPrivacyHelper shade preset areas chosen by file name, and always writes PNG.
 * SaveBitmapToFile instead writes the bitmap as given, choosing JPEG or PNG by extension.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;

namespace SensorPulse.Helpers;

public static class WindowScreenshotHelper
{
    /// <summary>
    /// Captures the window and saves it normalized; the intermediate bitmap is disposed after
    /// saving.
    /// </summary>
    public static void CaptureWindow(Window window, string path)
    {
        using var bitmap = CaptureWindowBitmap(window);
        SaveNormalized(bitmap, path);
    }

    /// <summary>
    /// Returns a bitmap the caller must dispose; sized from the window rectangle in device pixels.
    /// </summary>
    public static Bitmap CaptureWindowBitmap(Window window)
    {
        if (window == null)
            throw new ArgumentNullException(nameof(window));

        // The first call runs layout at render priority; the empty second call returns only after
        // queued render-priority work has been processed, so pending drawing is flushed before
        // capture.
        window.Dispatcher.Invoke(() => window.UpdateLayout(), DispatcherPriority.Render);
        window.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));

        // Theme helpers run before the handle is read so the captured frame shows their styling.
        WindowThemeHelper.Apply(window);
        ScrollBarThemeHelper.PrepareWindow(window);

        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
            throw new InvalidOperationException("Window handle is not available.");

        GetWindowRect(hwnd, out var rect);
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        if (width <= 0 || height <= 0)
            throw new InvalidOperationException("Window has invalid bounds.");

        // 32-bit ARGB keeps any transparency PrintWindow writes.
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var gfx = Graphics.FromImage(bitmap))
        {
            var hdc = gfx.GetHdc();
            try
            {
                // PwRenderFullContent (2) asks PrintWindow to include content rendered by
                // composition, which a plain PrintWindow can omit; on failure the bitmap is
                // disposed before throwing so nothing leaks.
                if (!PrintWindow(hwnd, hdc, PwRenderFullContent))
                {
                    bitmap.Dispose();
                    throw new InvalidOperationException(
                        $"PrintWindow failed for {window.GetType().Name}");
                }
            }
            finally
            {
                gfx.ReleaseHdc(hdc);
            }
        }

        return bitmap;
    }

    /// <summary>
    /// Rounds the device-pixel rectangle to whole pixels; e.g. a width of 799.6 becomes 800.
    /// Returns a bitmap the caller owns.
    /// </summary>
    public static Bitmap CaptureScreenRegionBitmap(Rect deviceRect)
    {
        var left = (int)Math.Round(deviceRect.X);
        var top = (int)Math.Round(deviceRect.Y);
        var width = (int)Math.Round(deviceRect.Width);
        var height = (int)Math.Round(deviceRect.Height);

        if (width <= 0 || height <= 0)
            throw new InvalidOperationException("Capture region has invalid bounds.");

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var gfx = Graphics.FromImage(bitmap))
        {
            gfx.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height), CopyPixelOperation.SourceCopy);
        }

        return bitmap;
    }

    /// <summary>
    /// Writes the bitmap as given, without the canvas normalization or privacy shading used by the
    /// Capture* methods; creates the target folder first.
    /// </summary>
    public static void SaveBitmapToFile(Bitmap bitmap, string path)
    {
        if (bitmap == null)
            throw new ArgumentNullException(nameof(bitmap));
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path is required.", nameof(path));

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // .jpg, .jpeg and .jpe go through the JPEG encoder at quality 92; every other extension,
        // including none, is written as PNG.
        if (IsJpegExtension(Path.GetExtension(path)))
        {
            var jpegCodec = ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (jpegCodec == null)
                throw new InvalidOperationException("JPEG encoder is not available.");

            using var encoderParams = new EncoderParameters(1);
            using var quality = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
            encoderParams.Param[0] = quality;
            bitmap.Save(path, jpegCodec, encoderParams);
            return;
        }

        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Case-insensitive and tolerant of surrounding whitespace; null or blank means not JPEG.
    /// </summary>
    private static bool IsJpegExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return false;

        var ext = extension.Trim().ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".jpe";
    }

    /// <summary>
    /// Same bounds rules as CaptureScreenRegionBitmap, but the result is normalized and saved
    /// instead of returned.
    /// </summary>
    public static void CaptureScreenRegion(Rect deviceRect, string path)
    {
        var left = (int)Math.Round(deviceRect.X);
        var top = (int)Math.Round(deviceRect.Y);
        var width = (int)Math.Round(deviceRect.Width);
        var height = (int)Math.Round(deviceRect.Height);

        if (width <= 0 || height <= 0)
            throw new InvalidOperationException("Capture region has invalid bounds.");

        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var gfx = Graphics.FromImage(bitmap);
        gfx.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height), CopyPixelOperation.SourceCopy);
        SaveNormalized(bitmap, path);
    }

    /// <summary>
    /// sourceWidth/sourceHeight set the off-screen render size; canvasWidth/canvasHeight set the
    /// saved image size, defaulting to 1920x1080.
    /// </summary>
    public static void CaptureVisual(Visual visual, int sourceWidth, int sourceHeight, string path,
        System.Windows.Media.Brush? backdrop = null, int canvasWidth = TargetWidth, int canvasHeight = TargetHeight)
    {
        if (visual == null)
            throw new ArgumentNullException(nameof(visual));

        // Rendered at 96 DPI, so one WPF unit maps to one pixel of the source size.
        var bitmap = new RenderTargetBitmap(sourceWidth, sourceHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);

        using var rendered = BitmapFromSource(bitmap);
        // Without a backdrop the render is copied as 32-bit ARGB so transparency survives; with
        // one it is composited onto a solid fill.
        using var canvas = backdrop == null
            ? rendered.Clone(new System.Drawing.Rectangle(0, 0, rendered.Width, rendered.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb)
            : CreateBackedBitmap(rendered, backdrop, sourceWidth, sourceHeight);

        SaveNormalized(canvas, path, canvasWidth, canvasHeight);
    }

    /// <summary>
    /// Returns the window rectangle in device pixels, optionally taller by extraHeightDip converted
    /// to pixels.
    /// </summary>
    public static Rect GetDeviceBounds(Window window, double extraHeightDip = 0)
    {
        var hwnd = new WindowInteropHelper(window).Handle;

        GetWindowRect(hwnd, out var rect);
        // DPI scale of the window; e.g. 144 DPI gives 1.5, so 40 DIP of extra height adds 60
        // pixels. Without a handle the scale is 1.0.
        var scale = hwnd != IntPtr.Zero ? GetDpiForWindow(hwnd) / 96.0 : 1.0;
        var extraHeight = (int)Math.Round(extraHeightDip * scale);

        return new Rect(
            rect.Left,
            rect.Top,
            rect.Right - rect.Left,
            rect.Bottom - rect.Top + extraHeight);
    }

    /// <summary>
    /// Paints the backdrop colour and centres the foreground; e.g. a 1600-wide render on a 1920
    /// canvas is drawn at x = 160.
    /// </summary>
    private static Bitmap CreateBackedBitmap(Bitmap foreground, System.Windows.Media.Brush backdrop, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var gfx = Graphics.FromImage(bitmap);
        gfx.Clear(MediaBrushToColor(backdrop));

        // Math.Max keeps the offset at zero when the foreground is larger, so it is drawn from the
        // top-left corner and its overflow is cut off at the right and bottom.
        var offsetX = Math.Max(0, (width - foreground.Width) / 2);
        var offsetY = Math.Max(0, (height - foreground.Height) / 2);
        gfx.DrawImage(foreground, offsetX, offsetY);
        return bitmap;
    }

    /// <summary>
    /// Creates the folder, fits and pads to the target size, applies privacy shading, then saves as
    /// PNG whatever the extension.
    /// </summary>
    private static void SaveNormalized(Bitmap source, string path, int targetWidth = TargetWidth, int targetHeight = TargetHeight)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        using var normalized = ScreenshotCanvasHelper.FitAndPad(source, targetWidth, targetHeight);
        ScreenshotPrivacyHelper.ApplyIfNeeded(normalized, path);
        normalized.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Converts a WPF bitmap to a GDI+ Bitmap by encoding it to PNG in memory and decoding that
    /// stream.
    /// </summary>
    private static Bitmap BitmapFromSource(BitmapSource source)
    {
        using var stream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(stream);
        stream.Position = 0;
        return new Bitmap(stream);
    }

    /// <summary>
    /// Only solid brushes carry a single colour; any other brush falls back to a fixed opaque
    /// colour.
    /// </summary>
    private static System.Drawing.Color MediaBrushToColor(System.Windows.Media.Brush brush)
    {
        if (brush is not SolidColorBrush solid)
            return System.Drawing.Color.FromArgb(255, 15, 17, 23);

        return System.Drawing.Color.FromArgb(solid.Color.A, solid.Color.R, solid.Color.G, solid.Color.B);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Default canvas size for normalized saves.
    /// </summary>
    public const int TargetWidth = 1920;
    public const int TargetHeight = 1080;
    private const int PwRenderFullContent = 2;

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, int nFlags);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}

/// <summary>
/// Darkens fixed areas of screenshots whose file names are in a known list, unless
/// ScreenshotMode.IsActive is set.
/// </summary>
internal static class ScreenshotPrivacyHelper
{
    public static void ApplyIfNeeded(Bitmap bitmap, string outputPath)
    {
        if (bitmap == null || string.IsNullOrWhiteSpace(outputPath))
            return;
        if (ScreenshotMode.IsActive)
            return;

        var fileName = Path.GetFileName(outputPath);
        if (string.IsNullOrEmpty(fileName))
            return;

        // Matched on the lower-cased file name only, so any folder works; unlisted names are left
        // unchanged.
        switch (fileName.ToLowerInvariant())
        {
            case "screenshot-task-manager.png":
                Shade(bitmap, 0.18, 0.52, 0.58, 0.90);
                break;
            case "screenshot-programs.png":
                Shade(bitmap, 0.28, 0.12, 0.97, 0.88);
                break;
            case "screenshot-exception-report.png":
                Shade(bitmap, 0.05, 0.38, 0.94, 0.82);
                break;
            case "screenshot-compression.png":
            case "screenshot-tools-compression.png":
                Shade(bitmap, 0.22, 0.22, 0.97, 0.92);
                break;
            case "screenshot-settings.png":
                Shade(bitmap, 0.34, 0.18, 0.92, 0.55);
                break;
            case "screenshot-snmp-monitor.png":
                Shade(bitmap, 0.24, 0.20, 0.78, 0.72);
                break;
        }
    }

    /// <summary>
    /// Coordinates are fractions of the bitmap size, so the same region scales with resolution;
    /// e.g. 0.18 of 1920 rounds to 346.
    /// </summary>
    private static void Shade(Bitmap bitmap, double x1, double y1, double x2, double y2)
    {
        // Left and top are clamped inside the image and right and bottom to at least one past
        // them, so the shaded box is always at least 1x1 pixel.
        var left = Clamp((int)Math.Round(bitmap.Width * x1), 0, bitmap.Width - 1);
        var top = Clamp((int)Math.Round(bitmap.Height * y1), 0, bitmap.Height - 1);
        var right = Clamp((int)Math.Round(bitmap.Width * x2), left + 1, bitmap.Width);
        var bottom = Clamp((int)Math.Round(bitmap.Height * y2), top + 1, bitmap.Height);
        var width = right - left;
        var height = bottom - top;

        using var gfx = Graphics.FromImage(bitmap);
        gfx.SmoothingMode = SmoothingMode.None;
        // A mostly opaque fill hides the region; the 1-pixel outline is inset by one so it stays
        // inside the filled area.
        using var brush = new SolidBrush(Color.FromArgb(210, 24, 28, 36));
        gfx.FillRectangle(brush, left, top, width, height);
        using var pen = new Pen(Color.FromArgb(80, 90, 110), 1);
        gfx.DrawRectangle(pen, left, top, width - 1, height - 1);
    }

    /// <summary>
    /// Inclusive bounds: returns min when value is below it and max when above it.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
}
