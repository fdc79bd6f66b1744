/*
 * Reads sensor data from a native engine library through P/Invoke and turns each reading into a
 * SensorSample. It also exposes engine statistics, the provider list, and shutdown. Every poll
 * goes through PollCore under one lock. PollCore starts the engine lazily, fills a fixed buffer of
 * up to 8192 readings (all of them, or only chosen identifiers), and rebuilds a shared scratch
 * list, which callers either copy or append to their own lists. SensorInfo objects are cached per
 * identifier and updated in place, so samples from different polls share one Info object. The file
 * also holds a global engine-only flag and a coverage analyzer that classifies view-model sensors
 * by identifier prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static class EngineSensorProvider
    {
        /// <summary>
        /// The capacity passed to the engine as max_readings, so one poll returns at most this many
        /// readings.
        /// </summary>
        private const int MaxReadings = 8192;
        private const int MaxProviders = 32;

        private static bool _initialized;
        private static bool _unavailableLogged;
        /// <summary>
        /// Both buffers are reused on every call instead of being allocated. PollBuffer is touched
        /// only under PollSync.
        /// </summary>
        private static readonly Native.SpSensorReading[] PollBuffer = new Native.SpSensorReading[MaxReadings];
        private static readonly Native.SpProviderInfo[] ProviderBuffer = new Native.SpProviderInfo[MaxProviders];
        private static readonly object PollSync = new object();
        /// <summary>
        /// Cleared at the start of every PollCore, so its contents are valid only until the next
        /// poll. Callers must copy or append while they still hold PollSync.
        /// </summary>
        private static readonly List<SensorSample> ScratchResults = new List<SensorSample>(512);
        /// <summary>
        /// Ordinal, hence case-sensitive, keys. The cache gains an entry for each new identifier
        /// and is emptied only by Shutdown.
        /// </summary>
        private static readonly Dictionary<string, SensorInfo> InfoByIdentifier =
            new Dictionary<string, SensorInfo>(StringComparer.Ordinal);

        /// <summary>
        /// False also while SensorPulse.Engine.dll or its entry point is missing, or the DLL is
        /// built for the other bitness.
        /// </summary>
        public static bool IsAvailable
        {
            // Asks the engine on every access. The first access also runs Native's static
            // constructor, which tries to load the DLL from known folders.
            get
            {
                try
                {
                    return Native.SpEngineIsAvailable() != 0;
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
                {
                    return false;
                }
            }
        }

        public static IReadOnlyList<SensorSample> ReadAll(DateTime timestamp)
        {
            lock (PollSync)
            {
                PollCore(timestamp, null);
                // Returns a new list, so later polls, which clear ScratchResults, don't change
                // what the caller holds.
                return CopyScratchResults();
            }
        }

        public static IReadOnlyList<SensorSample> ReadFiltered(DateTime timestamp, ICollection<string> targetIds)
        {
            // An empty or null filter means "read everything" here, unlike ReadFilteredInto, which
            // then adds nothing.
            if (targetIds == null || targetIds.Count == 0)
            {
                return ReadAll(timestamp);
            }

            lock (PollSync)
            {
                PollCore(timestamp, targetIds);
                return CopyScratchResults();
            }
        }

        internal static void ReadAllInto(List<SensorSample> target, DateTime timestamp)
        {
            if (target == null)
            {
                return;
            }

            lock (PollSync)
            {
                // Appends to the caller's list without clearing it. If the poll returns nothing or
                // fails, the target is left unchanged.
                int readCount = PollCore(timestamp, null);
                if (readCount <= 0)
                {
                    return;
                }

                for (int i = 0; i < ScratchResults.Count; i++)
                {
                    target.Add(ScratchResults[i]);
                }
            }
        }

        internal static void ReadFilteredInto(List<SensorSample> target, DateTime timestamp, ICollection<string> targetIds)
        {
            // Unlike ReadFiltered, an empty filter adds nothing rather than falling back to a full
            // read.
            if (target == null || targetIds == null || targetIds.Count == 0)
            {
                return;
            }

            lock (PollSync)
            {
                int readCount = PollCore(timestamp, targetIds);
                if (readCount <= 0)
                {
                    return;
                }

                for (int i = 0; i < ScratchResults.Count; i++)
                {
                    target.Add(ScratchResults[i]);
                }
            }
        }

        public static EngineStatsSnapshot? GetStats()
        {
            // May start the engine as a side effect. A zero result from SpEngineGetStats means
            // failure and yields null.
            if (!IsAvailable || !EnsureInitialized())
            {
                return null;
            }

            Native.SpEngineStats stats = default;
            int ok = Native.SpEngineGetStats(ref stats);
            if (ok == 0)
            {
                return null;
            }

            return new EngineStatsSnapshot
            {
                ProviderCount = stats.provider_count,
                ActiveProviderCount = stats.active_provider_count,
                LastSensorCount = stats.last_sensor_count,
                LastPollMs = stats.last_poll_ms,
                LastError = stats.last_error
            };
        }

        public static IReadOnlyList<EngineProviderSnapshot> GetProviders()
        {
            if (!IsAvailable || !EnsureInitialized())
            {
                return Array.Empty<EngineProviderSnapshot>();
            }

            int outCount;
            // A zero result or a non-positive count both yield an empty array. Null native strings
            // become empty strings.
            int ok = Native.SpEngineGetProviders(ProviderBuffer, ProviderBuffer.Length, out outCount);
            if (ok == 0 || outCount <= 0)
            {
                return Array.Empty<EngineProviderSnapshot>();
            }

            var list = new List<EngineProviderSnapshot>(outCount);
            for (int i = 0; i < outCount; i++)
            {
                var info = ProviderBuffer[i];
                list.Add(new EngineProviderSnapshot
                {
                    Id = info.id,
                    Name = info.name ?? string.Empty,
                    Description = info.description ?? string.Empty,
                    IsActive = info.is_active != 0,
                    LastSensorCount = info.last_sensor_count
                });
            }

            return list;
        }

        public static void Shutdown()
        {
            // Does nothing unless the engine was started through EnsureInitialized.
            if (!_initialized)
            {
                return;
            }

            // Fan control is released before shutdown, and any exception from that release is
            // ignored so shutdown still runs.
            try { Native.SpEngineReleaseAllFanControl(); } catch { }
            Native.SpEngineShutdown();
            _initialized = false;
            // Clearing the caches means the next poll starts the engine again and builds fresh
            // SensorInfo objects.
            ScratchResults.Clear();
            InfoByIdentifier.Clear();
        }

        /// <summary>
        /// Lets other code start the engine without polling; the success flag is discarded.
        /// </summary>
        internal static void EnsureInitializedForDirectQuery()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// The caller must hold PollSync. The method returns how many readings were converted into
        /// ScratchResults, and 0 on any failure. Any exception, including a failed native load, is
        /// logged once and reported as 0, so callers never see it.
        /// </summary>
        private static int PollCore(DateTime timestamp, ICollection<string> targetIds)
        {
            // Cleared before any check, so every failure path leaves an empty scratch list rather
            // than the previous poll's samples.
            ScratchResults.Clear();

            if (!IsAvailable)
            {
                return 0;
            }

            int count;
            try
            {
                if (!EnsureInitialized())
                {
                    return 0;
                }

                if (targetIds == null)
                {
                    int ok = Native.SpEnginePoll(PollBuffer, PollBuffer.Length, out count);
                    if (ok == 0 || count <= 0)
                    {
                        return 0;
                    }
                }
                else
                {
                    // A string[] is passed to native code as is; any other collection is copied
                    // into an array first.
                    string[] ids = targetIds as string[] ?? ToArray(targetIds);
                    if (ids.Length == 0)
                    {
                        return 0;
                    }

                    int ok = Native.SpEnginePollFiltered(PollBuffer, PollBuffer.Length, out count, ids, ids.Length);
                    if (ok == 0 || count <= 0)
                    {
                        return 0;
                    }
                }

                // Only the first count entries of PollBuffer are filled by this poll; the rest may
                // hold older data.
                for (int i = 0; i < count; i++)
                {
                    ScratchResults.Add(CreateSample(PollBuffer[i], timestamp));
                }

                return count;
            }
            catch (Exception ex)
            {
                LogUnavailableOnce(ex.Message);
                return 0;
            }
        }

        private static List<SensorSample> CopyScratchResults()
        {
            if (ScratchResults.Count == 0)
            {
                return new List<SensorSample>();
            }

            return new List<SensorSample>(ScratchResults);
        }

        /// <summary>
        /// Not locked itself. A failed start leaves _initialized false, so every later call tries
        /// again, while the failure is logged only once.
        /// </summary>
        private static bool EnsureInitialized()
        {
            if (_initialized)
            {
                return true;
            }

            if (Native.SpEngineInitialize() == 0)
            {
                LogUnavailableOnce("SpEngineInitialize failed.");
                return false;
            }

            _initialized = true;
            return true;
        }

        private static SensorSample CreateSample(Native.SpSensorReading reading, DateTime timestamp)
        {
            string identifier = reading.identifier ?? string.Empty;
            // The cached SensorInfo is overwritten on each reading. For example, two polls that
            // both return the same identifier produce two SensorSample objects sharing one Info
            // object, which shows the names from the latest poll. A null identifier maps to the
            // empty-string entry.
            if (!InfoByIdentifier.TryGetValue(identifier, out var info))
            {
                info = new SensorInfo();
                InfoByIdentifier[identifier] = info;
            }

            info.Identifier = identifier;
            info.Name = reading.sensor_name ?? string.Empty;
            info.HardwareName = reading.hardware_name ?? string.Empty;
            info.HardwareType = MapHardwareType(reading.hardware_kind);
            info.SensorType = MapSensorType(reading.sensor_kind);
            info.Unit = reading.unit ?? string.Empty;

            return new SensorSample
            {
                Info = info,
                Value = reading.value,
                Timestamp = timestamp
            };
        }

        private static string[] ToArray(ICollection<string> targetIds)
        {
            // Sized from Count up front, so the collection must not change while it is being
            // copied.
            var array = new string[targetIds.Count];
            int index = 0;
            foreach (var id in targetIds)
            {
                array[index++] = id;
            }

            return array;
        }

        private static void LogUnavailableOnce(string message)
        {
            // Never reset, not even by Shutdown, so only the first failure message of the process
            // is logged.
            if (_unavailableLogged)
            {
                return;
            }

            _unavailableLogged = true;
            ApplicationLogger.LogAutomation("Engine sensor provider unavailable: " + message, "EngineSensorProvider");
        }

        private static string MapHardwareType(int kind)
        {
            // Codes 1 to 10 map to fixed names and any other code maps to "Unknown". GPUs come out
            // as "Gpu", never "GpuNvidia", so DirectGpuSensorProvider's NVIDIA name lookup doesn't
            // match these samples.
            return kind switch
            {
                1 => "Cpu",
                2 => "Gpu",
                3 => "Motherboard",
                4 => "Memory",
                5 => "Storage",
                6 => "Network",
                7 => "Battery",
                8 => "Psu",
                9 => "Controller",
                10 => "SuperIO",
                _ => "Unknown"
            };
        }

        private static string MapSensorType(int kind)
        {
            // Codes 1 to 14 map to fixed names and any other code maps to "Unknown".
            return kind switch
            {
                1 => "Temperature",
                2 => "Load",
                3 => "Power",
                4 => "Clock",
                5 => "Data",
                6 => "Fan",
                7 => "Voltage",
                8 => "Current",
                9 => "Throughput",
                10 => "Level",
                11 => "Energy",
                12 => "Factor",
                13 => "TimeSpan",
                14 => "SmallData",
                _ => "Unknown"
            };
        }

        private static class Native
        {
            private const string DllName = "SensorPulse.Engine.dll";

            [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool SetDllDirectory(string? lpPathName);

            [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr LoadLibrary(string lpFileName);

            /// <summary>
            /// Runs before the first call through Native, so the DLL search below happens before
            /// any engine entry point is resolved.
            /// </summary>
            static Native()
            {
                EnsureDllSearchPath();
            }

            private static void EnsureDllSearchPath()
            {
                // Tries the application folder, then two build output folders five levels up. The
                // first candidate where the file exists and LoadLibrary succeeds wins. Once the
                // module is loaded, later DllImport calls by the same file name bind to it.
                // SetDllDirectory also lets the engine's own dependencies load from that folder.
                // If no candidate works, the normal DLL search applies at the first call.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string candidate in new[]
                         {
                             baseDir,
                             Path.Combine(baseDir, "..", "..", "..", "..", "..", "SensorPulse", "bin", "x64", "Release"),
                             Path.Combine(baseDir, "..", "..", "..", "..", "..", "SensorPulse", "bin", "x64", "Debug")
                         })
                {
                    string full = Path.GetFullPath(candidate);
                    string dllPath = Path.Combine(full, DllName);
                    if (File.Exists(dllPath))
                    {
                        SetDllDirectory(full);
                        IntPtr handle = LoadLibrary(dllPath);
                        if (handle != IntPtr.Zero)
                        {
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// For every int-returning entry point, callers treat 0 as failure and any other value
            /// as success.
            /// </summary>
            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern int SpEngineIsAvailable();

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern int SpEngineInitialize();

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern void SpEngineShutdown();

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern void SpEngineReleaseAllFanControl();

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern int SpEnginePoll(
                [Out] SpSensorReading[] readings,
                int max_readings,
                out int out_count);

            /// <summary>
            /// Target identifiers are marshalled as an array of UTF-16 string pointers, and
            /// target_count tells the engine how many there are.
            /// </summary>
            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern int SpEnginePollFiltered(
                [Out] SpSensorReading[] readings,
                int max_readings,
                out int out_count,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
                string[] target_identifiers,
                int target_count);

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern int SpEngineGetStats(ref SpEngineStats stats);

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern int SpEngineGetProviders(
                [Out] SpProviderInfo[] providers,
                int max_providers,
                out int out_count);

            /// <summary>
            /// These structs must match the native layout field for field. Each ByValTStr is a
            /// fixed inline UTF-16 buffer of SizeConst characters, so longer native text arrives
            /// cut short.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct SpEngineStats
            {
                public uint provider_count;
                public uint active_provider_count;
                public uint last_sensor_count;
                public uint last_poll_ms;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string last_error;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct SpProviderInfo
            {
                public uint id;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
                public string name;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                public string description;

                public int is_active;
                public uint last_sensor_count;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct SpSensorReading
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 160)]
                public string identifier;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
                public string hardware_name;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
                public string sensor_name;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
                public string unit;

                public int hardware_kind;
                public int sensor_kind;
                public double value;
                public double min_value;
                public double max_value;
                public long timestamp_unix_ms;
                public uint provider_id;
            }
        }

        /// <summary>
        /// Plain managed copies of the native stats and provider data, so callers never hold the
        /// marshalling buffers.
        /// </summary>
        internal sealed class EngineStatsSnapshot
        {
            public uint ProviderCount { get; set; }
            public uint ActiveProviderCount { get; set; }
            public uint LastSensorCount { get; set; }
            public uint LastPollMs { get; set; }
            public string? LastError { get; set; }
        }

        internal sealed class EngineProviderSnapshot
        {
            public uint Id { get; set; }
            public string? Name { get; set; }
            public string? Description { get; set; }
            public bool IsActive { get; set; }
            public uint LastSensorCount { get; set; }
        }
    }

    internal static class SensorReadingOptions
    {
        /// <summary>
        /// Process-wide static flag with no synchronization; false until something sets it.
        /// </summary>
        public static bool EngineOnlyMode { get; set; }
    }

    internal static class SensorCoverageService
    {
        public sealed class CoverageReport
        {
            public int TotalSensors { get; set; }
            public int EngineSensors { get; set; }
            public int PercentCovered { get; set; }
            public IReadOnlyList<string> UncoveredHardwareTypes { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// Skips null sensors and sensors with empty identifiers. Each other sensor adds to the
        /// total, and its hardware type goes into the set of all types. If its identifier has an
        /// engine prefix, the sensor also counts as engine and its type goes into the engine set.
        /// Uncovered types are the ones seen only on non-engine sensors, sorted case-insensitively.
        /// A null input returns an empty report.
        /// </summary>
        public static CoverageReport Analyze(IEnumerable<SensorPulse.ViewModels.SensorViewModel> sensors)
        {
            if (sensors == null)
            {
                return new CoverageReport();
            }

            var engineTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var allTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int total = 0;
            int engineCount = 0;

            foreach (var sensor in sensors)
            {
                if (sensor is null || string.IsNullOrEmpty(sensor.Identifier))
                {
                    continue;
                }

                total++;
                // A sensor with no Info or no hardware type still counts toward the total but adds
                // no type to either set.
                string hw = sensor.Info?.HardwareType ?? string.Empty;
                if (!string.IsNullOrEmpty(hw))
                {
                    allTypes.Add(hw);
                }

                bool isEngine = IsEngineIdentifier(sensor.Identifier);
                if (isEngine)
                {
                    engineCount++;
                    if (!string.IsNullOrEmpty(hw))
                    {
                        engineTypes.Add(hw);
                    }
                }
            }

            var uncovered = allTypes
                .Where(type => !engineTypes.Contains(type))
                .OrderBy(type => type, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Rounds half away from zero. For example, 1 engine sensor of 8 gives 12.5, reported
            // as 13, and 7 of 9 gives 77.78, reported as 78. With no sensors the result is 0.
            int pct = total <= 0 ? 0 : (int)Math.Round(100.0 * engineCount / total, MidpointRounding.AwayFromZero);
            return new CoverageReport
            {
                TotalSensors = total,
                EngineSensors = engineCount,
                PercentCovered = pct,
                UncoveredHardwareTypes = uncovered
            };
        }

        private static bool IsEngineIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                return false;
            }

            // Ordinal, case-sensitive prefix tests. "/pdh" has no trailing slash, so it matches
            // any identifier beginning with those four characters. Identifiers written by
            // DirectGpuSensorProvider start with "/gpu-direct/", so they count as non-engine.
            return identifier.StartsWith("/wmi/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/pdh", StringComparison.Ordinal) ||
                   identifier.StartsWith("/memory/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/nvml/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/adl/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/dxgi/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/storage/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/network/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/superio/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/msr/", StringComparison.Ordinal) ||
                   identifier.StartsWith("/smbus/", StringComparison.Ordinal);
        }
    }
}
