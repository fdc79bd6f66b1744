using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Keeps the user's monitoring rules as one JSON list under a single settings key. Every rule
    /// leaves the store with an Id, which MonitoringRuleEngine keys its cooldowns by.
    /// </summary>
    internal static class MonitoringRuleStore
    {
        public const string SettingKey = "MonitoringRules.v1";

        /// <summary>
        /// Never throws and never returns null: missing or damaged settings yield an empty list.
        /// </summary>
        public static List<MonitoringRule> Load(DatabaseService database)
        {
            var rules = new List<MonitoringRule>();
            foreach (var item in SettingsJson.Read<List<RuleDto>>(database, SettingKey) ?? new List<RuleDto>())
            {
                if (item == null)
                    continue;

                rules.Add(new MonitoringRule
                {
                    Id = string.IsNullOrEmpty(item.Id) ? NewId() : item.Id,
                    SensorIdentifier = item.SensorIdentifier,
                    SensorType = item.SensorType,
                    Comparison = item.Comparison,
                    Threshold = item.Threshold,
                    Enabled = item.Enabled,
                    Action = item.Action,
                    ActionParameter = item.ActionParameter
                });
            }

            return rules;
        }

        /// <summary>
        /// A rule without an Id gets one here, on the caller's object too, so the engine's
        /// in-memory list can be evaluated at once.
        /// </summary>
        public static void Save(DatabaseService database, IEnumerable<MonitoringRule> rules)
        {
            var items = new List<RuleDto>();
            foreach (var rule in rules ?? Array.Empty<MonitoringRule>())
            {
                if (rule == null)
                    continue;
                if (string.IsNullOrEmpty(rule.Id))
                    rule.Id = NewId();

                items.Add(new RuleDto
                {
                    Id = rule.Id,
                    SensorIdentifier = rule.SensorIdentifier,
                    SensorType = rule.SensorType,
                    Comparison = rule.Comparison,
                    Threshold = rule.Threshold,
                    Enabled = rule.Enabled,
                    Action = rule.Action,
                    ActionParameter = rule.ActionParameter
                });
            }

            SettingsJson.Write(database, SettingKey, items);
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Wire format; the DataMember names are the persisted JSON keys and must stay stable.
        /// </summary>
        [DataContract]
        private sealed class RuleDto
        {
            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "sensorId")]
            public string SensorIdentifier { get; set; }

            [DataMember(Name = "sensorType")]
            public string SensorType { get; set; }

            [DataMember(Name = "comparison")]
            public string Comparison { get; set; }

            [DataMember(Name = "threshold")]
            public double Threshold { get; set; }

            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; }

            [DataMember(Name = "action")]
            public string Action { get; set; }

            [DataMember(Name = "actionParameter")]
            public string ActionParameter { get; set; }
        }
    }
}
