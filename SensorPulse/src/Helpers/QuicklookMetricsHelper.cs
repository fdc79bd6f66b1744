/*
 * Builds the compact CPU, GPU and memory load and temperature snapshot for the Quicklook flyout
 * from one of two sources. FromSamples takes raw sensor samples and reuses OverlayMetricsPicker
 * for CPU/GPU values, adding memory load from its own scan. FromSensorMap walks sensor view models
 * and reads each value through TryGetMergedReading, which prefers a live poll-cache entry over the
 * view model's own value. It then sorts each reading by sensor type, hardware type and name.
 * ActiveAlertCount is always copied from the caller, whatever the sensors hold.
 */
using System;
using System.Collections.Generic;

namespace SensorPulse.Helpers;

/// <summary>
/// Compact CPU/GPU load and temperature for the System Quicklook tray flyout.
/// </summary>
public sealed class QuicklookMetrics
{
    /// <summary>
    /// Stays null unless a matching reading sets it, so a missing sensor can be told apart from a
    /// zero reading.
    /// </summary>
    public double? CpuLoadPercent { get; set; }
    public double? GpuLoadPercent { get; set; }
    public double? MemoryLoadPercent { get; set; }
    public double? CpuTempC { get; set; }
    public double? GpuTempC { get; set; }
    public int ActiveAlertCount { get; set; }
}

internal static class QuicklookMetricsHelper
{
    public static QuicklookMetrics FromSamples(IReadOnlyList<Services.SensorSample> samples, int activeAlertCount = 0)
    {
        var metrics = new QuicklookMetrics { ActiveAlertCount = activeAlertCount };
        // Null or empty input gives a result with only the alert count set.
        if (samples == null || samples.Count == 0)
        {
            return metrics;
        }

        // Reuse the overlay's metric picker so Quicklook and the overlay report the same values.
        var overlayPick = OverlayMetricsPicker.Pick(samples);
        metrics.CpuLoadPercent = overlayPick.CpuLoad;
        metrics.GpuLoadPercent = overlayPick.GpuLoad;
        metrics.CpuTempC = overlayPick.CpuTemp;
        metrics.GpuTempC = overlayPick.GpuTemp;
        // Memory load is not part of the overlay pick, so PickMemoryLoad scans the samples for it
        // separately.
        metrics.MemoryLoadPercent = PickMemoryLoad(samples);

        return metrics;
    }

    /// <summary>
    /// Merge <see cref="ViewModels.SensorViewModel"/> state with the live API poll cache so UI open
    /// does not freeze Quicklook CPU/GPU/RAM/TEMP at click-time values.
    /// </summary>
    public static QuicklookMetrics FromSensorMap(
        System.Collections.Generic.IEnumerable<ViewModels.SensorViewModel> sensors,
        int activeAlertCount = 0)
    {
        // A null cache means every value comes from the view model's own reading.
        return FromSensorMap(sensors, null, activeAlertCount);
    }

    public static QuicklookMetrics FromSensorMap(
        System.Collections.Generic.IEnumerable<ViewModels.SensorViewModel> sensors,
        System.Collections.Generic.IReadOnlyDictionary<string, LocalApiSensorReading>? pollCache,
        int activeAlertCount = 0)
    {
        var metrics = new QuicklookMetrics { ActiveAlertCount = activeAlertCount };
        if (sensors == null)
        {
            return metrics;
        }

        // GPU load is gathered in two buckets, because which bucket wins is decided only after
        // every sensor has been seen.
        double? gpuCandidateD3d = null;
        double? gpuCandidateCore = null;

        foreach (var sensor in sensors)
        {
            // Disabled sensors are skipped before the cache is consulted, so a cached reading
            // cannot bring them back.
            if (sensor == null || !sensor.IsMonitoringEnabled)
            {
                continue;
            }

            if (!TryGetMergedReading(sensor, pollCache, out var value))
            {
                continue;
            }

            var type = sensor.SensorType ?? string.Empty;
            var hardwareType = sensor.Info?.HardwareType ?? string.Empty;
            var name = sensor.Name ?? string.Empty;

            // Each matching CPU total load overwrites the previous one, so the last match in
            // enumeration order wins; the continue keeps the reading out of the later checks.
            if (string.Equals(type, "Load", StringComparison.OrdinalIgnoreCase)
                && string.Equals(hardwareType, "Cpu", StringComparison.OrdinalIgnoreCase)
                && IsCpuTotalLoad(name))
            {
                metrics.CpuLoadPercent = value;
                continue;
            }

            if (string.Equals(type, "Load", StringComparison.OrdinalIgnoreCase)
                && OverlayMetricsPicker.IsGpuHardwareTypePublic(hardwareType))
            {
                // Each name bucket keeps its highest value: "D3D 3D" at 30 and "D3D Copy" at 5
                // leave the D3D bucket at 30.
                if (name.IndexOf("D3D", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    gpuCandidateD3d = PickHigher(gpuCandidateD3d, value);
                }
                else if (name.IndexOf("GPU Core", StringComparison.OrdinalIgnoreCase) >= 0
                         || name.IndexOf("GPU SoC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    gpuCandidateCore = PickHigher(gpuCandidateCore, value);
                }

                continue;
            }

            // The name must also contain "Memory", and as with CPU load the last matching sensor
            // wins.
            if (string.Equals(type, "Load", StringComparison.OrdinalIgnoreCase)
                && string.Equals(hardwareType, "Memory", StringComparison.OrdinalIgnoreCase)
                && name.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                metrics.MemoryLoadPercent = value;
                continue;
            }

            // Only positive temperatures count and the highest wins, so readings 0, 45 and 62
            // leave 62.
            if (string.Equals(type, "Temperature", StringComparison.OrdinalIgnoreCase)
                && string.Equals(hardwareType, "Cpu", StringComparison.OrdinalIgnoreCase)
                && value > 0
                && (!metrics.CpuTempC.HasValue || value > metrics.CpuTempC.Value))
            {
                metrics.CpuTempC = value;
                continue;
            }

            if (string.Equals(type, "Temperature", StringComparison.OrdinalIgnoreCase)
                && OverlayMetricsPicker.IsGpuHardwareTypePublic(hardwareType)
                && value > 0
                && (!metrics.GpuTempC.HasValue || value > metrics.GpuTempC.Value))
            {
                metrics.GpuTempC = value;
            }
        }

        // Prefer the D3D engine load when present, falling back to the higher of GPU Core / GPU SoC.
        if (gpuCandidateD3d.HasValue)
        {
            // Any D3D value wins over the core bucket, whatever its size: D3D at 30 and GPU Core
            // at 80 give 30.
            metrics.GpuLoadPercent = gpuCandidateD3d;
        }
        else if (gpuCandidateCore.HasValue)
        {
            metrics.GpuLoadPercent = gpuCandidateCore;
        }

        return metrics;
    }

    private static bool TryGetMergedReading(
        ViewModels.SensorViewModel sensor,
        System.Collections.Generic.IReadOnlyDictionary<string, LocalApiSensorReading>? pollCache,
        out double value)
    {
        // A cache entry found under the sensor's Identifier is used only when it holds a reading.
        // This keeps polled values current while the view model may still hold older ones.
        if (pollCache != null
            && !string.IsNullOrEmpty(sensor.Identifier)
            && pollCache.TryGetValue(sensor.Identifier, out var cached)
            && cached != null
            && cached.HasReading)
        {
            value = cached.Value;
            return true;
        }

        if (sensor.HasReading)
        {
            value = sensor.Value;
            return true;
        }

        // NaN is only a placeholder here, because callers skip the sensor when false is returned.
        value = double.NaN;
        return false;
    }

    /// <summary>
    /// Unlike FromSensorMap, the first matching sample is returned, and samples whose value is NaN
    /// are skipped.
    /// </summary>
    private static double? PickMemoryLoad(IReadOnlyList<Services.SensorSample> samples)
    {
        foreach (var sample in samples)
        {
            if (sample?.Info == null || double.IsNaN(sample.Value))
            {
                continue;
            }

            if (!string.Equals(sample.Info.SensorType, "Load", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(sample.Info.HardwareType, "Memory", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = sample.Info.Name ?? string.Empty;
            if (name.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return sample.Value;
            }
        }

        return null;
    }

    private static bool IsCpuTotalLoad(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // "CPU Total" and "Processor Total" are substring matches (as in OverlayMetricsPicker),
        // while the other names must match exactly, so "Total" alone counts but "Core Total" does
        // not.
        return name.IndexOf("CPU Total", StringComparison.OrdinalIgnoreCase) >= 0
               || name.Equals("Total CPU Usage", StringComparison.OrdinalIgnoreCase)
               || name.Equals("CPU Utilization", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Total", StringComparison.OrdinalIgnoreCase)
               || name.IndexOf("Processor Total", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Keeps the running maximum: null then 40 gives 40, and 40 then 55 gives 55.
    /// </summary>
    private static double? PickHigher(double? current, double candidate)
    {
        if (!current.HasValue)
        {
            return candidate;
        }

        return Math.Max(current.Value, candidate);
    }
}
