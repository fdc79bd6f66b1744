/*
 * Persists three Tools-hub values in one JSON file. Every save reads the whole file, changes one
 * field and rewrites it under a lock, so saving one value keeps the others intact. Loads read the
 * file fresh on each call and fall back to an empty settings object when the file is missing,
 * unreadable or malformed. Each getter then turns a zero or out-of-range value into its default,
 * and each setter ignores NaN, zero or too-small input.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Remembers the Tools hub's panel sizes (storage drives row, benchmark history column) and the
    /// benchmark duration in a JSON file in the data folder, like the grid column layouts beside it.
    /// </summary>
    internal static class ToolsUiSettingsStore
    {
        private const string FileName = "tools-ui-settings.json";
        private const double DefaultStorageDrivesRowHeight = 240;
        private const double MinStorageDrivesRowHeight = 80;
        private const double DefaultBenchmarkHistoryColumnWidth = 320;
        private const double MinBenchmarkHistoryColumnWidth = 260;
        private const double MaxBenchmarkHistoryColumnWidth = 800;
        /// <summary>
        /// Serialises the read-modify-write in Update so two saves of different fields can't
        /// overwrite one another; Load itself runs without the lock.
        /// </summary>
        private static readonly object Gate = new();

        [DataContract]
        private sealed class SettingsDto
        {
            [DataMember(Name = "storageDrivesRowHeight")]
            public double StorageDrivesRowHeight { get; set; }

            [DataMember(Name = "benchmarkHistoryColumnWidth")]
            public double BenchmarkHistoryColumnWidth { get; set; }

            [DataMember(Name = "benchmarkDurationSeconds")]
            public int BenchmarkDurationSeconds { get; set; }
        }

        public static double LoadStorageDrivesRowHeight()
        {
            var height = Load().StorageDrivesRowHeight;
            // A value that was never saved deserialises as 0, which is below the 80 minimum, so it
            // yields the 240 default.
            return height >= MinStorageDrivesRowHeight ? height : DefaultStorageDrivesRowHeight;
        }

        public static void SaveStorageDrivesRowHeight(double height)
        {
            // NaN fails every comparison, so NaN < 80 is false; without the explicit check NaN
            // would be written to the file.
            if (double.IsNaN(height) || height < MinStorageDrivesRowHeight)
                return;
            Update(dto => dto.StorageDrivesRowHeight = height);
        }

        public static double LoadBenchmarkHistoryColumnWidth()
        {
            var width = Load().BenchmarkHistoryColumnWidth;
            // Example: a stored 1000 comes back as 800, a stored 100 as 260, and 0 (never saved)
            // as the 320 default.
            return width > 0 ? Clamp(width) : DefaultBenchmarkHistoryColumnWidth;
        }

        public static void SaveBenchmarkHistoryColumnWidth(double width)
        {
            if (double.IsNaN(width) || width <= 0)
                return;
            // The width is clamped before it is stored as well, so the file only ever holds widths
            // from 260 to 800.
            Update(dto => dto.BenchmarkHistoryColumnWidth = Clamp(width));
        }

        /// <summary>The benchmark duration chosen last ("restored on the next launch"); 0 when none was saved.</summary>
        public static int LoadBenchmarkDurationSeconds() => Load().BenchmarkDurationSeconds;

        public static void SaveBenchmarkDurationSeconds(int seconds)
        {
            // Zero or negative input is ignored, so 0 keeps meaning that no duration was ever
            // saved.
            if (seconds > 0)
                Update(dto => dto.BenchmarkDurationSeconds = seconds);
        }

        private static double Clamp(double width) =>
            Math.Max(MinBenchmarkHistoryColumnWidth, Math.Min(MaxBenchmarkHistoryColumnWidth, width));

        private static void Update(Action<SettingsDto> change)
        {
            lock (Gate)
            {
                var dto = Load();
                change(dto);
                try
                {
                    Directory.CreateDirectory(AppPaths.DataFolder);
                    // File.Create truncates the existing file and the whole DTO is written again,
                    // which is why Update loads the current values first.
                    using var stream = File.Create(GetPath());
                    new DataContractJsonSerializer(typeof(SettingsDto)).WriteObject(stream, dto);
                }
                catch
                {
                    // Panel sizes are a convenience; a failed save keeps the defaults next time.
                }
            }
        }

        private static SettingsDto Load()
        {
            try
            {
                var path = GetPath();
                if (!File.Exists(path))
                    return new SettingsDto();
                using var stream = File.OpenRead(path);
                // A root that doesn't deserialise to SettingsDto yields a fresh DTO instead of
                // null, so callers can read its properties directly.
                return new DataContractJsonSerializer(typeof(SettingsDto)).ReadObject(stream) as SettingsDto ?? new SettingsDto();
            }
            catch
            {
                return new SettingsDto();
            }
        }

        private static string GetPath() => Path.Combine(AppPaths.DataFolder, FileName);
    }
}
