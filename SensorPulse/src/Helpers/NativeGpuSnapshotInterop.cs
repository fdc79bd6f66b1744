/*
 * Collects GPU records from up to four sources (DXGI, NVML, the registry and WMI) through one call
 * into the native SensorPulse library. It then converts the fixed-size native records into
 * GpuVideoMemoryResolver info lists. The four public entry points differ only in which sources
 * they request. TryQuery allocates a buffer only for each requested source and maps only as many
 * records as the native side reports. It returns false when the native tools are unavailable, the
 * call returns 0, the library or export is missing, or every list comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SensorPulse.Helpers;

internal static class NativeGpuSnapshotInterop
{
    /// <summary>
    /// Bit flags tell the native call which sources to query, and the public methods combine them
    /// with |.
    /// </summary>
    private const uint FlagDxgi = 1u << 0;
    private const uint FlagNvml = 1u << 1;
    private const uint FlagRegistry = 1u << 2;
    private const uint FlagWmi = 1u << 3;

    /// <summary>
    /// Fixed capacities of the buffers handed to native code; these are passed as the max
    /// arguments.
    /// </summary>
    private const int MaxDxgi = 16;
    private const int MaxNvml = 16;
    private const int MaxRegistry = 32;
    private const int MaxWmi = 16;

    /// <summary>
    /// A return of 0 means failure. Each out count says how many records were written into its
    /// array, and [Out] copies those records back into the managed buffers after the call.
    /// </summary>
    [DllImport("SensorPulse.Native.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int SmNativeQueryGpuSnapshot(
        uint flags,
        [Out] NativeDxgiAdapter[]? dxgiAdapters,
        int maxDxgiAdapters,
        out int outDxgiCount,
        [Out] NativeNvmlEntry[]? nvmlGpus,
        int maxNvmlGpus,
        out int outNvmlCount,
        [Out] NativeRegistryEntry[]? registryEntries,
        int maxRegistryEntries,
        out int outRegistryCount,
        [Out] NativeWmiController[]? wmiControllers,
        int maxWmiControllers,
        out int outWmiCount);

    /// <summary>
    /// Requests DXGI and registry data only, with no NVML or WMI.
    /// </summary>
    public static bool TryQueryInstant(out NativeGpuSnapshotResult? result) =>
        TryQuery(FlagDxgi | FlagRegistry, includeNvml: false, includeWmi: false, result: out result);

    public static bool TryQueryFast(out NativeGpuSnapshotResult? result) =>
        TryQuery(FlagDxgi | FlagNvml | FlagRegistry, includeNvml: true, includeWmi: false, result: out result);

    public static bool TryQueryFull(out NativeGpuSnapshotResult? result) =>
        TryQuery(FlagDxgi | FlagNvml | FlagRegistry | FlagWmi, includeNvml: true, includeWmi: true, result: out result);

    public static bool TryQueryWmiOnly(out NativeGpuSnapshotResult? result) =>
        TryQuery(FlagWmi, includeNvml: false, includeWmi: true, result: out result);

    /// <summary>
    /// includeNvml and includeWmi control the NVML and WMI buffers and mapping apart from flags, so
    /// they must agree with the FlagNvml and FlagWmi bits. Each public wrapper passes matching
    /// values.
    /// </summary>
    private static bool TryQuery(uint flags, bool includeNvml, bool includeWmi, out NativeGpuSnapshotResult? result)
    {
        result = null;
        if (!NativeToolsInterop.IsAvailable)
        {
            return false;
        }

        // A source that is not requested gets a null array and a length of 0 in the call.
        var dxgiBuffer = (flags & FlagDxgi) != 0 ? new NativeDxgiAdapter[MaxDxgi] : null;
        var nvmlBuffer = includeNvml ? new NativeNvmlEntry[MaxNvml] : null;
        var registryBuffer = (flags & FlagRegistry) != 0 ? new NativeRegistryEntry[MaxRegistry] : null;
        var wmiBuffer = includeWmi ? new NativeWmiController[MaxWmi] : null;

        try
        {
            if (SmNativeQueryGpuSnapshot(
                    flags,
                    dxgiBuffer,
                    dxgiBuffer?.Length ?? 0,
                    out var dxgiCount,
                    nvmlBuffer,
                    nvmlBuffer?.Length ?? 0,
                    out var nvmlCount,
                    registryBuffer,
                    registryBuffer?.Length ?? 0,
                    out var registryCount,
                    wmiBuffer,
                    wmiBuffer?.Length ?? 0,
                    out var wmiCount) == 0)
            {
                return false;
            }

            // result is assigned before the emptiness check, so a false return here still hands
            // back an object whose lists are all empty.
            result = new NativeGpuSnapshotResult
            {
                DxgiAdapters = dxgiBuffer is null ? [] : MapDxgi(dxgiBuffer, dxgiCount),
                NvmlGpus = includeNvml ? MapNvml(nvmlBuffer, nvmlCount) : [],
                RegistryEntries = registryBuffer is null ? [] : MapRegistry(registryBuffer, registryCount),
                WmiControllers = includeWmi ? MapWmi(wmiBuffer, wmiCount) : []
            };

            return result.DxgiAdapters.Count > 0
                || result.NvmlGpus.Count > 0
                || result.RegistryEntries.Count > 0
                || result.WmiControllers.Count > 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies records 0 to count-1 and trims the description; a count of 0 or less yields an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<GpuVideoMemoryResolver.DxgiAdapterInfo> MapDxgi(NativeDxgiAdapter[] buffer, int count)
    {
        if (count <= 0)
        {
            return Array.Empty<GpuVideoMemoryResolver.DxgiAdapterInfo>();
        }

        var list = new List<GpuVideoMemoryResolver.DxgiAdapterInfo>(count);
        for (var i = 0; i < count; i++)
        {
            list.Add(new GpuVideoMemoryResolver.DxgiAdapterInfo
            {
                Index = buffer[i].Index,
                Description = buffer[i].Description?.Trim(),
                VendorId = buffer[i].VendorId,
                DeviceId = buffer[i].DeviceId,
                SubSysId = buffer[i].SubSysId,
                Revision = buffer[i].Revision,
                DedicatedVideoMemory = buffer[i].DedicatedVideoMemory
            });
        }

        return list;
    }

    /// <summary>
    /// Unlike MapDxgi, this accepts a null buffer and treats it like a count of 0.
    /// </summary>
    private static IReadOnlyList<GpuVideoMemoryResolver.NvmlGpuInfo> MapNvml(NativeNvmlEntry[]? buffer, int count)
    {
        if (buffer is null || count <= 0)
        {
            return Array.Empty<GpuVideoMemoryResolver.NvmlGpuInfo>();
        }

        var list = new List<GpuVideoMemoryResolver.NvmlGpuInfo>(count);
        for (var i = 0; i < count; i++)
        {
            list.Add(new GpuVideoMemoryResolver.NvmlGpuInfo
            {
                Index = buffer[i].Index,
                Name = buffer[i].Name?.Trim(),
                TotalBytes = buffer[i].TotalBytes
            });
        }

        return list;
    }

    /// <summary>
    /// Names are trimmed but kept even when empty, while the BIOS, device ID and driver strings go
    /// through NullIfEmpty.
    /// </summary>
    private static IReadOnlyList<GpuVideoMemoryResolver.RegistryGpuInfo> MapRegistry(NativeRegistryEntry[] buffer, int count)
    {
        if (count <= 0)
        {
            return Array.Empty<GpuVideoMemoryResolver.RegistryGpuInfo>();
        }

        var list = new List<GpuVideoMemoryResolver.RegistryGpuInfo>(count);
        for (var i = 0; i < count; i++)
        {
            list.Add(new GpuVideoMemoryResolver.RegistryGpuInfo
            {
                Name = buffer[i].Name?.Trim(),
                MemoryBytes = buffer[i].MemoryBytes,
                BiosString = NullIfEmpty(buffer[i].BiosString),
                MatchingDeviceId = NullIfEmpty(buffer[i].MatchingDeviceId),
                DriverVersion = NullIfEmpty(buffer[i].DriverVersion)
            });
        }

        return list;
    }

    /// <summary>
    /// Every text field except Name becomes null when blank, and the numeric fields are copied
    /// unchanged.
    /// </summary>
    private static IReadOnlyList<GpuVideoMemoryResolver.WmiGpuInfo> MapWmi(NativeWmiController[]? buffer, int count)
    {
        if (buffer is null || count <= 0)
        {
            return Array.Empty<GpuVideoMemoryResolver.WmiGpuInfo>();
        }

        var list = new List<GpuVideoMemoryResolver.WmiGpuInfo>(count);
        for (var i = 0; i < count; i++)
        {
            list.Add(new GpuVideoMemoryResolver.WmiGpuInfo
            {
                Name = buffer[i].Name?.Trim(),
                AdapterCompatibility = NullIfEmpty(buffer[i].AdapterCompatibility),
                DriverVersion = NullIfEmpty(buffer[i].DriverVersion),
                DriverDate = NullIfEmpty(buffer[i].DriverDate),
                VideoProcessor = NullIfEmpty(buffer[i].VideoProcessor),
                PnpDeviceId = NullIfEmpty(buffer[i].PnpDeviceId),
                AdapterRamBytes = buffer[i].AdapterRamBytes,
                VideoMemoryType = NullIfEmpty(buffer[i].VideoMemoryType),
                HorizontalResolution = buffer[i].HorizontalResolution,
                VerticalResolution = buffer[i].VerticalResolution,
                RefreshRate = buffer[i].RefreshRate,
                VideoArchitecture = NullIfEmpty(buffer[i].VideoArchitecture)
            });
        }

        return list;
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims anything else, so " ab "
    /// becomes "ab".
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value!.Trim();

    /// <summary>
    /// Every list defaults to empty, so callers never see a null list, even for sources that were
    /// not requested.
    /// </summary>
    internal sealed class NativeGpuSnapshotResult
    {
        public IReadOnlyList<GpuVideoMemoryResolver.DxgiAdapterInfo> DxgiAdapters { get; set; } = [];
        public IReadOnlyList<GpuVideoMemoryResolver.NvmlGpuInfo> NvmlGpus { get; set; } = [];
        public IReadOnlyList<GpuVideoMemoryResolver.RegistryGpuInfo> RegistryEntries { get; set; } = [];
        public IReadOnlyList<GpuVideoMemoryResolver.WmiGpuInfo> WmiControllers { get; set; } = [];
    }

    /// <summary>
    /// The sequential Unicode layout must match the native record field for field. ByValTStr embeds
    /// each string as an inline UTF-16 array of SizeConst characters, so changing any order, type
    /// or size would shift every later field and record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeDxgiAdapter
    {
        public int Index;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public ulong DedicatedVideoMemory;
    }

    /// <summary>
    /// Same layout rules; Name is a 96-character inline array between two numeric fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeNvmlEntry
    {
        public int Index;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
        public string Name;
        public ulong TotalBytes;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeRegistryEntry
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        public ulong MemoryBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string BiosString;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MatchingDeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string DriverVersion;
    }

    /// <summary>
    /// PnpDeviceId is the widest field at 260 characters. The resolution and refresh values sit
    /// between strings, so their position is part of the layout too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeWmiController
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string AdapterCompatibility;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DriverDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string VideoProcessor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string PnpDeviceId;
        public ulong AdapterRamBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string VideoMemoryType;
        public uint HorizontalResolution;
        public uint VerticalResolution;
        public uint RefreshRate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string VideoArchitecture;
    }
}
