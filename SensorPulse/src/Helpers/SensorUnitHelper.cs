/*
 * Turns stored sensor readings into a display value, a display unit and formatted text. Predicates
 * choose one scaling rule in a fixed order: throughput, byte units, bit rates, frequencies,
 * milliwatts, then TimeSpan seconds. GetDisplayUnit and ToDisplayValue test them in that same
 * order, so value and unit come from the same rule; GetDisplayUnit also normalizes temperature
 * units. Format joins the precision from GetDisplayFormat with the value and unit, and sends
 * temperature rows to SensorDisplayHelper. Each scaler returns a value with its matching unit, and
 * bad or non-positive input gives zero with a fallback unit.
 */
using System;
using System.Globalization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Central rules for converting and formatting sensor units for display.
    /// </summary>
    public static class SensorUnitHelper
    {
        /// <summary>
        /// Default display unit for throughput readings.
        /// </summary>
        public const string ThroughputDisplayUnit = "MB/s";

        /// <summary>
        /// Binary multiples, used for throughput and byte sizes; bit rates and frequencies scale in
        /// powers of 1000 instead.
        /// </summary>
        private const double OneKib = 1024d;
        private const double OneMib = 1024d * 1024d;
        private const double OneGib = 1024d * 1024d * 1024d;
        private const double OneTib = 1024d * 1024d * 1024d * 1024d;

        public static bool IsThroughput(string sensorType) =>
            string.Equals(sensorType, "Throughput", StringComparison.OrdinalIgnoreCase);

        public static bool IsData(string sensorType) =>
            string.Equals(sensorType, "Data", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(sensorType, "SmallData", StringComparison.OrdinalIgnoreCase);

        public static bool IsByteUnit(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit))
            {
                return false;
            }

            var normalized = unit.Trim();
            return normalized.Equals("Bytes", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("Byte", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("B", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the same predicates as the conversions below; temperature is not included because
        /// its values are never scaled.
        /// </summary>
        public static bool NeedsDisplayConversion(string sensorType, string nativeUnit) =>
            IsThroughput(sensorType) ||
            ShouldScaleFromBytes(sensorType, nativeUnit) ||
            IsBitRateUnit(nativeUnit) ||
            IsFrequencyUnit(sensorType, nativeUnit) ||
            IsMilliwattUnit(nativeUnit) ||
            ShouldScaleTimeSpan(sensorType, nativeUnit);

        /// <summary>
        /// Passing NaN makes the scalers return their fallback units: "MB/s" for throughput, "B"
        /// for bytes, "Mbit/s" for bit rates, and the native unit, or "Hz" or "s", for frequency
        /// and time spans.
        /// </summary>
        public static string GetDisplayUnit(string sensorType, string nativeUnit) =>
            GetDisplayUnit(sensorType, nativeUnit, double.NaN);

        public static string GetDisplayUnit(string sensorType, string nativeUnit, double storedValue)
        {
            // Type checks win over unit checks: a Throughput row whose unit is "B" is scaled as
            // throughput, not as bytes.
            if (IsThroughput(sensorType))
            {
                return ScaleThroughput(storedValue).Unit;
            }

            if (ShouldScaleFromBytes(sensorType, nativeUnit))
            {
                return ScaleBytes(storedValue).Unit;
            }

            if (IsBitRateUnit(nativeUnit))
            {
                return ScaleBitsPerSecond(storedValue).Unit;
            }

            if (IsFrequencyUnit(sensorType, nativeUnit))
            {
                return ScaleFrequency(storedValue, nativeUnit).Unit;
            }

            if (IsMilliwattUnit(nativeUnit))
            {
                return "W";
            }

            if (ShouldScaleTimeSpan(sensorType, nativeUnit))
            {
                return ScaleTimeSpan(storedValue, nativeUnit).Unit;
            }

            if (SensorDisplayHelper.IsTemperature(sensorType))
            {
                return SensorDisplayHelper.NormalizeTemperatureUnit(nativeUnit);
            }

            // Units with no rule are shown as given, and null becomes empty.
            return nativeUnit ?? string.Empty;
        }

        public static double ToDisplayValue(string sensorType, double storedValue) =>
            ToDisplayValue(sensorType, null, storedValue);

        public static double ToDisplayValue(string sensorType, string nativeUnit, double storedValue)
        {
            if (IsThroughput(sensorType))
            {
                return ScaleThroughput(storedValue).Value;
            }

            if (ShouldScaleFromBytes(sensorType, nativeUnit))
            {
                return ScaleBytes(storedValue).Value;
            }

            if (IsBitRateUnit(nativeUnit))
            {
                return ScaleBitsPerSecond(storedValue).Value;
            }

            if (IsFrequencyUnit(sensorType, nativeUnit))
            {
                return ScaleFrequency(storedValue, nativeUnit).Value;
            }

            if (IsMilliwattUnit(nativeUnit))
            {
                return storedValue / 1000d;
            }

            if (ShouldScaleTimeSpan(sensorType, nativeUnit))
            {
                return ScaleTimeSpan(storedValue, nativeUnit).Value;
            }

            return storedValue;
        }

        /// <summary>
        /// Precision follows the size of the converted value: 100 or more gives "0", 10 or more
        /// gives "0.#", and smaller values get "0.##". Temperatures never go past one decimal.
        /// </summary>
        public static string GetDisplayFormat(string sensorType, string nativeUnit, double storedValue)
        {
            if (SensorDisplayHelper.IsTemperature(sensorType))
            {
                return Math.Abs(ToDisplayValue(sensorType, nativeUnit, storedValue)) >= 100 ? "0" : "0.#";
            }

            var displayAbs = Math.Abs(ToDisplayValue(sensorType, nativeUnit, storedValue));
            if (displayAbs >= 100)
            {
                return "0";
            }

            return displayAbs >= 10 ? "0.#" : "0.##";
        }

        /// <summary>
        /// Formats a stored reading for display (value + unit, or temperature).
        /// </summary>
        public static string Format(string sensorType, string nativeUnit, double storedValue, string format = null)
        {
            if (SensorDisplayHelper.IsTemperature(sensorType))
            {
                // Only the precision looks at nativeUnit here; FormatTemperatureValue converts the
                // value without a native unit.
                var f = format ?? GetDisplayFormat(sensorType, nativeUnit, storedValue);
                return SensorDisplayHelper.FormatTemperatureValue(storedValue, f);
            }

            var fmt = format ?? GetDisplayFormat(sensorType, nativeUnit, storedValue);
            var display = ToDisplayValue(sensorType, nativeUnit, storedValue);
            var unit = GetDisplayUnit(sensorType, nativeUnit, storedValue);
            // The format string is built as "{0:fmt} {1}", and Trim drops the trailing space when
            // the unit is empty. Example: 3,670,016 bytes gives 3.5 and "MB", so the text is "3.5
            // MB".
            return string.Format(CultureInfo.CurrentCulture, "{0:" + fmt + "} {1}", display, unit).Trim();
        }

        /// <summary>
        /// Any byte unit starts scaling, whatever the sensor type.
        /// </summary>
        private static bool ShouldScaleFromBytes(string sensorType, string nativeUnit) =>
            IsByteUnit(nativeUnit) ||
            (IsData(sensorType) && IsByteUnit(nativeUnit));

        private static bool IsBitRateUnit(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit))
            {
                return false;
            }

            var normalized = unit.Trim();
            return normalized.Equals("b/s", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("bit/s", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("bps", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("bits/s", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFrequencyUnit(string sensorType, string nativeUnit)
        {
            if (string.IsNullOrWhiteSpace(nativeUnit))
            {
                return false;
            }

            var normalized = nativeUnit.Trim();
            if (normalized.Equals("Hz", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("kHz", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("MHz", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("GHz", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A Clock or Frequency row with any non-empty unit is scaled as frequency. An unknown
            // unit is read as Hz, so a Clock value of 3500 with unit "X" shows as 3.5 kHz.
            return string.Equals(sensorType, "Clock", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(sensorType, "Frequency", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMilliwattUnit(string unit) =>
            !string.IsNullOrWhiteSpace(unit) && unit.Trim().Equals("mW", StringComparison.OrdinalIgnoreCase);

        private static bool ShouldScaleTimeSpan(string sensorType, string nativeUnit)
        {
            if (!string.Equals(sensorType, "TimeSpan", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(nativeUnit) &&
                   nativeUnit.Trim().Equals("s", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// There is no KB/s step: values from 1 KiB/s up to 1 GiB/s show in MB/s. Example: 524,288
        /// B/s becomes 0.5 MB/s.
        /// </summary>
        private static (double Value, string Unit) ScaleThroughput(double bytesPerSecond)
        {
            if (bytesPerSecond <= 0 || double.IsNaN(bytesPerSecond) || double.IsInfinity(bytesPerSecond))
            {
                return (0, ThroughputDisplayUnit);
            }

            if (bytesPerSecond < OneKib)
            {
                return (bytesPerSecond, "B/s");
            }

            if (bytesPerSecond >= OneGib)
            {
                return (bytesPerSecond / OneGib, "GB/s");
            }

            return (bytesPerSecond / OneMib, ThroughputDisplayUnit);
        }

        /// <summary>
        /// Picks the largest binary unit that the value reaches. Example: 1536 becomes 1.5 KB.
        /// </summary>
        private static (double Value, string Unit) ScaleBytes(double bytes)
        {
            if (bytes <= 0 || double.IsNaN(bytes) || double.IsInfinity(bytes))
            {
                return (0, "B");
            }

            var value = Math.Abs(bytes);
            if (value >= OneTib)
            {
                return (bytes / OneTib, "TB");
            }

            if (value >= OneGib)
            {
                return (bytes / OneGib, "GB");
            }

            if (value >= OneMib)
            {
                return (bytes / OneMib, "MB");
            }

            if (value >= OneKib)
            {
                return (bytes / OneKib, "KB");
            }

            return (bytes, "B");
        }

        /// <summary>
        /// The thresholds are decimal. Example: 2,500,000 bit/s becomes 2.5 Mbit/s.
        /// </summary>
        private static (double Value, string Unit) ScaleBitsPerSecond(double bitsPerSecond)
        {
            if (bitsPerSecond <= 0 || double.IsNaN(bitsPerSecond) || double.IsInfinity(bitsPerSecond))
            {
                return (0, "Mbit/s");
            }

            const double gib = 1_000_000_000d;
            const double mib = 1_000_000d;
            const double kib = 1_000d;

            if (bitsPerSecond >= gib)
            {
                return (bitsPerSecond / gib, "Gbit/s");
            }

            if (bitsPerSecond >= mib)
            {
                return (bitsPerSecond / mib, "Mbit/s");
            }

            if (bitsPerSecond >= kib)
            {
                return (bitsPerSecond / kib, "Kbit/s");
            }

            return (bitsPerSecond, "bit/s");
        }

        /// <summary>
        /// Converts the input to Hz using the native unit, then rescales to the largest unit
        /// reached. Example: 3600 MHz becomes 3.6e9 Hz and then 3.6 GHz. Zero or negative values
        /// stay in Hz.
        /// </summary>
        private static (double Value, string Unit) ScaleFrequency(double storedValue, string nativeUnit)
        {
            if (double.IsNaN(storedValue) || double.IsInfinity(storedValue))
            {
                return (0, nativeUnit ?? "Hz");
            }

            var normalized = (nativeUnit ?? "Hz").Trim();
            var hz = storedValue;
            if (normalized.Equals("GHz", StringComparison.OrdinalIgnoreCase))
            {
                hz = storedValue * 1_000_000_000d;
            }
            else if (normalized.Equals("MHz", StringComparison.OrdinalIgnoreCase))
            {
                hz = storedValue * 1_000_000d;
            }
            else if (normalized.Equals("kHz", StringComparison.OrdinalIgnoreCase))
            {
                hz = storedValue * 1_000d;
            }

            if (hz >= 1_000_000_000d)
            {
                return (hz / 1_000_000_000d, "GHz");
            }

            if (hz >= 1_000_000d)
            {
                return (hz / 1_000_000d, "MHz");
            }

            if (hz >= 1_000d)
            {
                return (hz / 1_000d, "kHz");
            }

            return (hz, "Hz");
        }

        /// <summary>
        /// Values under one second (but not zero) become milliseconds, and 60 seconds or more
        /// become minutes, with no hour step. Example: 0.25 gives 250 ms, 150 gives 2.5 min, and 0
        /// gives 0 s.
        /// </summary>
        private static (double Value, string Unit) ScaleTimeSpan(double seconds, string nativeUnit)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return (0, nativeUnit ?? "s");
            }

            var abs = Math.Abs(seconds);
            if (abs > 0 && abs < 1)
            {
                return (seconds * 1000d, "ms");
            }

            if (abs >= 60)
            {
                return (seconds / 60d, "min");
            }

            return (seconds, "s");
        }
    }
}
