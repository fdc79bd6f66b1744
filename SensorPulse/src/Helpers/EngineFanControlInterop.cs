/*
 * Wraps a native engine library that lists the fans it can drive and sets or releases their duty.
 * Every public entry point first checks EngineSensorProvider.IsAvailable. The set and release
 * calls also require an identifier with one of the SuperIO PWM or control prefixes, so any other
 * identifier returns false without reaching native code. QueryControllableFans converts fixed-size
 * native records into FanControlItem objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static class EngineFanControlInterop
    {
        /// <summary>
        /// Size of the record array passed to the native query, also sent as its max_fans argument.
        /// </summary>
        private const int MaxFans = 64;

        public static bool IsAvailable => EngineSensorProvider.IsAvailable;

        public static bool IsEngineIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return false;
            }

            // Case-insensitive prefix match against the engine's identifier namespaces; null,
            // empty or whitespace identifiers never match.
            return identifier.StartsWith("/superio/pwm/", StringComparison.OrdinalIgnoreCase) ||
                   identifier.StartsWith("/superio/control/", StringComparison.OrdinalIgnoreCase) ||
                   identifier.StartsWith("/superio/nct677/pwm/", StringComparison.OrdinalIgnoreCase) ||
                   identifier.StartsWith("/superio/it87/pwm/", StringComparison.OrdinalIgnoreCase);
        }

        public static IReadOnlyList<FanControlItem> QueryControllableFans()
        {
            if (!IsAvailable)
            {
                return Array.Empty<FanControlItem>();
            }

            var fans = new Native.SpControllableFan[MaxFans];
            // A zero return from the native call means failure; both failure and a zero count give
            // an empty list rather than null.
            if (Native.SpEngineQueryControllableFans(fans, fans.Length, out int count) == 0 || count <= 0)
            {
                return Array.Empty<FanControlItem>();
            }

            var result = new List<FanControlItem>(count);
            for (int i = 0; i < count; i++)
            {
                var fan = fans[i];
                // Null string fields get fallbacks. A fan that cannot be controlled keeps its
                // Identifier but gets a null ControlIdentifier, and an RPM of zero or less becomes
                // null instead of 0.
                result.Add(new FanControlItem
                {
                    Identifier = fan.identifier ?? string.Empty,
                    ControlIdentifier = fan.can_control != 0 ? fan.identifier : null,
                    Name = fan.sensor_name ?? Loc.Get("Fan.Unnamed"),
                    HardwareName = fan.hardware_name ?? "SuperIO",
                    CurrentPercent = (float)fan.current_percent,
                    CurrentRpm = fan.current_rpm > 0 ? (float)fan.current_rpm : (float?)null,
                    CanControl = fan.can_control != 0,
                    ControlMode = Loc.Get("Fan.Mode.Software")
                });
            }

            return result;
        }

        public static bool TrySetFanPercent(string identifier, float percent)
        {
            if (!IsAvailable || !IsEngineIdentifier(identifier))
            {
                return false;
            }

            // Native calls report success as a nonzero int; percent is widened to double to fit
            // the native signature.
            return Native.SpEngineSetFanPercent(identifier, percent) != 0;
        }

        public static bool TryReleaseFanControl(string identifier)
        {
            if (!IsAvailable || !IsEngineIdentifier(identifier))
            {
                return false;
            }

            return Native.SpEngineReleaseFanControl(identifier) != 0;
        }

        public static void ReleaseAllFanControl()
        {
            if (!IsAvailable)
            {
                return;
            }

            // Any exception from the native call is swallowed; unlike the other entry points this
            // one reports no result.
            try
            {
                Native.SpEngineReleaseAllFanControl();
            }
            catch
            {
                // ignore
            }
        }

        private static class Native
        {
            private const string DllName = "SensorPulse.Engine.dll";

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            internal static extern int SpEngineQueryControllableFans([Out] SpControllableFan[] fans, int max_fans, out int out_count);

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            internal static extern int SpEngineSetFanPercent(
                [MarshalAs(UnmanagedType.LPWStr)]
                string identifier,
                double percent);

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            internal static extern int SpEngineReleaseFanControl(
                [MarshalAs(UnmanagedType.LPWStr)]
                string identifier);

            [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
            internal static extern void SpEngineReleaseAllFanControl();

            /// <summary>
            /// Layout must match the native struct field for field: Unicode strings inlined as
            /// fixed character arrays of 160, 96 and 96 chars, then two doubles and an int, in this
            /// order.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct SpControllableFan
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 160)]
                public string identifier;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
                public string hardware_name;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
                public string sensor_name;

                public double current_percent;
                public double current_rpm;
                public int can_control;
            }
        }
    }
}
