/*
 * Keeps per-fan curve preset choices and an auto flag as one JSON blob in the database settings
 * under a fixed key. Load and Save convert between the public Settings and FanAssignment classes
 * and private data-contract DTOs, and the preset is stored by its enum name. FindAssignment
 * matches a fan by exact identifier first and then by a normalized hardware-and-fan-name key.
 * GetDisplayPreset and SetUserPreset both build on that lookup, and SetUserPreset only edits the
 * in-memory Settings, so a Save call is needed to persist the change.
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
    internal static class FanCurveStore
    {
        /// <summary>
        /// Database settings key that holds the whole JSON blob; Load and Save both read and write
        /// through it.
        /// </summary>
        public const string SettingKey = "FanCurveSettings.v1";

        /// <summary>
        /// Never throws for missing or bad data. A null database, a failing GetSetting, a blank
        /// value or unreadable JSON all give default Settings, with AutoEnabled false and an empty
        /// Assignments list.
        /// </summary>
        public static Settings Load(DatabaseService database)
        {
            var settings = new Settings();
            if (database == null)
                return settings;

            string raw;
            try { raw = database.GetSetting(SettingKey, null); } catch { return settings; }
            if (string.IsNullOrWhiteSpace(raw))
                return settings;

            try
            {
                // DataContractJsonSerializer reads from a stream, so the stored text is turned
                // back into UTF-8 bytes first.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(FanCurveSettingsDto));
                    var dto = (FanCurveSettingsDto)serializer.ReadObject(ms);
                    if (dto == null)
                        return settings;

                    settings.AutoEnabled = dto.AutoEnabled;

                    if (dto.Assignments == null)
                        return settings;

                    foreach (var item in dto.Assignments)
                    {
                        // Entries without a fan identifier are dropped, the same filter Save
                        // applies, so every loaded assignment has a non-blank FanIdentifier.
                        if (item == null || string.IsNullOrWhiteSpace(item.FanIdentifier))
                            continue;

                        var preset = FanCurvePreset.Manual;
                        // Empty preset text keeps Manual. Otherwise the name is matched ignoring
                        // case, and an unrecognized name leaves preset at the enum's zero value,
                        // because TryParse resets its out argument on failure.
                        if (!string.IsNullOrWhiteSpace(item.Preset))
                            Enum.TryParse(item.Preset, true, out preset);

                        settings.Assignments.Add(new FanAssignment
                        {
                            FanIdentifier = item.FanIdentifier,
                            HardwareName = item.HardwareName,
                            FanName = item.FanName,
                            Preset = preset,
                            TemperatureSensorIdentifier = item.TemperatureSensorIdentifier,
                            UserDefined = item.UserDefined
                        });
                    }
                }
            }
            catch
            {
                // Ignore corrupted settings; treat as defaults.
            }

            // If parsing fails part-way, the AutoEnabled value and any assignments already copied
            // are kept rather than reset.
            return settings;
        }

        /// <summary>
        /// Rebuilds the DTO from scratch and overwrites the stored blob. A null settings object
        /// saves AutoEnabled false with no assignments. Unlike Load, errors from the serializer or
        /// SetSetting are not caught here.
        /// </summary>
        public static void Save(DatabaseService database, Settings settings)
        {
            if (database == null)
                return;

            var dto = new FanCurveSettingsDto
            {
                AutoEnabled = settings?.AutoEnabled ?? false,
                Assignments = new List<FanAssignmentDto>()
            };

            if (settings?.Assignments != null)
            {
                foreach (var item in settings.Assignments)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.FanIdentifier))
                        continue;

                    // The preset is written as its enum name, which Load parses back by name.
                    dto.Assignments.Add(new FanAssignmentDto
                    {
                        FanIdentifier = item.FanIdentifier,
                        Preset = item.Preset.ToString(),
                        TemperatureSensorIdentifier = item.TemperatureSensorIdentifier,
                        HardwareName = item.HardwareName,
                        FanName = item.FanName,
                        UserDefined = item.UserDefined
                    });
                }
            }

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(FanCurveSettingsDto));
                serializer.WriteObject(ms, dto);
                var raw = Encoding.UTF8.GetString(ms.ToArray());
                database.SetSetting(SettingKey, raw);
            }
        }

        /// <summary>
        /// Returns null when settings or its list is null, or when neither step matches. Step one
        /// compares identifiers exactly, using ordinal and case-sensitive comparison. Step two lets
        /// an entry whose identifier no longer matches still be found by hardware and fan name.
        /// </summary>
        public static FanAssignment FindAssignment(Settings settings, string fanIdentifier, string hardwareName, string fanName)
        {
            if (settings?.Assignments == null) return null;

            if (!string.IsNullOrWhiteSpace(fanIdentifier))
            {
                var byId = settings.Assignments.FirstOrDefault(a =>
                    string.Equals(a.FanIdentifier, fanIdentifier, StringComparison.Ordinal));
                if (byId != null)
                    return byId;
            }

            // Example: hardware " Board " with fan "Fan  #2" gives the key "BOARD|FAN 2". A stored
            // entry with hardware "board" and fan "fan 2" gives the same key and matches.
            var lookupKey = BuildAssignmentKey(hardwareName, fanName);
            // Without this check, an empty lookup key would equal the empty key of any stored
            // entry that also lacks a fan name.
            if (string.IsNullOrEmpty(lookupKey))
                return null;

            return settings.Assignments.FirstOrDefault(a =>
                string.Equals(BuildAssignmentKey(a.HardwareName, a.FanName), lookupKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shows a stored preset only when the fan is under software control and its matching
        /// assignment was set by the user. Every other case, including a null fan, reports Manual.
        /// </summary>
        public static FanCurvePreset GetDisplayPreset(FanControlItem fan, Settings settings)
        {
            if (fan == null)
                return FanCurvePreset.Manual;

            if (IsFirmwareControlMode(fan.ControlMode))
                return FanCurvePreset.Manual;

            var assignment = FindAssignment(settings, fan.Identifier, fan.HardwareName, fan.Name);
            if (assignment == null || !assignment.UserDefined)
                return FanCurvePreset.Manual;

            return assignment.Preset;
        }

        public static void SetUserPreset(Settings settings, string fanIdentifier, string hardwareName, string fanName, FanCurvePreset preset)
        {
            if (settings == null || string.IsNullOrWhiteSpace(fanIdentifier))
                return;

            // An entry found only by name is reused and rebound to the new identifier below, so a
            // fan whose identifier changed does not get a second entry.
            var assignment = FindAssignment(settings, fanIdentifier, hardwareName, fanName);
            if (assignment == null)
            {
                assignment = new FanAssignment();
                settings.Assignments.Add(assignment);
            }

            // TemperatureSensorIdentifier is left as it was on a reused entry and stays null on a
            // new one.
            assignment.FanIdentifier = fanIdentifier;
            assignment.HardwareName = hardwareName;
            assignment.FanName = fanName;
            assignment.Preset = preset;
            // Setting UserDefined is what lets GetDisplayPreset report this preset instead of
            // Manual.
            assignment.UserDefined = true;
        }

        /// <summary>
        /// Any mode other than the software-mode text counts as firmware control, including null or
        /// blank input. The comparison uses the string Loc.Get returns for "Fan.Mode.Software", so
        /// ControlMode must hold that same text.
        /// </summary>
        public static bool IsFirmwareControlMode(string controlMode)
        {
            if (string.IsNullOrWhiteSpace(controlMode))
                return true;

            var software = Loc.Get("Fan.Mode.Software");
            return !string.Equals(controlMode, software, StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildAssignmentKey(string hardwareName, string fanName)
        {
            var normalizedName = NormalizeFanName(fanName);
            if (string.IsNullOrEmpty(normalizedName))
                return string.Empty;

            // The hardware name is trimmed and upper-cased with the invariant culture. A null
            // hardware name becomes empty, which gives keys such as "|FAN 1".
            return (hardwareName ?? string.Empty).Trim().ToUpperInvariant() + "|" + normalizedName;
        }

        /// <summary>
        /// Example: " Fan  #2 " trims and upper-cases to "FAN  #2", dropping "#" gives "FAN  2",
        /// and the loop then collapses the double space to give "FAN 2".
        /// </summary>
        private static string NormalizeFanName(string fanName)
        {
            if (string.IsNullOrWhiteSpace(fanName))
                return string.Empty;

            var name = fanName.Trim().ToUpperInvariant();
            name = name.Replace("#", string.Empty);
            // One Replace pass can leave pairs behind, so four spaces become two. The loop
            // therefore repeats until no double space remains.
            while (name.Contains("  "))
                name = name.Replace("  ", " ");
            return name;
        }

        /// <summary>
        /// The stored JSON looks like {"autoEnabled":…,"assignments":[…]}. The DataMember names,
        /// not the property names, are the stored field names, so renaming them changes what Load
        /// can map.
        /// </summary>
        [DataContract]
        private sealed class FanCurveSettingsDto
        {
            [DataMember(Name = "autoEnabled")]
            public bool AutoEnabled { get; set; }

            [DataMember(Name = "assignments")]
            public List<FanAssignmentDto> Assignments { get; set; } = new List<FanAssignmentDto>();
        }

        /// <summary>
        /// One stored assignment. The preset is kept as text so Load can parse it by name.
        /// </summary>
        [DataContract]
        private sealed class FanAssignmentDto
        {
            [DataMember(Name = "fanId")]
            public string FanIdentifier { get; set; }

            [DataMember(Name = "preset")]
            public string Preset { get; set; }

            [DataMember(Name = "tempSensorId")]
            public string TemperatureSensorIdentifier { get; set; }

            [DataMember(Name = "hardwareName")]
            public string HardwareName { get; set; }

            [DataMember(Name = "fanName")]
            public string FanName { get; set; }

            [DataMember(Name = "userDefined")]
            public bool UserDefined { get; set; }
        }

        public sealed class FanAssignment
        {
            public string FanIdentifier { get; set; }
            public string HardwareName { get; set; }
            public string FanName { get; set; }
            public FanCurvePreset Preset { get; set; }
            public string TemperatureSensorIdentifier { get; set; }
            public bool UserDefined { get; set; }
        }

        /// <summary>
        /// Mutable result of Load and input to Save; Assignments starts as an empty list.
        /// </summary>
        public sealed class Settings
        {
            public bool AutoEnabled { get; set; }
            public List<FanAssignment> Assignments { get; set; } = new List<FanAssignment>();
        }
    }
}
