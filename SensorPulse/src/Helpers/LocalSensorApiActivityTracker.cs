/*
 * Keeps in-memory timestamps of the latest non-loopback calls to the local API, split into
 * companion requests and all other /api/ paths, plus the caller's address. RecordRequest updates
 * them, then raises ActivityRecorded so listeners can read the properties; LastRemoteActivityUtc
 * returns the later stamp.
 */
using System;
using System.Net;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Records recent remote (non-loopback) calls to the local REST API.
    /// Not persisted; resets when SensorPulse restarts.
    /// </summary>
    internal static class LocalSensorApiActivityTracker
    {
        private static DateTime? _lastCompanionRequestUtc;
        /// <summary>
        /// Set by /api/health and also by every other /api/ path except /api/companion.
        /// </summary>
        private static DateTime? _lastRemoteHealthRequestUtc;
        /// <summary>
        /// Both branches write this, so it holds the client of whichever request was recorded last.
        /// </summary>
        private static string _lastRemoteClient;

        public static event EventHandler ActivityRecorded;

        public static DateTime? LastCompanionRequestUtc => _lastCompanionRequestUtc;

        public static DateTime? LastRemoteHealthRequestUtc => _lastRemoteHealthRequestUtc;

        public static string LastRemoteClient => _lastRemoteClient;

        /// <summary>Most recent remote poll, either a companion or a health request.</summary>
        public static DateTime? LastRemoteActivityUtc =>
            _lastCompanionRequestUtc.HasValue && _lastRemoteHealthRequestUtc.HasValue
                ? (_lastCompanionRequestUtc.Value >= _lastRemoteHealthRequestUtc.Value
                    ? _lastCompanionRequestUtc
                    : _lastRemoteHealthRequestUtc)
                : _lastCompanionRequestUtc ?? _lastRemoteHealthRequestUtc;

        /// <summary>
        /// Records non-loopback traffic to the local API (companion state and health polls).
        /// </summary>
        public static void RecordRequest(string path, IPAddress remoteAddress)
        {
            // Null or loopback callers change no state and raise no event.
            if (remoteAddress == null || IPAddress.IsLoopback(remoteAddress))
                return;

            var clientText = remoteAddress.ToString();
            var recorded = false;
            if (string.Equals(path, "/api/companion", StringComparison.OrdinalIgnoreCase))
            {
                _lastCompanionRequestUtc = DateTime.UtcNow;
                _lastRemoteClient = clientText;
                recorded = true;
            }
            else if (string.Equals(path, "/api/health", StringComparison.OrdinalIgnoreCase) ||
                     path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                _lastRemoteHealthRequestUtc = DateTime.UtcNow;
                _lastRemoteClient = clientText;
                recorded = true;
            }

            // Paths outside /api/ match neither branch, so nothing is recorded and no event fires;
            // the sender is null because the class is static.
            if (recorded)
                ActivityRecorded?.Invoke(null, EventArgs.Empty);
        }
    }
}
