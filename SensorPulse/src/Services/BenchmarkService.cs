/*
 * Runs a timed CPU load on one thread per processor and reports iterations per second. Start
 * resets the shared counter and start time under _sync, then passes RunWorkers a cancellation
 * token that fires when the run length is up. Workers add to _iterations with Interlocked while
 * RunWorkers raises ProgressChanged about every 50 ms. The run ends by that timeout or by Stop,
 * and the properties report the stored result once _running is false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    public sealed class BenchmarkService : IDisposable
    {
        /// <summary>
        /// Guards the run state and stored results; workers write _iterations with Interlocked, and
        /// IterationsPerSecond reads it under this lock.
        /// </summary>
        private readonly object _sync = new object();
        private CancellationTokenSource _cts;
        private Task _task;
        private long _iterations;
        private DateTime _startedUtc;
        private bool _running;
        private double _lastElapsedSeconds;
        private double _lastScore;

        public bool IsRunning
        {
            get { lock (_sync) return _running; }
        }

        /// <summary>
        /// The value is live while running and fixed once the run ends, so it is 0 before any run.
        /// </summary>
        public double ElapsedSeconds
        {
            get
            {
                lock (_sync)
                {
                    if (_running)
                        return (DateTime.UtcNow - _startedUtc).TotalSeconds;
                    return _lastElapsedSeconds;
                }
            }
        }

        /// <summary>
        /// While running this is a live rate: 2,048,000 iterations after 4 s gives 512,000 per
        /// second.
        /// </summary>
        public double IterationsPerSecond
        {
            get
            {
                lock (_sync)
                {
                    if (_running)
                    {
                        double elapsed = (DateTime.UtcNow - _startedUtc).TotalSeconds;
                        return elapsed <= 0 ? 0 : _iterations / elapsed;
                    }
                    return _lastScore;
                }
            }
        }

        /// <summary>
        /// Raised from a pool thread during a run, so handlers do not run on the caller's thread.
        /// </summary>
        public event EventHandler ProgressChanged;

        /// <summary>
        /// Any run in progress is stopped first, and the length is clamped to at least 5 seconds,
        /// so Start(2) still runs for 5.
        /// </summary>
        public void Start(int durationSeconds = 30)
        {
            if (IsRunning)
                Stop();

            CancellationToken token;
            lock (_sync)
            {
                _iterations = 0;
                _startedUtc = DateTime.UtcNow;
                _running = true;
                _cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(5, durationSeconds)));
                // Taken under the lock: a Stop() right after this block nulls _cts.
                token = _cts.Token;
            }

            int workers = Math.Max(1, Environment.ProcessorCount);
            _task = Task.Run(() => RunWorkers(workers, token));
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            CancellationTokenSource cts;
            Task task;
            lock (_sync)
            {
                cts = _cts;
                task = _task;
                _cts = null;
                _task = null;
            }

            try { cts?.Cancel(); } catch { }
            // The wait is capped at 400 ms, so Stop can return while RunWorkers is still joining
            // threads.
            try { task?.Wait(400); } catch { }
            try { cts?.Dispose(); } catch { }

            lock (_sync)
            {
                // Whichever of Stop and the timed end comes first records the result; the later
                // one keeps it rather than dividing the same iterations by a longer time. An unset
                // start time means no run has begun, so the elapsed time is reported as 0.
                if (_running)
                {
                    _lastElapsedSeconds = _startedUtc == default(DateTime) ? 0 : (DateTime.UtcNow - _startedUtc).TotalSeconds;
                    _lastScore = _lastElapsedSeconds <= 0 ? 0 : _iterations / _lastElapsedSeconds;
                }

                _running = false;
            }
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RunWorkers(int workers, CancellationToken token)
        {
            var threadArray = new Thread[workers];
            for (int i = 0; i < workers; i++)
            {
                // Background threads cannot keep the process alive if a run is left going at exit.
                threadArray[i] = new Thread(() => WorkerLoop(token));
                threadArray[i].IsBackground = true;
                threadArray[i].Priority = ThreadPriority.AboveNormal;
                threadArray[i].Start();
            }

            try
            {
                ProgressChanged?.Invoke(this, EventArgs.Empty);
                while (!token.IsCancellationRequested)
                {
                    // The 50 ms poll sets both the progress rate and how late the end of a run is
                    // noticed.
                    Thread.Sleep(50);
                    ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch { }

            foreach (var thread in threadArray.Where(t => t != null))
            {
                // Each join is capped at 500 ms, so one slow worker holds this step up only
                // briefly.
                try { thread.Join(500); } catch { }
            }

            // Records the final results when the timed run ends on its own (not after a Stop).
            lock (_sync)
            {
                if (_running)
                {
                    _lastElapsedSeconds = _startedUtc == default(DateTime) ? 0 : (DateTime.UtcNow - _startedUtc).TotalSeconds;
                    _lastScore = _lastElapsedSeconds <= 0 ? 0 : _iterations / _lastElapsedSeconds;
                }

                _running = false;
            }
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        private void WorkerLoop(CancellationToken token)
        {
            if (NativeToolsInterop.IsAvailable)
            {
                while (!token.IsCancellationRequested)
                {
                    // Each native call counts as 1024 iterations.
                    NativeToolsInterop.RunCpuStressLoop(1024, token);
                    Interlocked.Add(ref _iterations, 1024);
                }
                return;
            }

            double acc = 1.0001;
            long local = 0;
            while (!token.IsCancellationRequested)
            {
                // In managed code, one iteration is a block of up to 50,000 multiply-adds, and the
                // inner check lets cancellation cut a block short.
                for (int i = 0; i < 50000 && !token.IsCancellationRequested; i++)
                    acc = acc * 1.000001 + 0.00001;
                local++;
                // Publishing once per 1024 blocks keeps Interlocked traffic low.
                if ((local & 1023) == 0)
                    Interlocked.Add(ref _iterations, 1024);
            }
            // Adds the blocks not yet published: after 2500 blocks, 2048 went out in two batches
            // and 2500 & 1023 = 452 remain.
            Interlocked.Add(ref _iterations, local & 1023);
        }

        /// <summary>
        /// With no run active, Stop records nothing and only raises ProgressChanged.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
