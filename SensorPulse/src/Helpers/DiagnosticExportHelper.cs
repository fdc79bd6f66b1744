/*
 * Saves a ZIP diagnostic bundle chosen by the user through a save dialog. Export replaces any
 * existing file at the chosen path, then writes three generated text entries followed by log files
 * from the application's logs folder. The summary covers sensor coverage, the system overview and,
 * when a database is given, recent alerts; the other entries are a tab-separated sensor list and
 * engine provider statistics. Each builder returns a string that WriteTextEntry stores in the
 * archive. An exception while writing the archive is shown in an error message box instead of
 * propagating, and success is reported the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using SensorPulse.Services;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers;

public static class DiagnosticExportHelper
{
    public static void Export(
        Window? owner,
        IEnumerable<SensorViewModel> sensors,
        DatabaseService? database)
    {
        // Without an owner window no dialog is shown and nothing is exported.
        if (owner == null) return;

        var dialog = new SaveFileDialog
        {
            Filter = "ZIP archive (*.zip)|*.zip",
            FileName = "SensorPulse-Diagnostic-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip"
        };

        // ShowDialog returns a nullable bool, so both false and null (cancel or close) end the
        // export.
        if (dialog.ShowDialog(owner) != true) return;

        try
        {
            var outPath = dialog.FileName!;
            // ZipArchiveMode.Create needs a path with no existing file, so an archive the user
            // chose to overwrite is deleted first.
            if (File.Exists(outPath))
                File.Delete(outPath);

            // Disposing the archive finishes writing it before the success message, so the user is
            // only told it succeeded once the file is complete.
            using (var archive = ZipFile.Open(outPath, ZipArchiveMode.Create))
            {
                WriteTextEntry(archive, "summary.txt", BuildSummary(sensors, database));
                WriteTextEntry(archive, "sensors.txt", BuildSensorList(sensors));
                WriteTextEntry(archive, "engine-stats.txt", BuildEngineStats());
                AppendRecentLogs(archive);
            }

            MessageBox.Show(owner,
                Loc.Get("DiagnosticExport.Success"),
                Loc.Get("DiagnosticExport.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner,
                Loc.Format("DiagnosticExport.Error", ex.Message),
                Loc.Get("DiagnosticExport.Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string BuildSummary(
        IEnumerable<SensorViewModel> sensors,
        DatabaseService? database)
    {
        var sb = new StringBuilder();
        sb.AppendLine("SensorPulse diagnostic export");
        // The "O" format is the round-trip ISO 8601 form, which includes the local offset.
        sb.AppendLine("Generated: " + DateTime.Now.ToString("O"));
        sb.AppendLine("Engine only mode: " + SensorReadingOptions.EngineOnlyMode);
        sb.AppendLine();

        var coverage = SensorCoverageService.Analyze(sensors);
        sb.AppendLine("Coverage score: " + coverage.PercentCovered + "%");
        sb.AppendLine("Engine sensors: " + coverage.EngineSensors + " / " + coverage.TotalSensors);
        // The line is omitted when no hardware type is listed as uncovered.
        if (coverage.UncoveredHardwareTypes.Count > 0)
        {
            sb.AppendLine("Uncovered hardware types: " +
                          string.Join(", ", coverage.UncoveredHardwareTypes));
        }

        sb.AppendLine();
        sb.AppendLine("System overview:");
        foreach (var row in SystemOverviewService.Collect(SystemOverviewQueryOptions.PreferFastSources))
            sb.AppendLine(row.Label + ": " + row.Value);

        if (database != null)
        {
            sb.AppendLine();
            sb.AppendLine("Recent alerts:");
            foreach (var alert in database.GetRecentAlerts(7, 20))
                sb.AppendLine(alert.Timestamp + " " + alert.SensorName + " = " + alert.Value);
        }

        return sb.ToString();
    }

    private static string BuildSensorList(IEnumerable<SensorViewModel> sensors)
    {
        var sb = new StringBuilder();
        // A null sequence or null items produce no lines. Each sensor gives one line of five
        // tab-separated columns, and a missing Info leaves the hardware column empty, keeping the
        // columns aligned.
        foreach (var sensor in sensors ?? Enumerable.Empty<SensorViewModel>())
        {
            if (sensor == null) continue;
            sb.Append(sensor.Identifier);
            sb.Append('\t');
            sb.Append(sensor.Name);
            sb.Append('\t');
            sb.Append(sensor.Info?.HardwareType);
            sb.Append('\t');
            sb.Append(sensor.SensorType);
            sb.Append('\t');
            sb.AppendLine(sensor.DisplayValue);
        }

        return sb.ToString();
    }

    private static string BuildEngineStats()
    {
        // In both fallback cases the entry still exists and holds a single explanatory line.
        if (!EngineSensorProvider.IsAvailable)
            return "Engine DLL not available.";

        var stats = EngineSensorProvider.GetStats();
        if (stats == null)
            return "Engine stats unavailable.";

        var sb = new StringBuilder();
        sb.AppendLine("Provider count: " + stats.ProviderCount);
        sb.AppendLine("Active providers: " + stats.ActiveProviderCount);
        sb.AppendLine("Last sensor count: " + stats.LastSensorCount);
        sb.AppendLine("Last poll ms: " + stats.LastPollMs);
        sb.AppendLine("Last error: " + (stats.LastError ?? string.Empty));
        sb.AppendLine();

        // Each provider line reads like "id, tab, name, tab, active=True, tab, sensors=12",
        // because a bool appends as True or False.
        foreach (var provider in EngineSensorProvider.GetProviders())
        {
            sb.Append(provider.Id);
            sb.Append('\t');
            sb.Append(provider.Name);
            sb.Append('\t');
            sb.Append("active=");
            sb.Append(provider.IsActive);
            sb.Append('\t');
            sb.Append("sensors=");
            sb.AppendLine(provider.LastSensorCount.ToString());
        }

        return sb.ToString();
    }

    private static void AppendRecentLogs(ZipArchive archive)
    {
        var logDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "logs");
        if (!Directory.Exists(logDir)) return;

        foreach (var file in Directory.EnumerateFiles(logDir, "*.log", SearchOption.AllDirectories))
        {
            try
            {
                var fi = new FileInfo(file);
                // Files over 524,288 bytes (512 KiB) are skipped. Entry names keep only the file
                // name, so subfolder paths are dropped.
                if (fi.Length > 512 * 1024) continue;

                var entryName = "logs/" + fi.Name;
                archive.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
            }
            catch
            {
                // best effort
            }
        }
    }

    private static void WriteTextEntry(ZipArchive archive, string entryName, string content)
    {
        // The writer is disposed before the entry stream, which flushes the text into the entry.
        // Encoding.UTF8 writes a byte order mark, and null content yields an empty entry.
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        using var writer = new StreamWriter(stream, Encoding.UTF8);
        writer.Write(content ?? string.Empty);
    }
}
