/*
 * Restarts the hardware monitor when polling has stalled. The poller reports each successful read
 * through NotifyPollSuccess. A thread-pool timer checks every 30 seconds and, if enabled and the
 * last success is older than the timeout, calls Restart and resets the clock. Configure sets the
 * timeout to four refresh intervals with a 30-second floor, so a 5 s refresh gives 30 s and a 15 s
 * refresh gives 60 s.
 */
using System;
using System.Threading;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    public sealed class HardwareReaderWatchdogService : IDisposable
    {
        private readonly HardwareMonitorService _hardware;
        private readonly Action<string> _logStatus;
        private readonly Timer _timer;
        private DateTime _lastSuccessUtc = DateTime.UtcNow;
        private volatile bool _enabled = true;
        private double _timeoutSeconds = 60;

        public HardwareReaderWatchdogService(HardwareMonitorService hardware, Action<string> logStatus = null)
        {
            _hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
            _logStatus = logStatus;
            _timer = new Timer(OnTimer, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        public void NotifyPollSuccess()
        {
            _lastSuccessUtc = DateTime.UtcNow;
        }

        public void Configure(bool enabled, double refreshSeconds)
        {
            _enabled = enabled;
            _timeoutSeconds = Math.Max(30, refreshSeconds * 4);
        }

        private void OnTimer(object state)
        {
            if (!_enabled)
            {
                return;
            }

            if ((DateTime.UtcNow - _lastSuccessUtc).TotalSeconds < _timeoutSeconds)
            {
                return;
            }

            try
            {
                _hardware.Restart();
                // The clock is reset after a restart so the next one waits another full timeout;
                // on failure it is not reset, so the next tick tries again.
                _lastSuccessUtc = DateTime.UtcNow;
                _logStatus?.Invoke(Loc.Get("Watchdog.Restarted"));
                ApplicationLogger.LogAutomation("Hardware reader restarted by watchdog.", nameof(HardwareReaderWatchdogService));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Watchdog restart failed: " + ex.Message, nameof(HardwareReaderWatchdogService));
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
