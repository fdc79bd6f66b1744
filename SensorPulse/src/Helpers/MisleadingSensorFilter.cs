/*
 * Decides whether memory limit sensors should be hidden from display or kept out of alerts,
 * judging by sensor name, hardware type and, for alerts, the reading itself. The two ShouldHide
 * overloads apply the same name rules to live LibreHardwareMonitor objects and to SensorInfo
 * snapshots, where hardware type is a string. Names matching the SPD limit patterns are hidden for
 * any hardware, while the broader limit/threshold patterns apply only to memory.
 */
using System;
using LibreHardwareMonitor.Hardware;
using SensorPulse.Models;

namespace SensorPulse.Helpers;

/// <summary>
/// Hides SPD thermal limit sensors that are not current module temperature.
/// </summary>
internal static class MisleadingSensorFilter
{
    /// <summary>
    /// A null sensor is never hidden; a null hardware only skips the memory-specific rule.
    /// </summary>
    public static bool ShouldHide(IHardware hardware, ISensor sensor)
    {
        if (sensor == null)
        {
            return false;
        }

        var name = sensor.Name ?? string.Empty;
        if (IsSpdThermalLimitSensorName(name))
        {
            return true;
        }

        if (hardware != null && hardware.HardwareType == HardwareType.Memory && IsMemoryLimitSensorName(name))
        {
            return true;
        }

        return false;
    }

    public static bool ShouldHide(SensorInfo info)
    {
        if (info == null)
        {
            return false;
        }

        var name = info.Name ?? string.Empty;
        if (IsSpdThermalLimitSensorName(name))
        {
            return true;
        }

        if (IsMemoryHardware(info) && IsMemoryLimitSensorName(name))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same name rules as ShouldHide plus a test on the value; a NaN reading returns false
    /// before any name is checked.
    /// </summary>
    public static bool ShouldSuppressAlerts(SensorInfo info, double value)
    {
        if (info == null || double.IsNaN(value))
        {
            return false;
        }

        var name = info.Name ?? string.Empty;
        if (IsSpdThermalLimitSensorName(name))
        {
            return true;
        }

        if (IsMemoryHardware(info) && IsMemoryLimitSensorName(name))
        {
            return true;
        }

        if (IsMemoryHardware(info) &&
            string.Equals(info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase) &&
            IsTypicalSpdLimitCelsius(value) &&
            name.IndexOf("thermal", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive substring tests: "DIMM Critical High Limit" matches. "Thermal Sensor" only
    /// counts together with "Limit", so a plain "Thermal Sensor" reading stays visible.
    /// </summary>
    private static bool IsSpdThermalLimitSensorName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.IndexOf("Critical High Limit", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("Critical Low Limit", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("Warning High Limit", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("Warning Low Limit", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return name.IndexOf("Thermal Sensor", StringComparison.OrdinalIgnoreCase) >= 0
               && name.IndexOf("Limit", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Matches names that hold both limit and thermal, or both threshold and temperature, in any
    /// case and order; "Temperature" alone does not match.
    /// </summary>
    private static bool IsMemoryLimitSensorName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("thermal", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("threshold", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }

    private static bool IsMemoryHardware(SensorInfo info)
    {
        return string.Equals(info.HardwareType, "Memory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the value is within 0.5 of 85, 95 or 100; 94.6 passes, 94.4 does not.
    /// </summary>
    private static bool IsTypicalSpdLimitCelsius(double value)
    {
        return Math.Abs(value - 85.0) < 0.5 || Math.Abs(value - 95.0) < 0.5 || Math.Abs(value - 100.0) < 0.5;
    }
}
