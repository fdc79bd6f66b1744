/*
 * Runs a one-shot health check. Analyze collects inputs from the sensors (storage wear and battery
 * items through HardwareHealthAnalyzer, and memory load and sizes from memory sensors) and from
 * seven days of System and Application error events. Evaluate turns those inputs into one finding
 * each for storage, memory, performance and disk, one per battery, and then a backup finding that
 * depends on the earlier ones. BuildReport derives the overall verdict and sorts the findings.
 * Because Evaluate takes a plain HealthInputs, the demo report runs the same rules on fixed inputs
 * without touching sensors or the event log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Services
{
    /// <summary>
    /// The Tools → Health check: SSD wear, memory errors and load, application hangs, disk errors,
    /// battery and backup advice from the live sensors and the last seven days of the Windows event
    /// log, with one overall verdict.
    /// </summary>
    public static class WindowsHealthMonitorService
    {
        /// <summary>
        /// Seven days is 10080 minutes, passed as the event-log time window.
        /// </summary>
        private const int LookbackMinutes = 7 * 24 * 60;

        /// <summary>What the rules read; filled from sensors and the event log by <see cref="Analyze"/>.</summary>
        internal sealed class HealthInputs
        {
            /// <summary>
            /// The empty defaults let Evaluate run on a partly filled HealthInputs, as the demo
            /// report does.
            /// </summary>
            public IReadOnlyList<HardwareHealthItem> StorageWear { get; set; } = Array.Empty<HardwareHealthItem>();
            public IReadOnlyList<HardwareHealthItem> Batteries { get; set; } = Array.Empty<HardwareHealthItem>();
            public double? MemoryLoadPercent { get; set; }
            public double? MemoryFreeGb { get; set; }
            public double? MemoryTotalGb { get; set; }
            /// <summary>
            /// The counts default to 0, which the rules read as no events.
            /// </summary>
            public int WheaErrors { get; set; }
            public int AppHangs { get; set; }
            public int DiskErrors { get; set; }
        }

        public static WindowsHealthReport Analyze(IEnumerable<SensorViewModel> sensors)
        {
            // Null sensors become an empty list, and null entries are dropped.
            var list = sensors?.Where(s => s != null).ToList() ?? new List<SensorViewModel>();
            var inputs = new HealthInputs
            {
                StorageWear = HardwareHealthAnalyzer.AnalyzeStorageFromSensors(list),
                Batteries = HardwareHealthAnalyzer.AnalyzeBattery(list)
            };
            ReadMemory(list, inputs);
            // The event-log reads are synchronous and can block for as long as the two log queries
            // take.
            ReadEventCounts(inputs);
            return Evaluate(inputs);
        }

        internal static WindowsHealthReport Evaluate(HealthInputs inputs)
        {
            var findings = new List<WindowsHealthFinding>
            {
                EvaluateStorage(inputs.StorageWear),
                EvaluateMemory(inputs),
                EvaluatePerformance(inputs),
                EvaluateDisk(inputs)
            };
            // There is one finding per battery item and none when no battery is reported.
            findings.AddRange(inputs.Batteries.Select(EvaluateBattery));
            // The backup finding is added last because it reads the severities of the findings
            // already in the list.
            findings.Add(EvaluateBackup(findings, inputs));
            return BuildReport(findings, inputs.StorageWear);
        }

        public static WindowsHealthReport CreateScreenshotDemoReport()
        {
            // Trace: wear 84 takes the ≥80 branch with round(16 × 1.2) = 19 months and is
            // Critical. Memory at 62 % with no WHEA errors is Normal, 2 hangs are Normal and disk
            // is Normal. Backup becomes a Warning because storage is Critical, so the overall
            // result is Critical.
            return Evaluate(new HealthInputs
            {
                StorageWear = new[] { HardwareHealthAnalyzer.CreateStorageWearItem("Samsung SSD 980 PRO 1TB", 84, SensorSeverity.Unknown) },
                MemoryLoadPercent = 62,
                MemoryFreeGb = 12.1,
                MemoryTotalGb = 32,
                AppHangs = 2
            });
        }

        private static WindowsHealthFinding EvaluateStorage(IReadOnlyList<HardwareHealthItem> drives)
        {
            // The most worn drive decides the finding. With no drives, the result is an Unknown
            // finding.
            var worst = drives.OrderByDescending(d => d.MetricValue).FirstOrDefault();
            if (worst == null)
            {
                return Finding(WindowsHealthCategory.Storage, SensorSeverity.Unknown,
                    Loc.Get("WindowsHealth.Storage.Unavailable"), Loc.Get("WindowsHealth.Storage.Unavailable.Detail"),
                    Loc.Get("WindowsHealth.Metric.WearUnknown"), null, null, Loc.Get("WindowsHealth.Evidence.NoWearSensor"));
            }

            var wear = worst.MetricValue;
            // The remaining life is clamped at 0 for wear above 100.
            var left = Math.Max(0, 100 - wear);
            var wearText = Percent(wear);
            var leftText = Percent(left);
            // The bands are ≥95 (Critical, weeks), ≥80 (Critical, months), ≥60 (Warning) and below
            // 60 (Normal).
            if (wear >= 95)
            {
                return Finding(WindowsHealthCategory.Storage, SensorSeverity.Critical,
                    Loc.Format("WindowsHealth.Storage.DyingWeeks", worst.DeviceName), Loc.Format("WindowsHealth.Storage.DyingWeeks.Detail", wearText),
                    Loc.Format("WindowsHealth.Metric.WearRemainingWeeks", wearText, leftText), wear, Loc.Get("WindowsHealth.Action.BackupReplace"),
                    Loc.Get("WindowsHealth.Evidence.WearHigh"), Loc.Format("WindowsHealth.Evidence.LifeLeft", leftText), Loc.Get("WindowsHealth.Evidence.BackupBeforeReplace"));
            }

            if (wear >= 80)
            {
                // Rated life is typically used at about 10 % a year, so each remaining percent is
                // read as 1.2 months.
                var months = Math.Max(1, (int)Math.Round(left * 1.2));
                return Finding(WindowsHealthCategory.Storage, SensorSeverity.Critical,
                    Loc.Format("WindowsHealth.Storage.DyingMonths", worst.DeviceName, months), Loc.Format("WindowsHealth.Storage.DyingMonths.Detail", wearText),
                    Loc.Format("WindowsHealth.Metric.WearRemaining", wearText, months), wear, Loc.Get("WindowsHealth.Action.BackupReplace"),
                    Loc.Format("WindowsHealth.Evidence.WearValue", wearText), Loc.Get("WindowsHealth.Evidence.PlanReplacement"));
            }

            if (wear >= 60)
            {
                return Finding(WindowsHealthCategory.Storage, SensorSeverity.Warning,
                    Loc.Format("WindowsHealth.Storage.WearWatch", worst.DeviceName), Loc.Format("WindowsHealth.Storage.WearWatch.Detail", wearText),
                    Loc.Format("WindowsHealth.Metric.WearOnly", wearText, leftText), wear, Loc.Get("WindowsHealth.Action.PlanBackup"),
                    Loc.Format("WindowsHealth.Evidence.WearValue", wearText), Loc.Get("WindowsHealth.Evidence.PlanBackup"));
            }

            return Finding(WindowsHealthCategory.Storage, SensorSeverity.Normal,
                Loc.Format("WindowsHealth.Storage.Ok", worst.DeviceName), Loc.Format("WindowsHealth.Storage.Ok.Detail", wearText, leftText),
                Loc.Format("WindowsHealth.Metric.WearOnly", wearText, leftText), wear, Loc.Get("WindowsHealth.Action.KeepWatching"),
                Loc.Format("WindowsHealth.Evidence.WearValue", wearText), Loc.Get("WindowsHealth.Evidence.StorageHealthy"));
        }

        private static WindowsHealthFinding EvaluateMemory(HealthInputs inputs)
        {
            var load = inputs.MemoryLoadPercent;
            var loadEvidence = load.HasValue
                ? Loc.Format("WindowsHealth.Evidence.MemoryLoad", Percent(load.Value), Gb(inputs.MemoryFreeGb), Gb(inputs.MemoryTotalGb))
                : null;
            var loadMetric = load.HasValue
                ? Loc.Format("WindowsHealth.Metric.MemoryLoad", Percent(load.Value))
                : Loc.Get("WindowsHealth.Metric.MemoryUnknown");

            // Any WHEA error makes memory Critical whatever the load, and the load stays in the
            // evidence when it is known.
            if (inputs.WheaErrors > 0)
            {
                return Finding(WindowsHealthCategory.Memory, SensorSeverity.Critical,
                    Loc.Get("WindowsHealth.Memory.Errors"), Loc.Format("WindowsHealth.Memory.Errors.Detail", inputs.WheaErrors),
                    Loc.Format("WindowsHealth.Metric.WheaErrors", inputs.WheaErrors), load, Loc.Get("WindowsHealth.Action.CheckRam"),
                    Loc.Format("WindowsHealth.Evidence.WheaCount", inputs.WheaErrors), Loc.Get("WindowsHealth.Evidence.Lookback7d"), loadEvidence);
            }

            // A null load compares false and falls through to Normal. Loads from 80 up to 90 are a
            // Warning and 90 or more is Critical; both use the same detail text.
            if (load >= 80)
            {
                var full = load >= 90;
                return Finding(WindowsHealthCategory.Memory, full ? SensorSeverity.Critical : SensorSeverity.Warning,
                    Loc.Get(full ? "WindowsHealth.Memory.Full" : "WindowsHealth.Memory.Pressure"),
                    Loc.Format("WindowsHealth.Memory.Full.Detail", Percent(load.Value), Gb(inputs.MemoryFreeGb), Gb(inputs.MemoryTotalGb)),
                    loadMetric, load, Loc.Get("WindowsHealth.Action.CloseApps"),
                    loadEvidence, Loc.Get("WindowsHealth.Evidence.NoWhea"));
            }

            return Finding(WindowsHealthCategory.Memory, SensorSeverity.Normal,
                Loc.Get("WindowsHealth.Memory.Ok"),
                load.HasValue
                    ? Loc.Format("WindowsHealth.Memory.Ok.Detail", Percent(load.Value), Gb(inputs.MemoryFreeGb), Gb(inputs.MemoryTotalGb))
                    : Loc.Get("WindowsHealth.Memory.Ok.Detail.NoLoad"),
                loadMetric, load, Loc.Get("WindowsHealth.Action.KeepWatching"),
                Loc.Get("WindowsHealth.Evidence.NoWhea"), loadEvidence);
        }

        private static WindowsHealthFinding EvaluatePerformance(HealthInputs inputs)
        {
            var metric = Loc.Format("WindowsHealth.Metric.AppHangs", inputs.AppHangs);
            var hangs = Loc.Format("WindowsHealth.Evidence.HangCount", inputs.AppHangs);
            // Five or more hangs give a Warning. Failing that, a memory load of 80 or more also
            // gives a Warning here, so high memory shows under both Memory and Performance.
            if (inputs.AppHangs >= 5)
            {
                return Finding(WindowsHealthCategory.Performance, SensorSeverity.Warning,
                    Loc.Get("WindowsHealth.Performance.Slowing"), Loc.Format("WindowsHealth.Performance.Slowing.Detail", inputs.AppHangs),
                    metric, null, Loc.Get("WindowsHealth.Action.CloseApps"), hangs, Loc.Get("WindowsHealth.Evidence.Lookback7d"));
            }

            // A null load compares false, so unknown memory never triggers this branch.
            if (inputs.MemoryLoadPercent >= 80)
            {
                return Finding(WindowsHealthCategory.Performance, SensorSeverity.Warning,
                    Loc.Get("WindowsHealth.Performance.Slowing"),
                    Loc.Format("WindowsHealth.Performance.MemoryPressure.Detail", Percent(inputs.MemoryLoadPercent.Value)),
                    metric, inputs.MemoryLoadPercent, Loc.Get("WindowsHealth.Action.CloseApps"), hangs, Loc.Get("WindowsHealth.Evidence.Lookback7d"));
            }

            return Finding(WindowsHealthCategory.Performance, SensorSeverity.Normal,
                Loc.Get("WindowsHealth.Performance.Ok"), Loc.Format("WindowsHealth.Performance.Ok.Detail", inputs.AppHangs),
                metric, null, Loc.Get("WindowsHealth.Action.KeepWatching"), hangs, Loc.Get("WindowsHealth.Evidence.Lookback7d"));
        }

        private static WindowsHealthFinding EvaluateDisk(HealthInputs inputs)
        {
            var metric = Loc.Format("WindowsHealth.Metric.DiskErrors", inputs.DiskErrors);
            // A single disk error is enough to make the finding Critical.
            if (inputs.DiskErrors > 0)
            {
                return Finding(WindowsHealthCategory.Disk, SensorSeverity.Critical,
                    Loc.Get("WindowsHealth.Disk.Errors"), Loc.Format("WindowsHealth.Disk.Errors.Detail", inputs.DiskErrors),
                    metric, null, Loc.Get("WindowsHealth.Action.BackupNow"),
                    Loc.Format("WindowsHealth.Evidence.DiskErrorCount", inputs.DiskErrors), Loc.Get("WindowsHealth.Evidence.Lookback7d"));
            }

            return Finding(WindowsHealthCategory.Disk, SensorSeverity.Normal,
                Loc.Get("WindowsHealth.Disk.Ok"), Loc.Get("WindowsHealth.Disk.Ok.Detail"),
                metric, null, null, Loc.Get("WindowsHealth.Evidence.NoDiskErrors"), Loc.Get("WindowsHealth.Evidence.Lookback7d"));
        }

        private static WindowsHealthFinding EvaluateBattery(HardwareHealthItem battery)
        {
            var charge = Percent(battery.MetricValue);
            // The battery's own severity is passed through. An action hint is added only for
            // Critical or Warning.
            var action = battery.Severity == SensorSeverity.Critical
                ? Loc.Get("WindowsHealth.Action.ChargeNow")
                : battery.Severity == SensorSeverity.Warning ? Loc.Get("WindowsHealth.Action.ChargeSoon") : null;
            return Finding(WindowsHealthCategory.Battery, battery.Severity, battery.Headline, battery.Detail,
                Loc.Format("WindowsHealth.Metric.Battery", charge), battery.MetricValue, action,
                Loc.Format("WindowsHealth.Evidence.BatteryCharge", charge));
        }

        /// <summary>A backup is urgent when storage, disk or memory show a risk.</summary>
        private static WindowsHealthFinding EvaluateBackup(IEnumerable<WindowsHealthFinding> findings, HealthInputs inputs)
        {
            // Storage or Disk findings at or above Warning in SensorSeverity order, or any WHEA
            // error, make the backup urgent. Memory load alone never does.
            var atRisk = findings.Any(f =>
                (f.Category == WindowsHealthCategory.Storage && f.Severity >= SensorSeverity.Warning)
                || (f.Category == WindowsHealthCategory.Disk && f.Severity >= SensorSeverity.Warning))
                || inputs.WheaErrors > 0;
            if (atRisk)
            {
                return Finding(WindowsHealthCategory.Backup, SensorSeverity.Warning,
                    Loc.Get("WindowsHealth.Backup.Urgent"), Loc.Get("WindowsHealth.Backup.Urgent.Detail"),
                    Loc.Get("WindowsHealth.Metric.BackupNeeded"), null, Loc.Get("WindowsHealth.Action.BackupNow"),
                    Loc.Get("WindowsHealth.Evidence.BackupTriggers"), Loc.Get("WindowsHealth.Evidence.BackupNowHint"));
            }

            return Finding(WindowsHealthCategory.Backup, SensorSeverity.Normal,
                Loc.Get("WindowsHealth.Backup.Ok"), Loc.Get("WindowsHealth.Backup.Ok.Detail"),
                Loc.Get("WindowsHealth.Metric.BackupOk"), null, null, Loc.Get("WindowsHealth.Evidence.NoBackupTrigger"));
        }

        private static WindowsHealthReport BuildReport(List<WindowsHealthFinding> findings, IReadOnlyList<HardwareHealthItem> drives)
        {
            // areas counts the findings before any Summary entry is inserted.
            var areas = findings.Count;
            var critical = findings.Count(f => f.Severity == SensorSeverity.Critical);
            var flagged = findings.Count(f => f.Severity == SensorSeverity.Critical || f.Severity == SensorSeverity.Warning);
            var report = new WindowsHealthReport { GeneratedUtc = DateTime.UtcNow };
            // Critical outranks Warning. The Normal verdict applies only when no finding is
            // Critical or Warning.
            if (critical > 0)
            {
                report.OverallSeverity = SensorSeverity.Critical;
                report.OverallHeadline = Loc.Get("WindowsHealth.Overall.Critical");
                report.OverallDetail = Loc.Format("WindowsHealth.Overall.Critical.Detail", critical, areas);
            }
            else if (flagged > 0)
            {
                report.OverallSeverity = SensorSeverity.Warning;
                report.OverallHeadline = Loc.Get("WindowsHealth.Overall.Warning");
                report.OverallDetail = Loc.Format("WindowsHealth.Overall.Warning.Detail", flagged, areas);
            }
            else
            {
                report.OverallSeverity = SensorSeverity.Normal;
                report.OverallHeadline = Loc.Get("WindowsHealth.Overall.Ok");
                var flaggedDrives = drives.Count(d => d.MetricValue >= 60);
                report.OverallDetail = Loc.Format("WindowsHealth.Overall.Ok.Detail", areas, drives.Count, flaggedDrives);
                // The Summary finding exists only in the all-clear case and is sorted to the top.
                findings.Insert(0, Finding(WindowsHealthCategory.Summary, SensorSeverity.Normal,
                    Loc.Get("WindowsHealth.Healthy.Headline"), Loc.Get("WindowsHealth.Healthy.Detail"), null, null, null));
            }

            // The overall label uses the same mapping as each finding. In the ordering below,
            // Unknown ranks as Careful, and ties keep insertion order because LINQ OrderBy is
            // stable.
            report.OverallStatusLabel = StatusLabel(report.OverallSeverity);
            // Most urgent first, so the preselected finding is the one to act on.
            report.Findings = findings.OrderBy(f => f.Category == WindowsHealthCategory.Summary ? 0 : 1)
                .ThenByDescending(f => f.Severity == SensorSeverity.Unknown ? SensorSeverity.Careful : f.Severity)
                .ToList();
            return report;
        }

        private static WindowsHealthFinding Finding(
            WindowsHealthCategory category,
            SensorSeverity severity,
            string headline,
            string detail,
            string metric,
            double? metricPercent,
            string action,
            params string[] evidence)
        {
            // The metric percent is clamped to 0–100, blank evidence lines are dropped, and the
            // category label is uppercased in the current culture.
            return new WindowsHealthFinding
            {
                Category = category,
                Severity = severity,
                CategoryLabel = Loc.Get("WindowsHealth.Category." + category).ToUpper(CultureInfo.CurrentCulture),
                Headline = headline,
                Detail = detail,
                MetricText = metric,
                MetricPercent = metricPercent.HasValue ? Math.Max(0, Math.Min(100, metricPercent.Value)) : (double?)null,
                StatusLabel = StatusLabel(severity),
                ActionHint = action,
                Evidence = evidence.Where(e => !string.IsNullOrWhiteSpace(e)).ToList()
            };
        }

        private static string StatusLabel(SensorSeverity severity)
        {
            // Warning and Careful share the Watch label, and Unknown or any other value maps to
            // Unknown.
            switch (severity)
            {
                case SensorSeverity.Critical:
                    return Loc.Get("Health.Status.Action");
                case SensorSeverity.Warning:
                case SensorSeverity.Careful:
                    return Loc.Get("Health.Status.Watch");
                case SensorSeverity.Normal:
                    return Loc.Get("Health.Status.Ok");
                default:
                    return Loc.Get("Health.Status.Unknown");
            }
        }

        /// <summary>
        /// Rounds to a whole number in invariant culture; for example, 84.6 becomes "85".
        /// </summary>
        private static string Percent(double value) => value.ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats with at most one decimal in the current culture, or "?" when the value is
        /// missing.
        /// </summary>
        private static string Gb(double? value) => value.HasValue ? value.Value.ToString("0.#", CultureInfo.CurrentCulture) : "?";

        /// <summary>
        /// Memory hardware: the "Memory" load sensor (percent) and the used and available data
        /// sensors (GB).
        /// </summary>
        private static void ReadMemory(IEnumerable<SensorViewModel> sensors, HealthInputs inputs)
        {
            // The first Load sensor wins. Data sensors with "Virtual" in the name are skipped, and
            // a later Available or Used sensor overwrites an earlier one. Example: 20 GB used and
            // 12 GB available give a 32 GB total and, with no load sensor, a load of 62.5 %.
            double? used = null;
            foreach (var sensor in sensors)
            {
                if (!sensor.HasReading || !string.Equals(sensor.Info?.HardwareType, "Memory", StringComparison.OrdinalIgnoreCase))
                    continue;

                var name = sensor.Name ?? string.Empty;
                if (string.Equals(sensor.SensorType, "Load", StringComparison.OrdinalIgnoreCase) && !inputs.MemoryLoadPercent.HasValue)
                    inputs.MemoryLoadPercent = sensor.Value;
                else if (string.Equals(sensor.SensorType, "Data", StringComparison.OrdinalIgnoreCase) && name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (name.IndexOf("Available", StringComparison.OrdinalIgnoreCase) >= 0)
                        inputs.MemoryFreeGb = sensor.Value;
                    else if (name.IndexOf("Used", StringComparison.OrdinalIgnoreCase) >= 0)
                        used = sensor.Value;
                }
            }

            if (used.HasValue && inputs.MemoryFreeGb.HasValue)
            {
                inputs.MemoryTotalGb = used.Value + inputs.MemoryFreeGb.Value;
                if (!inputs.MemoryLoadPercent.HasValue && inputs.MemoryTotalGb > 0)
                    inputs.MemoryLoadPercent = used.Value * 100 / inputs.MemoryTotalGb.Value;
            }
        }

        /// <summary>
        /// Error events of the last seven days: WHEA and disk/NTFS sources in the System log,
        /// "Application Hang" in the Application log. An unreadable log counts nothing.
        /// </summary>
        private static void ReadEventCounts(HealthInputs inputs)
        {
            // Both logs are read with the "Error" filter, so only levels 1 and 2 are counted. Each
            // log is capped at MaxEntries, so no count exceeds 2000.
            var eventLog = new WindowsEventLogService();
            var system = LoadErrors(eventLog, "System");
            // WHEA matches any source containing the text, while disk sources must match one of
            // four names exactly, ignoring case.
            inputs.WheaErrors = system.Count(e => SourceContains(e, "WHEA"));
            inputs.DiskErrors = system.Count(e => SourceIs(e, "disk") || SourceIs(e, "Ntfs") || SourceIs(e, "stornvme") || SourceIs(e, "storahci"));
            inputs.AppHangs = LoadErrors(eventLog, "Application").Count(e => SourceIs(e, "Application Hang"));
        }

        private static IReadOnlyList<LogViewerService.LogEntry> LoadErrors(WindowsEventLogService eventLog, string logName)
        {
            try
            {
                // Any failure, including access denial, is logged and yields an empty list, so
                // that log contributes zero to every count.
                return eventLog.LoadRecent(logName, "Error", null, LookbackMinutes, null, null, CancellationToken.None);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Windows health: " + logName + " log unavailable: " + ex.Message, "WindowsHealth");
                return Array.Empty<LogViewerService.LogEntry>();
            }
        }

        /// <summary>
        /// A null source never equals a name, so such entries are not counted.
        /// </summary>
        private static bool SourceIs(LogViewerService.LogEntry entry, string source) =>
            string.Equals(entry.Source, source, StringComparison.OrdinalIgnoreCase);

        private static bool SourceContains(LogViewerService.LogEntry entry, string text) =>
            (entry.Source ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
