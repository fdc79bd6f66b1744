/*
 * Merges stored alert history with the current warning and critical alerts into one display list.
 * BuildList copies the stored entries and appends active alerts that have no near match. It then
 * collapses near-duplicates, applies the severity filter, orders newest first and caps the count.
 * CreateSnapshotFromActiveAlerts reuses the append step on an empty list. Both paths rely on
 * HasRecentDuplicate, which treats two entries as the same alert when they share sensor identifier
 * and severity and their timestamps lie within the window.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    internal static class AlertHistoryDisplayHelper
    {
        public static List<AlertEntry> BuildList(
            List<AlertEntry>? stored,
            IEnumerable<ActiveAlertViewModel>? activeAlerts,
            TimeSpan duplicateWindow,
            int maxEntries,
            AlertHistorySeverityFilter severityFilter = AlertHistorySeverityFilter.All)
        {
            // Copying into a new list leaves the caller's list object unmodified, though the
            // AlertEntry objects themselves are shared; a null list starts empty.
            var entries = stored != null ? new List<AlertEntry>(stored) : new List<AlertEntry>();

            // Appending runs before Deduplicate, so active alerts are also matched against each
            // other and against stored entries when clusters are collapsed.
            AppendActiveAlerts(entries, activeAlerts, duplicateWindow);
            Deduplicate(entries, duplicateWindow);
            ApplySeverityFilter(entries, severityFilter);

            // Deduplicate already sorted, but the filter can leave gaps; this final newest-first
            // sort is what makes the cap below drop the oldest entries.
            entries.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
            // A maxEntries of zero or less means no cap; with 250 entries and a cap of 200,
            // RemoveRange(200, 50) drops the 50 oldest.
            if (maxEntries > 0 && entries.Count > maxEntries)
            {
                entries.RemoveRange(maxEntries, entries.Count - maxEntries);
            }

            return entries;
        }

        /// <summary>
        /// Current warning and critical alerts as a standalone history list.
        /// </summary>
        public static List<AlertEntry> CreateSnapshotFromActiveAlerts(IEnumerable<ActiveAlertViewModel>? activeAlerts)
        {
            var entries = new List<AlertEntry>();
            // A zero window still suppresses an alert whose sensor, severity and timestamp all
            // exactly match one already added.
            AppendActiveAlerts(entries, activeAlerts, TimeSpan.Zero);
            return entries;
        }

        private static void ApplySeverityFilter(List<AlertEntry> entries, AlertHistorySeverityFilter severityFilter)
        {
            if (entries == null || severityFilter == AlertHistorySeverityFilter.All)
            {
                return;
            }

            // Any value other than All or Critical keeps only Warning entries.
            var targetSeverity = severityFilter == AlertHistorySeverityFilter.Critical
                ? SensorSeverity.Critical
                : SensorSeverity.Warning;

            // Walking backwards keeps indexes valid while RemoveAt shifts later items; null
            // entries are also removed because null?.Severity never equals the target.
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i]?.Severity != targetSeverity)
                {
                    entries.RemoveAt(i);
                }
            }
        }

        private static void AppendActiveAlerts(
            List<AlertEntry> entries,
            IEnumerable<ActiveAlertViewModel>? activeAlerts,
            TimeSpan duplicateWindow)
        {
            if (activeAlerts == null)
            {
                return;
            }

            foreach (var alert in activeAlerts)
            {
                // Only Warning and Critical alerts enter the history; other severities and null
                // alerts are skipped.
                if (alert == null ||
                    (alert.Severity != SensorSeverity.Warning && alert.Severity != SensorSeverity.Critical))
                {
                    continue;
                }

                if (HasRecentDuplicate(entries, alert.SensorIdentifier, alert.Severity, alert.Timestamp, duplicateWindow))
                {
                    continue;
                }

                entries.Add(new AlertEntry
                {
                    SensorIdentifier = alert.SensorIdentifier,
                    SensorName = alert.SensorName,
                    HardwareName = alert.HardwareName,
                    Value = alert.Value,
                    Unit = alert.Unit,
                    Severity = alert.Severity,
                    Message = alert.Message,
                    Timestamp = alert.Timestamp
                });
            }
        }

        private static void Deduplicate(List<AlertEntry> entries, TimeSpan duplicateWindow)
        {
            if (entries == null || entries.Count <= 1)
            {
                return;
            }

            // Nulls are removed up front so the sort and property reads below cannot hit a null
            // entry.
            entries.RemoveAll(e => e == null);
            // Newest first means the newest entry in each cluster is kept; with a 5 s window,
            // times 8 s, 4 s and 0 s keep 8 and 0, since 0 is compared only against kept entries.
            entries.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
            var deduped = new List<AlertEntry>(entries.Count);
            foreach (var entry in entries)
            {
                if (HasRecentDuplicate(deduped, entry.SensorIdentifier, entry.Severity, entry.Timestamp, duplicateWindow))
                {
                    continue;
                }

                deduped.Add(entry);
            }

            entries.Clear();
            entries.AddRange(deduped);
        }

        private static bool HasRecentDuplicate(
            IReadOnlyList<AlertEntry> entries,
            string? sensorIdentifier,
            SensorSeverity severity,
            DateTime timestamp,
            TimeSpan duplicateWindow)
        {
            // Entries with no sensor identifier never count as duplicates, so all of them are
            // kept.
            if (string.IsNullOrEmpty(sensorIdentifier))
            {
                return false;
            }

            for (var i = 0; i < entries.Count; i++)
            {
                var existing = entries[i];
                if (existing == null)
                {
                    continue;
                }

                // Identifiers match ordinally (case-sensitive), and the window check is inclusive:
                // a gap exactly equal to the window is a duplicate. The linear scan makes
                // Deduplicate quadratic in list length.
                if (string.Equals(existing.SensorIdentifier, sensorIdentifier, StringComparison.Ordinal) &&
                    existing.Severity == severity &&
                    Math.Abs((existing.Timestamp - timestamp).TotalMilliseconds) <= duplicateWindow.TotalMilliseconds)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
