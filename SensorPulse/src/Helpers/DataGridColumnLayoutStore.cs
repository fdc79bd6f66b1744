/*
 * Stores column layouts (order, width, and an optional hidden flag) per grid in one JSON file in
 * the app data folder, keyed by a layout key. LoadGrid reads the whole file and returns one grid's
 * entry. SaveGrid normalizes the incoming columns, then reloads the file, replaces that grid's
 * entry and rewrites the whole file, all inside one lock. Read and write failures are swallowed,
 * so a missing or unreadable file behaves like an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SensorPulse.Helpers
{
    internal static class DataGridColumnLayoutStore
    {
        private const string FileName = "data-grid-column-layouts.json";
        /// <summary>
        /// Held across the load-modify-save sequence so two saves in this process cannot drop each
        /// other's grid entries.
        /// </summary>
        private static readonly object Gate = new();

        [DataContract]
        private sealed class LayoutFileDto
        {
            [DataMember(Name = "grids")]
            public Dictionary<string, GridLayoutDto> Grids { get; set; } =
                new(StringComparer.OrdinalIgnoreCase);
        }

        [DataContract]
        internal sealed class GridLayoutDto
        {
            [DataMember(Name = "columns")]
            public List<ColumnLayoutDto> Columns { get; set; } = new();
        }

        [DataContract]
        internal sealed class ColumnLayoutDto
        {
            [DataMember(Name = "key")]
            public string Key { get; set; }

            [DataMember(Name = "displayIndex")]
            public int DisplayIndex { get; set; }

            [DataMember(Name = "width")]
            public double Width { get; set; } = -1;

            /// <summary>
            /// Omitted from the JSON when null; SaveGrid only ever stores false, so visible columns
            /// carry no flag.
            /// </summary>
            [DataMember(Name = "visible", EmitDefaultValue = false)]
            public bool? Visible { get; set; }
        }

        public static GridLayoutDto? LoadGrid(string layoutKey)
        {
            if (string.IsNullOrWhiteSpace(layoutKey))
                return null;

            lock (Gate)
            {
                var file = LoadFile();
                // Null also results when the file is missing or could not be read, since LoadFile
                // then returns an empty set.
                return file.Grids.TryGetValue(layoutKey, out var grid) ? grid : null;
            }
        }

        public static void SaveGrid(string layoutKey, IEnumerable<ColumnLayoutDto> columns)
        {
            if (string.IsNullOrWhiteSpace(layoutKey) || columns == null)
                return;

            // Columns that are null or have a blank key are dropped and the rest sorted by display
            // index, e.g. keys "a"(2), "b"(0) and one null-key entry save as [b, a].
            var columnList = columns
                .Where(column => !string.IsNullOrWhiteSpace(column?.Key))
                .OrderBy(column => column.DisplayIndex)
                .Select(column => new ColumnLayoutDto
                {
                    Key = column.Key,
                    DisplayIndex = column.DisplayIndex,
                    Width = column.Width,
                    Visible = column.Visible == false ? false : null
                })
                .ToList();

            // Nothing usable leaves the file untouched, so an existing layout is not replaced by
            // an empty one.
            if (columnList.Count == 0)
                return;

            lock (Gate)
            {
                var file = LoadFile();
                // The file is reloaded inside the lock, so other grids' entries written since the
                // last read are kept.
                file.Grids[layoutKey] = new GridLayoutDto { Columns = columnList };
                SaveFile(file);
            }
        }

        private static LayoutFileDto LoadFile()
        {
            try
            {
                var path = GetPath();
                if (!File.Exists(path))
                    return new LayoutFileDto();

                using var stream = File.OpenRead(path);
                var serializer = new DataContractJsonSerializer(typeof(LayoutFileDto));
                // A result of another type, or null, also falls back to an empty set.
                return serializer.ReadObject(stream) as LayoutFileDto ?? new LayoutFileDto();
            }
            catch
            {
                // Any failure, such as malformed JSON or denied access, is treated as no saved
                // layouts.
                return new LayoutFileDto();
            }
        }

        private static void SaveFile(LayoutFileDto dto)
        {
            try
            {
                var path = GetPath();
                // File.Create needs the folder to exist, so it is created first; the call does
                // nothing if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppPaths.DataFolder);

                // Truncates any existing file; the full set of grids is rewritten each time.
                using var stream = File.Create(path);
                var serializer = new DataContractJsonSerializer(typeof(LayoutFileDto));
                serializer.WriteObject(stream, dto ?? new LayoutFileDto());
            }
            catch
            {
            }
        }

        private static string GetPath() => Path.Combine(AppPaths.DataFolder, FileName);
    }
}
