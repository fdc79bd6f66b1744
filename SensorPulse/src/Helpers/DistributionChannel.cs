/*
 * Works out once, lazily, whether the process runs with a Windows package identity by calling
 * GetCurrentPackageFullName. IsMicrosoftStore simply returns the same value as IsPackaged.
 */
using System;
using System.Runtime.InteropServices;

namespace SensorPulse.Helpers
{
    public static class DistributionChannel
    {
        /// <summary>
        /// Result meaning the process has no package identity.
        /// </summary>
        private const int ErrorNoPackage = 15700;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, System.Text.StringBuilder? packageFullName);

        public static bool IsPackaged => PackagedLazy.Value;

        public static bool IsMicrosoftStore => IsPackaged;

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode, so DetectPackaged runs at most once.
        /// </summary>
        private static readonly System.Lazy<bool> PackagedLazy = new(DetectPackaged);

        private static bool DetectPackaged()
        {
            try
            {
                uint length = 0;
                // A first call with a null buffer only asks for the required length.
                var result = GetCurrentPackageFullName(ref length, null);
                if (result == ErrorNoPackage)
                {
                    return false;
                }

                if (length == 0)
                {
                    return false;
                }

                var sb = new System.Text.StringBuilder((int)length);
                // The second call fills the buffer, and only a result of 0 counts as packaged. Any
                // exception is treated as not packaged.
                result = GetCurrentPackageFullName(ref length, sb);
                return result == 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
