using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SensorPulse.Helpers
{
    /// <summary>Suspends and resumes a whole process through ntdll.</summary>
    public static class ProcessSuspendHelper
    {
        [DllImport("ntdll.dll")]
        private static extern int NtSuspendProcess(IntPtr processHandle);

        [DllImport("ntdll.dll")]
        private static extern int NtResumeProcess(IntPtr processHandle);

        public static bool TrySuspend(Process process)
        {
            return Invoke(process, NtSuspendProcess);
        }

        public static bool TryResume(Process process)
        {
            return Invoke(process, NtResumeProcess);
        }

        /// <summary>False when the handle cannot be opened or the call reports a failure status.</summary>
        private static bool Invoke(Process process, Func<IntPtr, int> call)
        {
            if (process == null)
                return false;

            try
            {
                return call(process.Handle) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
