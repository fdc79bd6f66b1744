/*
 * Turns ACPI thermal zone rows from WMI into temperature samples. ReadAll queries root\WMI through
 * WmiQueryCache with the thermal TTL and logs once per process when nothing comes back. It then
 * passes the rows to BuildSamples, which converts each reading and builds a SensorInfo for every
 * usable zone.
 */
using System;
using System.Collections.Generic;
using System.Management;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

/// <summary>
/// Reads ACPI thermal zones from WMI namespace root\WMI (MSAcpi_ThermalZoneTemperature).
/// </summary>
internal static class WmiThermalProvider
{
    /// <summary>
    /// Set on the first empty result so the unavailability message is written only once; it is
    /// static and never reset.
    /// </summary>
    private static bool _unavailableLogged;

    public static List<SensorSample> ReadAll(DateTime timestamp)
    {
        var rows = WmiQueryCache.Query(
            @"root\WMI",
            "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature",
            WmiQueryCache.ThermalTtl);
        if (rows.Count == 0 && !_unavailableLogged)
        {
            _unavailableLogged = true;
            ApplicationLogger.LogAutomation("WMI thermal zones unavailable or returned no zones.", nameof(WmiThermalProvider));
        }

        return BuildSamples(rows, timestamp);
    }

    private static List<SensorSample> BuildSamples(
        IReadOnlyList<WmiQueryCache.WmiRow> rows,
        DateTime timestamp)
    {
        var samples = new List<SensorSample>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A zone without an InstanceName gets a name based on its row position.
            var instance = row.GetString("InstanceName") ?? "Zone " + i;
            var raw = row["CurrentTemperature"];
            // Rows with no reading or an out-of-range value are skipped. The identifier still uses
            // the row index, so surviving rows can have gaps such as /wmi-thermal/0 and
            // /wmi-thermal/2.
            if (raw == null || !TryConvertToCelsius(raw, out var celsius))
            {
                continue;
            }

            samples.Add(new SensorSample
            {
                Info = new SensorInfo
                {
                    Identifier = "/wmi-thermal/" + i,
                    Name = NormalizeZoneName(instance),
                    HardwareName = "ACPI Thermal (WMI)",
                    HardwareType = "Thermal",
                    SensorType = "Temperature",
                    Unit = "°C"
                },
                Value = celsius,
                Timestamp = timestamp
            });
        }

        return samples;
    }

    /// <summary>
    /// The reading is in tenths of a kelvin: 3032 becomes 303.2 K, minus 273.15, about 30.05 °C.
    /// Integer types are taken directly and anything else is parsed with the invariant culture.
    /// Zero or negative input and results outside -40 to 200 °C are rejected.
    /// </summary>
    private static bool TryConvertToCelsius(object raw, out double celsius)
    {
        celsius = double.NaN;
        double tenths;
        if (raw is ushort u16)
        {
            tenths = u16;
        }
        else if (raw is int i32)
        {
            tenths = i32;
        }
        else if (raw is uint u32)
        {
            tenths = u32;
        }
        else if (!double.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture),
                 System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tenths))
        {
            return false;
        }

        if (tenths <= 0)
        {
            return false;
        }

        celsius = (tenths / 10.0) - 273.15;
        return !double.IsNaN(celsius) && celsius > -40 && celsius < 200;
    }

    /// <summary>
    /// Strips a leading ACPI\ and keeps the part after the last dot, so "ACPI\_TZ.TZ01" becomes
    /// "Thermal Zone TZ01"; a blank name gives "Thermal Zone".
    /// </summary>
    private static string NormalizeZoneName(string instance)
    {
        if (string.IsNullOrWhiteSpace(instance))
        {
            return "Thermal Zone";
        }

        var trimmed = instance.Trim();
        if (trimmed.StartsWith(@"ACPI\", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed.Substring(5);
        }

        var dot = trimmed.LastIndexOf('.');
        if (dot >= 0 && dot < trimmed.Length - 1)
        {
            trimmed = trimmed.Substring(dot + 1);
        }

        return "Thermal Zone " + trimmed;
    }
}
