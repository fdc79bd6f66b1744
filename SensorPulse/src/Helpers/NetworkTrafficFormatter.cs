using System.Globalization;

namespace SensorPulse.Helpers
{
    /// <summary>Byte totals and link rates of the network test and the task manager, in the current culture.</summary>
    internal static class NetworkTrafficFormatter
    {
        private static readonly string[] ByteUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Binary units with one optional decimal: 1,572,864 gives "1.5 MB", 0 gives "0 B".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            double value = bytes < 0 ? 0 : bytes;
            int unit = 0;
            while (value >= 1024d && unit < ByteUnits.Length - 1)
            {
                value /= 1024d;
                unit++;
            }

            return string.Format(CultureInfo.CurrentCulture, "{0:0.#} {1}", value, ByteUnits[unit]);
        }

        /// <summary>"85.3 Mbit/s" below 1000 Mbit/s, "1.25 Gbit/s" from there on.</summary>
        public static string FormatMegabitsPerSecond(double megabitsPerSecond)
        {
            return megabitsPerSecond >= 1000d
                ? string.Format(CultureInfo.CurrentCulture, "{0:0.##} Gbit/s", megabitsPerSecond / 1000d)
                : string.Format(CultureInfo.CurrentCulture, "{0:0.#} Mbit/s", megabitsPerSecond);
        }
    }
}
