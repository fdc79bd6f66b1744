/*
 * Holds fan curve preset settings loaded through FanCurveStore from the database and kept in
 * _settings. Display lookups read that copy, and each user preset change is written back at once.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services;

/// <summary>
/// Automatic fan curves are disabled. Presets are stored and shown, but the
/// fans' state is never changed.
/// </summary>
public sealed class FanCurveAutoService
{
    private readonly DatabaseService _database;
    private FanCurveStore.Settings _settings;

    public FanCurveAutoService(FanControlService fanControl, DatabaseService database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // Settings are loaded during construction, so other members can use _settings right away.
        ReloadSettings();
    }

    public bool AutoEnabled
    {
        // Always reads as false and ignores assignments.
        get => false;
        set { }
    }

    public void ReloadSettings()
    {
        _settings = FanCurveStore.Load(_database);
        // A stored enabled flag is switched off and saved back, so the persisted settings show
        // automatic mode off after every reload.
        if (_settings.AutoEnabled)
        {
            _settings.AutoEnabled = false;
            SaveSettings();
        }
    }

    public void SaveSettings()
    {
        FanCurveStore.Save(_database, _settings);
    }

    public FanCurvePreset GetDisplayPreset(FanControlItem fan)
    {
        return FanCurveStore.GetDisplayPreset(fan, _settings);
    }

    public void SetUserPreset(string fanIdentifier, string hardwareName, string fanName, FanCurvePreset preset)
    {
        FanCurveStore.SetUserPreset(_settings, fanIdentifier, hardwareName, fanName, preset);
        SaveSettings();
    }

    public void ApplyGlobalPreset(FanCurvePreset preset, bool enableAuto = true)
    {
    }

    public void Apply(IReadOnlyList<SensorSample> samples)
    {
    }
}
