/*
 * Builds a merged, cached list of fans from two sources and sets or releases their speeds:
 * LibreHardwareMonitor sensors read through HardwareMonitorService, and fans reported by
 * Helpers.EngineFanControlInterop. GetControllableFans builds the sensor-based list inside the
 * hardware service's lock, then folds engine fans in by matching normalized names on non-GPU
 * hardware, and caches the sorted result for five seconds. TrySetFanSpeed and TryReleaseFanControl
 * send each identifier either to the engine or to a LibreHardwareMonitor control sensor. They
 * record successful writes in _lastAppliedPercent and invalidate the cache so the next list read
 * rebuilds. ReleaseAllAppliedFans walks that record to hand every touched fan back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace SensorPulse.Services;

public sealed class FanControlService
{
    private readonly HardwareMonitorService _hardware;
    /// <summary>
    /// Age in seconds after which the cached fan list is rebuilt on the next read.
    /// </summary>
    private const int FanListCacheSeconds = 5;
    /// <summary>
    /// Requests closer than this to the last applied percent are skipped. For example, a previous
    /// value of 40 and a request of 40.3 differ by 0.3, which is below 0.5, so nothing is written.
    /// </summary>
    private const float FanApplyEpsilon = 0.5f;
    /// <summary>
    /// Guards _cachedFans and _cachedFansUtc together, so readers never see a list paired with
    /// another list's timestamp.
    /// </summary>
    private readonly object _fanListCacheLock = new();
    private IReadOnlyList<FanControlItem> _cachedFans = Array.Empty<FanControlItem>();
    /// <summary>
    /// MinValue makes the computed age enormous, so the cache counts as stale until the first
    /// build.
    /// </summary>
    private DateTime _cachedFansUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the last percent successfully written per control identifier, with exact ordinal
    /// matching. Its keys are also the set of fans ReleaseAllAppliedFans hands back.
    /// </summary>
    private readonly Dictionary<string, float> _lastAppliedPercent = new(StringComparer.Ordinal);

    public FanControlService(HardwareMonitorService hardware)
    {
        _hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
    }

    /// <summary>
    /// Only the timestamp is reset. The old list stays in place until the next GetControllableFans
    /// call rebuilds it.
    /// </summary>
    public void InvalidateFanListCache()
    {
        lock (_fanListCacheLock)
        {
            _cachedFansUtc = DateTime.MinValue;
        }
    }

    public IReadOnlyList<FanControlItem> GetControllableFans()
    {
        lock (_fanListCacheLock)
        {
            // An empty cached list is never served, so a machine with no fans rebuilds on every
            // call.
            if (_cachedFans.Count > 0 && (DateTime.UtcNow - _cachedFansUtc).TotalSeconds < FanListCacheSeconds)
                return _cachedFans;

            // Entries are keyed by ListKey, ignoring case. Sensor-based fans go in first, so they
            // win any key collision with engine fans.
            var byId = new Dictionary<string, FanControlItem>(StringComparer.OrdinalIgnoreCase);

            IReadOnlyList<FanControlItem> engine = Array.Empty<FanControlItem>();
            // The engine is queried before the hardware refresh, and its result is merged only
            // after the sensor-based entries exist.
            if (Helpers.EngineFanControlInterop.IsAvailable)
                engine = Helpers.EngineFanControlInterop.QueryControllableFans();

            if (_hardware.IsOpened)
            {
                _hardware.Refresh();
                // The build runs through ExecuteUnderLock against a freshly refreshed Computer. A
                // null result is treated as an empty list.
                var lhm = _hardware.ExecuteUnderLock(computer => BuildControllableFans(computer)) ?? Array.Empty<FanControlItem>();
                foreach (var fan in lhm)
                {
                    // Fans with a blank ListKey are dropped. A later fan with the same key
                    // overwrites an earlier one.
                    if (!string.IsNullOrWhiteSpace(fan.ListKey))
                        byId[fan.ListKey] = fan;
                }
            }

            // Each engine fan either enriches a matching sensor-based fan or becomes its own row,
            // and only when no existing entry already holds its key.
            foreach (var fan in engine)
            {
                if (string.IsNullOrWhiteSpace(fan.ListKey))
                    continue;

                // The search covers every entry already in byId, including engine fans added by
                // earlier passes of this loop.
                var lhmMatch = FindMatchingMotherboardFan(byId.Values, fan);
                if (lhmMatch != null)
                    AttachEngineControl(lhmMatch, fan);
                else if (!byId.ContainsKey(fan.ListKey))
                    byId[fan.ListKey] = fan;
            }

            // Sorting by hardware name and then fan name, culture-aware and ignoring case, gives a
            // stable display order across rebuilds.
            _cachedFans = byId.Values
                .OrderBy(f => f.HardwareName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            _cachedFansUtc = DateTime.UtcNow;
            return _cachedFans;
        }
    }

    /// <summary>
    /// Returns the first non-GPU fan whose normalized name equals the engine fan's name. A later
    /// match replaces it only when the first cannot be controlled and the later one can. For
    /// example, engine "Fan #1" normalizes to "FAN 1" and matches "fan 1". Engine fans on
    /// GPU-looking hardware never match.
    /// </summary>
    private static FanControlItem? FindMatchingMotherboardFan(
        IEnumerable<FanControlItem> lhmFans,
        FanControlItem engineFan)
    {
        if (engineFan == null || LooksLikeGpuHardware(engineFan.HardwareName))
            return null;

        var engineLabel = NormalizeFanName(engineFan.Name);
        if (string.IsNullOrEmpty(engineLabel))
            return null;

        FanControlItem? best = null;
        foreach (var lhm in lhmFans)
        {
            if (lhm == null || LooksLikeGpuHardware(lhm.HardwareName))
                continue;

            var lhmLabel = NormalizeFanName(lhm.Name);
            if (!string.Equals(lhmLabel, engineLabel, StringComparison.OrdinalIgnoreCase))
                continue;

            if (best == null)
            {
                best = lhm;
                continue;
            }

            // Prefer LHM's entry when it is controllable; otherwise keep first match.
            if (!best.CanControl && lhm.CanControl)
                best = lhm;
        }

        return best;
    }

    /// <summary>
    /// Readings are merged even when the engine fan cannot be controlled. Control fields are copied
    /// only when it can, which switches the matched row over to the engine's identifier.
    /// </summary>
    private static void AttachEngineControl(FanControlItem lhmFan, FanControlItem engineFan)
    {
        MergeFanReadings(lhmFan, engineFan);
        if (!engineFan.CanControl)
            return;

        lhmFan.CanControl = true;
        lhmFan.ControlIdentifier = engineFan.EffectiveControlIdentifier;
        lhmFan.ControlMode = engineFan.ControlMode ?? Helpers.Loc.Get("Fan.Mode.Software");
    }

    /// <summary>
    /// Fills only values the target lacks and never overwrites an existing reading.
    /// </summary>
    private static void MergeFanReadings(FanControlItem target, FanControlItem source)
    {
        if (source == null || target == null)
            return;

        if (source.CurrentRpm.HasValue && !target.CurrentRpm.HasValue)
            target.CurrentRpm = source.CurrentRpm;
        if (source.CurrentPercent.HasValue && !target.CurrentPercent.HasValue)
            target.CurrentPercent = source.CurrentPercent;
    }

    /// <summary>
    /// A substring check on the display name, ignoring case. Hardware without one of these words is
    /// treated as non-GPU.
    /// </summary>
    private static bool LooksLikeGpuHardware(string hardwareName)
    {
        if (string.IsNullOrWhiteSpace(hardwareName))
            return false;
        return hardwareName.IndexOf("GPU", StringComparison.OrdinalIgnoreCase) >= 0
            || hardwareName.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0
            || hardwareName.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0
            || hardwareName.IndexOf("Intel Arc", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Example: "  Fan  #2 " is trimmed to "Fan  #2", uppercased to "FAN  #2", stripped of '#' to
    /// "FAN  2", and collapsed to "FAN 2". The loop is needed because one Replace pass over three
    /// spaces still leaves two.
    /// </summary>
    private static string NormalizeFanName(string fanName)
    {
        if (string.IsNullOrWhiteSpace(fanName))
            return string.Empty;

        var value = fanName.Trim().ToUpperInvariant();
        value = value.Replace("#", string.Empty);
        while (value.Contains("  "))
            value = value.Replace("  ", " ");
        return value;
    }

    /// <summary>
    /// Walks all hardware and sub-hardware. Fan sensors become RPM-only rows and are collected per
    /// hardware name, and Control sensors become items. A control can only pick up RPM from Fan
    /// sensors visited before it on the same hardware name, because rpmByHardware fills as the walk
    /// proceeds. A Fan and a Control sensor with the same name share one "hardware|name" key.
    /// </summary>
    private IReadOnlyList<FanControlItem> BuildControllableFans(Computer? computer)
    {
        if (computer == null)
            return Array.Empty<FanControlItem>();

        var rpmByHardware = new Dictionary<string, List<ISensor>>(StringComparer.Ordinal);
        var byId = new Dictionary<string, FanControlItem>(StringComparer.OrdinalIgnoreCase);
        var seenSensorIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var hardware in EnumerateHardware(computer.Hardware))
        {
            // When the name is null, the type name is used. Hardware that shares a name also
            // shares one RPM list and one key space.
            var hardwareName = hardware.Name ?? hardware.HardwareType.ToString();

            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Fan)
                {
                    if (!rpmByHardware.TryGetValue(hardwareName, out var fanRpms))
                    {
                        fanRpms = new List<ISensor>();
                        rpmByHardware[hardwareName] = fanRpms;
                    }

                    fanRpms.Add(sensor);

                    var fanName = string.IsNullOrEmpty(sensor.Name) ? Helpers.Loc.Get("Fan.Unnamed") : sensor.Name;
                    var baseKey = BuildFanKey(hardwareName, fanName);
                    // A repeated Fan sensor name only fills in a missing RPM. It never adds a
                    // second row.
                    if (byId.TryGetValue(baseKey, out var existingRpm))
                    {
                        if (!existingRpm.CurrentRpm.HasValue && sensor.Value.HasValue)
                            existingRpm.CurrentRpm = sensor.Value;
                    }
                    else
                    {
                        // RPM-only row for cases where we cannot pair by exact id.
                        byId[baseKey] = new FanControlItem
                        {
                            Identifier = $"fan:{sensor.Identifier}",
                            Name = fanName,
                            HardwareName = hardwareName,
                            CurrentRpm = sensor.Value,
                            CurrentPercent = null,
                            CanControl = false,
                            ControlMode = Helpers.Loc.Get("Fan.Mode.Unavailable")
                        };
                    }
                    continue;
                }

                if (sensor.SensorType != SensorType.Control)
                    continue;

                var sensorId = sensor.Identifier.ToString();
                // A control identifier seen before is ignored, even if it appears under other
                // hardware.
                if (!seenSensorIds.Add(sensorId))
                    continue;

                var name = string.IsNullOrEmpty(sensor.Name) ? Helpers.Loc.Get("Fan.Unnamed") : sensor.Name;
                var key = BuildFanKey(hardwareName, name);
                var candidate = CreateControlItem(sensor, hardwareName, name, rpmByHardware);
                // On a key clash, a controllable candidate replaces a non-controllable row.
                // Otherwise the existing row only gains an RPM it lacked.
                if (byId.TryGetValue(key, out var existing))
                {
                    // Prefer controllable row; keep RPM when duplicates appear.
                    if (!existing.CanControl && candidate.CanControl)
                        byId[key] = candidate;
                    else if (candidate.CurrentRpm.HasValue)
                    {
                        if (!existing.CurrentRpm.HasValue && candidate.CurrentRpm.HasValue)
                            existing.CurrentRpm = candidate.CurrentRpm;
                    }
                    continue;
                }

                byId[key] = candidate;
            }
        }

        return byId.Values
            .OrderBy(f => f.HardwareName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Same construction as BuildControllableFans, but it skips every hardware whose type is not an
    /// NVIDIA, AMD or Intel GPU.
    /// </summary>
    private IReadOnlyList<FanControlItem> BuildGpuControllableFans(Computer? computer)
    {
        if (computer == null)
            return Array.Empty<FanControlItem>();

        var rpmByHardware = new Dictionary<string, List<ISensor>>(StringComparer.Ordinal);
        var byId = new Dictionary<string, FanControlItem>(StringComparer.OrdinalIgnoreCase);
        var seenSensorIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var hardware in EnumerateHardware(computer.Hardware))
        {
            if (!IsGpuHardware(hardware.HardwareType))
                continue;

            var hardwareName = hardware.Name ?? hardware.HardwareType.ToString();

            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Fan)
                {
                    if (!rpmByHardware.TryGetValue(hardwareName, out var fanRpms))
                    {
                        fanRpms = new List<ISensor>();
                        rpmByHardware[hardwareName] = fanRpms;
                    }

                    fanRpms.Add(sensor);

                    var fanName = string.IsNullOrEmpty(sensor.Name) ? Helpers.Loc.Get("Fan.Unnamed") : sensor.Name;
                    var baseKey = BuildFanKey(hardwareName, fanName);
                    if (byId.TryGetValue(baseKey, out var existingRpm))
                    {
                        if (!existingRpm.CurrentRpm.HasValue && sensor.Value.HasValue)
                            existingRpm.CurrentRpm = sensor.Value;
                    }
                    else
                    {
                        // RPM-only row for cases where we cannot pair by exact id.
                        byId[baseKey] = new FanControlItem
                        {
                            Identifier = $"fan:{sensor.Identifier}",
                            Name = fanName,
                            HardwareName = hardwareName,
                            CurrentRpm = sensor.Value,
                            CurrentPercent = null,
                            CanControl = false,
                            ControlMode = Helpers.Loc.Get("Fan.Mode.Unavailable")
                        };
                    }
                    continue;
                }

                if (sensor.SensorType != SensorType.Control)
                    continue;

                var sensorId = sensor.Identifier.ToString();
                if (!seenSensorIds.Add(sensorId))
                    continue;

                var name = string.IsNullOrEmpty(sensor.Name) ? Helpers.Loc.Get("Fan.Unnamed") : sensor.Name;
                var key = BuildFanKey(hardwareName, name);
                var candidate = CreateControlItem(sensor, hardwareName, name, rpmByHardware);
                if (byId.TryGetValue(key, out var existing))
                {
                    // Prefer controllable row; keep RPM when duplicates appear.
                    if (!existing.CanControl && candidate.CanControl)
                        byId[key] = candidate;
                    else if (candidate.CurrentRpm.HasValue)
                    {
                        if (!existing.CurrentRpm.HasValue && candidate.CurrentRpm.HasValue)
                            existing.CurrentRpm = candidate.CurrentRpm;
                    }
                    continue;
                }

                byId[key] = candidate;
            }
        }

        return byId.Values
            .OrderBy(f => f.HardwareName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Iterates over a copy of the keys because TryReleaseFanControl removes entries from
    /// _lastAppliedPercent. Failed releases are not retried, and the record is cleared regardless.
    /// </summary>
    public void ReleaseAllAppliedFans()
    {
        foreach (var id in _lastAppliedPercent.Keys.ToList())
        {
            if (Helpers.EngineFanControlInterop.IsEngineIdentifier(id))
                Helpers.EngineFanControlInterop.TryReleaseFanControl(id);
            else
                TryReleaseFanControl(id);
        }
        _lastAppliedPercent.Clear();
        InvalidateFanListCache();
    }

    /// <summary>
    /// The guard is checked here and again in TrySetFanSpeedCore.
    /// </summary>
    public bool TrySetFanSpeed(string identifier, float percent)
    {
        if (!Helpers.FanControlGuard.IsUserControlAllowed)
            return false;

        return TrySetFanSpeedCore(identifier, percent);
    }

    private bool TrySetFanSpeedCore(string identifier, float percent)
    {
        if (!Helpers.FanControlGuard.IsUserControlAllowed)
            return false;

        // Identifiers starting with "fan:" belong to RPM-only rows, which have no control to
        // write.
        if (string.IsNullOrWhiteSpace(identifier) || identifier.StartsWith("fan:", StringComparison.Ordinal))
            return false;

        // Clamps the request, so 130 becomes 100 and -5 becomes 0.
        percent = Math.Max(0, Math.Min(100, percent));
        // Returns true without touching hardware when the clamped value is within FanApplyEpsilon
        // of the last write.
        if (_lastAppliedPercent.TryGetValue(identifier, out var prev) && Math.Abs(prev - percent) < FanApplyEpsilon)
            return true;

        // Engine identifiers bypass LibreHardwareMonitor entirely. The percent is recorded only
        // after the engine reports success.
        if (Helpers.EngineFanControlInterop.IsEngineIdentifier(identifier))
        {
            if (!Helpers.EngineFanControlInterop.TrySetFanPercent(identifier, percent))
                return false;

            _lastAppliedPercent[identifier] = percent;
            InvalidateFanListCache();
            return true;
        }

        if (!_hardware.IsOpened)
            return false;

        _hardware.Refresh();
        ISensor? sensor;
        IHardware? hardware;
        // Looks up the live control sensor by exact identifier, after the refresh above.
        if (!TryFindControlSensor(identifier, out sensor, out hardware) || sensor!.Control == null)
            return false;

        try
        {
            // After the software value is set, the hardware is updated, sensors are re-read, the
            // calling thread blocks 120 ms and sensors are read again. Only then is the percent
            // recorded. Any exception returns false and leaves the record unchanged.
            sensor.Control.SetSoftware(percent);
            hardware!.Update();
            _hardware.Refresh();
            System.Threading.Thread.Sleep(120);
            _hardware.Refresh();
            _lastAppliedPercent[identifier] = percent;
            InvalidateFanListCache();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: hardware "Board" and fan "Fan 1" give "Board|Fan 1".
    /// </summary>
    private static string BuildFanKey(string hardwareName, string fanName)
    {
        return $"{hardwareName}|{fanName}";
    }

    /// <summary>
    /// Percent comes from the control sensor's value, and controllability from whether it exposes a
    /// Control. RPM comes from a same-hardware Fan sensor whose name matches, ignoring case.
    /// Failing that, it comes from the first Fan sensor on that hardware, which may belong to
    /// another fan.
    /// </summary>
    private static FanControlItem CreateControlItem(
        ISensor sensor,
        string hardwareName,
        string fanName,
        Dictionary<string, List<ISensor>> rpmByHardware)
    {
        var item = new FanControlItem
        {
            Identifier = sensor.Identifier.ToString(),
            ControlIdentifier = sensor.Control != null ? sensor.Identifier.ToString() : null,
            Name = fanName,
            HardwareName = hardwareName,
            CurrentPercent = sensor.Value,
            CanControl = sensor.Control != null,
            ControlMode = DescribeControlMode(sensor.Control)
        };

        if (rpmByHardware.TryGetValue(hardwareName, out var fanRpms))
        {
            var matchingRpm = fanRpms.FirstOrDefault(s => string.Equals(s.Name, fanName, StringComparison.OrdinalIgnoreCase))
                              ?? fanRpms.FirstOrDefault();
            if (matchingRpm?.Value.HasValue == true)
                item.CurrentRpm = matchingRpm.Value;
        }

        return item;
    }

    /// <summary>
    /// Mirrors TrySetFanSpeedCore but calls SetDefault, and it drops the identifier from
    /// _lastAppliedPercent only after a successful release.
    /// </summary>
    public bool TryReleaseFanControl(string identifier)
    {
        if (!Helpers.FanControlGuard.IsUserControlAllowed)
            return false;

        if (string.IsNullOrWhiteSpace(identifier) || identifier.StartsWith("fan:", StringComparison.Ordinal))
            return false;

        if (Helpers.EngineFanControlInterop.IsEngineIdentifier(identifier))
        {
            if (!Helpers.EngineFanControlInterop.TryReleaseFanControl(identifier))
                return false;
            _lastAppliedPercent.Remove(identifier);
            InvalidateFanListCache();
            return true;
        }

        if (!_hardware.IsOpened)
            return false;

        _hardware.Refresh();
        ISensor? sensor;
        IHardware? hardware;
        if (!TryFindControlSensor(identifier, out sensor, out hardware) || sensor!.Control == null)
            return false;

        try
        {
            sensor.Control.SetDefault();
            hardware!.Update();
            _hardware.Refresh();
            _lastAppliedPercent.Remove(identifier);
            InvalidateFanListCache();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first Control sensor, in depth-first order, whose identifier string matches
    /// exactly, along with its owning hardware. Returns false when no Computer is available.
    /// </summary>
    private bool TryFindControlSensor(string identifier, out ISensor? sensor, out IHardware? hardware)
    {
        sensor = null;
        hardware = null;

        var computer = _hardware.Computer;
        if (computer == null)
            return false;

        foreach (var hw in EnumerateHardware(computer.Hardware))
        {
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType == SensorType.Control &&
                    string.Equals(s.Identifier.ToString(), identifier, StringComparison.Ordinal))
                {
                    sensor = s;
                    hardware = hw;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// If reading ControlMode throws, the method reports the localized "Unknown" label instead of
    /// propagating the exception.
    /// </summary>
    private static string DescribeControlMode(IControl? control)
    {
        if (control == null)
            return Helpers.Loc.Get("Fan.Mode.Unavailable");

        try
        {
            return control.ControlMode switch
            {
                ControlMode.Software => Helpers.Loc.Get("Fan.Mode.Software"),
                ControlMode.Default => Helpers.Loc.Get("Fan.Mode.Default"),
                _ => Helpers.Loc.Get("Fan.Mode.Unknown")
            };
        }
        catch { return Helpers.Loc.Get("Fan.Mode.Unknown"); }
    }

    private static bool IsGpuHardware(HardwareType hardwareType) =>
        hardwareType == HardwareType.GpuNvidia
        || hardwareType == HardwareType.GpuAmd
        || hardwareType == HardwareType.GpuIntel;

    /// <summary>
    /// Pre-order depth-first walk: each hardware is yielded before all of its sub-hardware,
    /// recursively.
    /// </summary>
    private static IEnumerable<IHardware> EnumerateHardware(IEnumerable<IHardware> roots)
    {
        foreach (var hardware in roots)
        {
            yield return hardware;

            foreach (var child in EnumerateHardware(hardware.SubHardware))
                yield return child;
        }
    }
}
