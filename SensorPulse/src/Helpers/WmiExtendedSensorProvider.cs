/*
 * Appends sensor rows read through standard WMI classes: ACPI thermal-zone performance counters
 * first, then fans reporting a desired speed, then temperature, voltage and current probes. Every
 * query goes through WmiQueryCache with the thermal TTL. Each value is converted to its unit and
 * range-checked, and each kept row gets an identifier of prefix, kind, row index and sanitised
 * name. Existing rows are never changed or checked for duplicates. Thermal zones are typed
 * "Thermal" and probes "Motherboard", which is what CpuTemperatureSupplement filters and ranks on.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Extra hardware sensors exposed through standard WMI classes (no privileged driver):
    /// - Win32_PerfFormattedData_Counters_ThermalZoneInformation (ACPI thermal zones)
    /// - Win32_Fan (system fans when the BIOS reports DesiredSpeed)
    /// - Win32_Temperature/Voltage/CurrentProbe (rarely populated)
    /// </summary>
    internal static class WmiExtendedSensorProvider
    {
        private const string IdentifierPrefix = "/wmi-ext/";

        public static void Apply(List<SensorSample> samples, DateTime timestamp)
        {
            if (samples == null)
            {
                return;
            }

            AppendThermalZonePerf(samples, timestamp);
            AppendFans(samples, timestamp);
            // The scale turns CurrentReading into tenths of a kelvin for temperature, and into
            // volts or amperes from thousandths for the other two.
            AppendProbes(samples, timestamp, "Win32_TemperatureProbe", "Temperature Probe", "Temperature", "°C", 0.1);
            AppendProbes(samples, timestamp, "Win32_VoltageProbe", "Voltage Probe", "Voltage", "V", 0.001);
            AppendProbes(samples, timestamp, "Win32_CurrentProbe", "Current Probe", "Current", "A", 0.001);
        }

        private static void AppendThermalZonePerf(List<SensorSample> samples, DateTime timestamp)
        {
            var rows = WmiQueryCache.Query(
                null,
                "SELECT Name, HighPrecisionTemperature, Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation",
                WmiQueryCache.ThermalTtl);
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // Unnamed rows fall back to a name built from their index, such as "Zone 2".
                var rawName = row.GetString("Name") ?? ("Zone " + index);

                double celsius = double.NaN;
                // A missing or zero high-precision value falls back to the legacy field; 3031
                // tenths of a kelvin gives 303.1 - 273.15 = 29.95 °C.
                var precise = (long)row.GetUInt64("HighPrecisionTemperature");
                if (precise > 0)
                {
                    // 1/10 Kelvin
                    celsius = precise / 10.0 - 273.15;
                }
                else
                {
                    var legacy = row.GetInt32("Temperature", 0);
                    if (legacy > 0)
                    {
                        // The legacy field is whole kelvins, so 303 becomes 30 °C.
                        celsius = legacy - 273;
                    }
                }

                // Only readings strictly between -40 and 150 °C are kept; rows with neither field
                // positive stay NaN and are skipped.
                if (double.IsNaN(celsius) || celsius <= -40 || celsius >= 150)
                {
                    continue;
                }

                var sanitized = SanitizeName(rawName);
                samples.Add(new SensorSample
                {
                    Info = new SensorInfo
                    {
                        Identifier = IdentifierPrefix + "thermal-perf/" + index + "/" + sanitized,
                        Name = "Thermal Zone " + TrimPerfName(rawName),
                        HardwareName = "ACPI Thermal (Perf)",
                        HardwareType = "Thermal",
                        SensorType = "Temperature",
                        Unit = "°C"
                    },
                    Value = celsius,
                    Timestamp = timestamp
                });
            }
        }

        private static void AppendFans(List<SensorSample> samples, DateTime timestamp)
        {
            var rows = WmiQueryCache.Query(null, "SELECT Name, DesiredSpeed, VariableSpeed, ActiveCooling FROM Win32_Fan", WmiQueryCache.ThermalTtl);
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // The desired speed itself is reported as the RPM value, and rows without a
                // positive one are skipped.
                var desiredSpeed = row.GetInt32("DesiredSpeed", 0);
                if (desiredSpeed <= 0)
                {
                    continue;
                }

                var name = row.GetString("Name") ?? ("Fan " + index);
                samples.Add(new SensorSample
                {
                    Info = new SensorInfo
                    {
                        Identifier = IdentifierPrefix + "fan/" + index + "/" + SanitizeName(name),
                        Name = TrimPerfName(name),
                        HardwareName = "System Fans (WMI)",
                        HardwareType = "Motherboard",
                        SensorType = "Fan",
                        Unit = "RPM"
                    },
                    Value = desiredSpeed,
                    Timestamp = timestamp
                });
            }
        }

        private static void AppendProbes(
            List<SensorSample> samples,
            DateTime timestamp,
            string wmiClass,
            string hardwareLabel,
            string sensorType,
            string unit,
            double scale)
        {
            var rows = WmiQueryCache.Query(null, "SELECT Name, CurrentReading, Status FROM " + wmiClass, WmiQueryCache.ThermalTtl);
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // Zero, negative or missing readings are skipped for every probe class.
                var raw = row.GetInt32("CurrentReading", 0);
                if (raw <= 0)
                {
                    continue;
                }

                // For voltage, a reading of 12000 times 0.001 gives 12 V.
                var value = raw * scale;
                if (string.Equals(sensorType, "Temperature", StringComparison.OrdinalIgnoreCase))
                {
                    // Scaled reading is in Kelvin; convert to Celsius
                    value = raw * scale - 273.15;
                    // Temperature probes use the same -40 to 150 °C window as thermal zones.
                    if (value <= -40 || value >= 150)
                    {
                        continue;
                    }
                }

                var name = row.GetString("Name") ?? (sensorType + " " + index);
                samples.Add(new SensorSample
                {
                    Info = new SensorInfo
                    {
                        Identifier = IdentifierPrefix + wmiClass + "/" + index + "/" + SanitizeName(name),
                        Name = name,
                        HardwareName = hardwareLabel,
                        HardwareType = "Motherboard",
                        SensorType = sensorType,
                        Unit = unit
                    },
                    Value = value,
                    Timestamp = timestamp
                });
            }
        }

        /// <summary>
        /// Keeps the text after the last backslash and then after the last underscore, so
        /// "ACPI\ThermalZone\TZ_CPU" becomes "CPU"; a separator at the very end leaves the text as
        /// is, and a blank name becomes "Unknown".
        /// </summary>
        private static string TrimPerfName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Unknown";
            }

            var trimmed = name.Trim();
            var slash = trimmed.LastIndexOf('\\');
            if (slash >= 0 && slash < trimmed.Length - 1)
            {
                trimmed = trimmed.Substring(slash + 1);
            }

            var underscore = trimmed.LastIndexOf('_');
            if (underscore >= 0 && underscore < trimmed.Length - 1)
            {
                trimmed = trimmed.Substring(underscore + 1);
            }

            return trimmed;
        }

        /// <summary>
        /// Every character that is not a letter or digit becomes '-', and outer dashes are trimmed,
        /// so "CPU Fan #1" becomes "CPU-Fan--1".
        /// </summary>
        private static string SanitizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "item";
            }

            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]))
                {
                    chars[i] = '-';
                }
            }

            return new string(chars).Trim('-');
        }
    }
}
