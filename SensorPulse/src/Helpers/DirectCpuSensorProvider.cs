/*
 * Reads CPU temperatures straight from processor registers through PawnIO and merges them into the
 * sample list. First it fills CPU temperature rows whose value is not live and whose name matches
 * a reading exactly. Then it appends rows for readings that are not already present. On AMD it
 * reads SMN registers for the package and up to eight CCDs under the PCI bus mutex, adding max and
 * average when there are several CCDs. On Intel it reads the package and core thermal status MSRs
 * relative to TjMax. LastDirectReadActive then reports whether the last Apply filled or added
 * anything.
 */
using System;
using System.Collections.Generic;
using LibreHardwareMonitor.PawnIo;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Direct CPU package, CCD and core temperature reads via PawnIO (AMD SMN / Intel MSR).
    /// Uses the same PCI bus mutex as LibreHardwareMonitor to avoid concurrent PawnIO access.
    /// </summary>
    internal static class DirectCpuSensorProvider
    {
        private const string IdentifierPrefix = "/cpu-direct/";

        /// <summary>Package (Tctl) temperature register (SMN).</summary>
        private const uint F17H_M01H_THM_TCON_CUR_TMP = 0x00059800;

        /// <summary>Zen 2 CCD base (SMN); CCDN = base + N * 4.</summary>
        private const uint F17H_M70H_CCD1_TEMP = 0x00059954;

        /// <summary>Zen 4/5 CCD base (SMN); CCDN = base + N * 4.</summary>
        private const uint F17H_M61H_CCD1_TEMP = 0x00059B08;

        /// <summary>
        /// When either selector is set in the package register, DecodeAmdPackageTemperature
        /// subtracts 49 °C from the reading.
        /// </summary>
        private const uint F17H_TEMP_RANGE_SEL_MASK = 0x00080000;
        private const uint F17H_TEMP_TJ_SEL_MASK = 0x00030000;

        /// <summary>
        /// Both thermal status MSRs hold the degrees-below-TjMax readout in bits 22:16 and a valid
        /// flag in bit 31; TEMPERATURE_TARGET holds TjMax in bits 23:16.
        /// </summary>
        private const uint IA32_THERM_STATUS = 0x19c;
        private const uint IA32_PACKAGE_THERM_STATUS = 0x1b1;
        private const uint IA32_TEMPERATURE_TARGET = 0x1a2;

        /// <summary>
        /// Makes the "PawnIO is not installed" message appear once per process instead of on every
        /// pass.
        /// </summary>
        private static bool _unavailableLogged;
        private static bool _lastDirectReadActive;

        /// <summary>True when the last direct read pass produced at least one live value.</summary>
        public static bool LastDirectReadActive => _lastDirectReadActive;

        public static void Apply(List<SensorSample> samples, DateTime timestamp)
        {
            // Cleared first, so every early return below leaves the flag false.
            _lastDirectReadActive = false;
            if (samples == null)
            {
                return;
            }

            if (!PawnIo.IsInstalled)
            {
                if (!_unavailableLogged)
                {
                    _unavailableLogged = true;
                    ApplicationLogger.LogAutomation(
                        "Direct CPU sensor read skipped: PawnIO is not installed.",
                        "DirectCpuSensorProvider");
                }
                return;
            }

            // The CPU name selects AMD package offsets in DecodeAmdPackageTemperature and becomes
            // the HardwareName of appended rows.
            var cpuName = FindCpuHardwareName(samples) ?? "CPU";
            var directValues = TryReadDirect(cpuName);
            if (directValues == null || directValues.Count == 0)
            {
                return;
            }

            var applied = 0;
            // Unlike in CpuTemperatureSupplement, this set collects identifiers of all rows, so an
            // appended identifier is never duplicated.
            var existing = new HashSet<string>(StringComparer.Ordinal);

            foreach (var sample in samples)
            {
                if (sample?.Info == null)
                {
                    continue;
                }

                existing.Add(sample.Info.Identifier);
                if (!IsCpuTemperatureSample(sample))
                {
                    continue;
                }

                // Live values from other sources are never overwritten; only NaN, zero or negative
                // CPU temperature rows are filled.
                if (IsLiveTemperature(sample.Value))
                {
                    continue;
                }

                // The match is ordinal and case-sensitive, so only a row named exactly like a
                // reading, such as "CCD1 (Tdie)", is filled.
                if (directValues.TryGetValue(sample.Info.Name, out var directValue))
                {
                    sample.Value = directValue;
                    applied++;
                }
            }

            // A row filled in the loop above now holds a positive value, so
            // HasLiveCpuTemperatureNamed skips it here and the reading is not added twice.
            foreach (var entry in directValues)
            {
                // "Core (Tctl/Tdie)" becomes "/cpu-direct/Core--Tctl/Tdie-", since only spaces,
                // parentheses and '#' are replaced.
                var identifier = IdentifierPrefix + SanitizeIdentifier(entry.Key);
                if (existing.Contains(identifier))
                {
                    continue;
                }

                if (HasLiveCpuTemperatureNamed(samples, entry.Key))
                {
                    continue;
                }

                samples.Add(new SensorSample
                {
                    Info = new SensorInfo
                    {
                        Identifier = identifier,
                        Name = entry.Key,
                        HardwareName = cpuName,
                        HardwareType = "Cpu",
                        SensorType = "Temperature",
                        Unit = "°C"
                    },
                    Value = entry.Value,
                    Timestamp = timestamp
                });
                applied++;
            }

            // Counts both filled and appended rows.
            _lastDirectReadActive = applied > 0;
        }

        private static Dictionary<string, double> TryReadDirect(string cpuName)
        {
            var identity = CpuIdentityHelper.Detect();
            if (identity == null)
            {
                return null;
            }

            // Any exception from the vendor readers is logged with its message and turns into a
            // null result; an identity that is neither AMD nor Intel also yields null.
            try
            {
                if (identity.IsAmd)
                {
                    return ReadAmd(identity, cpuName);
                }

                if (identity.IsIntel)
                {
                    return ReadIntel();
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogAutomation(
                    "Direct CPU sensor read failed: " + ex.Message,
                    "DirectCpuSensorProvider");
            }

            return null;
        }

        private static Dictionary<string, double> ReadAmd(CpuIdentity identity, string cpuName)
        {
            var result = new Dictionary<string, double>(StringComparer.Ordinal);
            // The SMN accessor is created on every pass and closed in the finally block.
            var flat = new AmdFamily17();
            try
            {
                // Wait also returns true when the mutex could not be opened, so reads can proceed
                // without exclusion; a timeout after 150 ms skips all AMD reads for this pass.
                if (!PciBusMutexHelper.Wait(150))
                {
                    return null;
                }

                var pkgRaw = flat.ReadSmn(F17H_M01H_THM_TCON_CUR_TMP);
                var pkgTemp = DecodeAmdPackageTemperature(pkgRaw, cpuName);
                if (IsPlausibleTemperature(pkgTemp))
                {
                    result["Core (Tctl/Tdie)"] = pkgTemp;
                }

                // The CCD base address is chosen from the identity; the eight CCD registers follow
                // it at 4-byte steps.
                var ccdBase = CpuIdentityHelper.UsesZen4OrZen5CcdLayout(identity)
                    ? F17H_M61H_CCD1_TEMP
                    : F17H_M70H_CCD1_TEMP;

                var ccdTemps = new List<double>(8);
                for (uint ccd = 0; ccd < 8; ccd++)
                {
                    var raw = flat.ReadSmn(ccdBase + ccd * 4);
                    // The low 12 bits are 0.125 °C steps offset by 305 °C: a count of 2840 gives
                    // 2840*125 = 355000, minus 305000 = 50000, times 0.001 = 50 °C. A count below
                    // 2440 makes the unsigned subtraction wrap to a huge value, which the >= 125
                    // test below drops.
                    var ccdTemp = ((raw & 0xFFF) * 125 - 305000) * 0.001f;
                    // A zero count marks an empty CCD slot.
                    if ((raw & 0xFFF) == 0 || ccdTemp >= 125)
                    {
                        continue;
                    }

                    // Names follow the slot number, so if only slots 0 and 2 report, the rows are
                    // CCD1 and CCD3.
                    var name = "CCD" + (ccd + 1) + " (Tdie)";
                    result[name] = ccdTemp;
                    ccdTemps.Add(ccdTemp);
                }

                // With two or more CCDs, readings of 50 and 60 give a max of 60 and an average of
                // 55.
                if (ccdTemps.Count > 1)
                {
                    var max = ccdTemps[0];
                    var sum = ccdTemps[0];
                    for (var i = 1; i < ccdTemps.Count; i++)
                    {
                        if (ccdTemps[i] > max)
                        {
                            max = ccdTemps[i];
                        }

                        sum += ccdTemps[i];
                    }

                    result["CCDs Max (Tdie)"] = max;
                    result["CCDs Average (Tdie)"] = sum / ccdTemps.Count;
                }

                return result.Count > 0 ? result : null;
            }
            finally
            {
                // The mutex is released before the accessor is closed; Release swallows its own
                // exceptions.
                PciBusMutexHelper.Release();
                flat.Close();
            }
        }

        /// <summary>
        /// The top 11 bits are 0.125 °C steps. A value of 600 gives 600*125*0.001 = 75 °C, or 26 °C
        /// when a range selector is set. Names containing 1600X, 1700X or 1800X then subtract 20
        /// more; names with Threadripper 19 or 29 subtract 27; and names with 2700X subtract 10.
        /// </summary>
        private static float DecodeAmdPackageTemperature(uint raw, string cpuName)
        {
            var range = (raw & F17H_TEMP_RANGE_SEL_MASK) != 0 ||
                        (raw & F17H_TEMP_TJ_SEL_MASK) == F17H_TEMP_TJ_SEL_MASK;
            var temp = (raw >> 21) * 125.0f;

            float tempOffset = 0;
            if (!string.IsNullOrWhiteSpace(cpuName))
            {
                if (cpuName.IndexOf("1600X", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cpuName.IndexOf("1700X", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cpuName.IndexOf("1800X", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tempOffset = -20;
                }
                else if (cpuName.IndexOf("Threadripper 19", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         cpuName.IndexOf("Threadripper 29", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tempOffset = -27;
                }
                else if (cpuName.IndexOf("2700X", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tempOffset = -10;
                }
            }

            var result = temp * 0.001f;
            if (range)
            {
                result += -49;
            }

            if (tempOffset < 0)
            {
                return result + tempOffset;
            }

            return result;
        }

        private static Dictionary<string, double> ReadIntel()
        {
            var result = new Dictionary<string, double>(StringComparer.Ordinal);
            var msr = new IntelMsr();
            try
            {
                // TjMax defaults to 100 °C when TEMPERATURE_TARGET cannot be read.
                float offset = 100;
                if (msr.ReadMsr(IA32_TEMPERATURE_TARGET, out var tjRaw, out _))
                {
                    offset = (tjRaw >> 16) & 0xFF;
                }

                // A reading counts only when the MSR read succeeds and bit 31 is set; a TjMax of
                // 100 and a readout of 35 give 65 °C.
                if (msr.ReadMsr(IA32_PACKAGE_THERM_STATUS, out var pkgRaw, out _) && (pkgRaw & 0x80000000) == 0x80000000)
                {
                    var pkg = offset - ((pkgRaw & 0x007F0000) >> 16);
                    if (IsPlausibleTemperature(pkg))
                    {
                        result["CPU Package"] = pkg;
                    }
                }

                if (msr.ReadMsr(IA32_THERM_STATUS, out var coreRaw, out _) && (coreRaw & 0x80000000) == 0x80000000)
                {
                    var core = offset - ((coreRaw & 0x007F0000) >> 16);
                    if (IsPlausibleTemperature(core))
                    {
                        result["CPU Core"] = core;
                    }
                }

                return result.Count > 0 ? result : null;
            }
            finally
            {
                msr.Close();
            }
        }

        /// <summary>
        /// Unlike the dictionary lookup in Apply, this name comparison ignores case.
        /// </summary>
        private static bool HasLiveCpuTemperatureNamed(IReadOnlyList<SensorSample> samples, string name)
        {
            foreach (var sample in samples)
            {
                if (!IsCpuTemperatureSample(sample))
                {
                    continue;
                }

                if (!string.Equals(sample.Info.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (IsLiveTemperature(sample.Value))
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
        /// Live means positive and not NaN; the same test decides which rows Apply may fill.
        /// </summary>
        private static bool IsLiveTemperature(double value)
        {
            return !double.IsNaN(value) && value > 0;
        }

        /// <summary>
        /// Bounds are exclusive, so exactly 0 or 150 are rejected, as are NaN and infinities.
        /// </summary>
        private static bool IsPlausibleTemperature(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0 && value < 150;
        }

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

        /// <summary>
        /// Characters other than space, parentheses and '#' (such as '/') are kept; a blank name
        /// becomes "temperature".
        /// </summary>
        private static string SanitizeIdentifier(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "temperature";
            }

            return name.Replace(' ', '-')
                .Replace('(', '-')
                .Replace(')', '-')
                .Replace('#', '-');
        }
    }
}
