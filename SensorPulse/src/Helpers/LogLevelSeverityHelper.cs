using System;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Maps a log level name (the program's own levels and the Windows event log levels) to a
    /// severity; the comparison ignores case and surrounding blanks.
    /// </summary>
    public static class LogLevelSeverityHelper
    {
        public static SensorSeverity Map(string level)
        {
            switch ((level ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "ERROR":
                case "CRITICAL":
                case "FATAL":
                    return SensorSeverity.Critical;
                case "WARN":
                case "WARNING":
                    return SensorSeverity.Warning;
                case "INFO":
                case "INFORMATION":
                    return SensorSeverity.Normal;
                default:
                    return SensorSeverity.Unknown;
            }
        }
    }
}
