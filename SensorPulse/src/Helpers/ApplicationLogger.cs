using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// The program's log: one file a day in the logs folder beside the program
    /// (logs\SensorPulse-yyyyMMdd.log), read back by the log viewer and the diagnostic export. Each
    /// entry starts a line "yyyy-MM-dd HH:mm:ss.fffZ [LEVEL] [source] message" (UTC); further lines
    /// of a message follow as they are. Entries are buffered and written every two seconds, errors
    /// at once. Logging never throws.
    /// </summary>
    public static class ApplicationLogger
    {
        public enum Verbosity
        {
            Normal = 0,
            Verbose = 1,
            Diagnostic = 2,
        }

        public const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff'Z'";
        private static readonly object Sync = new object();
        private static readonly List<string> Pending = new List<string>();
        private static readonly Timer FlushTimer = new Timer(_ => FlushPendingEntries(), null, Timeout.Infinite, Timeout.Infinite);

        public static Verbosity CurrentVerbosity { get; private set; } = Verbosity.Verbose;

        public static bool IncludesDebug => CurrentVerbosity >= Verbosity.Verbose;

        public static bool IncludesTrace => CurrentVerbosity >= Verbosity.Diagnostic;

        public static string LogFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

        public static void SetVerbosity(Verbosity verbosity)
        {
            CurrentVerbosity = verbosity;
        }

        public static void LogInfo(string message, string source)
        {
            Append("INFO", message, source, false);
        }

        public static void LogWarning(string message, string source)
        {
            Append("WARNING", message, source, false);
        }

        public static void LogAutomation(string message, string source)
        {
            Append("AUTOMATION", message, source, false);
        }

        public static void LogError(Exception exception, string message, string source)
        {
            var text = exception == null ? message : message + Environment.NewLine + exception;
            Append("ERROR", text, source, true);
        }

        /// <summary>Writes the buffered entries now (at shutdown and after errors).</summary>
        public static void FlushPendingEntries()
        {
            lock (Sync)
            {
                if (Pending.Count == 0)
                    return;

                try
                {
                    Directory.CreateDirectory(LogFolder);
                    var path = Path.Combine(LogFolder, "SensorPulse-" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                    File.AppendAllText(path, string.Concat(Pending), Encoding.UTF8);
                }
                catch (Exception)
                {
                    // A log that cannot be written is dropped; logging must not break the caller.
                }

                Pending.Clear();
            }
        }

        private static void Append(string level, string message, string source, bool flushNow)
        {
            var line = DateTime.UtcNow.ToString(TimestampFormat, CultureInfo.InvariantCulture)
                + " [" + level + "] [" + (source ?? string.Empty) + "] " + (message ?? string.Empty) + Environment.NewLine;
            lock (Sync)
            {
                Pending.Add(line);
                if (!flushNow)
                {
                    // The first pending entry starts the two-second wait; later ones ride along.
                    if (Pending.Count == 1)
                        FlushTimer.Change(2000, Timeout.Infinite);
                    return;
                }
            }

            FlushPendingEntries();
        }
    }
}
