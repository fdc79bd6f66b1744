/*
 * Cleans one batch of sensor samples in place by removing rows that report the same quantity from
 * more than one source. Prune runs five passes in a fixed order, each reading the list as the
 * previous passes left it. PDH CPU counters yield to LibreHardwareMonitor CPU load and clock rows,
 * and direct-GPU NVML rows yield to NVML temperature. LHM GPU rows yield to engine GPU rows with
 * the same metric key, and PDH locale-fallback paths yield to the first variant. Finally, CPU rows
 * sharing a semantic key are collapsed to the highest-priority source when their values agree.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

/// <summary>
/// Removes logically duplicate readings from different collection engines.
/// </summary>
internal static class SensorDuplicatePruner
{
    /// <summary>
    /// Identifier prefixes that mark a sample as coming from a collection engine; anything else is
    /// treated as LHM. A new engine prefix must be added here, or its rows get LHM priority and are
    /// handled by the LHM pruning rules.
    /// </summary>
    private static readonly string[] EngineIdentifierPrefixes =
    {
        "/pdh", "/wmi", "/nvml", "/network", "/dxgi", "/adl", "/gpu-direct"
    };

    /// <summary>
    /// Pulls the core number out of names such as "CPU Core #3" or "Kern 3"; group 1 holds the
    /// digits.
    /// </summary>
    private static readonly Regex LhmCpuCoreName = new(
        @"(?:Core|Kern)\s*#?\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the instance inside \Processor(...), \Processor Information(...) or their German
    /// forms, e.g. "0,3" from \Processor Information(0,3).
    /// </summary>
    private static readonly Regex PdhProcessorInstance = new(
        @"\\(?:Processor(?:\s+Information)?|Prozessor(?:informationen)?)\(([^)]+)\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the GPU index from an identifier segment such as /nvml/0/.
    /// </summary>
    private static readonly Regex NvmlGpuIndex = new(
        @"/nvml/(\d+)/",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null or empty input is left untouched. The passes remove entries, so callers must pass a
    /// mutable list and will see the reduced list afterwards.
    /// </summary>
    public static void Prune(IList<SensorSample> samples)
    {
        if (samples == null || samples.Count == 0)
        {
            return;
        }

        PruneRedundantPdhCpuCounters(samples);
        PruneDirectGpuWhenNvmlPresent(samples);
        PruneGpuLhmDuplicatesWhenEnginePresent(samples);
        PruneLocaleFallbackPdhCounters(samples);
        // Value-based collapsing runs last, so the source-specific rules above have already
        // removed their rows before values are compared.
        PruneValueDuplicates(samples);
    }

    /// <summary>
    /// Drops raw PDH locale fallback paths (e.g. -de-alt) when a canonical path with the same values exists.
    /// </summary>
    private static void PruneLocaleFallbackPdhCounters(IList<SensorSample> samples)
    {
        // Maps each locale-stripped PDH identifier to the index of the first row that produced it;
        // that first row is the reference, whether or not it carries a suffix.
        var canonicalByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < samples.Count; i++)
        {
            var id = samples[i]?.Info?.Identifier;
            if (string.IsNullOrEmpty(id) || !id.StartsWith("/pdh/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var key = StripLocaleFallbackSuffix(id);
            if (!canonicalByKey.ContainsKey(key))
            {
                canonicalByKey[key] = i;
            }
        }

        // Walking backwards keeps indices valid during RemoveAt. Because every reference index is
        // the lowest for its key, removals above it never shift it. A variant is only dropped when
        // its value is near the reference value.
        for (var i = samples.Count - 1; i >= 0; i--)
        {
            var id = samples[i]?.Info?.Identifier;
            if (string.IsNullOrEmpty(id) || !id.StartsWith("/pdh/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var key = StripLocaleFallbackSuffix(id);
            if (!canonicalByKey.TryGetValue(key, out var originalIndex) || originalIndex == i)
            {
                continue;
            }

            if (ValuesAreNearDuplicate(samples[originalIndex].Value, samples[i].Value))
            {
                samples.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// "/pdh/x-de-alt" and "/pdh/x-de" both reduce to "/pdh/x"; other identifiers come back
    /// unchanged.
    /// </summary>
    private static string StripLocaleFallbackSuffix(string identifier)
    {
        if (identifier.EndsWith("-de-alt", StringComparison.OrdinalIgnoreCase))
        {
            return identifier.Substring(0, identifier.Length - "-de-alt".Length);
        }

        if (identifier.EndsWith("-de", StringComparison.OrdinalIgnoreCase))
        {
            return identifier.Substring(0, identifier.Length - "-de".Length);
        }

        return identifier;
    }

    /// <summary>
    /// LHM exposes CPU core load and clocks; PDH adds the same metrics as duplicate rows.
    /// </summary>
    private static void PruneRedundantPdhCpuCounters(IList<SensorSample> samples)
    {
        // Load only counts when the LHM name looks like a CPU utilization row, whereas any LHM CPU
        // clock or frequency row enables clock pruning.
        var hasLhmLoad = false;
        var hasLhmClock = false;

        for (var i = 0; i < samples.Count; i++)
        {
            var info = samples[i]?.Info;
            if (info == null || !IsLhmSample(info) || !IsCpu(info))
            {
                continue;
            }

            var type = info.SensorType ?? string.Empty;
            if (type.Equals("Load", StringComparison.OrdinalIgnoreCase) &&
                LooksLikeCpuUtilizationName(info.Name))
            {
                hasLhmLoad = true;
            }

            if (type.Equals("Clock", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("Frequency", StringComparison.OrdinalIgnoreCase))
            {
                hasLhmClock = true;
            }
        }

        if (!hasLhmLoad && !hasLhmClock)
        {
            return;
        }

        // Only PDH rows whose path is a processor counter are candidates. A load metric is removed
        // only when LHM load exists, and a frequency metric only when LHM clock exists, so each
        // kind is pruned independently.
        for (var i = samples.Count - 1; i >= 0; i--)
        {
            var info = samples[i]?.Info;
            if (info == null || !IsPdhCpuCounter(info))
            {
                continue;
            }

            var metric = GetPdhCpuMetric(info);
            if (hasLhmLoad && (metric == "core-load" || metric == "processor-utility"))
            {
                samples.RemoveAt(i);
                continue;
            }

            if (hasLhmClock && metric == "core-frequency")
            {
                samples.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// When NVML reports a GPU temperature, drop the direct-GPU NVML rows.
    /// </summary>
    private static void PruneDirectGpuWhenNvmlPresent(IList<SensorSample> samples)
    {
        var hasNvmlTemperature = false;
        for (var i = 0; i < samples.Count; i++)
        {
            var id = samples[i]?.Info?.Identifier;
            // The direct rows themselves contain "/nvml/" and do not count as NVML being present.
            if (string.IsNullOrEmpty(id) || id.StartsWith("/gpu-direct/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Presence is detected by an identifier that contains /nvml/ and ends in /temperature;
            // the first match is enough.
            if (id.IndexOf("/nvml/", StringComparison.OrdinalIgnoreCase) >= 0 &&
                id.EndsWith("/temperature", StringComparison.OrdinalIgnoreCase))
            {
                hasNvmlTemperature = true;
                break;
            }
        }

        if (!hasNvmlTemperature)
        {
            return;
        }

        // Removes only identifiers that begin with /gpu-direct/nvml/; other direct-GPU rows
        // survive.
        for (var i = samples.Count - 1; i >= 0; i--)
        {
            var id = samples[i]?.Info?.Identifier;
            if (!string.IsNullOrEmpty(id) &&
                id.StartsWith("/gpu-direct/nvml/", StringComparison.OrdinalIgnoreCase))
            {
                samples.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// GPU rows from the collection engines replace overlapping GPU rows from LHM.
    /// </summary>
    private static void PruneGpuLhmDuplicatesWhenEnginePresent(IList<SensorSample> samples)
    {
        // Collects the metric keys reported by engine GPU rows. A key is the GPU scope plus the
        // metric, so rows for different GPUs never collide.
        var engineMetricKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < samples.Count; i++)
        {
            var info = samples[i]?.Info;
            if (info == null || !IsEngineSample(info) || !IsGpu(info))
            {
                continue;
            }

            var key = BuildGpuMetricKey(info);
            if (!string.IsNullOrEmpty(key))
            {
                engineMetricKeys.Add(key);
            }
        }

        if (engineMetricKeys.Count == 0)
        {
            return;
        }

        // An LHM GPU row is dropped only when an engine row produced exactly the same scope|metric
        // key, whatever the values are.
        for (var i = samples.Count - 1; i >= 0; i--)
        {
            var info = samples[i]?.Info;
            if (info == null || !IsLhmSample(info) || !IsGpu(info))
            {
                continue;
            }

            var key = BuildGpuMetricKey(info);
            if (!string.IsNullOrEmpty(key) && engineMetricKeys.Contains(key))
            {
                samples.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Groups CPU rows by semantic key, keeps the highest-priority row of each group and removes
    /// the others whose value is within tolerance of it. Rows whose values differ stay, so when two
    /// sources disagree both remain.
    /// </summary>
    private static void PruneValueDuplicates(IList<SensorSample> samples)
    {
        var buckets = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < samples.Count; i++)
        {
            var info = samples[i]?.Info;
            if (info == null || !IsCpu(info))
            {
                continue;
            }

            var key = BuildCpuSemanticKey(info);
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            if (!buckets.TryGetValue(key, out var indices))
            {
                indices = new List<int>();
                buckets[key] = indices;
            }

            indices.Add(i);
        }

        foreach (var bucket in buckets)
        {
            if (bucket.Value.Count <= 1)
            {
                continue;
            }

            var bestIndex = ChooseBestIndex(samples, bucket.Value);
            for (var j = 0; j < bucket.Value.Count; j++)
            {
                var index = bucket.Value[j];
                if (index == bestIndex)
                {
                    continue;
                }

                if (!ValuesAreNearDuplicate(samples[bestIndex].Value, samples[index].Value))
                {
                    continue;
                }

                // Removed rows are nulled rather than deleted so the stored bucket indices still
                // point at the right rows; the backward sweep below then compacts the list.
                samples[index] = null!;
            }
        }

        for (var i = samples.Count - 1; i >= 0; i--)
        {
            if (samples[i] == null)
            {
                samples.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Ties keep the earliest index, because only a strictly higher priority replaces the current
    /// best.
    /// </summary>
    private static int ChooseBestIndex(IList<SensorSample> samples, List<int> indices)
    {
        var bestIndex = indices[0];
        var bestScore = GetSourcePriority(samples[bestIndex]?.Info);
        for (var i = 1; i < indices.Count; i++)
        {
            var index = indices[i];
            var score = GetSourcePriority(samples[index]?.Info);
            if (score > bestScore)
            {
                bestIndex = index;
                bestScore = score;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Near duplicates differ by at most 0.5 absolutely or by 0.5% of the larger magnitude.
    /// Example: 3000 and 3012 differ by 12, and 12 / 3012 is about 0.004, so they match. 10 and 11
    /// differ by 1, which is about 9% of 11, so they do not. NaN on either side never matches.
    /// </summary>
    private static bool ValuesAreNearDuplicate(double a, double b)
    {
        if (double.IsNaN(a) || double.IsNaN(b))
        {
            return false;
        }

        var absDiff = Math.Abs(a - b);
        if (absDiff <= 0.5)
        {
            return true;
        }

        var maxMagnitude = Math.Max(Math.Abs(a), Math.Abs(b));
        if (maxMagnitude <= 0.001)
        {
            return absDiff <= 0.001;
        }

        return absDiff / maxMagnitude <= 0.005;
    }

    /// <summary>
    /// Only load, clock, frequency and temperature rows get a key, shaped type:metric:instance, and
    /// a missing instance becomes total. Example: a PDH identifier containing \Processor
    /// Information(0,3) with a name containing Processor Time gives load:core-load:3.
    /// </summary>
    private static string BuildCpuSemanticKey(SensorInfo info)
    {
        var type = (info.SensorType ?? string.Empty).ToLowerInvariant();
        if (type != "load" && type != "clock" && type != "frequency" && type != "temperature")
        {
            return null;
        }

        var instance = ExtractCpuInstance(info);
        var metric = NormalizeMetricName(info.Name, info.Identifier);
        if (string.IsNullOrEmpty(metric))
        {
            return null;
        }

        return type + ":" + metric + ":" + (instance ?? "total");
    }

    private static string BuildGpuMetricKey(SensorInfo info)
    {
        var metric = BuildGpuMetricName(info);
        if (string.IsNullOrEmpty(metric))
        {
            return null;
        }

        return GetGpuDedupScope(info) + "|" + metric;
    }

    /// <summary>
    /// Checks run in order and the first match wins; each one accepts either an identifier fragment
    /// or a sensor type plus name words. Examples: a Load row named "GPU Core" gives load:core, one
    /// named "GPU Memory Controller" falls through to load:memory-controller, and every fan-type
    /// row maps to fan:primary.
    /// </summary>
    private static string BuildGpuMetricName(SensorInfo info)
    {
        var type = (info.SensorType ?? string.Empty).ToLowerInvariant();
        var name = (info.Name ?? string.Empty).Trim().ToLowerInvariant();
        var id = info.Identifier ?? string.Empty;

        if (id.IndexOf("/temperature", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "temperature" && name.Contains("core")))
        {
            return "temperature:core";
        }

        if (id.IndexOf("/memory-temperature", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "temperature" && name.Contains("memory")))
        {
            return "temperature:memory";
        }

        if (id.IndexOf("/gpu-load", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "load" && name.Contains("core") && !name.Contains("memory")))
        {
            return "load:core";
        }

        if (id.IndexOf("/memory-controller-load", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "load" && name.Contains("memory controller")))
        {
            return "load:memory-controller";
        }

        if (id.IndexOf("/memory-used-percent", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "load" && name.Contains("memory used")))
        {
            return "load:memory-used";
        }

        if (id.IndexOf("/graphics-clock", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "clock" && name.Contains("core")))
        {
            return "clock:core";
        }

        if (id.IndexOf("/memory-clock", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "clock" && name.Contains("memory")))
        {
            return "clock:memory";
        }

        if (id.IndexOf("/power", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (type == "power" && name.Contains("package")))
        {
            return "power:package";
        }

        if (id.IndexOf("/fan", StringComparison.OrdinalIgnoreCase) >= 0 || type == "fan")
        {
            return "fan:primary";
        }

        return null;
    }

    /// <summary>
    /// The scope keeps GPUs apart. Intel hardware shares "igpu", and NVML rows use their index
    /// ("/nvml/0/" gives dgpu:0). ADL rows use the segment after /adl/, and LHM rows use the
    /// segment after /lhm/gpu/ when it starts with a digit. Anything else falls back to a slug of
    /// the hardware name.
    /// </summary>
    private static string GetGpuDedupScope(SensorInfo info)
    {
        if (string.Equals(info.HardwareType, "GpuIntel", StringComparison.OrdinalIgnoreCase))
        {
            return "igpu";
        }

        var id = info.Identifier ?? string.Empty;
        var nvml = NvmlGpuIndex.Match(id);
        if (nvml.Success)
        {
            return "dgpu:" + nvml.Groups[1].Value;
        }

        var adlMarker = id.IndexOf("/adl/", StringComparison.OrdinalIgnoreCase);
        if (adlMarker >= 0)
        {
            var start = adlMarker + "/adl/".Length;
            var end = id.IndexOf('/', start);
            var adl = end > start ? id.Substring(start, end - start) : id.Substring(start);
            if (!string.IsNullOrEmpty(adl))
            {
                return "dgpu:" + adl;
            }
        }

        var lhmMarker = id.IndexOf("/lhm/gpu/", StringComparison.OrdinalIgnoreCase);
        if (lhmMarker >= 0)
        {
            var start = lhmMarker + "/lhm/gpu/".Length;
            var end = id.IndexOf('/', start);
            var hardware = end > start ? id.Substring(start, end - start) : id.Substring(start);
            if (!string.IsNullOrEmpty(hardware) && char.IsDigit(hardware[0]))
            {
                return "dgpu:" + hardware;
            }
        }

        return "dgpu:" + NormalizeGpuHardwareSlug(info.HardwareName);
    }

    /// <summary>
    /// Drops a trailing " #n" marker, lowercases the name and turns spaces into hyphens: "Example
    /// GPU #2" becomes "example-gpu". A blank name gives "unknown".
    /// </summary>
    private static string NormalizeGpuHardwareSlug(string hardwareName)
    {
        if (string.IsNullOrWhiteSpace(hardwareName))
        {
            return "unknown";
        }

        var slug = hardwareName.Trim();
        var index = slug.LastIndexOf(" #", StringComparison.Ordinal);
        if (index >= 0)
        {
            slug = slug.Substring(0, index).TrimEnd();
        }

        return slug.ToLowerInvariant().Replace(' ', '-');
    }

    /// <summary>
    /// Tries, in order, the PDH processor pattern, an LHM core number in the name, any
    /// parenthesised text in the identifier, and finally a total/gesamt word in the name; null
    /// means no instance was found.
    /// </summary>
    private static string ExtractCpuInstance(SensorInfo info)
    {
        var id = info.Identifier ?? string.Empty;
        var match = PdhProcessorInstance.Match(id);
        if (match.Success)
        {
            return NormalizeProcessorInstance(match.Groups[1].Value);
        }

        var coreMatch = LhmCpuCoreName.Match(info.Name ?? string.Empty);
        if (coreMatch.Success)
        {
            return coreMatch.Groups[1].Value;
        }

        var open = id.IndexOf('(');
        var close = id.IndexOf(')', open + 1);
        if (open >= 0 && close > open)
        {
            var instance = id.Substring(open + 1, close - open - 1).Trim();
            if (instance.Equals("_Total", StringComparison.OrdinalIgnoreCase))
            {
                return "total";
            }

            return NormalizeProcessorInstance(instance);
        }

        var name = info.Name ?? string.Empty;
        return name.IndexOf("total", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("gesamt", StringComparison.OrdinalIgnoreCase) >= 0
            ? "total"
            : null;
    }

    /// <summary>
    /// "_Total" and "Total" become total. For a group,index form such as "0,3", only the part after
    /// the first comma is kept, giving "3".
    /// </summary>
    private static string NormalizeProcessorInstance(string instance)
    {
        if (string.IsNullOrWhiteSpace(instance))
        {
            return null;
        }

        var trimmed = instance.Trim();
        if (trimmed.Equals("_Total", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Total", StringComparison.OrdinalIgnoreCase))
        {
            return "total";
        }

        var comma = trimmed.IndexOf(',');
        if (comma >= 0 && comma + 1 < trimmed.Length)
        {
            return trimmed.Substring(comma + 1).Trim();
        }

        return trimmed;
    }

    /// <summary>
    /// Searches the name and the lowercased identifier together. Processor counter paths are tried
    /// first with looser words, so "utility" or "frequency" anywhere decides the metric; other rows
    /// need the fuller phrases. Rows that reach the fallback get their trimmed lowercase name, so
    /// they only group with rows of an identical name.
    /// </summary>
    private static string NormalizeMetricName(string name, string identifier)
    {
        var id = (identifier ?? string.Empty).ToLowerInvariant();
        var n = ((name ?? string.Empty) + " " + id).ToLowerInvariant();

        if (IsProcessorCounterPath(id))
        {
            if (n.Contains("utility") || n.Contains("auslastung"))
            {
                return "processor-utility";
            }

            if (n.Contains("frequency") || n.Contains("frequenz") || n.Contains("takt"))
            {
                return "core-frequency";
            }

            if (n.Contains("processor time") || n.Contains("prozessorzeit") ||
                n.Contains("core load") || n.Contains("% processor"))
            {
                return "core-load";
            }
        }

        if (n.Contains("core load") || n.Contains("processor time") || n.Contains("prozessorzeit"))
        {
            return "core-load";
        }

        if (n.Contains("processor utility") || n.Contains("prozessorauslastung"))
        {
            return "processor-utility";
        }

        if (n.Contains("core frequency") || n.Contains("processor frequency") || n.Contains("takt"))
        {
            return "core-frequency";
        }

        if (n.Contains("package") || n.Contains("cpu total") || n.Contains("gesamt"))
        {
            return "package";
        }

        return (name ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static bool IsProcessorCounterPath(string identifierLower)
    {
        if (string.IsNullOrEmpty(identifierLower))
        {
            return false;
        }

        return identifierLower.IndexOf("\\processor(", StringComparison.Ordinal) >= 0 ||
               identifierLower.IndexOf("\\processor information(", StringComparison.Ordinal) >= 0 ||
               identifierLower.IndexOf("\\prozessor(", StringComparison.Ordinal) >= 0 ||
               identifierLower.IndexOf("\\prozessorinformationen(", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Uses the same phrase rules as the non-path branch of NormalizeMetricName, without the
    /// package case; null means the row is not one of the three prunable metrics.
    /// </summary>
    private static string GetPdhCpuMetric(SensorInfo info)
    {
        var n = ((info.Name ?? string.Empty) + " " + (info.Identifier ?? string.Empty)).ToLowerInvariant();
        if (n.Contains("core load") || n.Contains("processor time") || n.Contains("prozessorzeit"))
        {
            return "core-load";
        }

        if (n.Contains("processor utility") || n.Contains("prozessorauslastung"))
        {
            return "processor-utility";
        }

        if (n.Contains("core frequency") || n.Contains("processor frequency") || n.Contains("takt"))
        {
            return "core-frequency";
        }

        return null;
    }

    /// <summary>
    /// A broad word test: almost any CPU load name containing core, total, processor or load, or
    /// their German forms, qualifies.
    /// </summary>
    private static bool LooksLikeCpuUtilizationName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var lower = name.ToLowerInvariant();
        return lower.Contains("core")
            || lower.Contains("kern")
            || lower.Contains("total")
            || lower.Contains("gesamt")
            || lower.Contains("package")
            || lower.Contains("processor")
            || lower.Contains("prozessor")
            || lower.Contains("utility")
            || lower.Contains("load");
    }

    /// <summary>
    /// Requires both a /pdh prefix and a processor object in the path, compared case-insensitively.
    /// </summary>
    private static bool IsPdhCpuCounter(SensorInfo info)
    {
        var id = info.Identifier ?? string.Empty;
        if (!id.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return id.IndexOf("\\Processor(", StringComparison.OrdinalIgnoreCase) >= 0 ||
               id.IndexOf("\\Processor Information(", StringComparison.OrdinalIgnoreCase) >= 0 ||
               id.IndexOf("\\Prozessor(", StringComparison.OrdinalIgnoreCase) >= 0 ||
               id.IndexOf("\\Prozessorinformationen(", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsEngineSample(SensorInfo info)
    {
        var id = info?.Identifier ?? string.Empty;
        for (var i = 0; i < EngineIdentifierPrefixes.Length; i++)
        {
            if (id.StartsWith(EngineIdentifierPrefixes[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsLhmSample(SensorInfo info)
    {
        return !IsEngineSample(info);
    }

    private static bool IsCpu(SensorInfo info)
    {
        return string.Equals(info.HardwareType, "Cpu", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGpu(SensorInfo info)
    {
        return (info.HardwareType ?? string.Empty).StartsWith("Gpu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// LHM rows rank highest at 100, followed by direct GPU, NVML, ADL, WMI, PDH and network. An
    /// engine prefix without its own rule, such as /dxgi, gets 50. A null info has an empty
    /// identifier and so counts as LHM.
    /// </summary>
    private static int GetSourcePriority(SensorInfo info)
    {
        var id = info?.Identifier ?? string.Empty;
        if (IsLhmSample(info))
        {
            return 100;
        }

        if (id.StartsWith("/gpu-direct", StringComparison.OrdinalIgnoreCase))
        {
            return 95;
        }

        if (id.StartsWith("/nvml", StringComparison.OrdinalIgnoreCase))
        {
            return 90;
        }

        if (id.StartsWith("/adl", StringComparison.OrdinalIgnoreCase))
        {
            return 85;
        }

        if (id.StartsWith("/wmi", StringComparison.OrdinalIgnoreCase))
        {
            return 30;
        }

        if (id.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase))
        {
            return 20;
        }

        if (id.StartsWith("/network", StringComparison.OrdinalIgnoreCase))
        {
            return 15;
        }

        return 50;
    }
}
