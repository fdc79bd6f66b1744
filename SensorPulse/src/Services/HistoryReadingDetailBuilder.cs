/*
 * Assembles the data behind the detail window of one recorded sensor reading. Build picks a text
 * category and a severity key from the reading, then gathers its threshold, fixed recommendations,
 * trend, nearby alerts and smart insights into a HistoryReadingDetailContent. ApplyAiInsight later
 * merges an AI answer into that same object. The category and severity key together form the
 * History.Detail.* text keys, so a new category needs texts under every key pattern used here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Services
{
    /// <summary>Everything the detail window of one history point shows.</summary>
    internal sealed class HistoryReadingDetailContent
    {
        public string SensorName { get; set; }
        public string HardwareName { get; set; }
        public string DisplayValue { get; set; }
        public DateTime Timestamp { get; set; }
        public SensorSeverity Severity { get; set; }
        public string SeverityText { get; set; }
        public string ThresholdText { get; set; }
        public string Summary { get; set; }
        public string Explanation { get; set; }
        /// <summary>
        /// Lists start empty rather than null, so a content object that Build did not fill still
        /// reads as having no items.
        /// </summary>
        public IReadOnlyList<string> ContextInsights { get; set; } = Array.Empty<string>();
        /// <summary>The fixed recommendations for the category and severity, before smart and AI ones.</summary>
        public IReadOnlyList<string> RuleSolutions { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> Solutions { get; set; } = Array.Empty<string>();
        public string AiAnalysis { get; set; }
        public string AiStatusText { get; set; }
        /// <summary>
        /// Build and ApplyAiInsight set the Has* flags alongside their lists; the flags are not
        /// derived from the lists, so code that replaces a list must update its flag too.
        /// </summary>
        public bool HasContextInsights { get; set; }
        public bool HasSolutions { get; set; }
        public bool IsAiLoading { get; set; }
        public bool IsAiAvailable { get; set; }
        public bool HasAiSection { get; set; }
    }

    /// <summary>
    /// Builds the detail text of one history reading from the History.Detail.* texts: status
    /// summary, explanation, thresholds, context and trend, and recommendations.
    /// </summary>
    internal static class HistoryReadingDetailBuilder
    {
        private static readonly TimeSpan NearbyAlertWindow = TimeSpan.FromMinutes(15);
        private const int MaxRuleSolutions = 3;

        /// <summary>The database may be null (screenshots); nearby alerts are then left out.</summary>
        public static HistoryReadingDetailContent Build(
            SensorOption sensor,
            SensorReading reading,
            AlertService thresholds,
            ReadingDetailChartContext chart,
            DatabaseService database)
        {
            // For type, unit and hardware type the reading's values win over the sensor's. For the
            // names below it is the other way round: the sensor's win over the reading's.
            var sensorType = reading.SensorType ?? sensor.SensorType;
            var unit = reading.Unit ?? sensor.Unit;
            var info = new SensorInfo { Name = sensor.Name, HardwareType = reading.HardwareType ?? sensor.HardwareType, SensorType = sensorType, Unit = unit };
            var storageWear = HardwareSensorHealthHelper.TryGetStorageWearPercent(info, reading.Value, out _);
            // A reading recognized as storage wear gets the StorageWear category and threshold key
            // instead of those of its sensor type.
            var category = storageWear ? "StorageWear" : Category(sensorType);
            // Careful has no texts of its own and reads as Normal, as in Loc.GetSeverity.
            var severityKey = reading.Severity == SensorSeverity.Critical ? "Critical"
                : reading.Severity == SensorSeverity.Warning ? "Warning"
                : "Normal";
            var sensorName = sensor.Name ?? reading.SensorName;
            var hardwareName = sensor.HardwareName ?? reading.HardwareName;
            var displayValue = string.IsNullOrWhiteSpace(reading.DisplayValue)
                ? SensorUnitHelper.Format(sensorType, unit, reading.Value)
                : reading.DisplayValue;

            // A per-sensor override takes precedence over the type threshold. With no AlertService
            // both lookups are null, and the threshold text becomes the none text.
            var threshold = thresholds?.GetSensorOverride(sensor.Identifier)
                            ?? thresholds?.GetThreshold(storageWear ? "StorageWear" : sensorType);
            var ruleSolutions = new List<string>();
            // Normal readings get no rule recommendations. Otherwise up to three numbered keys are
            // tried, for example History.Detail.Solution.Temperature.Warning.1 to .3.
            for (var i = 1; i <= MaxRuleSolutions && severityKey != "Normal"; i++)
            {
                var key = "History.Detail.Solution." + category + "." + severityKey + "." + i;
                var text = Loc.Get(key);
                // A lookup that returns its own key is treated as a missing text and skipped, so
                // gaps in the numbering are allowed.
                if (text != key)
                    ruleSolutions.Add(text);
            }

            var trend = ReadingTrendAnalyzer.Analyze(chart?.ChartReadings, reading, sensorType, unit);
            IReadOnlyList<AlertEntry> nearby = null;
            // A failed alert query is logged and leaves nearby null, so the detail is still built,
            // only without alert context.
            try
            {
                nearby = database?.GetAlertsForSensorNear(sensor.Identifier, reading.Timestamp, NearbyAlertWindow);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Nearby alerts could not be read: " + ex.Message, nameof(HistoryReadingDetailBuilder));
            }

            var smart = new SmartReadingInsightService();
            var context = smart.BuildContextInsights(sensor, reading, chart, trend, nearby);
            // Rule recommendations come first, and Distinct keeps the first of any
            // case-insensitive duplicates, so a smart recommendation that repeats a rule text is
            // dropped.
            var solutions = ruleSolutions
                .Concat(smart.BuildSmartRecommendations(sensor, reading, trend, threshold, storageWear))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return new HistoryReadingDetailContent
            {
                SensorName = sensorName,
                HardwareName = hardwareName,
                DisplayValue = displayValue,
                Timestamp = reading.Timestamp,
                Severity = reading.Severity,
                SeverityText = Loc.GetSeverity(reading.Severity),
                ThresholdText = BuildThresholdText(threshold, storageWear, sensorType, unit),
                Summary = Loc.Format("History.Detail.Status." + category + "." + severityKey, sensorName, hardwareName, displayValue),
                Explanation = string.Join(" ",
                    Loc.Get("History.Detail.Intro." + category),
                    Loc.Format("History.Detail.Assessment." + category + "." + severityKey, displayValue, sensorName),
                    Loc.Format("History.Detail.Explain.HistoryNote", reading.Timestamp)),
                ContextInsights = context,
                HasContextInsights = context.Count > 0,
                RuleSolutions = ruleSolutions,
                Solutions = solutions,
                HasSolutions = solutions.Count > 0,
                AiStatusText = string.Empty
            };
        }

        /// <summary>Shows the AI section; an available answer adds its analysis and new recommendations.</summary>
        public static void ApplyAiInsight(HistoryReadingDetailContent content, OllamaInsightResult result)
        {
            if (content == null || result == null)
                return;

            content.HasAiSection = true;
            content.IsAiAvailable = result.IsAvailable;
            // An unavailable answer still shows the AI section but leaves the analysis and the
            // recommendations as they were.
            if (!result.IsAvailable)
                return;

            content.AiAnalysis = result.Analysis;
            content.AiStatusText = string.Empty;
            // AI recommendations are appended after the existing ones; blank entries are removed,
            // and case-insensitive duplicates of earlier entries are dropped.
            content.Solutions = content.Solutions
                .Concat(result.Recommendations ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            content.HasSolutions = content.Solutions.Count > 0;
        }

        private static string Category(string sensorType)
        {
            // Matching ignores case, so "FAN" gives "Fan", while null, empty or unknown types give
            // "Generic".
            switch ((sensorType ?? string.Empty).ToLowerInvariant())
            {
                case "temperature": return "Temperature";
                case "load": return "Load";
                case "fan": return "Fan";
                case "level": return "Level";
                case "humidity": return "Humidity";
                case "throughput": return "Throughput";
                default: return "Generic";
            }
        }

        private static string BuildThresholdText(SensorThreshold threshold, bool storageWear, string sensorType, string unit)
        {
            if (threshold == null)
                return Loc.Get("History.Detail.Threshold.None");

            // Storage wear limits are always formatted as a Level percentage, whatever the
            // sensor's own type and unit are.
            if (storageWear)
                return Loc.Format("History.Detail.Threshold.StorageWear",
                    SensorUnitHelper.Format("Level", "%", threshold.WarningValue), SensorUnitHelper.Format("Level", "%", threshold.CriticalValue));

            // The direction text follows LowerIsWorse, and both limits are formatted with the
            // sensor's type and unit.
            return Loc.Format(threshold.LowerIsWorse ? "History.Detail.Threshold.LowerIsWorse" : "History.Detail.Threshold.HigherIsWorse",
                SensorUnitHelper.Format(sensorType, unit, threshold.WarningValue), SensorUnitHelper.Format(sensorType, unit, threshold.CriticalValue));
        }
    }
}
