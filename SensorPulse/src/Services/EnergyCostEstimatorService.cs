/*
 * Estimates electricity use and its cost from repeated batches of sensor readings. Each
 * ObserveSamples call reduces a batch to one system wattage, preferring PSU sensors, then sensors
 * whose names mark a system total, then a per-hardware sum of component sensors. It multiplies
 * that wattage by the time since the previous accepted batch and adds the result to a session
 * total and a per-UTC-day total. The display and snapshot methods read this shared instance state
 * and multiply energy by the price per kWh passed to each call. EnergyCostSnapshot holds a
 * read-only copy of those figures.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    public sealed class EnergyCostEstimatorService
    {
        /// <summary>
        /// Wattage of the latest batch that summed above zero; a batch that sums to zero leaves it
        /// unchanged.
        /// </summary>
        private double _lastWatts;
        private double _sessionKwh;
        private double _todayKwh;
        /// <summary>
        /// MinValue means no batch has been accepted yet, so the first accepted batch only sets the
        /// time base and adds no energy.
        /// </summary>
        private DateTime _lastSampleUtc = DateTime.MinValue;
        /// <summary>
        /// UTC date that _todayKwh belongs to; only EnsureToday changes it.
        /// </summary>
        private DateTime _todayDate = DateTime.MinValue;

        // Filtru anti-spike pentru senzori defecti; limita rezonabila pentru consum de sistem.
        private const double MaxSensorWatts = 2500;
        /// <summary>
        /// Integrates the batch's wattage over the interval since the previous accepted batch, so
        /// the new reading stands for the whole gap. Null, empty or powerless batches change
        /// nothing.
        /// </summary>
        public void ObserveSamples(IReadOnlyList<SensorSample> samples)
        {
            if (samples == null || samples.Count == 0)
                return;

            double watts = SumPowerWatts(samples);
            // Returning before the timestamp is updated means the next interval is measured from
            // the last batch that had power.
            if (watts <= 0)
                return;

            var now = DateTime.UtcNow;

            if (_lastSampleUtc != DateTime.MinValue)
            {
                double hours = (now - _lastSampleUtc).TotalHours;
                // Gaps of one hour or more, and zero or negative gaps such as a clock moving back,
                // add no energy. The timestamp below still moves forward, so accumulation resumes
                // from this sample.
                if (hours > 0 && hours < 1)
                {
                    // Watt-hours divided by 1000; for example, 200 W over 2 seconds gives 200 × (2
                    // / 3600) / 1000 ≈ 0.000111 kWh.
                    double kwhDelta = (watts * hours) / 1000.0;
                    _sessionKwh += kwhDelta;
                    // Runs before the add so that a UTC date change clears the previous day's
                    // total first and the delta counts toward the new day.
                    EnsureToday(now);
                    _todayKwh += kwhDelta;
                }
            }

            _lastSampleUtc = now;
            _lastWatts = watts;
        }

        /// <summary>
        /// True once any wattage or energy has been recorded; the same test is repeated by
        /// EnergyCostSnapshot.HasData.
        /// </summary>
        public bool HasData => _lastWatts > 0 || _sessionKwh > 0 || _todayKwh > 0;

        /// <summary>
        /// Both costs are energy times the given price, so a price of zero yields zero costs while
        /// wattage and kWh are still reported.
        /// </summary>
        public EnergyCostSnapshot CreateSnapshot(double eurPerKwh)
        {
            return new EnergyCostSnapshot(
                _lastWatts,
                _sessionKwh,
                _todayKwh,
                _sessionKwh * eurPerKwh,
                _todayKwh * eurPerKwh);
        }

        public string BuildSessionTotalDisplay(double eurPerKwh)
        {
            if (!HasData)
                return string.Empty;

            // Example: 0.1234 kWh at 0.25 per kWh gives 0.03085, which the "0.##" format rounds to
            // "0.03" with a dot separator regardless of the current culture.
            double price = _sessionKwh * eurPerKwh;
            return Loc.Format("EnergyCost.TotalPrice", price.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }

        public string BuildSummary(double eurPerKwh)
        {
            // This check looks only at session energy and last wattage, not at the today total.
            if (_sessionKwh <= 0 && _lastWatts <= 0)
                return Loc.Get("EnergyCost.NoData");

            double costSession = _sessionKwh * eurPerKwh;
            double costToday = _todayKwh * eurPerKwh;

            return Loc.Format(
                "EnergyCost.Summary",
                _lastWatts.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                _sessionKwh.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                costSession.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                _todayKwh.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                costToday.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Resets the daily total when the UTC calendar date of nowUtc differs from the stored one.
        /// The first call always resets, because the stored date starts as MinValue.
        /// </summary>
        private void EnsureToday(DateTime nowUtc)
        {
            var day = nowUtc.Date;
            if (_todayDate == day)
                return;

            _todayDate = day;
            _todayKwh = 0;
        }

        /// <summary>
        /// Consum sistem: preferă senzorii de pe hardware PSU,
        /// apoi senzorii cu nume „total/system/input”, apoi suma pe hardware
        /// (CPU package + GPU board + alți senzori boxed).
        /// </summary>
        private static double SumPowerWatts(IReadOnlyList<SensorSample> samples)
        {
            // The out value is discarded; the later steps read sample.Value directly from the
            // samples that passed the filter.
            var powerSamples = new List<SensorSample>();
            foreach (var s in samples)
            {
                if (TryGetConsumptivePowerWatts(s, out _))
                    powerSamples.Add(s);
            }

            if (powerSamples.Count == 0)
                return 0;

            // Each source is used only when it sums above zero, and the first such source wins.
            // This keeps a PSU reading from being added on top of the component sensors it already
            // includes.
            double psu = SumPsuPowerWatts(powerSamples);
            if (psu > 0)
                return psu;

            double named = SumNamedSystemTotalPowerWatts(powerSamples);
            if (named > 0)
                return named;

            return SumComponentPowerWatts(powerSamples);
        }

        /// <summary>
        /// Accepts only active, non-NaN samples of type "Power" (case-insensitive) whose value lies
        /// in (0, MaxSensorWatts] and whose name is not a limit or rating.
        /// </summary>
        private static bool TryGetConsumptivePowerWatts(SensorSample sample, out double watts)
        {
            watts = 0;
            if (sample?.Info == null || sample.Info.IsInactive || double.IsNaN(sample.Value))
                return false;

            if (!string.Equals(sample.Info.SensorType, "Power", StringComparison.OrdinalIgnoreCase))
                return false;

            // Ignoră senzori afișați ca 0 W sau peste limita rezonabilă.
            // Valorile de putere negative sunt de asemenea semn de senzor defect.
            if (sample.Value <= 0 || sample.Value > MaxSensorWatts)
                return false;

            if (IsExcludedPowerSensorName(sample.Info.Name))
                return false;

            watts = sample.Value;
            return true;
        }

        /// <summary>
        /// Matches names that describe a cap or a rating rather than a draw. For example, "Maximum
        /// Power" is excluded, while "Maximum Clock" and "Package Power" are kept. Blank names are
        /// never excluded.
        /// </summary>
        private static bool IsExcludedPowerSensorName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            return name.IndexOf("power limit", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("tdp", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("rated", StringComparison.OrdinalIgnoreCase) >= 0
                || (name.IndexOf("maximum", StringComparison.OrdinalIgnoreCase) >= 0
                    && name.IndexOf("power", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Adds every accepted sample whose hardware type contains "Psu", so two PSU sensors
        /// reporting 150 W and 20 W give 170.
        /// </summary>
        private static double SumPsuPowerWatts(IReadOnlyList<SensorSample> powerSamples)
        {
            double sum = 0;
            bool found = false;
            foreach (var s in powerSamples)
            {
                if (!IsPsuHardware(s.Info.HardwareType))
                    continue;

                sum += s.Value;
                found = true;
            }

            return found ? sum : 0;
        }

        /// <summary>
        /// Sums across all hardware types, so if two devices each expose a matching name, both
        /// readings are added.
        /// </summary>
        private static double SumNamedSystemTotalPowerWatts(IReadOnlyList<SensorSample> powerSamples)
        {
            double sum = 0;
            bool found = false;
            foreach (var s in powerSamples)
            {
                if (!IsSystemTotalPowerName(s.Info.Name))
                    continue;

                sum += s.Value;
                found = true;
            }

            return found ? sum : 0;
        }

        /// <summary>
        /// Buckets the non-PSU samples by GetPowerHardwareKey and adds one representative figure
        /// per bucket. Summing every sensor directly would count overlapping readings from the same
        /// device several times.
        /// </summary>
        private static double SumComponentPowerWatts(IReadOnlyList<SensorSample> powerSamples)
        {
            var byHardware = new Dictionary<string, List<SensorSample>>(StringComparer.Ordinal);
            foreach (var s in powerSamples)
            {
                if (IsPsuHardware(s.Info.HardwareType))
                    continue; // PSU AC includes GPU/CPU; exclude from DC aggregate.

                string key = GetPowerHardwareKey(s.Info);
                if (!byHardware.TryGetValue(key, out var list))
                {
                    list = new List<SensorSample>();
                    byHardware[key] = list;
                }

                list.Add(s);
            }

            double total = 0;
            foreach (var group in byHardware.Values)
                total += SumHardwareGroupPowerWatts(group);

            return total;
        }

        private static double SumHardwareGroupPowerWatts(IReadOnlyList<SensorSample> group)
        {
            if (group == null || group.Count == 0)
                return 0;

            // The whole group is classified by its first sample's hardware type, even if a group
            // key bucket mixes several types.
            string hardwareType = group[0].Info?.HardwareType ?? string.Empty;

            // A substring test, so any hardware type containing "Cpu" in any case takes the CPU
            // path.
            if (hardwareType.IndexOf("Cpu", StringComparison.OrdinalIgnoreCase) >= 0)
                return SumCpuPowerWatts(group);

            if (IsGpuHardware(hardwareType))
                return PickBestPowerSample(group, ScoreGpuPowerSensor).Value;

            return PickBestPowerSample(group, ScoreGenericPowerSensor).Value;
        }

        /// <summary>
        /// CPU: „Package/Processor/Power” sunt o dublură a aceleași puteri; adunarea tuturor
        /// senzorilor CPU din grup le-ar dubla. Se alege senzorul de referință.
        /// </summary>
        private static double SumCpuPowerWatts(IReadOnlyList<SensorSample> group)
        {
            // FindPowerSample returns the first match in list order, so if several names contain
            // "package", the earliest one is used.
            var package = FindPowerSample(group, name => name.IndexOf("package", StringComparison.OrdinalIgnoreCase) >= 0);
            if (package != null)
                return package.Value;

            var cores = FindPowerSample(group, name => name.IndexOf("cores", StringComparison.OrdinalIgnoreCase) >= 0);
            if (cores != null)
                return cores.Value;

            var perCore = new List<SensorSample>();
            foreach (var s in group)
            {
                if (IsPerCorePowerName(s.Info.Name))
                    perCore.Add(s);
            }

            // A single per-core reading is not treated as a total; it falls through to scoring
            // instead. Example: "Core #1" at 5 W and "Core #2" at 6 W give 11 W.
            if (perCore.Count >= 2)
            {
                double sum = 0;
                foreach (var s in perCore)
                    sum += s.Value;
                return sum;
            }

            return PickBestPowerSample(group, ScoreCpuPowerSensor).Value;
        }

        /// <summary>
        /// Keeps the highest-scoring sample and breaks ties by the larger value. For example, two
        /// names that each score 50, at 30 W and 45 W, yield the 45 W sample. Names scored below
        /// zero are skipped.
        /// </summary>
        private static SensorSample PickBestPowerSample(IReadOnlyList<SensorSample> group, Func<string, int> scoreName)
        {
            SensorSample best = null;
            int bestScore = int.MinValue;

            foreach (var s in group)
            {
                int score = scoreName(s.Info.Name);
                if (score < 0)
                    continue;

                if (best == null || score > bestScore)
                {
                    best = s;
                    bestScore = score;
                }
                else if (score == bestScore && s.Value > best.Value)
                {
                    best = s;
                }
            }

            // Falls back to the first sample when nothing was chosen; this requires a non-empty
            // group, which SumHardwareGroupPowerWatts ensures.
            return best ?? group[0];
        }

        private static SensorSample FindPowerSample(IReadOnlyList<SensorSample> group, Func<string, bool> matches)
        {
            foreach (var s in group)
            {
                if (matches(s.Info.Name))
                    return s;
            }

            return null;
        }

        /// <summary>
        /// "core " also matches names like "CPU Core Power". "Cores" is not matched, because its
        /// "core" is followed by "s" and not a space.
        /// </summary>
        private static bool IsPerCorePowerName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            return name.IndexOf("core #", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("core ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Order matters: "uncore" is tested before the per-core check, because "Uncore Power" also
        /// contains "core " and would otherwise score 30. Unrecognised names score 50, above
        /// per-core sensors.
        /// </summary>
        private static int ScoreCpuPowerSensor(string name)
        {
            if (name.IndexOf("package", StringComparison.OrdinalIgnoreCase) >= 0)
                return 100;
            if (name.IndexOf("processor", StringComparison.OrdinalIgnoreCase) >= 0)
                return 95;
            if (string.Equals(name, "Power", StringComparison.OrdinalIgnoreCase))
                return 85;
            if (name.IndexOf("cores", StringComparison.OrdinalIgnoreCase) >= 0)
                return 70;
            if (name.IndexOf("uncore", StringComparison.OrdinalIgnoreCase) >= 0)
                return 60;
            if (IsPerCorePowerName(name))
                return 30;

            return 50;
        }

        /// <summary>
        /// The first match wins, so "GPU Total Power" scores 95 through "total" before the "gpu
        /// power" check is reached. PCIe rail sensors score 40, below the default of 50.
        /// </summary>
        private static int ScoreGpuPowerSensor(string name)
        {
            if (name.IndexOf("board power", StringComparison.OrdinalIgnoreCase) >= 0)
                return 100;
            if (name.IndexOf("total", StringComparison.OrdinalIgnoreCase) >= 0)
                return 95;
            if (string.Equals(name, "Power", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("gpu power", StringComparison.OrdinalIgnoreCase) >= 0)
                return 90;
            if (name.IndexOf("chip", StringComparison.OrdinalIgnoreCase) >= 0)
                return 85;
            if (name.IndexOf("pcie", StringComparison.OrdinalIgnoreCase) >= 0)
                return 40;

            return 50;
        }

        /// <summary>
        /// With no "total" or exact "Power" name, every sensor scores 50, so the highest reading in
        /// the group wins.
        /// </summary>
        private static int ScoreGenericPowerSensor(string name)
        {
            if (name.IndexOf("total", StringComparison.OrdinalIgnoreCase) >= 0)
                return 90;
            if (string.Equals(name, "Power", StringComparison.OrdinalIgnoreCase))
                return 80;

            return 50;
        }

        /// <summary>
        /// Case-insensitive substring tests; "power in" also matches names like "Power Input". A
        /// bare "Input" counts only as an exact match.
        /// </summary>
        private static bool IsSystemTotalPowerName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            return name.IndexOf("total power", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("system power", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("input power", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("power in", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("ac power", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(name, "Input", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank types are never PSU; otherwise any type containing "Psu" in any case counts.
        /// </summary>
        private static bool IsPsuHardware(string hardwareType)
        {
            if (string.IsNullOrEmpty(hardwareType))
                return false;

            return hardwareType.IndexOf("Psu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A prefix test, unlike the CPU substring test, so the type must begin with "Gpu".
        /// </summary>
        private static bool IsGpuHardware(string hardwareType)
        {
            if (string.IsNullOrEmpty(hardwareType))
                return false;

            return hardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each GPU and each board gets its own bucket based on its group key. Two GPUs with
        /// identical HardwareName and HardwareType are therefore not merged when their group keys
        /// differ.
        /// </summary>
        private static string GetPowerHardwareKey(SensorInfo info)
        {
            if (info == null)
                return string.Empty;

            // Per-GPU sensors must not share one bucket (avoids double counting iGPU + NVIDIA).
            if (!string.IsNullOrEmpty(info.GroupKey))
            {
                // "gpu:shared" is excluded from the per-GPU rule and falls through to the
                // name-and-type key below.
                if (info.GroupKey.StartsWith("gpu:", StringComparison.Ordinal)
                    && !info.GroupKey.Equals("gpu:shared", StringComparison.Ordinal))
                {
                    return info.GroupKey;
                }

                if (info.GroupKey.StartsWith("board:", StringComparison.Ordinal))
                    return info.GroupKey;
            }

            // Missing parts become empty strings, so a sample with a null name and type still gets
            // the key "|".
            return (info.HardwareName ?? string.Empty) + "|" + (info.HardwareType ?? string.Empty);
        }
    }

    /// <summary>
    /// Immutable copy of the estimator's figures at one moment. The two cost values are whatever
    /// price was passed to CreateSnapshot multiplied by the kWh totals.
    /// </summary>
    public sealed class EnergyCostSnapshot
    {
        public EnergyCostSnapshot(double watts, double sessionKwh, double todayKwh, double sessionEur, double todayEur)
        {
            Watts = watts;
            SessionKwh = sessionKwh;
            TodayKwh = todayKwh;
            SessionEur = sessionEur;
            TodayEur = todayEur;
        }

        public double Watts { get; }
        public double SessionKwh { get; }
        public double TodayKwh { get; }
        public double SessionEur { get; }
        public double TodayEur { get; }
        public bool HasData => Watts > 0 || SessionKwh > 0 || TodayKwh > 0;
    }
}
