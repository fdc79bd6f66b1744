using System;
using System.Collections.Generic;
using System.Linq;

namespace SensorPulse.Helpers;

/// <summary>
/// Keeps the frame times of the last overlay ticks (one FPS reading every 0.5 s, so 120 cover a
/// minute) for the 1% low figure and the frame-time graph.
/// </summary>
internal sealed class OverlayFrametimeTracker
{
    private const int Capacity = 120;
    private const int MinSamplesForLow = 10;
    private const int GraphPoints = 60;

    private readonly Queue<double> _frametimesMs = new Queue<double>(Capacity);

    /// <summary>NaN, zero, negative and infinite readings are ignored.</summary>
    public void RecordFps(double fps)
    {
        if (double.IsNaN(fps) || double.IsInfinity(fps) || fps <= 0)
            return;

        if (_frametimesMs.Count == Capacity)
            _frametimesMs.Dequeue();
        _frametimesMs.Enqueue(1000.0 / fps);
    }

    /// <summary>
    /// The FPS of the slowest 1% of frame times (at least one), averaged; null until ten
    /// readings exist.
    /// </summary>
    public double? GetFps1PercentLow()
    {
        if (_frametimesMs.Count < MinSamplesForLow)
            return null;

        var worstCount = Math.Max(1, (int)Math.Ceiling(_frametimesMs.Count * 0.01));
        var worstAverageMs = _frametimesMs.OrderByDescending(t => t).Take(worstCount).Average();
        return 1000.0 / worstAverageMs;
    }

    /// <summary>
    /// The last 60 frame times scaled to 0..1 between their minimum and maximum, 1 being the
    /// slowest; a flat run sits at 0.5.
    /// </summary>
    public IReadOnlyList<double> GetNormalizedGraphPoints()
    {
        var recent = _frametimesMs.Skip(Math.Max(0, _frametimesMs.Count - GraphPoints)).ToList();
        if (recent.Count == 0)
            return Array.Empty<double>();

        var min = recent.Min();
        var span = recent.Max() - min;
        return recent.Select(t => span <= 0 ? 0.5 : (t - min) / span).ToList();
    }

    public void Reset()
    {
        _frametimesMs.Clear();
    }
}
