/*
 * When the sample list has no CPU temperature with a positive value, copies the best-ranked
 * motherboard, SuperIO or thermal-zone temperature and appends it as a CPU temperature row.
 * MotherboardNamePriority scores a sensor name by keywords. IsSupplementSource uses that score to
 * decide which rows qualify. SourcePriority adds a per-type offset, so motherboard names rank
 * ahead of SuperIO and SuperIO ahead of thermal zones. The list is modified in place, and at most
 * one row is added per call.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Adds a CPU temperature row when no live CPU temperature exists and only
    /// motherboard/SuperIO/thermal sensors are available.
    /// </summary>
    internal static class CpuTemperatureSupplement
    {
        /// <summary>
        /// The prefix keeps the supplement's identifier distinct from that of the source row it
        /// copies.
        /// </summary>
        private const string SupplementPrefix = "/cpu-temp-supplement/";

        public static void Apply(List<SensorSample> samples, DateTime timestamp)
        {
            if (samples == null || samples.Count == 0)
            {
                return;
            }

            // CPU temperature rows that are NaN, zero or negative count as absent, so they do not
            // block the supplement.
            if (HasLiveCpuTemperature(samples))
            {
                return;
            }

            var cpuName = FindCpuHardwareName(samples) ?? "CPU";
            // Holds only CPU temperature identifiers, which is where an earlier supplement row
            // would appear.
            var existing = new HashSet<string>(StringComparer.Ordinal);
            foreach (var sample in samples)
            {
                if (IsCpuTemperatureSample(sample))
                {
                    existing.Add(sample.Info.Identifier);
                }
            }

            SensorSample best = null;
            // The strict less-than below means that on equal ranks the earlier sample in list
            // order wins.
            var bestRank = int.MaxValue;
            foreach (var sample in samples)
            {
                // Only NaN is rejected here, so a zero or negative source value can still be
                // chosen and copied.
                if (sample?.Info == null || double.IsNaN(sample.Value) ||
                    !string.Equals(sample.Info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!IsSupplementSource(sample.Info))
                {
                    continue;
                }

                var rank = SourcePriority(sample.Info.HardwareType, sample.Info.Name);
                if (rank < bestRank)
                {
                    bestRank = rank;
                    best = sample;
                }
            }

            if (best == null)
            {
                return;
            }

            // A source identifier such as "/lpc/0/temperature/1" becomes
            // "/cpu-temp-supplement//lpc/0/temperature/1"; if that row already exists (its value
            // not positive, or the method would have returned earlier), nothing is added.
            var identifier = SupplementPrefix + best.Info.Identifier;
            if (existing.Contains(identifier))
            {
                return;
            }

            samples.Add(new SensorSample
            {
                Info = new SensorInfo
                {
                    Identifier = identifier,
                    Name = BuildDisplayName(best.Info.Name),
                    HardwareName = cpuName,
                    HardwareType = "Cpu",
                    SensorType = "Temperature",
                    Unit = "°C"
                },
                Value = best.Value,
                Timestamp = timestamp
            });
        }

        private static bool HasLiveCpuTemperature(IReadOnlyList<SensorSample> samples)
        {
            foreach (var sample in samples)
            {
                if (IsCpuTemperatureSample(sample) && !double.IsNaN(sample.Value) && sample.Value > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsCpuTemperatureSample(SensorSample sample)
        {
            return sample?.Info != null &&
                   string.Equals(sample.Info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(sample.Info.HardwareType, "Cpu", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Motherboard and SuperIO rows qualify only with a CPU-related name (rank below 100); a
        /// Thermal row qualifies whatever its name.
        /// </summary>
        private static bool IsSupplementSource(SensorInfo info)
        {
            var type = info.HardwareType ?? string.Empty;
            if (string.Equals(type, "Motherboard", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "SuperIO", StringComparison.OrdinalIgnoreCase))
            {
                return MotherboardNamePriority(info.Name) < 100;
            }

            if (string.Equals(type, "Thermal", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Motherboard rows rank 0 to 15, SuperIO 20 to 35, and Thermal 40 to 55. For example,
        /// "CPU" ranks 1 on a motherboard, 21 on SuperIO and 41 as a thermal zone. A thermal zone
        /// with an unrecognised name gets 55, the same as a "Thermal Zone" name (40 + 15). The 100
        /// for other types is never compared, because IsSupplementSource filters them out first.
        /// </summary>
        private static int SourcePriority(string hardwareType, string name)
        {
            var type = hardwareType ?? string.Empty;
            var nameRank = MotherboardNamePriority(name);

            if (string.Equals(type, "Motherboard", StringComparison.OrdinalIgnoreCase))
            {
                return nameRank;
            }

            if (string.Equals(type, "SuperIO", StringComparison.OrdinalIgnoreCase))
            {
                return 20 + nameRank;
            }

            if (string.Equals(type, "Thermal", StringComparison.OrdinalIgnoreCase))
            {
                // ACPI thermal zones rank after motherboard and SuperIO sensors.
                if (nameRank >= 100)
                {
                    return 55;
                }

                return 40 + nameRank;
            }

            return 100;
        }

        /// <summary>
        /// The first matching test wins, so order matters. "Thermal Zone CPU" gets 15, not 6. "CPU
        /// Package" gets 0. "CPU VRM" and "CPU Socket" fall through to 100, and so does any name
        /// without a keyword. Checks are case-insensitive substring matches, except that "CPU" and
        /// "CPU Temperature" must match exactly.
        /// </summary>
        private static int MotherboardNamePriority(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return 100;
            }

            if (name.IndexOf("thermal zone", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 15;
            }

            if (name.IndexOf("package", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 0;
            }

            if (name.Equals("CPU", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("CPU Temperature", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (name.IndexOf("tctl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("tdie", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 2;
            }

            if (name.IndexOf("peci", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("tsi", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 3;
            }

            if (name.IndexOf("processor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 4;
            }

            if (name.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("vrm", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 5;
            }

            if (name.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("vrm", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("socket", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 6;
            }

            return 100;
        }

        /// <summary>
        /// Names already containing cpu, package, tctl or tdie are kept as is; others are wrapped,
        /// so "Thermal Zone TZ00" becomes "CPU (Thermal Zone TZ00)" and "Processor" becomes "CPU
        /// (Processor)".
        /// </summary>
        private static string BuildDisplayName(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return "CPU Temperature";
            }

            if (sourceName.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sourceName.IndexOf("package", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sourceName.IndexOf("tctl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sourceName.IndexOf("tdie", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return sourceName;
            }

            return "CPU (" + sourceName + ")";
        }

        /// <summary>
        /// Returns the first non-blank HardwareName among Cpu rows, or null when none exists; Apply
        /// then falls back to "CPU".
        /// </summary>
        private static string FindCpuHardwareName(IReadOnlyList<SensorSample> samples)
        {
            foreach (var sample in samples)
            {
                if (sample?.Info == null || !string.Equals(sample.Info.HardwareType, "Cpu", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(sample.Info.HardwareName))
                {
                    return sample.Info.HardwareName;
                }
            }

            return null;
        }
    }
}
