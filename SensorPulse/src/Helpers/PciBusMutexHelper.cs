/*
 * Wraps the system-wide named mutex "Global\Access_PCI": it is opened lazily on the first Wait and
 * used with Wait and Release around PawnIO register reads. Wait returns true both when the mutex
 * is acquired and when it could not be opened at all, so callers then go on without exclusion. It
 * returns false only on timeout or InvalidOperationException. Release swallows every exception,
 * including release without ownership.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// System-wide mutex (Access_PCI) shared with other hardware monitoring tools.
    /// Use this around PawnIO SMN / MSR reads so concurrent readers cannot race.
    /// </summary>
    internal static class PciBusMutexHelper
    {
        /// <summary>
        /// Stays null after a failed open, so every later Wait attempts the open again.
        /// </summary>
        private static Mutex _pciBusMutex;

        public static bool Wait(int millisecondsTimeout = 10)
        {
            if (_pciBusMutex == null)
            {
                _pciBusMutex = TryOpen("Global\\Access_PCI");
            }

            if (_pciBusMutex == null)
            {
                return true;
            }

            try
            {
                // The second argument is the exitContext flag, passed as false.
                return _pciBusMutex.WaitOne(millisecondsTimeout, false);
            }
            catch (AbandonedMutexException)
            {
                // With an AbandonedMutexException the calling thread still owns the mutex, so
                // returning true pairs correctly with Release.
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public static void Release()
        {
            try
            {
                _pciBusMutex?.ReleaseMutex();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Creates or opens the mutex with full control for the world SID so that processes under
        /// other accounts can share it. If it already exists with an ACL that refuses this,
        /// UnauthorizedAccessException leads to OpenExisting with default rights. Any other failure
        /// returns null.
        /// </summary>
        private static Mutex TryOpen(string name)
        {
            try
            {
                var mutexAccessRule = new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.FullControl,
                    AccessControlType.Allow);
                var mutexSecurity = new MutexSecurity();
                mutexSecurity.AddAccessRule(mutexAccessRule);
                bool createdNew;
                return new Mutex(false, name, out createdNew, mutexSecurity);
            }
            catch (UnauthorizedAccessException)
            {
                try
                {
                    return Mutex.OpenExisting(name);
                }
                catch
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
