/*
 * Loads, migrates, normalizes and saves SNMP monitoring settings kept as JSON text in the
 * database's settings store. Load first tries the v2 key and then converts the flat v1 JSON into a
 * list holding at most one device. Otherwise it returns disabled defaults, and any read or parse
 * failure moves on to the next step. Save normalizes the settings in place, maps them onto the
 * private DataContract DTOs and writes v2 JSON. The same normalization runs on every device read
 * or written, filling nulls and replacing bad ports, poll intervals and template ids with
 * defaults. Other helpers build display labels, group keys and sample identifiers from a device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static class SnmpSettingsStore
    {
        /// <summary>
        /// Save writes only the v2 key. The v1 key is only read, as a fallback when v2 is missing
        /// or unreadable.
        /// </summary>
        public const string SettingKeyV2 = "SnmpMonitoring.v2";
        public const string LegacySettingKeyV1 = "SnmpMonitoring.v1";

        public const int DefaultPort = 161;
        public const int DefaultPollIntervalSeconds = 60;
        public const string DefaultCommunity = "public";

        /// <summary>
        /// NormalizePollInterval accepts exactly these values and turns anything else into 60. For
        /// example, 45 becomes 60, 0 becomes 60 and 300 stays 300.
        /// </summary>
        public static readonly int[] ValidPollIntervalsSeconds =
        {
            30,
            60,
            120,
            300
        };

        /// <summary>
        /// This is the input shape for ToDeviceSettings. Its property defaults match the values
        /// CreateDefaultDevice uses.
        /// </summary>
        internal sealed class LegacyDeviceSettings
        {
            public bool Enabled { get; set; }

            public string Host { get; set; } = string.Empty;

            public int Port { get; set; } = DefaultPort;

            public string Community { get; set; } = DefaultCommunity;

            public string DeviceLabel { get; set; } = string.Empty;

            public string TemplateId { get; set; } = "system";

            public int PollIntervalSeconds { get; set; } = DefaultPollIntervalSeconds;

            public bool PingEnabled { get; set; } = true;

            public int NetworkInterfaceIndex { get; set; } = 1;

            public List<string> DisabledMetrics { get; set; } = new List<string>();

            public List<SnmpExtraMetricSettings> ExtraMetrics { get; set; } = new List<SnmpExtraMetricSettings>();

            public string CustomOid { get; set; } = string.Empty;

            public string CustomMetricName { get; set; } = string.Empty;

            public string CustomUnit { get; set; } = string.Empty;
        }

        /// <summary>
        /// The order of lookups matters. A readable v2 value wins even if v1 is also stored. A v2
        /// value that fails to deserialize falls through to v1. Blank or whitespace text counts as
        /// absent. A null database, or nothing usable under either key, gives the disabled default
        /// settings.
        /// </summary>
        public static SnmpMonitoringSettings Load(DatabaseService database)
        {
            if (database == null)
            {
                return CreateDefaultMonitoringSettings();
            }

            var raw = TryGetSetting(database, SettingKeyV2);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    return ReadMonitoringDto(raw);
                }
                catch
                {
                }
            }

            var legacyRaw = TryGetSetting(database, LegacySettingKeyV1);
            if (!string.IsNullOrWhiteSpace(legacyRaw))
            {
                try
                {
                    return MigrateLegacy(legacyRaw);
                }
                catch
                {
                }
            }

            return CreateDefaultMonitoringSettings();
        }

        private static string TryGetSetting(DatabaseService database, string key)
        {
            // A database that cannot be read counts as holding no value, so Load keeps its
            // promise not to throw.
            try
            {
                return database.GetSetting(key, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This mutates the caller's settings object through normalization before serializing it. A
        /// null database or null settings silently writes nothing. The v1 value is left in place,
        /// but Load ignores it once v2 parses.
        /// </summary>
        public static void Save(DatabaseService database, SnmpMonitoringSettings settings)
        {
            if (database == null || settings == null)
            {
                return;
            }

            // This guarantees Devices is non-null before the Select below, and snaps the interval
            // to an allowed value.
            NormalizeMonitoringSettings(settings);

            var dto = new MonitoringDto
            {
                Enabled = settings.Enabled,
                PollIntervalSeconds = NormalizePollInterval(settings.PollIntervalSeconds),
                Devices = settings.Devices.Select(WriteDevice).ToArray()
            };

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(MonitoringDto));
                ser.WriteObject(ms, dto);
                // The serializer writes UTF-8 bytes, so they are decoded back with UTF-8 to store
                // the JSON as a string.
                database.SetSetting(SettingKeyV2, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        public static SnmpMonitoringSettings CreateDefaultMonitoringSettings()
        {
            return new SnmpMonitoringSettings
            {
                Enabled = false,
                PollIntervalSeconds = DefaultPollIntervalSeconds,
                Devices = new List<SnmpDeviceSettings>()
            };
        }

        /// <summary>
        /// The Id is a fresh GUID in "N" format: 32 hex digits with no hyphens. BuildGroupKey and
        /// BuildIdentifier depend on this Id.
        /// </summary>
        public static SnmpDeviceSettings CreateDefaultDevice()
        {
            return new SnmpDeviceSettings
            {
                Id = Guid.NewGuid().ToString("N"),
                Enabled = true,
                Port = DefaultPort,
                Community = DefaultCommunity,
                TemplateId = "system",
                PingEnabled = true,
                NetworkInterfaceIndex = 1,
                DisabledMetrics = new List<string>(),
                ExtraSensors = new List<SnmpExtraMetricSettings>()
            };
        }

        /// <summary>
        /// This works in place. A null Devices list becomes empty, and each entry gets
        /// NormalizeDevice, which skips null entries.
        /// </summary>
        public static void NormalizeMonitoringSettings(SnmpMonitoringSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            settings.PollIntervalSeconds = NormalizePollInterval(settings.PollIntervalSeconds);
            if (settings.Devices == null)
            {
                settings.Devices = new List<SnmpDeviceSettings>();
            }

            for (var i = 0; i < settings.Devices.Count; i++)
            {
                NormalizeDevice(settings.Devices[i]);
            }
        }

        /// <summary>
        /// This fills every field so later code can read them without null checks. An existing Id
        /// is kept; a blank one gets a new GUID. A port of 0 or -5 becomes 161. A blank community
        /// becomes "public"; otherwise it is trimmed. Host is only made non-null, not trimmed. An
        /// unknown template id becomes "system".
        /// </summary>
        public static void NormalizeDevice(SnmpDeviceSettings device)
        {
            if (device == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(device.Id))
            {
                device.Id = Guid.NewGuid().ToString("N");
            }

            device.Host = device.Host ?? string.Empty;
            device.Port = device.Port > 0 ? device.Port : DefaultPort;
            device.Community = string.IsNullOrWhiteSpace(device.Community) ? DefaultCommunity : device.Community.Trim();
            device.DeviceLabel = device.DeviceLabel ?? string.Empty;
            device.TemplateId = NormalizeTemplateId(device.TemplateId);
            device.NetworkInterfaceIndex = SnmpTemplates.NormalizeInterfaceIndex(device.NetworkInterfaceIndex);
            device.DisabledMetrics = device.DisabledMetrics ?? new List<string>();
            device.ExtraSensors = device.ExtraSensors ?? new List<SnmpExtraMetricSettings>();
            device.CustomOid = device.CustomOid ?? string.Empty;
            device.CustomMetricName = device.CustomMetricName ?? string.Empty;
            device.CustomUnit = device.CustomUnit ?? string.Empty;
        }

        /// <summary>
        /// The order of preference is: trimmed label, then trimmed host, then the localized
        /// unknown-device text. Null and whitespace-only values are treated alike.
        /// </summary>
        public static string ResolveDeviceLabel(SnmpDeviceSettings device)
        {
            if (device == null)
            {
                return Loc.Get("Snmp.Device.Unknown");
            }

            if (!string.IsNullOrWhiteSpace(device.DeviceLabel))
            {
                return device.DeviceLabel.Trim();
            }

            if (!string.IsNullOrWhiteSpace(device.Host))
            {
                return device.Host.Trim();
            }

            return Loc.Get("Snmp.Device.Unknown");
        }

        public static string ResolveDeviceListLabel(SnmpDeviceSettings device)
        {
            var label = ResolveDeviceLabel(device);
            if (!string.IsNullOrWhiteSpace(device?.Host) &&
                !string.Equals(label, device.Host.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return label + " (" + device.Host.Trim() + ")";
            }

            return label;
        }

        /// <summary>
        /// A device counts only if it is enabled and its host passes IsConfiguredHost. A device
        /// using the custom template, matched without regard to case, also needs a non-blank
        /// CustomOid, since that template has nothing else to poll.
        /// </summary>
        public static bool IsDeviceConfigured(SnmpDeviceSettings device)
        {
            if (device == null || !device.Enabled || !SnmpHostAddressHelper.IsConfiguredHost(device.Host))
            {
                return false;
            }

            if (string.Equals(device.TemplateId, "custom", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(device.CustomOid))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This is true only when monitoring as a whole is enabled and at least one device passes
        /// IsDeviceConfigured.
        /// </summary>
        public static bool HasActiveDevices(SnmpMonitoringSettings settings)
        {
            return settings != null &&
                   settings.Enabled &&
                   settings.Devices != null &&
                   settings.Devices.Any(IsDeviceConfigured);
        }

        /// <summary>
        /// A blank id gives "system". "network_port1" and "network" both map to "network". Any id
        /// found in AllTemplateIds, ignoring case, is returned in the list's own spelling, so
        /// stored ids end up with one casing. Anything else falls back to "system".
        /// </summary>
        public static string NormalizeTemplateId(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return "system";
            }

            if (string.Equals(templateId, "network_port1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(templateId, "network", StringComparison.OrdinalIgnoreCase))
            {
                return "network";
            }

            foreach (var id in SnmpTemplates.AllTemplateIds)
            {
                if (string.Equals(id, templateId, StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }
            }

            return "system";
        }

        /// <summary>
        /// Only an exact match counts; values are not rounded to the nearest allowed interval.
        /// </summary>
        public static int NormalizePollInterval(int seconds)
        {
            if (Array.IndexOf(ValidPollIntervalsSeconds, seconds) >= 0)
            {
                return seconds;
            }

            return DefaultPollIntervalSeconds;
        }

        /// <summary>
        /// The key depends only on the device Id, trimmed and lower-cased. Changing the host or
        /// label keeps the group. For example, Id "AB12" gives "snmp:ab12", and a blank Id gives
        /// "snmp:unknown".
        /// </summary>
        public static string BuildGroupKey(SnmpDeviceSettings device)
        {
            var id = device?.Id?.Trim();
            if (string.IsNullOrEmpty(id))
            {
                id = "unknown";
            }

            return "snmp:" + id.ToLowerInvariant();
        }

        public static string BuildIdentifier(SnmpDeviceSettings device, string oid)
        {
            var host = device?.Host?.Trim() ?? string.Empty;
            var id = device?.Id?.Trim() ?? string.Empty;
            return "snmp://" + host.ToLowerInvariant() + "/" + id.ToLowerInvariant() + "/" + (oid ?? string.Empty).Trim();
        }

        /// <summary>
        /// The list is always replaced, never merged. Only toggles that are switched off and have a
        /// non-empty key are recorded. Null toggles leave the list empty, so every metric counts as
        /// enabled.
        /// </summary>
        public static void SyncDisabledMetricsFromToggles(SnmpDeviceSettings device, IEnumerable<ViewModels.SnmpSensorToggleViewModel> toggles)
        {
            if (device == null)
            {
                return;
            }

            device.DisabledMetrics = new List<string>();
            if (toggles == null)
            {
                return;
            }

            foreach (var toggle in toggles)
            {
                if (toggle != null && !toggle.IsEnabled && !string.IsNullOrEmpty(toggle.Key))
                {
                    device.DisabledMetrics.Add(toggle.Key);
                }
            }
        }

        /// <summary>
        /// The converted device always gets a new Id and Enabled = true, whatever legacy.Enabled
        /// holds. Both lists are copied, so editing the result does not change the legacy object. A
        /// null legacy gives the default device.
        /// </summary>
        internal static SnmpDeviceSettings ToDeviceSettings(LegacyDeviceSettings legacy)
        {
            if (legacy == null)
            {
                return CreateDefaultDevice();
            }

            return new SnmpDeviceSettings
            {
                Id = Guid.NewGuid().ToString("N"),
                Enabled = true,
                Host = legacy.Host ?? string.Empty,
                Port = legacy.Port > 0 ? legacy.Port : DefaultPort,
                Community = string.IsNullOrWhiteSpace(legacy.Community) ? DefaultCommunity : legacy.Community,
                DeviceLabel = legacy.DeviceLabel ?? string.Empty,
                TemplateId = NormalizeTemplateId(legacy.TemplateId),
                PingEnabled = legacy.PingEnabled,
                NetworkInterfaceIndex = SnmpTemplates.NormalizeInterfaceIndex(legacy.NetworkInterfaceIndex),
                DisabledMetrics = legacy.DisabledMetrics != null ? new List<string>(legacy.DisabledMetrics) : new List<string>(),
                ExtraSensors = legacy.ExtraMetrics != null ? new List<SnmpExtraMetricSettings>(legacy.ExtraMetrics) : new List<SnmpExtraMetricSettings>(),
                CustomOid = legacy.CustomOid ?? string.Empty,
                CustomMetricName = legacy.CustomMetricName ?? string.Empty,
                CustomUnit = legacy.CustomUnit ?? string.Empty
            };
        }

        /// <summary>
        /// This throws on malformed JSON, and Load catches it. DataContractJsonSerializer does not
        /// run property initializers. A missing member therefore reads as 0, false or null rather
        /// than the DTO default: a missing interval reads as 0 and becomes 60 here, and a missing
        /// port is reset to 161 in ReadDevice.
        /// </summary>
        private static SnmpMonitoringSettings ReadMonitoringDto(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var ser = new DataContractJsonSerializer(typeof(MonitoringDto));
                var dto = (MonitoringDto)ser.ReadObject(ms);
                var settings = CreateDefaultMonitoringSettings();
                if (dto == null)
                {
                    return settings;
                }

                settings.Enabled = dto.Enabled;
                settings.PollIntervalSeconds = NormalizePollInterval(dto.PollIntervalSeconds);
                // Null entries in the JSON device array are dropped instead of becoming devices.
                settings.Devices = dto.Devices != null
                    ? dto.Devices.Where(d => d != null).Select(ReadDevice).ToList()
                    : new List<SnmpDeviceSettings>();

                NormalizeMonitoringSettings(settings);
                return settings;
            }
        }

        /// <summary>
        /// The v1 format held one flat device plus the global enabled flag and interval. This
        /// returns zero or one device. The migrated device gets a new random Id on every Load until
        /// Save writes v2, so its group key changes between loads before that.
        /// </summary>
        private static SnmpMonitoringSettings MigrateLegacy(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var ser = new DataContractJsonSerializer(typeof(LegacySettingsDto));
                var dto = (LegacySettingsDto)ser.ReadObject(ms);
                var settings = CreateDefaultMonitoringSettings();
                if (dto == null)
                {
                    return settings;
                }

                settings.Enabled = dto.Enabled;
                settings.PollIntervalSeconds = NormalizePollInterval(dto.PollIntervalSeconds);

                var device = new SnmpDeviceSettings
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Enabled = true,
                    Host = dto.Host ?? string.Empty,
                    Port = dto.Port > 0 ? dto.Port : DefaultPort,
                    Community = string.IsNullOrWhiteSpace(dto.Community) ? DefaultCommunity : dto.Community,
                    DeviceLabel = dto.DeviceLabel ?? string.Empty,
                    TemplateId = NormalizeTemplateId(dto.TemplateId),
                    PingEnabled = dto.PingEnabled,
                    NetworkInterfaceIndex = SnmpTemplates.NormalizeInterfaceIndex(dto.NetworkInterfaceIndex),
                    DisabledMetrics = dto.DisabledMetrics != null ? new List<string>(dto.DisabledMetrics) : new List<string>(),
                    ExtraSensors = ReadExtraSensors(dto.ExtraMetrics),
                    CustomOid = dto.CustomOid ?? string.Empty,
                    CustomMetricName = dto.CustomMetricName ?? string.Empty,
                    CustomUnit = dto.CustomUnit ?? string.Empty
                };

                NormalizeDevice(device);
                // A legacy record without a host is not kept as a device. The result can then be
                // enabled but hold no devices, and HasActiveDevices returns false for it.
                if (!string.IsNullOrWhiteSpace(device.Host))
                {
                    settings.Devices.Add(device);
                }

                return settings;
            }
        }

        /// <summary>
        /// Unlike migration, this keeps the stored Id, so group keys and identifiers stay the same
        /// across loads. A blank Id is replaced by a new one.
        /// </summary>
        private static SnmpDeviceSettings ReadDevice(DeviceDto dto)
        {
            var device = new SnmpDeviceSettings
            {
                Id = string.IsNullOrWhiteSpace(dto.Id) ? Guid.NewGuid().ToString("N") : dto.Id,
                Enabled = dto.Enabled,
                Host = dto.Host ?? string.Empty,
                Port = dto.Port > 0 ? dto.Port : DefaultPort,
                Community = string.IsNullOrWhiteSpace(dto.Community) ? DefaultCommunity : dto.Community,
                DeviceLabel = dto.DeviceLabel ?? string.Empty,
                TemplateId = NormalizeTemplateId(dto.TemplateId),
                PingEnabled = dto.PingEnabled,
                NetworkInterfaceIndex = SnmpTemplates.NormalizeInterfaceIndex(dto.NetworkInterfaceIndex),
                DisabledMetrics = dto.DisabledMetrics != null ? new List<string>(dto.DisabledMetrics) : new List<string>(),
                ExtraSensors = ReadExtraSensors(dto.ExtraSensors),
                CustomOid = dto.CustomOid ?? string.Empty,
                CustomMetricName = dto.CustomMetricName ?? string.Empty,
                CustomUnit = dto.CustomUnit ?? string.Empty
            };

            NormalizeDevice(device);
            return device;
        }

        /// <summary>
        /// This normalizes the caller's live device object before mapping it. The defaults repeated
        /// below only matter if normalization left a field unset. DisabledMetrics is copied to a
        /// new array.
        /// </summary>
        private static DeviceDto WriteDevice(SnmpDeviceSettings device)
        {
            NormalizeDevice(device);
            return new DeviceDto
            {
                Id = device.Id,
                Enabled = device.Enabled,
                Host = device.Host ?? string.Empty,
                Port = device.Port > 0 ? device.Port : DefaultPort,
                Community = string.IsNullOrWhiteSpace(device.Community) ? DefaultCommunity : device.Community,
                DeviceLabel = device.DeviceLabel ?? string.Empty,
                TemplateId = NormalizeTemplateId(device.TemplateId),
                PingEnabled = device.PingEnabled,
                NetworkInterfaceIndex = SnmpTemplates.NormalizeInterfaceIndex(device.NetworkInterfaceIndex),
                DisabledMetrics = device.DisabledMetrics?.ToArray() ?? Array.Empty<string>(),
                ExtraSensors = WriteExtraSensors(device.ExtraSensors),
                CustomOid = device.CustomOid ?? string.Empty,
                CustomMetricName = device.CustomMetricName ?? string.Empty,
                CustomUnit = device.CustomUnit ?? string.Empty
            };
        }

        /// <summary>
        /// A null array gives an empty list. Null items are skipped, and null strings become empty.
        /// OIDs are copied as stored, without trimming.
        /// </summary>
        private static List<SnmpExtraMetricSettings> ReadExtraSensors(SnmpExtraMetricDto[] items)
        {
            var result = new List<SnmpExtraMetricSettings>();
            if (items == null)
            {
                return result;
            }

            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item == null)
                {
                    continue;
                }

                result.Add(new SnmpExtraMetricSettings
                {
                    Oid = item.Oid ?? string.Empty,
                    Name = item.Name ?? string.Empty,
                    Unit = item.Unit ?? string.Empty,
                    Enabled = item.Enabled
                });
            }

            return result;
        }

        /// <summary>
        /// Null items are written as entries with empty strings and Enabled false, so the array
        /// length always equals the list count.
        /// </summary>
        private static SnmpExtraMetricDto[] WriteExtraSensors(List<SnmpExtraMetricSettings> items)
        {
            if (items == null || items.Count == 0)
            {
                return Array.Empty<SnmpExtraMetricDto>();
            }

            var result = new SnmpExtraMetricDto[items.Count];
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                result[i] = new SnmpExtraMetricDto
                {
                    Oid = item?.Oid ?? string.Empty,
                    Name = item?.Name ?? string.Empty,
                    Unit = item?.Unit ?? string.Empty,
                    Enabled = item != null && item.Enabled
                };
            }

            return result;
        }

        /// <summary>
        /// This is the v2 root object: a global flag, an interval and an array of devices, with
        /// camelCase JSON member names.
        /// </summary>
        [DataContract]
        private sealed class MonitoringDto
        {
            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; }

            [DataMember(Name = "pollIntervalSeconds")]
            public int PollIntervalSeconds { get; set; } = DefaultPollIntervalSeconds;

            [DataMember(Name = "devices")]
            public DeviceDto[] Devices { get; set; }
        }

        /// <summary>
        /// This is the per-device v2 shape. Its extra metrics are stored under "extraSensors".
        /// </summary>
        [DataContract]
        private sealed class DeviceDto
        {
            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; } = true;

            [DataMember(Name = "host")]
            public string Host { get; set; }

            [DataMember(Name = "port")]
            public int Port { get; set; } = DefaultPort;

            [DataMember(Name = "community")]
            public string Community { get; set; } = DefaultCommunity;

            [DataMember(Name = "deviceLabel")]
            public string DeviceLabel { get; set; }

            [DataMember(Name = "templateId")]
            public string TemplateId { get; set; } = "system";

            [DataMember(Name = "pingEnabled")]
            public bool PingEnabled { get; set; } = true;

            [DataMember(Name = "networkInterfaceIndex")]
            public int NetworkInterfaceIndex { get; set; } = 1;

            [DataMember(Name = "disabledMetrics")]
            public string[] DisabledMetrics { get; set; }

            [DataMember(Name = "extraSensors")]
            public SnmpExtraMetricDto[] ExtraSensors { get; set; }

            [DataMember(Name = "customOid")]
            public string CustomOid { get; set; }

            [DataMember(Name = "customMetricName")]
            public string CustomMetricName { get; set; }

            [DataMember(Name = "customUnit")]
            public string CustomUnit { get; set; }
        }

        /// <summary>
        /// This is the flat v1 shape: one device's fields next to the global flag and interval.
        /// Extra metrics are stored under "extraMetrics" rather than "extraSensors".
        /// </summary>
        [DataContract]
        private sealed class LegacySettingsDto
        {
            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; }

            [DataMember(Name = "host")]
            public string Host { get; set; }

            [DataMember(Name = "port")]
            public int Port { get; set; } = DefaultPort;

            [DataMember(Name = "community")]
            public string Community { get; set; } = DefaultCommunity;

            [DataMember(Name = "deviceLabel")]
            public string DeviceLabel { get; set; }

            [DataMember(Name = "templateId")]
            public string TemplateId { get; set; } = "system";

            [DataMember(Name = "pollIntervalSeconds")]
            public int PollIntervalSeconds { get; set; } = DefaultPollIntervalSeconds;

            [DataMember(Name = "pingEnabled")]
            public bool PingEnabled { get; set; } = true;

            [DataMember(Name = "networkInterfaceIndex")]
            public int NetworkInterfaceIndex { get; set; } = 1;

            [DataMember(Name = "disabledMetrics")]
            public string[] DisabledMetrics { get; set; }

            [DataMember(Name = "extraMetrics")]
            public SnmpExtraMetricDto[] ExtraMetrics { get; set; }

            [DataMember(Name = "customOid")]
            public string CustomOid { get; set; }

            [DataMember(Name = "customMetricName")]
            public string CustomMetricName { get; set; }

            [DataMember(Name = "customUnit")]
            public string CustomUnit { get; set; }
        }

        /// <summary>
        /// Both formats use this shape for extra metric entries.
        /// </summary>
        [DataContract]
        private sealed class SnmpExtraMetricDto
        {
            [DataMember(Name = "oid")]
            public string Oid { get; set; }

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "unit")]
            public string Unit { get; set; }

            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; }
        }
    }
}
