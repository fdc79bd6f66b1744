/*
 * Runs a background thread that, every 500 ms until stopped or disposed, calls the tick callback
 * whenever the shouldRun predicate returns true. Start and Stop can be called repeatedly. Dispose
 * stops the thread once and then disposes the wait handle.
 */
using System;
using System.Threading;

namespace SensorPulse.Services;

/// <summary>
/// Background ticker for the in-game overlay (~0.5s).
/// </summary>
internal sealed class GameOverlayRefreshService : IDisposable
{
    private const int RefreshIntervalMs = 500;

    private readonly Func<bool> _shouldRun;
    private readonly Action _onTick;
    private Thread? _thread;
    /// <summary>
    /// A flag of 0 or 1, written with Interlocked and read with Volatile, so any thread sees
    /// disposal.
    /// </summary>
    private int _disposed;
    private readonly ManualResetEventSlim _stopSignal = new(false);

    public GameOverlayRefreshService(Func<bool> shouldRun, Action onTick)
    {
        _shouldRun = shouldRun ?? throw new ArgumentNullException(nameof(shouldRun));
        _onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
    }

    public void Start()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // Locking _stopSignal serializes Start and Stop access to _thread. A still-running thread
        // is not started twice.
        lock (_stopSignal)
        {
            if (_thread != null && _thread.IsAlive)
                return;

            _stopSignal.Reset();
            _thread = new Thread(RunLoop) { IsBackground = true, Name = "SensorPulse.GameOverlayRefresh" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        // The signal is set before the lock is taken, so a waiting loop wakes immediately instead
        // of after a full interval.
        _stopSignal.Set();
        Thread? thread;
        lock (_stopSignal)
        {
            thread = _thread;
            _thread = null;
        }

        // Waits up to 1.5 s. A tick that runs longer is left to finish on its own.
        thread?.Join(TimeSpan.FromMilliseconds(1500));
    }

    private void RunLoop()
    {
        try
        {
            // Wait returns true when signaled, which ends the loop. A timeout returns false and
            // starts one tick.
            while (!_stopSignal.Wait(RefreshIntervalMs))
            {
                if (Volatile.Read(ref _disposed) != 0)
                    break;

                if (!_shouldRun())
                    continue;

                try
                {
                    _onTick();
                }
                catch
                {
                    // Retry next tick.
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // A tick that outlived Dispose's wait finds the signal disposed; the loop just ends.
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds, so Stop and the handle disposal run once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        Stop();
        _stopSignal.Dispose();
    }
}
