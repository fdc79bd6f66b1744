/*
 * Builds the multi-line tooltip text for a sensor tile from a SensorViewModel. Output is a header
 * line, a blank line, fixed lines for sensor, hardware, type, value, severity and monitoring, some
 * optional lines, and the identifier last; every line comes from a resource key. A null sensor
 * yields an empty string.
 */
using System;
using System.Text;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Builds sensor tile tooltips using localized resources and current snapshot fields.
    /// </summary>
    internal static class SensorTooltipHelper
    {
        public static string Build(SensorViewModel sensor)
        {
            if (sensor is null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // The shared flag is read each time a tooltip is built, so text built before the flag
            // changes keeps the old header.
            if (ReadingHistoryAccess.IsAvailable)
            {
                sb.AppendLine(Loc.Get("Main.Sensors.Tile.ToolTip"));
            }
            else
            {
                sb.AppendLine(Loc.Get("Main.Sensors.Tile.ToolTip.NoHistory"));
            }

            sb.AppendLine();
            sb.AppendLine(Loc.Format("Main.Sensors.Tile.ToolTip.Sensor", sensor.TileTitle));
            sb.AppendLine(Loc.Format("Main.Sensors.Tile.ToolTip.Hardware", sensor.HardwareName));
            sb.AppendLine(Loc.Format("Main.Sensors.Tile.ToolTip.Type", sensor.SensorType));
            sb.AppendLine(Loc.Format("Main.Sensors.Tile.ToolTip.Value", sensor.DisplayValue));
            // The min/max line appears only while monitoring is enabled.
            if (sensor.IsMonitoringEnabled)
            {
                sb.AppendLine(Loc.Format("Main.Sensors.Tile.ToolTip.MinMax", sensor.DisplayMin, sensor.DisplayMax, sensor.Unit));
            }
            sb.AppendLine(Loc.Format("Main.Sensors.Tile.ToolTip.Severity", GetSeverityLabel(sensor.Severity)));
            sb.AppendLine(Loc.Format(
                "Main.Sensors.Tile.ToolTip.Monitoring",
                sensor.IsMonitoringEnabled
                    ? Loc.Get("Main.Sensors.Tile.ToolTip.Monitoring.Active")
                    : Loc.Get("Main.Sensors.Tile.ToolTip.Monitoring.Paused")));
            if (sensor.IsInactive)
            {
                sb.AppendLine(Loc.Get("Main.Sensors.Tile.ToolTip.Inactive"));
            }

            if (sensor.IsAlertsMuted)
            {
                sb.AppendLine(Loc.Get("Main.Sensors.Tile.ToolTip.AlertsMuted"));
            }

            if (sensor.IsFavorite)
            {
                sb.AppendLine(Loc.Get("Main.Sensors.Tile.ToolTip.Favorite"));
            }
            // The last line is appended without a newline, and TrimEnd below strips any trailing
            // whitespace left in the text.
            sb.Append(Loc.Format("Main.Sensors.Tile.ToolTip.Identifier", TruncateIdentifier(sensor.Identifier)));

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Enum values other than the three listed get the Unknown label.
        /// </summary>
        private static string GetSeverityLabel(Models.SensorSeverity severity) =>
            severity switch
            {
                Models.SensorSeverity.Critical => Loc.Get("Severity.Critical"),
                Models.SensorSeverity.Warning => Loc.Get("Severity.Warning"),
                Models.SensorSeverity.Normal => Loc.Get("Severity.Normal"),
                _ => Loc.Get("Severity.Unknown")
            };

        /// <summary>
        /// Null or empty gives an em dash; an identifier over 96 characters keeps its first 95 plus
        /// an ellipsis, 96 characters in all. Example: a 120-character identifier becomes 95
        /// characters plus "…".
        /// </summary>
        private static string TruncateIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                return "—";
            }

            return identifier.Length <= 96 ? identifier : identifier.Substring(0, 95) + "…";
        }
    }
}
