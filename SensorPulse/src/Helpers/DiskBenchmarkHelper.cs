/*
 * Measures sequential disk throughput by writing and then re-reading a temporary file in a
 * Benchmark folder under a drive root, and reports live MiB/s through an optional callback. Run
 * needs an elevated process and checks the folder with a probe file. It splits the duration
 * between RunWritePhase and RunReadPhase and tries to delete the test file at the end. Each phase
 * samples throughput in windows of at least 200 ms and returns its best window, and Run combines
 * the two into a score.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SensorPulse.Helpers;

internal static class DiskBenchmarkHelper
{
    /// <summary>
    /// Each write and read moves one 4 MiB block, and this is also the FileStream buffer size.
    /// </summary>
    private const int BlockSize = 4 * 1024 * 1024;
    /// <summary>
    /// At 512 MiB the write phase stops after 128 blocks, even if time remains.
    /// </summary>
    private const long MaxTestFileBytes = 512L * 1024 * 1024;
    private const string BenchmarkFolderName = "Benchmark";

    public static string GetBenchmarkDirectory(string driveRoot) =>
        Path.Combine(NormalizeDriveRoot(driveRoot), BenchmarkFolderName);

    /// <summary>
    /// Throws InvalidOperationException when ProcessElevationHelper.IsElevated is false. Throws
    /// IOException when the drive or folder is unusable or no test file exists. Cancellation ends
    /// both phases early and returns whatever speeds were measured.
    /// </summary>
    public static DiskBenchmarkResult Run(
        string driveRoot,
        int durationSeconds,
        CancellationToken token,
        Action<double, double, double, bool, string>? reportProgress)
    {
        if (!ProcessElevationHelper.IsElevated())
        {
            throw new InvalidOperationException(Loc.Get("Benchmark.Disk.AdminRequired"));
        }

        var testDir = EnsureBenchmarkDirectoryReady(driveRoot);
        var filePath = Path.Combine(testDir, "sensorpulse-bench-" + Guid.NewGuid().ToString("N") + ".tmp");
        var buffer = new byte[BlockSize];
        new Random(31).NextBytes(buffer);

        // Each phase gets at least 3 seconds. A request of 10 gives 5 write and 5 read. A request
        // of 4 gives 3 and 3, so the run can outlast the request, and Report caps progress at 100.
        var writeSeconds = Math.Max(3, durationSeconds / 2);
        var readSeconds = Math.Max(3, durationSeconds - writeSeconds);
        var totalSw = Stopwatch.StartNew();
        Report(totalSw, durationSeconds, 0, true, reportProgress, Loc.Get("Benchmark.Disk.Preparing"));

        try
        {
            var writeMbps = RunWritePhase(filePath, buffer, writeSeconds, token, (metric, writing) =>
            {
                Report(totalSw, durationSeconds, metric, writing, reportProgress,
                    writing ? Loc.Get("Benchmark.Disk.WritingPhase") : Loc.Get("Benchmark.Disk.ReadingPhase"));
            });

            // The read phase rewinds at end of file, so an empty file would make it loop without
            // reading anything.
            if (!File.Exists(filePath) || new FileInfo(filePath).Length <= 0)
            {
                throw new IOException(Loc.Get("Benchmark.Disk.NoTestFile"));
            }

            var readMbps = RunReadPhase(filePath, buffer, readSeconds, token, (metric, writing) =>
            {
                Report(totalSw, durationSeconds, metric, writing, reportProgress, Loc.Get("Benchmark.Disk.ReadingPhase"));
            });

            // The two speeds are averaged when both are positive; otherwise the nonzero one is
            // used. 400 and 600 give 500, while 0 and 600 give 600.
            var score = writeMbps > 0 && readMbps > 0
                ? (writeMbps + readMbps) / 2.0
                : Math.Max(writeMbps, readMbps);

            return new DiskBenchmarkResult
            {
                WriteMegabytesPerSecond = writeMbps,
                ReadMegabytesPerSecond = readMbps,
                ScoreMegabytesPerSecond = score
            };
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the result or the exception
            // leaving the try block.
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
                // ignore cleanup failures
            }
        }
    }

    /// <summary>
    /// Writing and deleting a probe file proves the folder is writable. Any failure, including in
    /// CreateDirectory, is rethrown as IOException with the directory and the inner message.
    /// </summary>
    private static string EnsureBenchmarkDirectoryReady(string driveRoot)
    {
        var root = NormalizeDriveRoot(driveRoot);
        var drive = new DriveInfo(root);
        if (!drive.IsReady)
        {
            throw new IOException(Loc.Format("Benchmark.Disk.DriveNotReady", root));
        }

        var directory = GetBenchmarkDirectory(root);
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, "sensorpulse-bench-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return directory;
        }
        catch (Exception ex)
        {
            throw new IOException(Loc.Format("Benchmark.Disk.AccessDenied", directory, ex.Message), ex);
        }
    }

    private static double RunWritePhase(
        string path,
        byte[] buffer,
        int seconds,
        CancellationToken token,
        Action<double, bool> report)
    {
        var total = Stopwatch.StartNew();
        var window = Stopwatch.StartNew();
        long windowBytes = 0;
        long fileBytes = 0;
        var bestMbps = 0d;

        using var stream = new FileStream(
            path,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BlockSize,
            FileOptions.SequentialScan);

        while (!token.IsCancellationRequested && total.Elapsed.TotalSeconds < seconds)
        {
            stream.Write(buffer, 0, buffer.Length);
            fileBytes += buffer.Length;
            windowBytes += buffer.Length;

            if (fileBytes >= MaxTestFileBytes)
            {
                break;
            }

            if (window.Elapsed.TotalMilliseconds >= 200)
            {
                // Window rate in MiB/s: 40 blocks (160 MiB) in 0.2 s gives 800.
                var mbps = windowBytes / window.Elapsed.TotalSeconds / (1024 * 1024);
                bestMbps = Math.Max(bestMbps, mbps);
                report(mbps, true);
                windowBytes = 0;
                window.Restart();
            }
        }

        // Flush sends buffered bytes to the OS before the stream is closed and reopened for
        // reading. Because it runs before the fallback, its time counts in that average.
        stream.Flush();
        // If no 200 ms window closed, for example when cancellation came first, the whole-phase
        // average is used instead.
        if (bestMbps <= 0 && total.Elapsed.TotalSeconds > 0)
        {
            bestMbps = fileBytes / total.Elapsed.TotalSeconds / (1024 * 1024);
        }

        return bestMbps;
    }

    private static double RunReadPhase(
        string path,
        byte[] buffer,
        int seconds,
        CancellationToken token,
        Action<double, bool> report)
    {
        var total = Stopwatch.StartNew();
        var window = Stopwatch.StartNew();
        long windowBytes = 0;
        long fileBytes = 0;
        var bestMbps = 0d;

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BlockSize,
            FileOptions.SequentialScan);

        while (!token.IsCancellationRequested && total.Elapsed.TotalSeconds < seconds)
        {
            // Reading wraps to the start at end of file, so a small file is read over and over
            // until time runs out.
            var read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                stream.Seek(0, SeekOrigin.Begin);
                continue;
            }

            windowBytes += read;
            fileBytes += read;

            if (window.Elapsed.TotalMilliseconds >= 200)
            {
                var mbps = windowBytes / window.Elapsed.TotalSeconds / (1024 * 1024);
                bestMbps = Math.Max(bestMbps, mbps);
                report(mbps, false);
                windowBytes = 0;
                window.Restart();
            }
        }

        if (bestMbps <= 0 && total.Elapsed.TotalSeconds > 0)
        {
            bestMbps = fileBytes / total.Elapsed.TotalSeconds / (1024 * 1024);
        }

        return bestMbps;
    }

    private static void Report(
        Stopwatch totalSw,
        int durationSeconds,
        double metric,
        bool writing,
        Action<double, double, double, bool, string>? reportProgress,
        string phaseText)
    {
        // Percent of the requested duration that has elapsed, capped at 100: 2.5 s of 10 gives 25.
        // Max(1, ...) avoids dividing by zero when durationSeconds is 0.
        var progress = Math.Min(100, totalSw.Elapsed.TotalSeconds / Math.Max(1, durationSeconds) * 100);
        reportProgress?.Invoke(progress, metric, metric, writing, phaseText);
    }

    /// <summary>
    /// Empty input falls back to the root of the system directory, or C:\ if that has none. "D" and
    /// "D:" become "D:\", "D:\" is kept, and "D:\Data" becomes "D:\Data\".
    /// </summary>
    private static string NormalizeDriveRoot(string? driveRoot)
    {
        if (string.IsNullOrWhiteSpace(driveRoot))
        {
            return Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        }

        var trimmed = driveRoot!.Trim();
        if (trimmed.Length == 1)
        {
            return trimmed + ":\\";
        }

        if (trimmed.EndsWith(":", StringComparison.Ordinal))
        {
            return trimmed + "\\";
        }

        return trimmed.EndsWith("\\", StringComparison.Ordinal) ? trimmed : trimmed + "\\";
    }
}
