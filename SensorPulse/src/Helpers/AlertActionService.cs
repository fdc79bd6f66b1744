/*
 * Turns a sensor alert severity into actions chosen by persisted settings: an optional system
 * exclamation sound and, for critical alerts, a switch to a configured monitoring profile.
 * Settings are loaded from the database service at construction and on Reload. They are written
 * back only by Save, so edits made through Settings stay in memory until Save is called.
 */
using System;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    public sealed class AlertActionService
    {
        private readonly DatabaseService _database;
        /// <summary>
        /// Minimum gap between two sounds; alerts arriving inside it stay silent but can still
        /// trigger the profile switch.
        /// </summary>
        private static readonly TimeSpan SoundCooldown = TimeSpan.FromSeconds(8);
        private AlertActionsStore.Settings _settings;
        private DateTime _lastSoundUtc = DateTime.MinValue;

        public AlertActionService(DatabaseService database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            Reload();
        }

        public AlertActionsStore.Settings Settings => _settings;

        public void Reload()
        {
            _settings = AlertActionsStore.Load(_database);
        }

        public void Save()
        {
            AlertActionsStore.Save(_database, _settings);
        }

        /// <summary>
        /// Severities other than Warning and Critical are ignored. allowSound lets the caller
        /// suppress the sound while keeping the profile action, and applyProfile may be null.
        /// </summary>
        public void HandleAlert(SensorSeverity severity, Action<MonitoringProfileId> applyProfile, bool allowSound = true)
        {
            if (_settings == null)
            {
                return;
            }

            bool critical = severity == SensorSeverity.Critical;
            bool warning = severity == SensorSeverity.Warning;
            if (!critical && !warning)
            {
                return;
            }

            if (allowSound && ((critical && _settings.PlaySoundOnCritical) || (warning && _settings.PlaySoundOnWarning)))
            {
                TryPlaySound();
            }

            if (critical && _settings.SwitchProfileOnCritical && _settings.CriticalProfile != MonitoringProfileId.None)
            {
                applyProfile?.Invoke(_settings.CriticalProfile);
            }
        }

        private void TryPlaySound()
        {
            if (DateTime.UtcNow - _lastSoundUtc < SoundCooldown)
            {
                return;
            }

            _lastSoundUtc = DateTime.UtcNow;
            try
            {
                System.Media.SystemSounds.Exclamation.Play();
            }
            catch
            {
                // ignore playback failures
            }
        }
    }
}
