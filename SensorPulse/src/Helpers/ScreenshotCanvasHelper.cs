using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SensorPulse.Helpers
{
    /// <summary>Fits a capture into a fixed canvas (e.g. 1920×1080) for the website screenshots.</summary>
    public static class ScreenshotCanvasHelper
    {
        private static readonly Color PadColor = Color.FromArgb(0x0F, 0x11, 0x17);

        /// <summary>
        /// Scales the source to fit, keeping its aspect ratio, centred on a dark canvas of exactly
        /// the target size. The caller disposes the result.
        /// </summary>
        public static Bitmap FitAndPad(Bitmap source, int targetWidth, int targetHeight)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            var scale = Math.Min((double)targetWidth / source.Width, (double)targetHeight / source.Height);
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));
            var canvas = new Bitmap(targetWidth, targetHeight);
            using (var graphics = Graphics.FromImage(canvas))
            {
                graphics.Clear(PadColor);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, (targetWidth - width) / 2, (targetHeight - height) / 2, width, height);
            }

            return canvas;
        }
    }
}
