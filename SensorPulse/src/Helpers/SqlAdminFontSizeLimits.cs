using System;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Zoom range shared by the SQL Admin editor, results grid, message boxes and automation tab:
    /// 12 to 28 pt, 13 pt by default (Ctrl+0).
    /// </summary>
    internal static class SqlAdminFontSizeLimits
    {
        public const double Minimum = 12;
        public const double Maximum = 28;
        public const double Default = 13;

        public static double Clamp(double size)
        {
            if (double.IsNaN(size))
                return Default;

            return Math.Max(Minimum, Math.Min(Maximum, size));
        }

        /// <summary>One point per step up to 18 pt, two points above.</summary>
        public static double GetStep(double current) => current < 18 ? 1 : 2;
    }
}
