/*
 * Holds the constants, interval range and JSON shape of the export settings. Load and Save store
 * them in the database, and MetricsCsvExporter reads them on each export attempt.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace SensorPulse.Helpers
{
    /// <summary>Settings of the periodic metrics CSV export (Settings → Automation).</summary>
    internal static partial class MetricsCsvExportStore
    {
        /// <summary>
        /// The settings are stored as one JSON value under this key.
        /// </summary>
        public const string SettingKey = "MetricsCsvExport.v1";
        public const int DefaultIntervalMinutes = 5;
        public const int MinIntervalMinutes = 1;
        public const int MaxIntervalMinutes = 60;

        /// <summary>
        /// The default path is built on each access from the data folder.
        /// </summary>
        public static string DefaultPath => Path.Combine(AppPaths.DataFolder, "Exports", "metrics.csv");

        /// <summary>Intervals are 1 to 60 minutes; 0 or less means the default of 5.</summary>
        public static int ClampInterval(int minutes) =>
            minutes <= 0 ? DefaultIntervalMinutes : Math.Min(MaxIntervalMinutes, Math.Max(MinIntervalMinutes, minutes));

        /// <summary>
        /// Only the DataMember properties are serialized, under the lowercase names given here.
        /// </summary>
        [DataContract]
        public sealed class Settings
        {
            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; }

            /// <summary>
            /// The defaults apply only to objects built with new. Deserialized objects rely on Load
            /// to settle the interval and path.
            /// </summary>
            [DataMember(Name = "intervalMinutes")]
            public int IntervalMinutes { get; set; } = DefaultIntervalMinutes;

            [DataMember(Name = "path")]
            public string Path { get; set; } = DefaultPath;

            [DataMember(Name = "useLoggingSet")]
            public bool UseLoggingSet { get; set; }
        }
    }
}
