/*
 * Reduces a flat list of sensor samples to four overlay figures (CPU load, GPU load, CPU
 * temperature and GPU temperature) and formats them as text. Pick scans the samples once, matching
 * on hardware type, sensor type and name substrings. It then falls back to motherboard sensors for
 * CPU temperature and delegates GPU temperature to SelectBestGpuTemperature. Both accept an
 * optional GPU hardware name that narrows GPU sensors to one adapter. Ranking helpers return
 * priorities where lower is better, except the GPU pick score, where higher wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static class OverlayMetricsPicker
    {
        public struct Metrics
        {
            public double? CpuLoad;
            public double? GpuLoad;
            public double? CpuTemp;
            public double? GpuTemp;
        }

        /// <summary>
        /// IsValid distinguishes a real pick from the default value returned when no sensor
        /// qualifies.
        /// </summary>
        public struct GpuTemperatureSelection
        {
            public SensorInfo Info;
            public double Value;
            public bool IsValid;
        }

        /// <summary>
        /// Shorthand for picking across all GPUs with no adapter preference.
        /// </summary>
        public static GpuTemperatureSelection SelectBestGpuTemperature(IReadOnlyList<SensorSample> samples)
        {
            return SelectBestGpuTemperature(samples, null);
        }

        public static GpuTemperatureSelection SelectBestGpuTemperature(
            IReadOnlyList<SensorSample> samples,
            string preferredGpuHardwareName)
        {
            GpuTemperatureSelection winner;
            winner = default(GpuTemperatureSelection);
            if (samples == null || samples.Count == 0)
            {
                return winner;
            }

            // Starting at int.MinValue means the first qualifying sample always wins, whatever its
            // score.
            int bestScore = int.MinValue;
            SensorSample best = null;

            foreach (SensorSample sample in samples)
            {
                // Non-positive readings are skipped as well as NaN, so a sensor reporting 0 °C
                // cannot win.
                if (sample?.Info == null || double.IsNaN(sample.Value) || sample.Value <= 0)
                {
                    continue;
                }

                if (!string.Equals(sample.Info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase) ||
                    !IsGpuHardwareType(sample.Info.HardwareType))
                {
                    continue;
                }

                if (!MatchesPreferredGpu(sample.Info, preferredGpuHardwareName))
                {
                    continue;
                }

                int score = GpuTemperaturePickScore(sample.Info.HardwareType, sample.Info.HardwareName, sample.Info.Name ?? string.Empty);
                // Ties on score go to the hotter reading. Example: an NVIDIA 'GPU Hot Spot' scores
                // 1000 + 500 = 1500 and an NVIDIA 'GPU Core' scores 990 + 500 = 1490, so Hot Spot
                // wins.
                if (score > bestScore || (score == bestScore && sample.Value > (best?.Value ?? 0)))
                {
                    bestScore = score;
                    best = sample;
                }
            }

            if (best == null)
            {
                return winner;
            }

            winner.Info = best.Info;
            winner.Value = best.Value;
            winner.IsValid = true;
            return winner;
        }

        public static Metrics Pick(IReadOnlyList<SensorSample> samples)
        {
            return Pick(samples, null);
        }

        public static Metrics Pick(IReadOnlyList<SensorSample> samples, string preferredGpuHardwareName)
        {
            // Each field stays null when no matching sensor is found; the formatters render null
            // as a dash.
            Metrics result = new Metrics();
            if (samples == null || samples.Count == 0)
            {
                return result;
            }

            // NaN marks 'not seen yet' for the two GPU load groups; PickHigher keeps the maximum
            // of all matches in each group.
            double gpuD3d = double.NaN;
            double gpuCore = double.NaN;
            double? cpuTemp = null;
            // int.MaxValue means no CPU temperature has been chosen yet; any name priority, even
            // the fallback 10, is lower.
            int bestCpuTempPriority = int.MaxValue;

            foreach (SensorSample sample in samples)
            {
                if (sample?.Info == null || double.IsNaN(sample.Value))
                {
                    continue;
                }

                SensorInfo info = sample.Info;
                string hw = info.HardwareType ?? string.Empty;
                string type = info.SensorType ?? string.Empty;
                string name = info.Name ?? string.Empty;

                if (string.Equals(type, "Load", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(hw, "Cpu", StringComparison.OrdinalIgnoreCase) &&
                    IsCpuTotalLoad(name))
                {
                    // If several samples match the total-load names, the last one in list order
                    // wins.
                    result.CpuLoad = sample.Value;
                    continue;
                }

                if (string.Equals(type, "Load", StringComparison.OrdinalIgnoreCase) && IsGpuHardwareType(hw))
                {
                    if (!MatchesPreferredGpu(info, preferredGpuHardwareName))
                    {
                        continue;
                    }

                    // D3D 3D names are tested before the core/memory group and other D3D names
                    // after it, so a name containing both 'GPU Core' and 'D3D' counts as core
                    // load.
                    if (name.IndexOf("D3D 3D", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("D3D High Priority 3D", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        gpuD3d = PickHigher(gpuD3d, sample.Value);
                    }
                    else if (name.IndexOf("GPU Core", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("GPU SoC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("GPU Memory", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        gpuCore = PickHigher(gpuCore, sample.Value);
                    }
                    else if (name.IndexOf("D3D", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        gpuD3d = PickHigher(gpuD3d, sample.Value);
                    }

                    // GPU load samples from a non-matching adapter or with an unrecognised name
                    // are dropped here without reaching the temperature check.
                    continue;
                }

                if (string.Equals(type, "Temperature", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(hw, "Cpu", StringComparison.OrdinalIgnoreCase) &&
                    sample.Value > 0)
                {
                    int priority = CpuTemperaturePriority(name);
                    // Lower priority wins and a higher value breaks ties: Package beats Tctl/Tdie,
                    // then CCD, then Core. Any other name gets 10 but is still used if nothing
                    // better exists.
                    if (priority < bestCpuTempPriority ||
                        (priority == bestCpuTempPriority && sample.Value > (cpuTemp ?? 0)))
                    {
                        bestCpuTempPriority = priority;
                        cpuTemp = sample.Value;
                    }
                }
            }

            // Only when no Cpu-type temperature above 0 was found do motherboard, SuperIO and
            // thermal sensors get a chance.
            if (cpuTemp == null)
            {
                cpuTemp = PickMotherboardCpuTemperature(samples);
            }

            GpuTemperatureSelection gpuTempSelection =
                SelectBestGpuTemperature(samples, preferredGpuHardwareName);
            // A valid selection converts to a nullable value; otherwise GpuTemp stays null.
            double? gpuTemp = gpuTempSelection.IsValid ? gpuTempSelection.Value : (double?)null;

            // D3D engine load is preferred over core or memory load whenever any D3D sample
            // exists, even if the core figure is higher.
            if (!double.IsNaN(gpuD3d))
            {
                result.GpuLoad = gpuD3d;
            }
            else if (!double.IsNaN(gpuCore))
            {
                result.GpuLoad = gpuCore;
            }

            result.CpuTemp = cpuTemp;
            result.GpuTemp = gpuTemp;
            return result;
        }

        /// <summary>
        /// Math.Round here uses banker's rounding, so 12.5 shows as 12 % and 13.5 as 14 %; null or
        /// NaN gives an en dash.
        /// </summary>
        public static string FormatPercent(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value))
            {
                return "–";
            }

            return Math.Round(value.Value, 0).ToString("0", CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>
        /// Same rounding and dash placeholder as FormatPercent, with a Celsius suffix.
        /// </summary>
        public static string FormatTemperature(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value))
            {
                return "–";
            }

            return Math.Round(value.Value, 0).ToString("0", CultureInfo.InvariantCulture) + " °C";
        }

        /// <summary>
        /// Applies the same lower-priority-wins, hotter-breaks-ties rule as the CPU branch of Pick,
        /// but over motherboard-level hardware types.
        /// </summary>
        private static double? PickMotherboardCpuTemperature(IReadOnlyList<SensorSample> samples)
        {
            double? best = null;
            int bestPriority = int.MaxValue;

            foreach (SensorSample sample in samples)
            {
                if (sample?.Info == null || double.IsNaN(sample.Value) || sample.Value <= 0)
                {
                    continue;
                }

                if (!string.Equals(sample.Info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string hw = sample.Info.HardwareType ?? string.Empty;
                if (!string.Equals(hw, "Motherboard", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(hw, "SuperIO", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(hw, "SuperIo", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(hw, "Thermal", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int priority = MotherboardCpuTemperaturePriority(sample.Info.Name);
                // Names ranked 100, such as empty names or names without any CPU hint, are never
                // used, so an unrelated board sensor cannot stand in for CPU temperature.
                if (priority >= 100)
                {
                    continue;
                }

                if (priority < bestPriority || (priority == bestPriority && sample.Value > (best ?? 0)))
                {
                    bestPriority = priority;
                    best = sample.Value;
                }
            }

            return best;
        }

        /// <summary>
        /// Checks run in order and the first match decides; 'vrm' and 'socket' exclude names that
        /// only mention the CPU. Example: 'CPU Socket' misses every earlier test, is excluded from
        /// the 'cpu' branch by 'socket', and ends at 100.
        /// </summary>
        private static int MotherboardCpuTemperaturePriority(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return 100;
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

            if (name.IndexOf("thermal zone", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 15;
            }

            return 100;
        }

        /// <summary>
        /// Exposes the GPU hardware-type test to other classes in the assembly.
        /// </summary>
        internal static bool IsGpuHardwareTypePublic(string hardwareType)
        {
            return IsGpuHardwareType(hardwareType);
        }

        private static bool IsGpuHardwareType(string hardwareType)
        {
            return string.Equals(hardwareType, "Gpu", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(hardwareType, "GpuNvidia", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(hardwareType, "GpuAmd", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(hardwareType, "GpuIntel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches when either name contains the other, ignoring case, so a preference of 'Model X'
        /// matches hardware 'Vendor Model X'. With a preference set, samples without a hardware
        /// name are excluded.
        /// </summary>
        private static bool MatchesPreferredGpu(SensorInfo info, string preferredGpuHardwareName)
        {
            if (string.IsNullOrWhiteSpace(preferredGpuHardwareName))
            {
                return true;
            }

            string hardware = info?.HardwareName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(hardware))
            {
                return false;
            }

            return hardware.IndexOf(preferredGpuHardwareName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   preferredGpuHardwareName.IndexOf(hardware, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Substring checks catch variants that contain 'CPU Total' or 'Processor Total'; 'Total
        /// CPU Usage', 'CPU Utilization' and bare 'Total' must match the whole name.
        /// </summary>
        private static bool IsCpuTotalLoad(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.IndexOf("CPU Total", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.Equals("Total CPU Usage", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("CPU Utilization", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Total", StringComparison.OrdinalIgnoreCase) ||
                   name.IndexOf("Processor Total", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Pick passes an empty string for a missing name, which falls through to 10.
        /// </summary>
        private static int CpuTemperaturePriority(string name)
        {
            if (name.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 0;
            }

            if (name.IndexOf("Tctl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Tdie", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 1;
            }

            if (name.IndexOf("CCD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 2;
            }

            if (name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 3;
            }

            return 10;
        }

        /// <summary>
        /// Lower is preferred; GpuTemperaturePickScore turns it into a score by subtracting ten per
        /// step from 1000.
        /// </summary>
        private static int GpuTemperaturePriority(string name)
        {
            if (name.IndexOf("Hot Spot", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 0;
            }

            if (name.IndexOf("GPU Core", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 1;
            }

            if (name.IndexOf("SoC", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 2;
            }

            if (name.IndexOf("Memory Junction", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 3;
            }

            return 5;
        }

        /// <summary>
        /// Vendor bonuses outweigh sensor choice: discrete AMD gets +200 and integrated AMD gets
        /// -400. With equal names, an NVIDIA Hot Spot (1500) beats a discrete AMD one (1200), and
        /// both beat an integrated one (600). VR SoC and VDDCR rails lose 300.
        /// </summary>
        private static int GpuTemperaturePickScore(string hardwareType, string hardwareName, string sensorName)
        {
            int score = 1000 - (GpuTemperaturePriority(sensorName) * 10);
            if (string.Equals(hardwareType, "GpuNvidia", StringComparison.OrdinalIgnoreCase))
            {
                score += 500;
            }
            else if (string.Equals(hardwareType, "GpuAmd", StringComparison.OrdinalIgnoreCase))
            {
                score += IsIntegratedAmdGpu(hardwareName) ? -400 : 200;
            }

            if (sensorName.IndexOf("VR SoC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                sensorName.IndexOf("VDDCR", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 300;
            }

            return score;
        }

        /// <summary>
        /// Decides by name alone: any adapter whose name contains one of these substrings is
        /// treated as integrated.
        /// </summary>
        private static bool IsIntegratedAmdGpu(string hardwareName)
        {
            if (string.IsNullOrWhiteSpace(hardwareName))
            {
                return false;
            }

            return hardwareName.IndexOf("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   hardwareName.IndexOf("Radeon Graphics", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   hardwareName.IndexOf("Vega", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A NaN current value means nothing was seen before, so the first candidate is taken as
        /// is.
        /// </summary>
        private static double PickHigher(double current, double candidate)
        {
            if (double.IsNaN(current))
            {
                return candidate;
            }

            return Math.Max(current, candidate);
        }
    }
}
