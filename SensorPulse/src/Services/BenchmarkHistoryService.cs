/*
 * Thin pass-through from benchmark callers to DatabaseService for two kinds of records: test runs
 * and score snapshots. Each kind has insert, recent-list and delete-all operations, and no
 * validation or caching is added here.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services;

public sealed class BenchmarkHistoryService
{
    private readonly DatabaseService _database;

    public BenchmarkHistoryService(DatabaseService database)
    {
        // A null database fails at construction rather than on the first call.
        _database = database ?? throw new ArgumentNullException("database");
    }

    /// <summary>
    /// Optional metrics default to 0 and profile to null, and all are handed to the database
    /// unchanged.
    /// </summary>
    public void InsertRun(
        PerformanceTestType testType,
        int durationSeconds,
        double metric,
        int points,
        DateTime timestamp,
        double peakTempC = 0,
        double secondaryMetric = 0,
        double peakCpuTempC = 0,
        double peakGpuLoad = 0,
        string profile = null)
    {
        _database.InsertBenchmarkRun(
            testType,
            durationSeconds,
            metric,
            points,
            timestamp,
            peakTempC,
            secondaryMetric,
            peakCpuTempC,
            peakGpuLoad,
            profile);
    }

    /// <summary>
    /// The limit goes to the database exactly as given.
    /// </summary>
    public IReadOnlyList<BenchmarkRunEntry> GetRecentRuns(int limit = 50)
    {
        return _database.GetRecentBenchmarkRuns(limit);
    }

    public void DeleteAllRuns()
    {
        _database.ClearBenchmarkRuns();
    }

    public void InsertScoreSnapshot(BenchmarkScoreSnapshotEntry entry)
    {
        _database.InsertBenchmarkScoreSnapshot(entry);
    }

    public IReadOnlyList<BenchmarkScoreSnapshotEntry> GetRecentScoreSnapshots(int limit = 50)
    {
        return _database.GetRecentBenchmarkScoreSnapshots(limit);
    }

    public void DeleteAllScoreSnapshots()
    {
        _database.ClearBenchmarkScoreSnapshots();
    }
}
