/*
 * Keeps three groups of helpers behind settings and reporting. Two stores serialize a small
 * private DTO to JSON with DataContractJsonSerializer and keep it under a versioned key through
 * DatabaseService.GetSetting and SetSetting, correcting bad values on both load and save: one
 * holds the local sensor HTTP endpoint settings, the other an electricity price. The endpoint
 * store also builds loopback, browser and LAN URLs, and it creates an API token whenever remote
 * access is on without one. The stability helper picks sensors, turns their stored readings over a
 * look-back window into min, max and average rows, and combines those rows with recent alerts into
 * a throttling-risk flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Settings for the local sensor API, kept as JSON under SettingKey; the URL builders use no
    /// stored state and take the port and token directly.
    /// </summary>
    internal static class LocalSensorApiStore
    {
        /// <summary>
        /// Versioned key; changing it makes Load miss settings saved earlier and fall back to the
        /// defaults.
        /// </summary>
        public const string SettingKey = "LocalSensorApi.v1";
        public const int DefaultPort = 8765;

        public static string BuildEndpointUrl(int port)
        {
            if (port <= 0)
                port = DefaultPort;

            return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/api/sensors";
        }

        public static string BuildHealthEndpointUrl(int port)
        {
            if (port <= 0)
                port = DefaultPort;

            return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/api/health";
        }

        /// <summary>
        /// Adds the token as a query parameter after trimming and escaping it, so a token "a b"
        /// becomes ?token=a%20b; a blank token returns the plain sensors URL.
        /// </summary>
        public static string BuildBrowserEndpointUrl(int port, string? apiToken)
        {
            var url = BuildEndpointUrl(port);
            if (string.IsNullOrWhiteSpace(apiToken))
                return url;

            return url + "?token=" + Uri.EscapeDataString(apiToken.Trim());
        }

        /// <summary>
        /// Builds the sensors URL for a host on the network; a blank host returns an empty string
        /// instead of a URL with no host, and the port and token follow the same rules as the
        /// loopback builders.
        /// </summary>
        public static string BuildLanEndpointUrl(int port, string? host, string? apiToken)
        {
            if (port <= 0)
                port = DefaultPort;

            if (string.IsNullOrWhiteSpace(host))
                return string.Empty;

            var url = "http://" + host.Trim() + ":" + port.ToString(CultureInfo.InvariantCulture) + "/api/sensors";
            if (string.IsNullOrWhiteSpace(apiToken))
                return url;

            return url + "?token=" + Uri.EscapeDataString(apiToken.Trim());
        }

        /// <summary>
        /// Reads and corrects stored settings; a null database or a blank stored value returns the
        /// defaults: disabled, port 8765, remote access off and no token.
        /// </summary>
        public static Settings Load(DatabaseService? database)
        {
            var settings = new Settings();
            if (database == null)
                return settings;

            var raw = database.GetSetting(SettingKey);
            if (string.IsNullOrWhiteSpace(raw))
                return settings;

            // A parse failure in ReadObject lands in the empty catch before any field is copied,
            // so the defaults stand.
            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw));
                var serializer = new DataContractJsonSerializer(typeof(SettingsDto));
                var dto = serializer.ReadObject(stream) as SettingsDto;
                if (dto == null)
                    return settings;

                settings.Enabled = dto.Enabled;
                settings.RemoteAccessEnabled = dto.RemoteAccessEnabled;
                // A stored port of 0 or below becomes DefaultPort.
                settings.Port = dto.Port > 0 ? dto.Port : DefaultPort;
                settings.ApiToken = dto.ApiToken;
            }
            catch
            {
            }

            // Generates a token if remote access is on and none was stored; Load does not write it
            // back, so until Save runs, each Load produces a different token.
            EnsureApiToken(settings);
            return settings;
        }

        /// <summary>
        /// Writes the settings as JSON; e.g. enabled on port 8765 with remote access off stores
        /// enabled true, port 8765, remoteAccessEnabled false and apiToken null. A null database or
        /// null settings makes the call do nothing.
        /// </summary>
        public static void Save(DatabaseService? database, Settings settings)
        {
            if (database == null || settings == null)
                return;

            // Runs before the DTO is built so that a save with remote access on always stores a
            // token; it also sets ApiToken on the caller's object.
            EnsureApiToken(settings);

            var dto = new SettingsDto
            {
                Enabled = settings.Enabled,
                RemoteAccessEnabled = settings.RemoteAccessEnabled,
                Port = settings.Port > 0 ? settings.Port : DefaultPort,
                ApiToken = settings.ApiToken,
            };

            using var stream = new MemoryStream();
            var serializer = new DataContractJsonSerializer(typeof(SettingsDto));
            serializer.WriteObject(stream, dto);
            // Stored as a UTF-8 string, the same encoding Load decodes with.
            database.SetSetting(SettingKey, Encoding.UTF8.GetString(stream.ToArray()));
        }

        /// <summary>
        /// Fills the token only when remote access is on; with remote access off, an existing token
        /// is kept and a blank one stays blank.
        /// </summary>
        private static void EnsureApiToken(Settings settings)
        {
            if (settings == null)
                return;

            if (settings.RemoteAccessEnabled && string.IsNullOrWhiteSpace(settings.ApiToken))
                settings.ApiToken = GenerateApiToken();
        }

        /// <summary>
        /// Turns 32 random bytes from the cryptographic generator into 64 lowercase hex characters:
        /// BitConverter.ToString yields pairs such as "3F-A0", and removing the dashes and lowering
        /// the case gives "3fa0".
        /// </summary>
        public static string GenerateApiToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);

            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Shape handed to callers; the private DTO below carries the JSON member names, so this
        /// class needs no serialization attributes.
        /// </summary>
        public sealed class Settings
        {
            public bool Enabled { get; set; }
            public int Port { get; set; } = DefaultPort;
            public bool RemoteAccessEnabled { get; set; }
            public string? ApiToken { get; set; }
        }

        /// <summary>
        /// The Name values fix the keys in the stored text, so renaming them stops settings saved
        /// earlier from being read back.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class SettingsDto
        {
            [System.Runtime.Serialization.DataMember(Name = "enabled")]
            public bool Enabled { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "port")]
            public int Port { get; set; } = DefaultPort;

            [System.Runtime.Serialization.DataMember(Name = "remoteAccessEnabled")]
            public bool RemoteAccessEnabled { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "apiToken")]
            public string? ApiToken { get; set; }
        }
    }

    /// <summary>
    /// Builds the data for a stability report: per-sensor statistics from the database, recent
    /// benchmark runs and a throttling-risk flag.
    /// </summary>
    public static class StabilityReportHelper
    {
        public const int DefaultHistoryDays = 7;

        /// <summary>
        /// Returns one row per chosen sensor that has at least one non-NaN reading in the window.
        /// The chosen sensors are the monitored ones named in favoriteSensorIds or, when that list
        /// has no non-blank id, up to four default picks.
        /// </summary>
        public static IReadOnlyList<StabilitySensorStats> CollectSensorStats(
            DatabaseService? database,
            IEnumerable<SensorViewModel>? sensors,
            IEnumerable<string>? favoriteSensorIds,
            int days = DefaultHistoryDays)
        {
            if (database == null)
                return Array.Empty<StabilitySensorStats>();

            // Only sensors with monitoring enabled are candidates, on both the favourites path and
            // the default path.
            var all = sensors?.Where(s => s != null && s.IsMonitoringEnabled).ToList() ?? new List<SensorViewModel>();
            var favorites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (favoriteSensorIds != null)
            {
                foreach (var id in favoriteSensorIds)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                        favorites.Add(id);
                }
            }

            IEnumerable<SensorViewModel> chosen;
            // Favourites replace the defaults completely: if no favourite id matches a monitored
            // sensor, the result is empty.
            if (favorites.Count > 0)
                chosen = all.Where(s => favorites.Contains(s.Identifier));
            else
                chosen = PickDefaultStabilitySensors(all);

            // The window is at least one day, so a days value of 0 or below still looks back 24
            // hours from local now.
            var since = DateTime.Now.AddDays(-Math.Max(1, days));
            var output = new List<StabilitySensorStats>();
            foreach (var sensor in chosen)
            {
                if (sensor == null || sensor.Info == null)
                    continue;

                var readings = database.GetReadings(sensor.Identifier, sensor.Info.HardwareType, since);
                if (readings == null || readings.Count == 0)
                    continue;

                // min starts at double.MaxValue as a marker and keeps that value only when no
                // reading was usable.
                var min = double.MaxValue;
                var max = double.MinValue;
                var sum = 0.0;
                var valid = 0;
                foreach (var reading in readings)
                {
                    // Null and NaN readings are left out of min, max and average but still count
                    // toward SampleCount below.
                    if (reading == null || double.IsNaN(reading.Value))
                        continue;
                    min = Math.Min(min, reading.Value);
                    max = Math.Max(max, reading.Value);
                    sum += reading.Value;
                    valid++;
                }

                // Skips sensors with no usable reading, which also keeps valid above zero for the
                // division. Example: readings 40, NaN and 60 give min 40, max 60, average 100/2 =
                // 50 and SampleCount 3.
                if (min == double.MaxValue)
                    continue;

                output.Add(new StabilitySensorStats
                {
                    SensorName = sensor.Name,
                    Unit = sensor.Unit,
                    Min = min,
                    Max = max,
                    Average = sum / valid,
                    SampleCount = readings.Count,
                    DaysCovered = days
                });
            }

            return output;
        }

        /// <summary>
        /// The limit is clamped to at least 1, and a null result from the database becomes an empty
        /// list.
        /// </summary>
        public static IReadOnlyList<BenchmarkRunEntry> CollectRecentBenchmarks(DatabaseService? database, int limit = 8)
        {
            if (database == null)
                return Array.Empty<BenchmarkRunEntry>();

            return database.GetRecentBenchmarkRuns(Math.Max(1, limit)) ?? new List<BenchmarkRunEntry>();
        }

        /// <summary>
        /// Checks the stat rows first, case-insensitively and whatever each row's unit: a name
        /// containing "cpu" with a max of 95 or more, or "gpu" with a max of 90 or more, returns
        /// true. Otherwise it returns true only when a warning or critical alert mentions "temp" in
        /// its sensor name or message.
        /// </summary>
        public static bool DetectThrottlingRisk(
            IReadOnlyList<StabilitySensorStats>? stats,
            IEnumerable<AlertEntry>? alerts)
        {
            if (stats != null)
            {
                foreach (var row in stats)
                {
                    if (row == null)
                        continue;

                    var name = row.SensorName ?? string.Empty;
                    // A row named "CPU Package" with max 94 does not trigger here, while "GPU
                    // Core" with max 90 does; a name containing both substrings meets the CPU
                    // threshold first.
                    if (name.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0 && row.Max >= 95)
                        return true;
                    if (name.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0 && row.Max >= 90)
                        return true;
                }
            }

            if (alerts == null)
                return false;

            return alerts.Any(a =>
                a != null &&
                (a.Severity == SensorSeverity.Critical || a.Severity == SensorSeverity.Warning) &&
                ((a.SensorName ?? string.Empty).IndexOf("temp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 (a.Message ?? string.Empty).IndexOf("temp", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Chooses up to four sensors and yields them in the order CPU temperature, GPU
        /// temperature, CPU load, GPU load. For temperatures, the sensor with the highest current
        /// Value wins; for loads, the last matching sensor in the list wins. It runs lazily, only
        /// when the caller enumerates it.
        /// </summary>
        private static IEnumerable<SensorViewModel> PickDefaultStabilitySensors(IReadOnlyList<SensorViewModel> sensors)
        {
            SensorViewModel? cpuTemp = null;
            SensorViewModel? gpuTemp = null;
            SensorViewModel? cpuLoad = null;
            SensorViewModel? gpuLoad = null;

            foreach (var sensor in sensors)
            {
                if (sensor == null || sensor.Info == null)
                    continue;

                var st = sensor.SensorType ?? string.Empty;
                var hw = sensor.Info.HardwareType ?? string.Empty;
                var nm = sensor.Name ?? string.Empty;

                if (string.Equals(st, "Temperature", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(hw, "Cpu", StringComparison.OrdinalIgnoreCase) &&
                    (cpuTemp == null || sensor.Value > cpuTemp.Value))
                {
                    cpuTemp = sensor;
                    // Each continue stops a sensor from filling more than one slot.
                    continue;
                }

                if (string.Equals(st, "Temperature", StringComparison.OrdinalIgnoreCase) &&
                    OverlayMetricsPicker.IsGpuHardwareTypePublic(hw) &&
                    (gpuTemp == null || sensor.Value > gpuTemp.Value))
                {
                    gpuTemp = sensor;
                    continue;
                }

                // A CPU load sensor is taken only if "total" appears in its name.
                if (string.Equals(st, "Load", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(hw, "Cpu", StringComparison.OrdinalIgnoreCase) &&
                    nm.IndexOf("total", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    cpuLoad = sensor;
                    continue;
                }

                // GPU hardware is recognised through OverlayMetricsPicker, and a GPU load sensor
                // must have "d3d" in its name.
                if (string.Equals(st, "Load", StringComparison.OrdinalIgnoreCase) &&
                    OverlayMetricsPicker.IsGpuHardwareTypePublic(hw) &&
                    nm.IndexOf("d3d", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    gpuLoad = sensor;
                }
            }

            // Empty slots are skipped, so when only CPU sensors match, just the two CPU picks are
            // yielded.
            foreach (var pick in new[] { cpuTemp, gpuTemp, cpuLoad, gpuLoad })
            {
                if (pick != null)
                    yield return pick;
            }
        }
    }

    /// <summary>
    /// Electricity price per kWh, stored as JSON under SettingKey in the same way as the sensor API
    /// settings.
    /// </summary>
    internal static class EnergyCostStore
    {
        public const string SettingKey = "EnergyCost.v1";
        public const double DefaultEurPerKwh = 0.35;

        /// <summary>
        /// Only a positive stored price replaces the default, so a price of 0, a negative price, a
        /// blank setting or unreadable JSON all load as 0.35.
        /// </summary>
        public static Settings Load(DatabaseService? database)
        {
            var settings = new Settings();
            if (database == null)
                return settings;

            var raw = database.GetSetting(SettingKey);
            if (string.IsNullOrWhiteSpace(raw))
                return settings;

            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw));
                var serializer = new DataContractJsonSerializer(typeof(SettingsDto));
                var dto = serializer.ReadObject(stream) as SettingsDto;
                if (dto != null && dto.EurPerKwh > 0)
                    settings.EurPerKwh = dto.EurPerKwh;
            }
            catch
            {
            }

            return settings;
        }

        /// <summary>
        /// A price of 0 or below is saved as DefaultEurPerKwh, so 0 is written as
        /// {"eurPerKwh":0.35}; a positive price such as 0.28 is written unchanged.
        /// </summary>
        public static void Save(DatabaseService? database, Settings settings)
        {
            if (database == null || settings == null)
                return;

            var dto = new SettingsDto
            {
                EurPerKwh = settings.EurPerKwh > 0 ? settings.EurPerKwh : DefaultEurPerKwh,
            };

            using var stream = new MemoryStream();
            var serializer = new DataContractJsonSerializer(typeof(SettingsDto));
            serializer.WriteObject(stream, dto);
            database.SetSetting(SettingKey, Encoding.UTF8.GetString(stream.ToArray()));
        }

        public sealed class Settings
        {
            public double EurPerKwh { get; set; } = DefaultEurPerKwh;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class SettingsDto
        {
            [System.Runtime.Serialization.DataMember(Name = "eurPerKwh")]
            public double EurPerKwh { get; set; } = DefaultEurPerKwh;
        }
    }
}
