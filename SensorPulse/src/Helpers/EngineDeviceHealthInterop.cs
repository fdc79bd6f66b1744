/*
 * Fetches storage wear readings from the native engine library through P/Invoke and turns them
 * into managed entries. Availability comes from EngineSensorProvider.IsAvailable. A fixed buffer
 * of structs is handed to the native call, which fills it and reports how many entries it wrote. A
 * missing library or entry point gives an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SensorPulse.Helpers
{
    internal static class EngineDeviceHealthInterop
    {
        /// <summary>
        /// Size of the buffer passed to the native call and the limit it is told it may fill.
        /// </summary>
        private const int MaxEntries = 32;

        public static bool IsAvailable => EngineSensorProvider.IsAvailable;

        /// <summary>
        /// Queries native device health (storage wear) via the engine.
        /// Returns empty on DllNotFoundException/EntryPointNotFoundException.
        /// </summary>
        public static IReadOnlyList<EngineStorageHealthEntry> QueryStorageHealth()
        {
            if (!IsAvailable)
                return Array.Empty<EngineStorageHealthEntry>();

            try
            {
                var buffer = new Native.SpDeviceHealthEntry[MaxEntries];
                int status = Native.SpEngineQueryDeviceHealth(buffer, buffer.Length, out int count);
                // A nonzero status counts as success here; a zero status or a zero count returns
                // the empty list.
                if (status != 0 && count > 0)
                {
                    var list = new List<EngineStorageHealthEntry>(count);
                    for (int i = 0; i < count; i++)
                    {
                        var entry = buffer[i];
                        list.Add(new EngineStorageHealthEntry
                        {
                            DeviceName = entry.device_name ?? string.Empty,
                            WearPercent = entry.wear_percent,
                            DriveIndex = entry.drive_index
                        });
                    }

                    return list;
                }
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (DllNotFoundException)
            {
            }

            return Array.Empty<EngineStorageHealthEntry>();
        }

        internal sealed class EngineStorageHealthEntry
        {
            public string DeviceName { get; set; }
            public double WearPercent { get; set; }
            public int DriveIndex { get; set; }
        }

        private static class Native
        {
            private const string DllName = "SensorPulse.Engine.dll";

            internal enum SpDeviceHealthCategory
            {
                StorageWear = 1
            }

            /// <summary>
            /// Field order and types must match the native struct exactly, since the array is
            /// marshalled element by element.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct SpDeviceHealthEntry
            {
                /// <summary>
                /// An inline buffer of 96 UTF-16 characters (192 bytes), including the terminator.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
                public string device_name;
                public double wear_percent;
                public int drive_index;
                public int category;
            }

            /// <summary>
            /// [Out] makes the marshaller copy the elements the engine filled back into the managed
            /// buffer after the call.
            /// </summary>
            [DllImport(DllName, EntryPoint = "SpEngineQueryDeviceHealth", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
            internal static extern int SpEngineQueryDeviceHealth(
                [Out] SpDeviceHealthEntry[] entries,
                int max_entries,
                out int out_count);
        }
    }
}
