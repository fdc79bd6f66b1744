/*
 * Hides storage-device sensors whose names mark them as limits or settings rather than
 * measurements. ShouldHide returns false for null input or non-storage hardware and otherwise
 * applies case-insensitive word tests to the sensor name.
 */
using System;
using LibreHardwareMonitor.Hardware;

namespace SensorPulse.Helpers;

/// <summary>
/// Removes non-measurement limit sensors from storage devices.
/// </summary>
internal static class StorageSensorFilter
{
    public static bool ShouldHide(IHardware hardware, ISensor sensor)
    {
        if (hardware == null || sensor == null)
        {
            return false;
        }

        if (hardware.HardwareType != HardwareType.Storage)
        {
            return false;
        }

        return IsNamedLimitSensor(sensor.Name ?? string.Empty);
    }

    /// <summary>
    /// Each rule looks for words anywhere in the name. "Warning Composite Temperature" and
    /// "Critical Temperature" are hidden, while a plain "Composite Temperature" stays, and any name
    /// containing threshold is hidden on its own.
    /// </summary>
    private static bool IsNamedLimitSensor(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("critical", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("threshold", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        // Resolution paired with temperature also counts as a setting, as does thermal paired with
        // limit.
        if (name.IndexOf("resolution", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("thermal", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (name.IndexOf("threshold", StringComparison.OrdinalIgnoreCase) >= 0 &&
            name.IndexOf("spare", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }
}
