using System;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Keeps one running instance per user session through a named mutex. A second start signals
    /// the running one to come to the front and exits. A restart hands over: the new process is
    /// started first (with "--replace-pid &lt;id&gt;" where the helper passes it), then the old one
    /// releases the mutex and shuts down, so the new start waits for the mutex rather than giving up
    /// at once.
    /// </summary>
    public sealed class SingleInstanceGuard : IDisposable
    {
        public const string DefaultName = "SensorPulse.SingleInstance";

        /// <summary>A plain start waits briefly, long enough for an instance that is just handing over.</summary>
        internal static readonly TimeSpan StartWait = TimeSpan.FromSeconds(2);
        internal static readonly TimeSpan HandoffWait = TimeSpan.FromSeconds(15);

        private readonly Mutex _mutex;
        private readonly EventWaitHandle _activateSignal;
        private volatile bool _disposed;

        /// <summary>
        /// The user's own SID gets what the guard uses, so an elevated and a normal start of one user
        /// open each other's objects (the event's constructor opens an existing event with full
        /// access). Mono has no Windows SIDs: there both keep default security.
        /// </summary>
        public SingleInstanceGuard(string name)
        {
            var user = CurrentUser();
            var mutexSecurity = user == null ? null : new MutexSecurity();
            mutexSecurity?.AddAccessRule(new MutexAccessRule(user, MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
            var eventSecurity = user == null ? null : new EventWaitHandleSecurity();
            eventSecurity?.AddAccessRule(new EventWaitHandleAccessRule(user, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            _mutex = new Mutex(false, @"Local\" + name, out _, mutexSecurity);
            _activateSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + name + ".Activate", out _, eventSecurity);
        }

        private static SecurityIdentifier CurrentUser()
        {
            try
            {
                return WindowsIdentity.GetCurrent().User;
            }
            catch (NotImplementedException)
            {
                return null;
            }
        }

        public bool IsOwner { get; private set; }

        /// <summary>Takes the instance slot; false when another instance keeps it.</summary>
        public bool TryAcquire(string[] args)
        {
            try
            {
                IsOwner = _mutex.WaitOne(ParseReplacePid(args).HasValue ? HandoffWait : StartWait);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing; the slot is ours now.
                IsOwner = true;
            }

            return IsOwner;
        }

        /// <summary>Asks the running instance to show its window.</summary>
        public void SignalOwner()
        {
            _activateSignal.Set();
        }

        /// <summary>Calls <paramref name="onActivate"/> (on a background thread) whenever a later start signals.</summary>
        public void ListenForActivation(Action onActivate)
        {
            var thread = new Thread(() =>
            {
                while (_activateSignal.WaitOne() && !_disposed)
                    onActivate();
            })
            {
                IsBackground = true,
                Name = "SingleInstanceActivation"
            };
            thread.Start();
        }

        /// <summary>Frees the slot for the process that replaces this one; called on the thread that took it.</summary>
        public void Release()
        {
            if (!IsOwner)
                return;

            IsOwner = false;
            _mutex.ReleaseMutex();
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // The listener is a background thread and ends with the process; it is not woken here,
            // since the signal is shared and would reach the instance that takes over.
            _disposed = true;
            Release();
            _mutex.Dispose();
        }

        /// <summary>The process id after "--replace-pid", or null.</summary>
        internal static int? ParseReplacePid(string[] args)
        {
            if (args == null)
                return null;

            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], ProcessElevationHelper.ReplacePidArgument, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) && pid > 0)
                    return pid;
            }

            return null;
        }
    }
}
