/*
 * Decides how a reading's title and temperature text appear on tiles and grid cells.
 * BuildTileTitle keeps most names as they are, but for CPU temperature rows it wraps the name in a
 * resource template unless the name already names a temperature. ApplyDisplayFields writes the
 * name, title, unit and formatted value onto a SensorReading, handing unit choice and value
 * formatting to SensorUnitHelper. SensorUnitHelper in turn calls back into IsTemperature,
 * NormalizeTemperatureUnit and FormatTemperatureValue for temperature rows, so the two classes
 * depend on each other.
 */
using System;
using System.Globalization;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Presentation rules for reading tiles and grid cells (temperature formatting, row metrics).
    /// </summary>
    internal static class SensorDisplayHelper
    {
        public static bool IsTemperature(string sensorType) =>
            string.Equals(sensorType, "Temperature", StringComparison.OrdinalIgnoreCase);

        public static bool IsCpuHardware(string hardwareType) =>
            string.Equals(hardwareType, "Cpu", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For CPU temperature rows whose name does not mention temperature,
        /// builds a tile title that does.
        /// </summary>
        public static string BuildTileTitle(string sensorType, string hardwareType, string name)
        {
            // Only rows that are both a Temperature type and Cpu hardware (case-insensitive) get a
            // new title; every other row keeps its raw name, with null becoming empty.
            if (!IsTemperature(sensorType) || !IsCpuHardware(hardwareType))
            {
                return name ?? string.Empty;
            }

            // Whitespace-only names collapse to empty, so they reach the TemperatureOnly title
            // instead of being wrapped.
            var normalizedName = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
            // Example: "Core Max Temperature" is returned trimmed and unchanged, while "CPU
            // Package" goes on to the Temperature template.
            if (TitleAlreadyRefersToTemperature(normalizedName))
            {
                return normalizedName;
            }

            if (string.IsNullOrEmpty(normalizedName))
            {
                return Loc.Get("Main.Sensors.TileTitle.TemperatureOnly");
            }

            return Loc.Format("Main.Sensors.TileTitle.Temperature", normalizedName);
        }

        /// <summary>
        /// Formats a temperature tile value using the localized format resource.
        /// </summary>
        public static string FormatTemperatureValue(double value, string format = "0.#")
        {
            // With no native unit, SensorUnitHelper matches none of its scaling rules for a
            // Temperature type, so the stored value passes through unchanged.
            var display = ToDisplayValue("Temperature", value);
            // The number is formatted with the current culture and then placed into the resource's
            // format string, so the resource decides where the unit and any text go.
            return string.Format(CultureInfo.CurrentCulture, Loc.Get("Main.Sensors.Format.Temperature"), display.ToString(format));
        }

        /// <summary>
        /// Examples: null or "  " becomes "°C"; " °F " becomes "°F" because any degree sign is
        /// kept; "degC" becomes "°C"; "K" is returned trimmed.
        /// </summary>
        public static string NormalizeTemperatureUnit(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit))
            {
                return "°C";
            }

            var normalized = unit.Trim();
            if (normalized.IndexOf('°') >= 0)
            {
                return normalized;
            }

            if (normalized.Equals("C", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Celsius", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("degC", StringComparison.OrdinalIgnoreCase))
            {
                return "°C";
            }

            return normalized;
        }

        public static double ToDisplayValue(string sensorType, double storedValue) =>
            SensorUnitHelper.ToDisplayValue(sensorType, null, storedValue);

        public static double ToDisplayValue(string sensorType, string nativeUnit, double storedValue) =>
            SensorUnitHelper.ToDisplayValue(sensorType, nativeUnit, storedValue);

        /// <summary>
        /// Builds tile title, display unit and display value in one step so the three never
        /// drift apart.
        /// </summary>
        public static void ApplyDisplayFields(
            SensorReading reading,
            string sensorName,
            string hardwareType,
            string sensorType,
            string nativeUnit,
            double value)
        {
            if (reading is null)
            {
                return;
            }

            reading.SensorName = sensorName ?? string.Empty;
            reading.TileTitle = BuildTileTitle(sensorType, hardwareType, sensorName);
            // This overload passes NaN as the value, so value-scaled types get the unit their
            // scalers return for NaN. DisplayValue below is formatted with a unit chosen from the
            // actual value.
            reading.Unit = SensorUnitHelper.GetDisplayUnit(sensorType, nativeUnit);
            reading.DisplayValue = SensorUnitHelper.Format(sensorType, nativeUnit, value);
        }

        /// <summary>
        /// Matching is case-insensitive and on substrings. For example, "GPU Temperatura" matches,
        /// and so does any name containing "temperatur".
        /// </summary>
        private static bool TitleAlreadyRefersToTemperature(string name) =>
            name.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("temperatur", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("temperatura", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
