/*
 * Parses the program's daily log files into entries for a log list and can also empty those files.
 * LoadRecent flushes the logger and skips whole days that lie before the window. It then parses
 * each remaining file line by line and filters the entries by time, level and search text. Finally
 * it sorts all matches newest first and keeps at most MaxEntries. ClearLogs truncates the same
 * files, and files that cannot be read are skipped or read as far as possible instead of failing
 * the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Reads the program's own log files (ApplicationLogger's logs\SensorPulse-yyyyMMdd.log) back for
    /// the Tools → Logs tab: type filter, search text, time window or custom range, newest first.
    /// </summary>
    public sealed class LogViewerService
    {
        /// <summary>Type filter of the SensorPulse log list ("Logs.Filter.*").</summary>
        public enum LogTypeFilter
        {
            All,
            Error,
            Critical,
            Warning,
            Info,
            Automation,
            Debug,
            Trace
        }

        public const string ProductName = "SensorPulse";
        /// <summary>
        /// The cap is applied after sorting, so when more entries match, only the newest are kept:
        /// 5200 matches lose the 200 oldest.
        /// </summary>
        public const int MaxEntries = 5000;

        // "2026-01-02 03:04:05.678Z [LEVEL] [source] message"; other lines continue the entry above.
        private static readonly Regex EntryLine = new Regex(
            @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3})Z \[([A-Za-z]+)\] \[([^\]]*)\] ?(.*)$",
            RegexOptions.Compiled);

        public LogViewerService()
            : this(ApplicationLogger.LogFolder)
        {
        }

        /// <summary>
        /// A null, blank or missing folder is allowed. GetLogFiles then yields no files, so
        /// LoadRecent returns an empty list and ClearLogs returns 0.
        /// </summary>
        public LogViewerService(string logFolder)
        {
            LogFolder = logFolder;
        }

        public string LogFolder { get; }

        public IReadOnlyList<LogEntry> LoadRecent(
            LogTypeFilter typeFilter,
            string searchText,
            int timeWindowMinutes,
            DateTime? customFromUtc,
            DateTime? customToUtc,
            CancellationToken token)
        {
            // Entries still in the logger's buffer are written first so the list is current.
            ApplicationLogger.FlushPendingEntries();

            DateTime? fromUtc = customFromUtc;
            DateTime? toUtc = customToUtc;
            // Any custom bound replaces the relative window. Otherwise a window of 60 gives a
            // lower bound of now minus one hour, and 0 or less means no lower bound at all.
            if (!fromUtc.HasValue && !toUtc.HasValue && timeWindowMinutes > 0)
                fromUtc = DateTime.UtcNow.AddMinutes(-timeWindowMinutes);

            // Search text is trimmed, and blank text becomes null, which MatchesSearch accepts for
            // every entry.
            var search = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim();
            var entries = new List<LogEntry>();
            foreach (var file in GetLogFiles())
            {
                token.ThrowIfCancellationRequested();
                // Files are daily; a file from before the window's first day holds nothing in it.
                if (fromUtc.HasValue && TryGetFileDate(file, out var day) && day < fromUtc.Value.Date)
                    continue;

                foreach (var entry in ReadFile(file, token))
                {
                    // Both bounds are inclusive, so an entry exactly at either bound is kept.
                    if (fromUtc.HasValue && entry.TimestampUtc < fromUtc.Value)
                        continue;
                    if (toUtc.HasValue && entry.TimestampUtc > toUtc.Value)
                        continue;
                    if (!MatchesType(entry.Level, typeFilter) || !MatchesSearch(entry, search))
                        continue;
                    entries.Add(entry);
                }
            }

            // Entries from all files are merged and then ordered by timestamp alone, so the order
            // in which files were read does not decide the final list.
            entries.Sort((a, b) => b.TimestampUtc.CompareTo(a.TimestampUtc));
            if (entries.Count > MaxEntries)
                entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
            return entries;
        }

        /// <summary>Empties every log file (a file in use is emptied, not deleted); returns how many.</summary>
        public int ClearLogs()
        {
            ApplicationLogger.FlushPendingEntries();
            var cleared = 0;
            foreach (var file in GetLogFiles())
            {
                try
                {
                    // FileMode.Truncate empties the existing file in place instead of deleting it.
                    // A file that cannot be opened throws, is skipped and is not counted.
                    using (new FileStream(file, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite))
                    {
                    }

                    cleared++;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return cleared;
        }

        private IEnumerable<string> GetLogFiles()
        {
            if (string.IsNullOrWhiteSpace(LogFolder) || !Directory.Exists(LogFolder))
                return Array.Empty<string>();

            // Sorting the names without regard to case and then reversing them puts later dates
            // first for names that end in yyyyMMdd, so the newest days are read first.
            var files = Directory.GetFiles(LogFolder, "*.log");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            Array.Reverse(files);
            return files;
        }

        private static bool TryGetFileDate(string file, out DateTime day)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            // The date is the text after the last dash, or the whole name if there is no dash, and
            // SensorPulse-yyyyMMdd gives midnight UTC of that day. A name that does not parse
            // returns false, and LoadRecent then reads that file in full.
            var dash = name.LastIndexOf('-');
            return DateTime.TryParseExact(
                dash >= 0 ? name.Substring(dash + 1) : name,
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out day);
        }

        private static List<LogEntry> ReadFile(string file, CancellationToken token)
        {
            var entries = new List<LogEntry>();
            var fileName = Path.GetFileName(file);
            try
            {
                // The logger may be appending while the file is read.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    LogEntry current = null;
                    string line;
                    var lineCount = 0;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Cancellation is checked once every 1024 lines, when the low ten bits of
                        // the count are all zero.
                        if ((++lineCount & 1023) == 0)
                            token.ThrowIfCancellationRequested();

                        var match = EntryLine.Match(line);
                        // A line starts a new entry only when it matches the header pattern and
                        // its timestamp parses. The level is upper-cased so that MatchesType can
                        // compare exactly.
                        if (match.Success && DateTime.TryParseExact(
                                match.Groups[1].Value,
                                "yyyy-MM-dd HH:mm:ss.fff",
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                out var timestamp))
                        {
                            current = new LogEntry
                            {
                                TimestampUtc = timestamp,
                                Level = match.Groups[2].Value.ToUpperInvariant(),
                                Product = ProductName,
                                Source = match.Groups[3].Value,
                                FileName = fileName,
                                Message = match.Groups[4].Value
                            };
                            entries.Add(current);
                        }
                        else if (current != null)
                        {
                            // Any other line is appended to the open entry's message after a
                            // newline. Lines before the file's first header have no entry to join
                            // and are dropped.
                            current.Message += Environment.NewLine + line;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // After an IO or access error, the entries parsed before it are still returned.
            return entries;
        }

        private static bool MatchesType(string level, LogTypeFilter filter)
        {
            switch (filter)
            {
                case LogTypeFilter.All:
                    return true;
                case LogTypeFilter.Error:
                    return level == "ERROR";
                case LogTypeFilter.Critical:
                    // Critical also matches FATAL and Warning also matches WARN, so both spellings
                    // of these levels are found.
                    return level == "CRITICAL" || level == "FATAL";
                case LogTypeFilter.Warning:
                    return level == "WARNING" || level == "WARN";
                case LogTypeFilter.Info:
                    return level == "INFO";
                case LogTypeFilter.Automation:
                    return level == "AUTOMATION";
                case LogTypeFilter.Debug:
                    return level == "DEBUG";
                case LogTypeFilter.Trace:
                    return level == "TRACE";
                default:
                    return true;
            }
        }

        private static bool MatchesSearch(LogEntry entry, string search)
        {
            // A search matches when the message, the source or the level contains the text,
            // compared ordinally and ignoring case.
            return search == null
                || Contains(entry.Message, search)
                || Contains(entry.Source, search)
                || Contains(entry.Level, search);
        }

        private static bool Contains(string text, string search)
        {
            return text != null && text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>One log row: a SensorPulse log entry or a Windows event ("Windows" product).</summary>
        public sealed class LogEntry
        {
            public DateTime TimestampUtc { get; set; }
            public string Level { get; set; }
            public string Product { get; set; }
            public string Source { get; set; }
            public string FileName { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// ReadFile never sets EventId, so it stays null for entries read from the program's
            /// own logs.
            /// </summary>
            public int? EventId { get; set; }

            /// <summary>
            /// An empty or blank source falls back to the file name.
            /// </summary>
            public string DisplaySource => string.IsNullOrWhiteSpace(Source) ? FileName : Source;

            /// <summary>
            /// The timestamp is stored in UTC and shown in local time.
            /// </summary>
            public string TimestampDisplay => TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);

            public string EventIdDisplay => EventId.HasValue ? EventId.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;

            /// <summary>First line only, for the grid's message column.</summary>
            public string MessagePreview
            {
                get
                {
                    var text = Message ?? string.Empty;
                    // The preview ends at the first carriage return or line feed, which hides the
                    // continuation lines that ReadFile appends.
                    var newline = text.IndexOfAny(new[] { '\r', '\n' });
                    return newline >= 0 ? text.Substring(0, newline) : text;
                }
            }
        }
    }
}
