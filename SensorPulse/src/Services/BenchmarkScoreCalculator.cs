using System;

namespace SensorPulse.Services;

/// <summary>
/// Maps raw throughput to points. Examples: 750,000 CPU iterations/s × 0.02 = 15,000; 20,000 MB/s
/// memory × 0.45 = 9,000.
/// </summary>
public static class BenchmarkScoreCalculator
{
    // Each category score caps at 15,000.

    public static int CpuPoints(double iterationsPerSecond)
    {
        return ClampScore(iterationsPerSecond * 0.02);
    }

    public static int MemoryPoints(double megabytesPerSecond)
    {
        return ClampScore(megabytesPerSecond * 0.45);
    }

    public static int StoragePoints(double megabytesPerSecond)
    {
        return ClampScore(megabytesPerSecond * 2.0);
    }

    /// <summary>
    /// Throughput-based score. Hard-capped at 10 Gbit/s so an unusually fast LAN or
    /// loopback transfer cannot blow the suite total past the scoring ceiling.
    /// </summary>
    public static int NetworkPoints(double megabitsPerSecond)
    {
        // 10,000 Mbit/s × 7 gives 70,000, which ClampScore still cuts to 15,000. Any rate of about
        // 2,143 Mbit/s or more already scores the maximum.
        return ClampScore(Limit(megabitsPerSecond, 10000.0) * 7.0);
    }

    public static int GpuPoints(double gigaFlops)
    {
        // 300 GFLOPS × 50 = 15,000, so the 500 cap is reached only after the score is already at
        // its maximum.
        return ClampScore(Limit(gigaFlops, 500.0) * 50.0);
    }

    public static int Gpu3DPoints(double fps)
    {
        return ClampScore(Limit(fps, 360.0) * 10.0);
    }

    public static int CpuStressPoints(double fftPassesPerSecond)
    {
        return ClampScore(Limit(fftPassesPerSecond, 500000.0) * 0.03);
    }

    /// <summary>
    /// Caps a measured rate at a sane maximum and maps negative values to zero.
    /// </summary>
    private static double Limit(double value, double max)
    {
        return value > 0 ? Math.Min(max, value) : 0;
    }

    private static int ClampScore(double value)
    {
        // NaN, infinity, zero and negative values all score 0. Everything else is rounded and
        // capped at 15,000.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            return 0;
        return (int)Math.Round(Math.Min(15000.0, value));
    }
}
