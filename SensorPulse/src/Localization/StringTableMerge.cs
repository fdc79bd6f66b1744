using System;
using System.Collections.Generic;

namespace SensorPulse.Localization
{
    /// <summary>
    /// Merges a locale-specific override table on top of a base string table.
    /// Any key missing from the override table falls back to its base value.
    /// </summary>
    internal static class StringTableMerge
    {
        public static IReadOnlyDictionary<string, string> Overlay(
            IReadOnlyDictionary<string, string> baseTable,
            IReadOnlyDictionary<string, string> overrides)
        {
            // Builds a new ordinal dictionary, leaving both inputs unchanged; override entries
            // replace base values with the same key.
            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in baseTable)
                merged[pair.Key] = pair.Value;

            // A null override table yields a plain copy of the base.
            if (overrides is null)
                return merged;

            foreach (var pair in overrides)
                merged[pair.Key] = pair.Value;

            return merged;
        }
    }
}
