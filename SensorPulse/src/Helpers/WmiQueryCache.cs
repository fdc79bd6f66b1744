/*
 * Runs WQL queries through System.Management and caches each result list under its scope plus
 * query text, compared case-insensitively, for a time the caller chooses (60 seconds by default).
 * The lock guards only the dictionary. The query itself runs outside it, so two threads that miss
 * the same key may both query, and the later store wins. Failed or empty results are cached too,
 * but only for five seconds, which limits how often a broken query is retried. Invalidate removes
 * entries by query text across all scopes, and WmiRow wraps one result object's properties with
 * lenient typed getters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// WMI queries with a short-lived cache keyed by scope and query text. Never throws and never
    /// returns null: a failed, timed-out or unsupported query gives an empty list, kept only briefly.
    /// </summary>
    public static class WmiQueryCache
    {
        /// <summary>
        /// Shorter lifetimes that callers can pass for values that change quickly; an empty result
        /// still falls back to FailureTtl.
        /// </summary>
        public static readonly TimeSpan ThermalTtl = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan TaskManagerTtl = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan FailureTtl = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(10);
        private const string DefaultScope = @"root\cimv2";

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, CacheEntry> Cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyList<WmiRow> Query(string wql, TimeSpan? ttl = null)
        {
            return Query(null, wql, ttl);
        }

        public static IReadOnlyList<WmiRow> Query(string scope, string wql, TimeSpan? ttl = null)
        {
            // A null or blank scope becomes root\cimv2, so Query(wql) and an explicit root\cimv2
            // call share the same cache entry.
            scope = string.IsNullOrWhiteSpace(scope) ? DefaultScope : scope;
            if (string.IsNullOrWhiteSpace(wql))
                return Array.Empty<WmiRow>();

            // The key joins scope and query with '|', e.g. root\cimv2|SELECT * FROM
            // Win32_Processor.
            var key = scope + "|" + wql;
            // The time is taken before the query runs, so expiry counts from the request: with
            // ThermalTtl, a query that takes longer than 2 s stores an entry that has already
            // expired.
            var now = DateTime.UtcNow;
            lock (Sync)
            {
                if (Cache.TryGetValue(key, out var cached) && cached.ExpiresUtc > now)
                    return cached.Rows;
            }

            var rows = Run(scope, wql, out var failed);
            lock (Sync)
            {
                // A failure or zero rows gets FailureTtl (5 s) even when the caller asked for
                // longer; otherwise the caller's ttl applies, or 60 s when none was given.
                // Example: a query that returns no rows under a 60 s ttl runs again after 5 s.
                Cache[key] = new CacheEntry(wql, rows, now + (failed || rows.Count == 0 ? FailureTtl : ttl ?? DefaultTtl));
            }

            return rows;
        }

        /// <summary>Drops the cached results of a query text, in every scope.</summary>
        public static void Invalidate(string wql)
        {
            lock (Sync)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                var stale = new List<string>();
                foreach (var pair in Cache)
                {
                    // Matches the stored query text instead of parsing the key, so entries in
                    // every scope are found; case is ignored, as it is for the keys.
                    if (string.Equals(pair.Value.Wql, wql, StringComparison.OrdinalIgnoreCase))
                        stale.Add(pair.Key);
                }

                foreach (var key in stale)
                    Cache.Remove(key);
            }
        }

        private static IReadOnlyList<WmiRow> Run(string scope, string wql, out bool failed)
        {
            failed = false;
            var rows = new List<WmiRow>();
            try
            {
                // ReturnImmediately yields objects as they arrive, and Timeout bounds each wait; a
                // timeout ends in an exception, which is caught below.
                var options = new EnumerationOptions { Timeout = QueryTimeout, ReturnImmediately = true };
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject item in results)
                    {
                        // Each result object is disposed after its properties are copied into a
                        // plain dictionary, so rows hold no live WMI objects.
                        using (item)
                        {
                            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (var property in item.Properties)
                                values[property.Name] = property.Value;
                            // Rows gathered before a failure partway through are still returned
                            // with failed set, so they stay cached for only 5 s.
                            rows.Add(new WmiRow(values));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WMI missing, access denied, timeout or an unknown class: no rows.
                failed = true;
            }

            return rows;
        }

        /// <summary>
        /// Keeps the query text apart from the key so that Invalidate can match it.
        /// </summary>
        private sealed class CacheEntry
        {
            public CacheEntry(string wql, IReadOnlyList<WmiRow> rows, DateTime expiresUtc)
            {
                Wql = wql;
                Rows = rows;
                ExpiresUtc = expiresUtc;
            }

            public string Wql { get; }
            public IReadOnlyList<WmiRow> Rows { get; }
            public DateTime ExpiresUtc { get; }
        }

        /// <summary>One result object: its property values by name.</summary>
        public sealed class WmiRow
        {
            /// <summary>
            /// Built by Run with a case-insensitive comparer, so property lookups match any casing.
            /// </summary>
            private readonly Dictionary<string, object> _values;

            internal WmiRow(Dictionary<string, object> values)
            {
                _values = values;
            }

            /// <summary>The raw value (arrays stay arrays); null when absent.</summary>
            public object this[string name] => name != null && _values.TryGetValue(name, out var value) ? value : null;

            public string GetString(string name)
            {
                var value = this[name];
                // Null stays null rather than becoming an empty string; other values are converted
                // using the invariant culture.
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            public int GetInt32(string name, int defaultValue = 0)
            {
                return TryConvert(name, v => Convert.ToInt32(v, CultureInfo.InvariantCulture), defaultValue);
            }

            public ulong GetUInt64(string name, ulong defaultValue = 0)
            {
                return TryConvert(name, v => Convert.ToUInt64(v, CultureInfo.InvariantCulture), defaultValue);
            }

            public double GetDouble(string name, double defaultValue = 0)
            {
                return TryConvert(name, v => Convert.ToDouble(v, CultureInfo.InvariantCulture), defaultValue);
            }

            /// <summary>
            /// Shared by the typed getters: a missing property returns the default, and so does a
            /// value that fails format, cast or range checks. Example: GetInt32 on a value of
            /// 5,000,000,000 overflows and returns defaultValue.
            /// </summary>
            private T TryConvert<T>(string name, Func<object, T> convert, T defaultValue)
            {
                var value = this[name];
                if (value == null)
                    return defaultValue;

                try
                {
                    return convert(value);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    return defaultValue;
                }
            }
        }
    }
}
