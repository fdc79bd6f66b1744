/*
 * Keeps the current list of monitoring rules, loads it from and saves it to the database through
 * MonitoringRuleStore, and checks it against each batch of poll samples. Evaluate walks the
 * enabled rules in list order, finds a sample for each, tests the value against the rule's
 * threshold and runs the rule's action when it crosses. A per-rule cooldown map shared across
 * Evaluate calls keeps a rule from firing again within two minutes. A trigger time is recorded
 * only when the action succeeds, so a failed action is tried again on the next cycle.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Persists and evaluates user monitoring rules on each sensor poll cycle.
    /// </summary>
    public sealed class MonitoringRuleEngine
    {
        private readonly DatabaseService _database;
        /// <summary>
        /// Keyed by rule Id with ordinal comparison. Entries are written only after a successful
        /// action and persist across Reload and SaveRules.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastTriggeredUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// A rule that fires at time t is skipped until now - t reaches exactly two minutes,
        /// because the test is strictly less than.
        /// </summary>
        private static readonly TimeSpan TriggerCooldown = TimeSpan.FromMinutes(2);
        private System.Collections.Generic.List<SensorPulse.Models.MonitoringRule> _rules = new System.Collections.Generic.List<SensorPulse.Models.MonitoringRule>();

        public MonitoringRuleEngine(DatabaseService database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            // Loads the stored rules at construction, so Rules and Evaluate work without a
            // separate Reload call.
            Reload();
        }

        public IReadOnlyList<MonitoringRule> Rules => _rules;

        public void Reload()
        {
            _rules = MonitoringRuleStore.Load(_database);
        }

        public void SaveRules(IEnumerable<MonitoringRule> rules)
        {
            // The rules are copied into a new list, so later changes to the caller's collection do
            // not change the engine. A null argument clears every rule and saves the empty list.
            _rules = rules != null
                ? new List<MonitoringRule>(rules)
                : new List<MonitoringRule>();
            MonitoringRuleStore.Save(_database, _rules);
        }

        /// <summary>
        /// Evaluates rules against the latest poll samples. Actions run once per cooldown window.
        /// </summary>
        public void Evaluate(IReadOnlyList<SensorSample> samples, Action<MonitoringProfileId> applyProfile, Action<string> logAction = null)
        {
            if (samples == null || samples.Count == 0 || _rules.Count == 0)
                return;

            var now = DateTime.UtcNow;
            foreach (var rule in _rules)
            {
                if (rule == null || !rule.Enabled)
                    continue;

                // Rules still inside their cooldown are skipped before any sample lookup.
                if (_lastTriggeredUtc.TryGetValue(rule.Id, out var lastTrigger) && now - lastTrigger < TriggerCooldown)
                    continue;

                var sample = FindMatchingSample(samples, rule);
                if (sample == null || double.IsNaN(sample.Value) || !IsTriggered(sample.Value, rule))
                    continue;

                if (TryExecuteAction(rule, applyProfile, logAction))
                    _lastTriggeredUtc[rule.Id] = now;
            }
        }

        /// <summary>
        /// Returns the first sample in list order. An exact ordinal identifier match wins. A
        /// case-insensitive sensor type match is used only when the rule has no identifier. So a
        /// rule naming an identifier that no sample carries gets null even if a sample of its type
        /// exists.
        /// </summary>
        private static SensorSample FindMatchingSample(IReadOnlyList<SensorSample> samples, MonitoringRule rule)
        {
            for (var i = 0; i < samples.Count; i++)
            {
                var sample = samples[i];
                if (sample?.Info == null)
                    continue;

                if (!string.IsNullOrEmpty(rule.SensorIdentifier) &&
                    string.Equals(sample.Info.Identifier, rule.SensorIdentifier, StringComparison.Ordinal))
                {
                    return sample;
                }

                if (string.IsNullOrEmpty(rule.SensorIdentifier) &&
                    !string.IsNullOrEmpty(rule.SensorType) &&
                    string.Equals(sample.Info.SensorType, rule.SensorType, StringComparison.OrdinalIgnoreCase))
                {
                    return sample;
                }
            }

            return null;
        }

        private static bool IsTriggered(double value, MonitoringRule rule)
        {
            // A null Comparison, and any text other than "LessThan" in any case, means
            // greater-than. Both tests are strict: with threshold 80, a value of 80 does not
            // trigger and 80.1 does.
            if (string.Equals(rule.Comparison ?? "GreaterThan", "LessThan", StringComparison.OrdinalIgnoreCase))
                return value < rule.Threshold;

            return value > rule.Threshold;
        }

        /// <summary>
        /// Only "SwitchProfile" is handled. It needs an applyProfile callback and a profile name
        /// that parses case-insensitively to something other than None. Every other case returns
        /// false, so no cooldown is recorded.
        /// </summary>
        private static bool TryExecuteAction(MonitoringRule rule, Action<MonitoringProfileId> applyProfile, Action<string> logAction)
        {
            var action = rule.Action ?? string.Empty;
            if (string.Equals(action, "SwitchProfile", StringComparison.OrdinalIgnoreCase))
            {
                if (applyProfile == null || string.IsNullOrWhiteSpace(rule.ActionParameter))
                    return false;

                if (!Enum.TryParse(rule.ActionParameter, true, out MonitoringProfileId profile) || profile == MonitoringProfileId.None)
                    return false;

                applyProfile(profile);
                logAction?.Invoke("Rule switched profile to " + profile);
                return true;
            }

            return false;
        }
    }
}
