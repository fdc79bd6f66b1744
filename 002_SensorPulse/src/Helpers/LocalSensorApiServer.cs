namespace SensorPulse.Helpers;

using System;
using SensorPulse.Models;

/// <summary>
/// Delegate bundle supplying the JSON payloads for the local sensor API.
/// </summary>
public sealed class LocalSensorApiHandlers
{
    public Func<string>? Sensors { get; set; }
    public Func<string>? Quicklook { get; set; }
    public Func<string>? Alerts { get; set; }
    public Func<string>? Companion { get; set; }

    /// <summary>
    /// Returns a JSON history payload for a string argument and an integer argument.
    /// </summary>
    public Func<string, int, string>? History { get; set; }
}

/// <summary>
/// One cached live reading as served by the local sensor API.
/// </summary>
public sealed class LocalApiSensorReading
{
    public double Value { get; set; }
    public bool HasReading { get; set; }
    public SensorSeverity Severity { get; set; }
}
