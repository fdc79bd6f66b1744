/*
 * Decides how severe each sensor reading is and turns level changes into alert entries, with
 * debounce for each sensor. A reading's severity comes from the first source that applies, in this
 * order: an override for that sensor keyed by identifier, storage-wear or battery-charge handling,
 * then a threshold keyed by sensor type. SensorReadingStateHelper then adjusts that result using
 * the session's reading range. Process evaluates a reading and stores its severity, then uses the
 * previous severity and the last alert time to decide whether to emit an entry. Every shared
 * collection is read and written only while holding _sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services;

public class AlertService
{
    /// <summary>
    /// Defaults keyed by sensor type and matched case-insensitively, so "temperature" and
    /// "Temperature" share one entry. The identifier-keyed collections below match
    /// case-sensitively.
    /// </summary>
    private readonly Dictionary<string, SensorThreshold> _thresholds =
        new Dictionary<string, SensorThreshold>(StringComparer.OrdinalIgnoreCase)
        {
            { "Temperature", new SensorThreshold("Temperature", 80, 90, false) },
            { "Load", new SensorThreshold("Load", 92, 99, false) },
            { "Fan", new SensorThreshold("Fan", 300, 100, true) },
            { "Level", new SensorThreshold("Level", 25, 10, true) },
            { "Humidity", new SensorThreshold("Humidity", 75, 85, false) },
            { "StorageWear", new SensorThreshold("StorageWear", 90, 100, false) },
        };

    /// <summary>
    /// Last evaluated severity for each sensor identifier. Process compares each new result against
    /// it and also passes it to threshold evaluation as the prior level.
    /// </summary>
    private readonly Dictionary<string, SensorSeverity> _lastSeverity = new Dictionary<string, SensorSeverity>();
    /// <summary>
    /// Time of the last emitted entry for each identifier. It comes from the reading's timestamp,
    /// not the clock, and is set only when an entry is returned.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastAlertTime = new Dictionary<string, DateTime>();

    /// <summary>
    /// Muted sensors are still evaluated and tracked by Process, but they never produce an entry.
    /// </summary>
    private readonly HashSet<string> _mutedSensorIds =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Per-sensor custom thresholds; key = SensorIdentifier.</summary>
    private readonly Dictionary<string, SensorThreshold> _sensorOverrides =
        new Dictionary<string, SensorThreshold>(StringComparer.Ordinal);

    /// <summary>
    /// One lock guards every collection here. Process holds it while calling methods that lock
    /// again, which works because Monitor locks are reentrant on the same thread.
    /// </summary>
    private readonly object _sync = new object();
    /// <summary>
    /// Minimum gap before an unchanged Warning or Critical level may be logged again.
    /// </summary>
    private readonly TimeSpan _repeatInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Shorter window after any logged entry in which a change is logged only if it is an
    /// escalation from Warning to Critical.
    /// </summary>
    internal static readonly TimeSpan DuplicateLogGuardInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Reused scratch list of keys to remove. It is only touched under _sync.
    /// </summary>
    private readonly List<string> _pruneStaleKeysBuffer = new List<string>();

    /// <summary>Snapshot of the current active thresholds for persisting.</summary>
    public IReadOnlyList<SensorThreshold> GetAllThresholds()
    {
        lock (_sync)
        {
            // Copies the values into a new list under the lock, so callers can enumerate it while
            // thresholds change.
            return _thresholds.Values.ToList();
        }
    }

    /// <summary>Replaces the active thresholds (e.g. after loading settings).</summary>
    public void ApplyThresholds(IEnumerable<SensorThreshold> thresholds)
    {
        if (thresholds == null) return;
        lock (_sync)
        {
            // Merges rather than replaces. Types missing from the input keep their current
            // threshold, and a later entry of the same type (ignoring case) wins.
            foreach (var t in thresholds)
            {
                if (t == null || string.IsNullOrEmpty(t.SensorType)) continue;
                _thresholds[t.SensorType] = t;
            }
        }
    }

    public void ResetToDefaults()
    {
        // Goes through the same merge, so types not covered by the defaults keep whatever
        // threshold they had.
        ApplyThresholds(AlertThresholdStore.GetDefaults());
    }

    public void ApplyMutedSensors(IEnumerable<string> sensorIdentifiers)
    {
        lock (_sync)
        {
            // The set is cleared before the null check, so passing null unmutes every sensor.
            _mutedSensorIds.Clear();
            if (sensorIdentifiers == null) return;
            foreach (var id in sensorIdentifiers)
            {
                if (string.IsNullOrEmpty(id)) continue;
                _mutedSensorIds.Add(id);
            }
        }
    }

    public bool IsMuted(string sensorIdentifier)
    {
        if (string.IsNullOrEmpty(sensorIdentifier)) return false;
        lock (_sync)
        {
            return _mutedSensorIds.Contains(sensorIdentifier);
        }
    }

    public void SetMuted(string sensorIdentifier, bool muted)
    {
        if (string.IsNullOrEmpty(sensorIdentifier)) return;
        lock (_sync)
        {
            if (muted) _mutedSensorIds.Add(sensorIdentifier);
            else _mutedSensorIds.Remove(sensorIdentifier);
        }
    }

    // ── Per-sensor overrides ─────────────────────────────────────────────

    public void ApplySensorOverrides(IEnumerable<KeyValuePair<string, SensorThreshold>> overrides)
    {
        lock (_sync)
        {
            // Cleared before the null check as well, so null leaves no overrides.
            _sensorOverrides.Clear();
            if (overrides == null) return;
            foreach (var kv in overrides)
            {
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null)
                    _sensorOverrides[kv.Key] = kv.Value;
            }
        }
    }

    public SensorThreshold GetSensorOverride(string sensorIdentifier)
    {
        if (string.IsNullOrEmpty(sensorIdentifier)) return null;
        lock (_sync)
        {
            return _sensorOverrides.TryGetValue(sensorIdentifier, out var t) ? t : null;
        }
    }

    public IReadOnlyList<string> GetSensorOverrideIdentifiers()
    {
        lock (_sync)
        {
            return _sensorOverrides.Keys.ToList();
        }
    }

    public void SetSensorOverride(string sensorIdentifier, SensorThreshold threshold)
    {
        if (string.IsNullOrEmpty(sensorIdentifier)) return;
        lock (_sync)
        {
            // A null threshold removes the override, after which Evaluate falls back to the shared
            // thresholds.
            if (threshold == null)
                _sensorOverrides.Remove(sensorIdentifier);
            else
                _sensorOverrides[sensorIdentifier] = threshold;
        }
    }

    public void RemoveSensorOverride(string sensorIdentifier)
    {
        if (string.IsNullOrEmpty(sensorIdentifier)) return;
        lock (_sync)
        {
            _sensorOverrides.Remove(sensorIdentifier);
        }
    }

    public SensorThreshold GetThreshold(string sensorType)
    {
        lock (_sync)
        {
            // Dictionary keys can't be null, so a null type is looked up as an empty string
            // instead.
            return _thresholds.TryGetValue(sensorType ?? string.Empty, out var t) ? t : null;
        }
    }

    public void SetThreshold(SensorThreshold threshold)
    {
        if (threshold == null || string.IsNullOrEmpty(threshold.SensorType)) return;
        lock (_sync)
        {
            _thresholds[threshold.SensorType] = threshold;
        }
    }

    public SensorSeverity Evaluate(SensorInfo info, double value)
    {
        // Passes an inverted range (min above max) with hasSessionStats false, meaning no session
        // statistics are supplied.
        return Evaluate(info, value, double.MaxValue, double.MinValue, false);
    }

    /// <summary>
    /// Same as <see cref="Evaluate(SensorInfo, double)"/>, but also takes this
    /// session's reading range and uses the last recorded severity for hysteresis.
    /// </summary>
    public SensorSeverity Evaluate(
        SensorInfo info,
        double value,
        double sessionMin,
        double sessionMax,
        bool hasSessionStats)
    {
        if (info == null) return SensorSeverity.Unknown;
        var id = info.Identifier ?? string.Empty;
        SensorSeverity previousSeverity;
        // The lock covers only reading the prior severity. Evaluation runs after the lock is
        // released and does not record its result.
        lock (_sync)
        {
            if (!_lastSeverity.TryGetValue(id, out previousSeverity))
                previousSeverity = SensorSeverity.Normal;
        }
        return Evaluate(info, value, sessionMin, sessionMax, hasSessionStats, previousSeverity);
    }

    private SensorSeverity Evaluate(
        SensorInfo info,
        double value,
        double sessionMin,
        double sessionMax,
        bool hasSessionStats,
        SensorSeverity previousSeverity)
    {
        if (info == null) return SensorSeverity.Unknown;

        // A reading of exactly 0 with unit "%" is Normal before any threshold is consulted,
        // including overrides and the battery Level threshold.
        if (value == 0 && string.Equals(info.Unit, "%", StringComparison.Ordinal))
            return SensorSeverity.Normal;

        SensorSeverity baseSeverity;
        // Branch order sets precedence. An override for this sensor beats storage-wear and battery
        // detection, which beat the sensor-type threshold, and a type with no threshold is Normal.
        var custom = GetSensorOverride(info.Identifier);
        if (custom != null)
        {
            baseSeverity = custom.Evaluate(value, previousSeverity);
        }
        else if (HardwareSensorHealthHelper.TryGetStorageWearPercent(info, value, out var wearPercent))
        {
            // Storage wear is evaluated on the wear percentage the helper derives, not on the raw
            // value. Without a "StorageWear" threshold the helper's own evaluation is used.
            var wearThreshold = GetThreshold("StorageWear");
            baseSeverity = wearThreshold != null
                ? wearThreshold.Evaluate(wearPercent, previousSeverity)
                : HardwareSensorHealthHelper.EvaluateStorageWear(wearPercent);
        }
        else if (HardwareSensorHealthHelper.IsBatteryChargeSensor(info))
        {
            var levelThreshold = GetThreshold("Level");
            baseSeverity = levelThreshold != null
                ? levelThreshold.Evaluate(value, previousSeverity)
                : HardwareSensorHealthHelper.EvaluateBatteryCharge(value);
        }
        else if (GetThreshold(info.SensorType) is { } t)
        {
            baseSeverity = t.Evaluate(value, previousSeverity);
        }
        else
        {
            baseSeverity = SensorSeverity.Normal;
        }

        // The session range is projected with this reading, then passed with the base severity to
        // AdjustSeverity, which returns the final level.
        SensorReadingStateHelper.ProjectSessionStats(
            value,
            sessionMin,
            sessionMax,
            hasSessionStats,
            out var projectedMin,
            out var projectedMax,
            out var hasProjected);

        return SensorReadingStateHelper.AdjustSeverity(
            info,
            value,
            projectedMin,
            projectedMax,
            hasProjected,
            baseSeverity);
    }

    /// <summary>
    /// Rolls and applies the debounce state; returns null for normal/ignored samples or repeated messages.
    /// Thread-safe.
    /// </summary>
    public AlertEntry Process(SensorInfo info, double value, DateTime timestamp, out SensorSeverity severity)
    {
        return Process(info, value, timestamp, double.MaxValue, double.MinValue, false, out severity);
    }

    /// <summary>
    /// Like <see cref="Process(SensorInfo, double, DateTime, out SensorSeverity)"/>, but also takes this
    /// session's reading range so fixed fan/RPM floors don't flag sensors that are normal
    /// for their own system. Emits an alert entry when the severity changes, but not
    /// while the level stays stable within the repeat window.
    /// </summary>
    public AlertEntry Process(
        SensorInfo info,
        double value,
        DateTime timestamp,
        double sessionMin,
        double sessionMax,
        bool hasSessionStats,
        out SensorSeverity severity)
    {
        // The whole decision runs under one lock, so evaluation and the severity and time updates
        // for a sensor cannot interleave with another call. info is dereferenced directly, so it
        // must not be null.
        lock (_sync)
        {
            var id = info.Identifier ?? string.Empty;
            // A muted sensor's severity is still stored, so after unmuting, the next reading is
            // compared with its current level rather than an old one.
            if (_mutedSensorIds.Contains(id))
            {
                severity = Evaluate(info, value, sessionMin, sessionMax, hasSessionStats);
                _lastSeverity[id] = severity;
                return null;
            }

            SensorSeverity prevForEval;
            bool hadPrevState = _lastSeverity.TryGetValue(id, out prevForEval);
            severity = Evaluate(info, value, sessionMin, sessionMax, hasSessionStats,
                                hadPrevState ? prevForEval : SensorSeverity.Normal);

            // prev is read before the store below and is the level the change test compares
            // against. A drop from Critical to Warning also counts as a change.
            SensorSeverity prev;
            bool hadPrev = _lastSeverity.TryGetValue(id, out prev);
            // Normal results are stored too, so a later Warning counts as a change.
            _lastSeverity[id] = severity;

            if (severity != SensorSeverity.Warning && severity != SensorSeverity.Critical)
                return null;

            // Only emit when the severity level changes, or when the repeat
            // interval has elapsed; staying on the same level is suppressed.
            bool worsened = !hadPrev || severity != prev;

            DateTime last;
            // A repeat is allowed when this sensor has never been logged, or when at least five
            // minutes of sample time have passed since its last entry.
            bool allowRepeat = !_lastAlertTime.TryGetValue(id, out last)
                || (timestamp - last) >= _repeatInterval;

            // Same level and within five minutes of the last entry: suppressed.
            if (!worsened && !allowRepeat)
                return null;

            // Within the duplicate guard interval only an escalation
            // from Warning to Critical is logged.
            if (_lastAlertTime.TryGetValue(id, out last) && (timestamp - last) < DuplicateLogGuardInterval)
            {
                // Example: a Warning is logged at t, and a Critical at t+1 min passes as an
                // escalation. A drop back to Warning at t+1.5 min is a change but falls inside the
                // two-minute guard, so it is dropped. Warning still at t+4 min is neither a change
                // nor five minutes on, so it is dropped too. At t+6 min the repeat interval has
                // passed and it is logged.
                var burstWorsened = hadPrev
                    && prev == SensorSeverity.Warning
                    && severity == SensorSeverity.Critical;
                if (!burstWorsened)
                    return null;
            }

            // Stamped only when an entry is emitted, so suppressed readings don't extend either
            // window.
            _lastAlertTime[id] = timestamp;

            // An empty or whitespace name falls back to the identifier. Hardware name falls back
            // to the hardware type, then to an empty string.
            var sensorName = string.IsNullOrWhiteSpace(info.Name)
                ? info.Identifier
                : info.Name;
            var hardwareName = !string.IsNullOrWhiteSpace(info.HardwareName)
                ? info.HardwareName
                : info.HardwareType ?? string.Empty;

            return new AlertEntry
            {
                SensorIdentifier = info.Identifier,
                SensorName       = sensorName,
                HardwareName     = hardwareName,
                Value            = value,
                Unit             = SensorUnitHelper.GetDisplayUnit(info.SensorType, info.Unit),
                Severity         = severity,
                Timestamp        = timestamp,
                Message          = BuildMessage(info, value, severity)
            };
        }
    }

    public static string BuildMessage(SensorInfo info, double value, SensorSeverity severity)
    {
        // Fills the localized "Alert.Message.Format" text with severity, sensor name, hardware
        // name and formatted value. It uses info.Name as given, without the identifier fallback
        // that Process applies.
        var severityText = Loc.GetSeverity(severity, capitalize: true);
        return Loc.Format(
            "Alert.Message.Format",
            severityText,
            info.Name,
            info.HardwareName,
            SensorUnitHelper.Format(info.SensorType, info.Unit, value, null));
    }

    /// <summary>Aligns debounce state with effective severity.</summary>
    public void NoteEffectiveSeverity(string sensorIdentifier, SensorSeverity severity)
    {
        if (string.IsNullOrEmpty(sensorIdentifier)) return;
        lock (_sync)
        {
            // Overwrites only the stored severity, so the next Process call compares against this
            // level. The last alert time is left unchanged.
            _lastSeverity[sensorIdentifier] = severity;
        }
    }

    /// <summary>Clears the debounce history.</summary>
    public void ClearDebounceState()
    {
        lock (_sync)
        {
            // After clearing, the next Warning or Critical for any sensor is treated as new and
            // logged.
            _lastSeverity.Clear();
            _lastAlertTime.Clear();
        }
    }

    /// <summary>Seeds debounce timestamps from alert rows already written to the DB.</summary>
    public void SyncDebounceFromLoggedAlerts(IEnumerable<AlertEntry> entries)
    {
        if (entries == null) return;
        lock (_sync)
        {
            // Each entry overwrites the values for its identifier. When entries run oldest to
            // newest, the newest logged alert sets both severity and time.
            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrEmpty(e.SensorIdentifier)) continue;
                _lastSeverity[e.SensorIdentifier] = e.Severity;
                _lastAlertTime[e.SensorIdentifier] = e.Timestamp;
            }
        }
    }

    public void PruneStale(IEnumerable<string> activeSensorIds)
    {
        if (activeSensorIds == null) return;
        lock (_sync)
        {
            // A HashSet passed in is used as is, with its own comparer. Any other sequence is
            // copied into a case-sensitive set.
            var activeHash = activeSensorIds as HashSet<string>
                ?? new HashSet<string>(activeSensorIds, StringComparer.Ordinal);
            PruneDictionary(_lastSeverity, activeHash);
            PruneDictionary(_lastAlertTime, activeHash);
        }
    }

    private void PruneDictionary<T>(Dictionary<string, T> dictionary, HashSet<string> active)
    {
        // Returns early when the dictionary holds no more keys than the active set, so removal
        // runs only once it has grown larger.
        if (dictionary.Count <= active.Count) return;

        _pruneStaleKeysBuffer.Clear();
        // Keys are collected first and removed afterwards, because removing entries while
        // enumerating Keys throws.
        foreach (var key in dictionary.Keys)
        {
            if (!active.Contains(key)) _pruneStaleKeysBuffer.Add(key);
        }
        for (var i = 0; i < _pruneStaleKeysBuffer.Count; i++)
            dictionary.Remove(_pruneStaleKeysBuffer[i]);
    }
}
