/*
 * Converts a benchmark score to a percentage of its maximum, capped at 100 and returning 0 for
 * non-positive inputs.
 */
using System;

namespace SensorPulse.Services;

public static class BenchmarkScoreHelper
{
    public const int MaxCategoryScore = 15000;
    public const int MaxTotalScore = 75000;

    public static double ToPercent(int score, int maxScore = MaxCategoryScore)
    {
        if (score <= 0 || maxScore <= 0) return 0;
        return Math.Min(100.0, score * 100.0 / maxScore);
    }
}
