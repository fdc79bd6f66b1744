/*
 * Adds an NVIDIA GPU core temperature, read straight from NVML, to a list of sensor samples. It
 * skips this when the best GPU temperature already picked from the list is an NVIDIA reading from
 * another source, or when no NVIDIA hardware name appears in the list. NVML is started lazily
 * under a lock, and the handle of device 0 is cached. A failed start blocks later reads until
 * ReleaseNvml resets the state, while a failed temperature read clears the cache so the next call
 * starts NVML again. The value either overwrites the sample that carries the direct identifier or
 * is appended as a new sample.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static class DirectGpuSensorProvider
    {
        /// <summary>
        /// Marks samples written by this class, so IsDirectNvmlIdentifier can tell them apart from
        /// NVIDIA readings that come from other sources.
        /// </summary>
        private const string IdentifierPrefix = "/gpu-direct/nvml/";
        private const int NvmlSuccess = 0;
        /// <summary>
        /// NVML's selector for the GPU core temperature sensor, passed to nvmlDeviceGetTemperature.
        /// </summary>
        private const int NvmlTemperatureGpu = 0;
        private static readonly object NvmlLock = new object();
        /// <summary>
        /// Meaningful only while _nvmlState is 1; ResetNvmlCache returns it to zero.
        /// </summary>
        private static IntPtr _nvmlDevice = IntPtr.Zero;
        /// <summary>
        /// Never reset, so the "NVML unavailable" message is logged at most once in the process.
        /// </summary>
        private static bool _unavailableLogged;
        /// <summary>
        /// Written by Apply outside NvmlLock, so it reflects whichever Apply call finished last.
        /// </summary>
        private static bool _lastDirectReadActive;
        private static int _nvmlState; // 0=unchecked, 1=ready, -1=failed

        public static bool LastDirectReadActive => _lastDirectReadActive;

        public static void Apply(List<SensorSample> samples, DateTime timestamp)
        {
            // Cleared first, so every early return below reports that no direct value was written.
            _lastDirectReadActive = false;
            if (samples == null || samples.Count == 0)
            {
                return;
            }

            // If the best GPU temperature already comes from NVIDIA through another source, the
            // list is left alone. A selection that points at this class's own sample falls
            // through, so that value is refreshed.
            var selection = OverlayMetricsPicker.SelectBestGpuTemperature(samples);
            if (selection.IsValid &&
                string.Equals(selection.Info!.HardwareType, "GpuNvidia", StringComparison.OrdinalIgnoreCase) &&
                !IsDirectNvmlIdentifier(selection.Info.Identifier))
            {
                return;
            }

            // The first NVIDIA sample that has a non-blank name lends its name. Without one, NVML
            // is never touched, so machines that report no NVIDIA hardware skip the native call
            // entirely.
            string? hardwareName = FindNvidiaGpuHardwareName(samples);
            if (string.IsNullOrWhiteSpace(hardwareName))
            {
                return;
            }

            if (!TryReadNvidiaTemperature(out uint direct))
            {
                if (!_unavailableLogged)
                {
                    _unavailableLogged = true;
                    ApplicationLogger.LogAutomation("Direct GPU sensor read skipped: NVML unavailable or no NVIDIA GPU temperature.",
                        "DirectGpuSensorProvider");
                }
                return;
            }

            const string identifier = IdentifierPrefix + "temperature";
            // Reusing the existing direct sample keeps repeated calls on the same list from
            // stacking duplicates. Every descriptive field is rewritten along with the value.
            for (int i = 0; i < samples.Count; i++)
            {
                var existing = samples[i];
                if (existing?.Info != null &&
                    string.Equals(existing.Info.Identifier, identifier, StringComparison.OrdinalIgnoreCase))
                {
                    existing.Info.HardwareName = hardwareName;
                    existing.Info.HardwareType = "GpuNvidia";
                    existing.Info.Name = "GPU Core";
                    existing.Info.SensorType = "Temperature";
                    existing.Info.Unit = "°C";
                    existing.Value = direct;
                    existing.Timestamp = timestamp;
                    _lastDirectReadActive = true;
                    return;
                }
            }

            samples.Add(new SensorSample
            {
                Info = new SensorInfo
                {
                    Identifier = identifier,
                    Name = "GPU Core",
                    HardwareName = hardwareName,
                    HardwareType = "GpuNvidia",
                    SensorType = "Temperature",
                    Unit = "°C"
                },
                Value = direct,
                Timestamp = timestamp
            });
            _lastDirectReadActive = true;
        }

        /// <summary>
        /// Runs as a small state machine under NvmlLock. State 0 starts NVML and caches device 0,
        /// state 1 reads straight away, and state -1 returns false without calling native code. On
        /// every failure the out value stays 0.
        /// </summary>
        private static bool TryReadNvidiaTemperature(out uint temperatureCelsius)
        {
            temperatureCelsius = 0;
            lock (NvmlLock)
            {
                if (_nvmlState < 0)
                {
                    return false;
                }

                if (_nvmlState == 0)
                {
                    // A failed start sets state -1, which sticks until ResetNvmlCache sets it back
                    // to 0.
                    if (!TryInitNvml())
                    {
                        _nvmlState = -1;
                        return false;
                    }

                    IntPtr device = IntPtr.Zero;
                    // Only the first device (index 0) is ever read. If its handle can't be
                    // obtained, NVML is shut down to balance the successful nvmlInit_v2 before the
                    // state is marked failed.
                    if (NvmlNative.nvmlDeviceGetHandleByIndex_v2(0, ref device) != NvmlSuccess)
                    {
                        NvmlNative.nvmlShutdown();
                        _nvmlState = -1;
                        return false;
                    }

                    _nvmlDevice = device;
                    _nvmlState = 1;
                }

                // A failed read drops the handle and shuts NVML down, so the next call goes
                // through initialization again instead of reusing a stale handle.
                if (NvmlNative.nvmlDeviceGetTemperature(_nvmlDevice, NvmlTemperatureGpu, out temperatureCelsius) != NvmlSuccess)
                {
                    ResetNvmlCache();
                    return false;
                }

                // Readings of 0 or of 150 and above are rejected, but the cache is kept. For
                // example, a read that returns 0 makes Apply skip this cycle, and the next call
                // reads again without starting NVML.
                if (temperatureCelsius == 0 || temperatureCelsius >= 150)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// False also when nvml.dll or its entry point is missing, as on machines without an
        /// NVIDIA driver.
        /// </summary>
        private static bool TryInitNvml()
        {
            try
            {
                return NvmlNative.nvmlInit_v2() == NvmlSuccess;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }
        }

        internal static void ReleaseNvml()
        {
            // Teardown entry point for other code; it takes the same path as a failed read.
            ResetNvmlCache();
        }

        private static void ResetNvmlCache()
        {
            lock (NvmlLock)
            {
                // nvmlShutdown is called only in the ready state. A failed start needs no
                // shutdown, and the handle-failure path has already shut NVML down. Exceptions
                // from the shutdown are swallowed, and the state always returns to 0, which makes
                // the next read try again.
                if (_nvmlState > 0)
                {
                    try
                    {
                        NvmlNative.nvmlShutdown();
                    }
                    catch
                    {
                    }
                }

                _nvmlState = 0;
                _nvmlDevice = IntPtr.Zero;
            }
        }

        private static bool IsDirectNvmlIdentifier(string? identifier)
        {
            // Case-insensitive prefix test; a null or empty identifier never matches.
            return !string.IsNullOrEmpty(identifier) &&
                   identifier.StartsWith(IdentifierPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string? FindNvidiaGpuHardwareName(IReadOnlyList<SensorSample> samples)
        {
            // Scans in list order and returns the first match, so with several NVIDIA devices the
            // earliest one listed supplies the name.
            foreach (var sample in samples)
            {
                if (sample?.Info == null)
                {
                    continue;
                }

                if (string.Equals(sample.Info.HardwareType, "GpuNvidia", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(sample.Info.HardwareName))
                {
                    return sample.Info.HardwareName;
                }
            }

            return null;
        }

        /// <summary>
        /// Bindings to nvml.dll. Each int result is an NVML status code, and only 0 (NvmlSuccess)
        /// is treated as success.
        /// </summary>
        private static class NvmlNative
        {
            private const string DllName = "nvml.dll";

            [DllImport(DllName, EntryPoint = "nvmlInit_v2")]
            public static extern int nvmlInit_v2();

            [DllImport(DllName, EntryPoint = "nvmlShutdown")]
            public static extern int nvmlShutdown();

            [DllImport(DllName, EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
            public static extern int nvmlDeviceGetHandleByIndex_v2(uint index, ref IntPtr device);

            [DllImport(DllName, EntryPoint = "nvmlDeviceGetTemperature")]
            public static extern int nvmlDeviceGetTemperature(IntPtr device, int sensorType, out uint temp);
        }
    }
}
