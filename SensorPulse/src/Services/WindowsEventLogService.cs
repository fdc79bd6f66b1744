/*
 * Loads recent Windows event-log entries through the native bridge first. When the bridge does not
 * succeed, it falls back to an EventLogQuery filtered by an XPath built from the level and time
 * options and read newest first. A native access-denied error (5) is rethrown at once and the
 * managed reader is not tried. Cancellation passes through unchanged, access denial is rethrown
 * with a localized message, and any other managed failure is logged and wrapped in
 * InvalidOperationException. Both paths stop at MaxEntries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Threading;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Reads recent Windows event-log entries (Application, System, Security) for the Logs tab:
    /// the native bridge first, the managed event-log reader when the bridge is missing or fails.
    /// </summary>
    public sealed class WindowsEventLogService
    {
        /// <summary>
        /// Both the native call and the managed loop are capped at this many entries.
        /// </summary>
        public const int MaxEntries = 2000;
        /// <summary>
        /// 5 is the Win32 ERROR_ACCESS_DENIED code.
        /// </summary>
        private const int AccessDenied = 5;

        public IReadOnlyList<LogViewerService.LogEntry> LoadRecent(
            string logName,
            string levelFilter,
            string searchText,
            int timeWindowMinutes,
            DateTime? customFromUtc,
            DateTime? customToUtc,
            CancellationToken token)
        {
            if (NativeEventLogInterop.TryLoadRecent(
                    logName,
                    levelFilter,
                    searchText,
                    timeWindowMinutes,
                    ToUnixMs(customFromUtc),
                    ToUnixMs(customToUtc),
                    MaxEntries,
                    token,
                    out var entries,
                    out var win32Error))
            {
                return entries;
            }

            if (win32Error == AccessDenied)
                throw new UnauthorizedAccessException(Loc.Get("Logs.Windows.AccessDenied"));

            try
            {
                return LoadManaged(logName, levelFilter, searchText, timeWindowMinutes, customFromUtc, customToUtc, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw new UnauthorizedAccessException(Loc.Get("Logs.Windows.AccessDenied"));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Windows event log read failed: " + ex.Message, nameof(WindowsEventLogService));
                throw new InvalidOperationException(Loc.Get("Logs.Windows.NativeUnavailable"), ex);
            }
        }

        private static long ToUnixMs(DateTime? utc)
        {
            // A null value becomes 0. SpecifyKind relabels the value as UTC without converting it,
            // so a local-kind value is read as if it were UTC.
            return utc.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds() : 0;
        }

        private static IReadOnlyList<LogViewerService.LogEntry> LoadManaged(
            string logName,
            string levelFilter,
            string searchText,
            int timeWindowMinutes,
            DateTime? customFromUtc,
            DateTime? customToUtc,
            CancellationToken token)
        {
            // Reading in reverse direction gives newest events first, so the MaxEntries cap keeps
            // the most recent ones.
            var query = new EventLogQuery(logName, PathType.LogName, BuildXPath(levelFilter, timeWindowMinutes, customFromUtc, customToUtc))
            {
                ReverseDirection = true
            };

            // A blank search becomes null, which turns text filtering off; otherwise the search is
            // trimmed.
            var search = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim();
            var entries = new List<LogViewerService.LogEntry>();
            using (var reader = new EventLogReader(query))
            {
                EventRecord record;
                // Records skipped by the search filter do not count toward MaxEntries, so a narrow
                // search can read far more than 2000 records.
                while (entries.Count < MaxEntries && (record = reader.ReadEvent()) != null)
                {
                    using (record)
                    {
                        // Cancellation is checked once per record read.
                        token.ThrowIfCancellationRequested();
                        string message;
                        try
                        {
                            // FormatDescription can throw EventLogException when the provider's
                            // message metadata is unavailable. A null or blank result also falls
                            // back to the event-id text below.
                            message = record.FormatDescription();
                        }
                        catch (EventLogException)
                        {
                            message = null;
                        }

                        if (string.IsNullOrWhiteSpace(message))
                            message = Loc.Format("Logs.Windows.EventIdOnly", record.Id);

                        var source = record.ProviderName ?? logName;
                        // A record is kept when the search text appears, ignoring case, in either
                        // the message or the source.
                        if (search != null
                            && message.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                            && source.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        // A missing TimeCreated becomes the current time, and an event id of 0 or
                        // less is stored as null.
                        entries.Add(new LogViewerService.LogEntry
                        {
                            TimestampUtc = record.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow,
                            Level = MapLevel(record.Level),
                            Product = "Windows",
                            Source = source,
                            FileName = logName,
                            Message = message.Trim(),
                            EventId = record.Id > 0 ? record.Id : (int?)null
                        });
                    }
                }
            }

            return entries;
        }

        private static string BuildXPath(string levelFilter, int timeWindowMinutes, DateTime? fromUtc, DateTime? toUtc)
        {
            var conditions = new List<string>();
            var levels = LevelCondition(levelFilter);
            if (levels != null)
                conditions.Add(levels);

            if (fromUtc.HasValue || toUtc.HasValue)
            {
                if (fromUtc.HasValue)
                    conditions.Add("TimeCreated[@SystemTime>='" + FormatTime(fromUtc.Value) + "']");
                if (toUtc.HasValue)
                    conditions.Add("TimeCreated[@SystemTime<='" + FormatTime(toUtc.Value) + "']");
            }
            else if (timeWindowMinutes > 0)
            {
                // The cast to long keeps the minutes-to-milliseconds product from overflowing int
                // for large windows.
                conditions.Add("TimeCreated[timediff(@SystemTime) <= " + ((long)timeWindowMinutes * 60000).ToString(CultureInfo.InvariantCulture) + "]");
            }

            // With no conditions, "*" matches every event.
            return conditions.Count == 0 ? "*" : "*[System[" + string.Join(" and ", conditions) + "]]";
        }

        private static string LevelCondition(string levelFilter)
        {
            // Null, "All" and any unknown value give no level condition. "Info" and "Information"
            // both match levels 0 and 4.
            switch ((levelFilter ?? "All").Trim().ToUpperInvariant())
            {
                case "CRITICAL":
                    return "Level=1";
                case "ERROR":
                    return "(Level=1 or Level=2)";
                case "WARNING":
                    return "Level=3";
                case "INFO":
                case "INFORMATION":
                    return "(Level=0 or Level=4)";
                default:
                    return null;
            }
        }

        private static string FormatTime(DateTime utc)
        {
            // The output is UTC in ISO form with milliseconds and a trailing Z, which XPath
            // compares against @SystemTime.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Levels 4 and 0, a null level and any other value all map to INFO, and 5 maps to DEBUG.
        /// </summary>
        private static string MapLevel(byte? level)
        {
            switch (level)
            {
                case 1:
                    return "CRITICAL";
                case 2:
                    return "ERROR";
                case 3:
                    return "WARNING";
                case 5:
                    return "DEBUG";
                default:
                    return "INFO";
            }
        }
    }
}
