/*
 * Works out how many bytes of dedicated video memory a GPU has. It collects per-adapter readings
 * from four sources (DXGI adapter descriptions, NVML, display-class registry keys and WMI
 * Win32_VideoController rows) into a GpuMemorySnapshot, then matches one adapter by name, vendor
 * and ordinal. Snapshots come from NativeGpuSnapshotInterop first and fall back to managed queries
 * when that fails. The full snapshot is cached for 60 seconds under a lock, while the fast and
 * instant variants reuse a fresh cached full snapshot but never store their own.
 * ResolveDedicatedBytes walks the sources in a fixed order, takes the first match reporting a
 * non-zero size and discards WMI values equal to known cap values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Resolves dedicated GPU VRAM using DXGI (driver-reported, 64-bit),
    /// NVML (NVIDIA), registry qwMemorySize, then WMI AdapterRAM as last resort.
    /// </summary>
    internal static class GpuVideoMemoryResolver
    {
        /// <summary>
        /// Interface ID passed by reference to CreateDXGIFactory1; QueryDxgiAdaptersManaged copies
        /// it to a local first because a static readonly field cannot be passed as ref.
        /// </summary>
        private static readonly Guid DxgiFactory1Guid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        /// <summary>
        /// Guards CachedSnapshot and CachedSnapshotUtc; every collector reads and writes them only
        /// while holding this lock.
        /// </summary>
        private static readonly object SnapshotGate = new object();
        /// <summary>
        /// A full snapshot younger than this is handed back as-is by all three public collectors.
        /// </summary>
        private static readonly TimeSpan SnapshotCacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Exact AdapterRAM values (2^31, 2^32 and 2^32 − 1 bytes) that IsUnreliableAdapterRam
        /// treats as caps rather than real sizes, so WMI is used only when it reports something
        /// else.
        /// </summary>
        private const ulong WmiAdapterRamTwoGbSentinel = 0x8000_0000UL;
        private const ulong WmiAdapterRamFourGbCap = 0x1_0000_0000UL;
        private const ulong WmiAdapterRamFourGbMinusOne = 0x1_0000_0000UL - 1;
        private const int NvmlSuccess = 0;
        private const uint DxgiAdapterFlagSoftware = 0x2;
        /// <summary>
        /// The same string is passed to WmiQueryCache.Query and WmiQueryCache.Invalidate, so both
        /// uses stay in step.
        /// </summary>
        private const string WmiGpuQuery = "SELECT Name, AdapterCompatibility, DriverVersion, DriverDate, VideoProcessor, PNPDeviceID, AdapterRAM, VideoMemoryType, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, VideoArchitecture FROM Win32_VideoController";

        /// <summary>
        /// Last full snapshot and the UTC time its build started; null together with MinValue means
        /// nothing is cached, as InvalidateSnapshotCache sets it.
        /// </summary>
        private static GpuMemorySnapshot? CachedSnapshot;
        private static DateTime CachedSnapshotUtc = DateTime.MinValue;

        /// <summary>
        /// Returns an HRESULT, and the caller treats anything but 0 as failure; the factory arrives
        /// as a COM object whose IUnknown pointer is then used for raw vtable calls.
        /// </summary>
        [DllImport("dxgi.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);

        /// <summary>
        /// Returns the cached full snapshot while it is younger than SnapshotCacheTtl, otherwise
        /// rebuilds it with BuildSnapshot. The build, including the WMI query, runs inside the
        /// lock, so concurrent callers wait and then all get the same instance.
        /// </summary>
        public static GpuMemorySnapshot CollectSnapshot()
        {
            lock (SnapshotGate)
            {
                DateTime now = DateTime.UtcNow;
                // Example: a snapshot cached at 10:00:00 UTC is returned to a call at 10:00:59,
                // but a call at 10:01:00 rebuilds it, because the age test is strictly less than.
                if (CachedSnapshot != null && now - CachedSnapshotUtc < SnapshotCacheTtl)
                    return CachedSnapshot;

                CachedSnapshot = BuildSnapshot();
                // `now` was read before the build, so the cache age counts from when the rebuild
                // started, not when it finished.
                CachedSnapshotUtc = now;
                return CachedSnapshot;
            }
        }

        /// <summary>
        /// Clears the cached full snapshot so the next collector call of any kind queries the
        /// sources again.
        /// </summary>
        public static void InvalidateSnapshotCache()
        {
            lock (SnapshotGate)
            {
                CachedSnapshot = null;
                CachedSnapshotUtc = DateTime.MinValue;
            }

            // Runs after SnapshotGate is released and asks WmiQueryCache to invalidate the query
            // text that QueryWmiControllersManaged uses.
            WmiQueryCache.Invalidate(WmiGpuQuery);
        }

        /// <summary>
        /// Fast snapshot for live overlay refresh: DXGI, NVML and registry, no WMI scan.
        /// </summary>
        public static GpuMemorySnapshot CollectFastSnapshot()
        {
            // A fresh full snapshot is reused; a snapshot built here is returned but not stored,
            // so each call past the TTL queries the sources again.
            lock (SnapshotGate)
            {
                DateTime now = DateTime.UtcNow;
                if (CachedSnapshot != null && now - CachedSnapshotUtc < SnapshotCacheTtl)
                    return CachedSnapshot;

                // includeWmi false with includeNvml true selects
                // NativeGpuSnapshotInterop.TryQueryFast.
                if (TryBuildNativeSnapshot(includeNvml: true, includeWmi: false, out GpuMemorySnapshot nativeSnapshot))
                    return nativeSnapshot;

                // Managed fallback with an empty WMI list, so ResolveDedicatedBytes can only draw
                // on DXGI, NVML and registry values from this snapshot.
                return new GpuMemorySnapshot
                {
                    DxgiAdapters = QueryDxgiAdaptersManaged(),
                    NvmlGpus = QueryNvmlGpusManaged(),
                    RegistryEntries = QueryRegistryVideoMemoryManaged(),
                    WmiControllers = Array.Empty<WmiGpuInfo>(),
                };
            }
        }

        /// <summary>
        /// Instant snapshot for overlay first paint: DXGI and registry, no NVML or WMI.
        /// </summary>
        public static GpuMemorySnapshot CollectInstantSnapshot()
        {
            // Same cache reuse as the fast variant; nothing built here is stored in the cache
            // either.
            lock (SnapshotGate)
            {
                DateTime now = DateTime.UtcNow;
                if (CachedSnapshot != null && now - CachedSnapshotUtc < SnapshotCacheTtl)
                    return CachedSnapshot;

                // Both flags false selects NativeGpuSnapshotInterop.TryQueryInstant.
                if (TryBuildNativeSnapshot(includeNvml: false, includeWmi: false, out GpuMemorySnapshot nativeSnapshot))
                    return nativeSnapshot;

                // NVML is skipped as well as WMI, so NVIDIA sizes from this snapshot can only come
                // from DXGI or the registry.
                return new GpuMemorySnapshot
                {
                    DxgiAdapters = QueryDxgiAdaptersManaged(),
                    NvmlGpus = Array.Empty<NvmlGpuInfo>(),
                    RegistryEntries = QueryRegistryVideoMemoryManaged(),
                    WmiControllers = Array.Empty<WmiGpuInfo>(),
                };
            }
        }

        /// <summary>
        /// Builds and caches the full snapshot ahead of first use; any exception is swallowed,
        /// which leaves the cache empty so the next CollectSnapshot tries again.
        /// </summary>
        public static void WarmupSnapshot()
        {
            try
            {
                CollectSnapshot();
            }
            catch
            {
            }
        }

        private static GpuMemorySnapshot BuildSnapshot()
        {
            if (TryBuildNativeSnapshot(includeNvml: true, includeWmi: true, out GpuMemorySnapshot snapshot))
            {
                // A native result without WMI rows gets them from the managed WMI query while
                // keeping the native DXGI, NVML and registry lists.
                if (snapshot.WmiControllers == null || snapshot.WmiControllers.Count == 0)
                    snapshot.WmiControllers = QueryWmiControllersManaged();

                return snapshot;
            }

            // All four managed queries run when the native full query fails.
            return new GpuMemorySnapshot
            {
                DxgiAdapters = QueryDxgiAdaptersManaged(),
                NvmlGpus = QueryNvmlGpusManaged(),
                RegistryEntries = QueryRegistryVideoMemoryManaged(),
                WmiControllers = QueryWmiControllersManaged(),
            };
        }

        /// <summary>
        /// Maps the flags to one native query: includeWmi selects the full query whatever
        /// includeNvml is, otherwise includeNvml selects fast, otherwise instant. Returns false
        /// with a null snapshot when the call fails or yields no result.
        /// </summary>
        private static bool TryBuildNativeSnapshot(
            bool includeNvml,
            bool includeWmi,
            out GpuMemorySnapshot snapshot)
        {
            snapshot = null;
            NativeGpuSnapshotInterop.NativeGpuSnapshotResult result = null;

            bool ok;
            if (includeWmi)
            {
                ok = NativeGpuSnapshotInterop.TryQueryFull(out result);
            }
            else if (includeNvml)
            {
                ok = NativeGpuSnapshotInterop.TryQueryFast(out result);
            }
            else
            {
                ok = NativeGpuSnapshotInterop.TryQueryInstant(out result);
            }

            if (!ok || result == null)
                return false;

            // Native lists are taken over as they are; only a null WMI list is replaced with an
            // empty array.
            snapshot = new GpuMemorySnapshot
            {
                DxgiAdapters = result.DxgiAdapters,
                NvmlGpus = result.NvmlGpus,
                RegistryEntries = result.RegistryEntries,
                WmiControllers = result.WmiControllers ?? Array.Empty<WmiGpuInfo>(),
            };
            return true;
        }

        /// <summary>
        /// Tries DXGI, then NVML for NVIDIA only, then the registry, then WMI, returning the first
        /// matched entry with a non-zero size, or 0 when the snapshot is null or nothing qualifies.
        /// Example: if no DXGI adapter matches but the registry entry for the name holds 8 GiB,
        /// that value is returned and WMI is never consulted.
        /// </summary>
        public static ulong ResolveDedicatedBytes(
            string hardwareName,
            GpuVendorKind hardwareType,
            int gpuOrdinal,
            GpuMemorySnapshot snapshot)
        {
            if (snapshot == null)
                return 0UL;

            DxgiAdapterInfo dxgi = FindBestDxgiMatchInternal(snapshot.DxgiAdapters, hardwareName, hardwareType, gpuOrdinal);
            if (dxgi != null && dxgi.DedicatedVideoMemory > 0)
                return dxgi.DedicatedVideoMemory;

            // For other hardware types the search goes straight from DXGI to the registry.
            if (GpuVendorHelper.IsNvidia(hardwareType))
            {
                NvmlGpuInfo nvml = FindBestNvmlMatch(snapshot.NvmlGpus, hardwareName, gpuOrdinal);
                if (nvml != null && nvml.TotalBytes > 0)
                    return nvml.TotalBytes;
            }

            RegistryGpuInfo registry = FindBestRegistryMatch(snapshot.RegistryEntries, hardwareName, gpuOrdinal);
            if (registry != null && registry.MemoryBytes > 0)
                return registry.MemoryBytes;

            WmiGpuInfo wmi = FindBestWmiMatch(snapshot.WmiControllers, hardwareName, gpuOrdinal);
            // WMI AdapterRAM is the last resort and is rejected when it equals one of the cap
            // values.
            if (wmi != null && wmi.AdapterRamBytes > 0 && !IsUnreliableAdapterRam(wmi.AdapterRamBytes))
                return wmi.AdapterRamBytes;

            return 0UL;
        }

        public static RegistryGpuInfo FindBestRegistryMatch(
            IReadOnlyList<RegistryGpuInfo> entries,
            string hardwareName,
            int gpuOrdinal)
        {
            return FindBestMatch(entries, hardwareName, gpuOrdinal, e => e.Name, e => e.MemoryBytes);
        }

        public static WmiGpuInfo FindBestWmiMatch(
            IReadOnlyList<WmiGpuInfo> entries,
            string hardwareName,
            int gpuOrdinal)
        {
            return FindBestMatch(entries, hardwareName, gpuOrdinal, e => e.Name, e => e.AdapterRamBytes);
        }

        public static DxgiAdapterInfo FindBestDxgiMatch(
            IReadOnlyList<DxgiAdapterInfo> entries,
            string hardwareName,
            GpuVendorKind hardwareType,
            int gpuOrdinal)
        {
            return FindBestDxgiMatchInternal(entries, hardwareName, hardwareType, gpuOrdinal);
        }

        /// <summary>
        /// Scores each adapter with non-zero dedicated memory as its name score, plus 35 when its
        /// VendorId equals the ID for hardwareType, plus 8 when its position equals gpuOrdinal; the
        /// first highest score wins. Example: hardware "GeForce Model X" at ordinal 0 against entry
        /// 0 "NVIDIA GeForce Model X" of the expected vendor scores 60 + 35 + 8 = 103.
        /// </summary>
        private static DxgiAdapterInfo FindBestDxgiMatchInternal(
            IReadOnlyList<DxgiAdapterInfo> entries,
            string hardwareName,
            GpuVendorKind hardwareType,
            int gpuOrdinal)
        {
            if (entries == null || entries.Count == 0)
                return null;

            // When VendorId yields 0, both the vendor bonus and the same-vendor fallback below are
            // skipped.
            uint expectedVendor = GpuVendorHelper.VendorId(hardwareType);
            DxgiAdapterInfo best = null;
            int bestScore = int.MinValue;

            for (int i = 0; i < entries.Count; i++)
            {
                DxgiAdapterInfo entry = entries[i];
                if (entry.DedicatedVideoMemory == 0)
                    continue;

                int score = ScoreNameMatch(hardwareName, entry.Description);
                if (expectedVendor != 0 && entry.VendorId == expectedVendor)
                    score += 35;
                if (i == gpuOrdinal)
                    score += 8;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = entry;
                }
            }

            // Reaching 20 takes a name score or the vendor bonus (0 + 35 = 35 passes); the ordinal
            // bonus of 8 alone does not.
            if (best != null && bestScore >= 20)
                return best;

            // Fallback takes the gpuOrdinal-th adapter of the expected vendor among those with
            // memory, e.g. ordinal 1 with such adapters at list positions 0 and 3 returns the one
            // at position 3.
            if (expectedVendor != 0)
            {
                var sameVendor = entries
                    .Where(e => e.VendorId == expectedVendor && e.DedicatedVideoMemory != 0)
                    .ToList();
                if (gpuOrdinal < sameVendor.Count)
                    return sameVendor[gpuOrdinal];
            }

            // Last resort is the raw list position; an ordinal past the end yields null.
            if (gpuOrdinal >= entries.Count)
                return null;

            return entries[gpuOrdinal];
        }

        private static NvmlGpuInfo FindBestNvmlMatch(
            IReadOnlyList<NvmlGpuInfo> entries,
            string hardwareName,
            int gpuOrdinal)
        {
            return FindBestMatch(entries, hardwareName, gpuOrdinal, e => e.Name, e => e.TotalBytes);
        }

        /// <summary>
        /// Matcher for sources without vendor IDs: name score plus 8 for the entry at gpuOrdinal,
        /// skipping entries whose size is 0, with the first highest score winning. For a non-empty
        /// list and a non-negative ordinal it always returns some entry.
        /// </summary>
        private static T FindBestMatch<T>(
            IReadOnlyList<T> entries,
            string hardwareName,
            int gpuOrdinal,
            Func<T, string> getName,
            Func<T, ulong> getBytes)
            where T : class
        {
            if (entries == null || entries.Count == 0)
                return null;

            T best = null;
            int bestScore = int.MinValue;

            for (int i = 0; i < entries.Count; i++)
            {
                T entry = entries[i];
                ulong bytes = getBytes(entry);
                if (bytes == 0)
                    continue;

                int score = ScoreNameMatch(hardwareName, getName(entry));
                if (i == gpuOrdinal)
                    score += 8;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = entry;
                }
            }

            // With no vendor bonus only a name score of 40 or more reaches 20, so the ordinal
            // alone never wins here.
            if (best != null && bestScore >= 20)
                return best;

            // This second pass takes the first entry whose normalized name overlaps hardwareName,
            // this time including entries whose size is 0.
            if (!string.IsNullOrWhiteSpace(hardwareName))
            {
                T namedMatch = entries.FirstOrDefault(e => NamesRoughlyMatch(getName(e), hardwareName));
                if (namedMatch != null)
                    return namedMatch;
            }

            // An ordinal past the end falls back to the last entry, e.g. ordinal 3 in a two-entry
            // list returns entries[1].
            if (gpuOrdinal >= entries.Count)
                return entries[entries.Count - 1];

            return entries[gpuOrdinal];
        }

        /// <summary>
        /// Scores 0 when either name is blank, 100 for a case-insensitive exact match, 60 when
        /// NamesRoughlyMatch holds, 40 for a containment test on normalized names, otherwise 0.
        /// Example: "GeForce Model X" and "NVIDIA GeForce Model X" both normalize to "Model X", so
        /// the pair scores 60.
        /// </summary>
        private static int ScoreNameMatch(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return 0;

            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return 100;

            if (NamesRoughlyMatch(left, right))
                return 60;

            string l = NormalizeGpuName(left);
            string r = NormalizeGpuName(right);
            if (l.Length > 0 && r.Length > 0
                && (l.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0
                    || r.IndexOf(l, StringComparison.OrdinalIgnoreCase) >= 0))
                return 40;

            return 0;
        }

        /// <summary>
        /// Enumerates adapters through raw COM vtable calls on the DXGI factory and returns one
        /// entry per hardware adapter with dedicated memory. Any exception ends enumeration and
        /// returns what was collected so far.
        /// </summary>
        private static List<DxgiAdapterInfo> QueryDxgiAdaptersManaged()
        {
            var list = new List<DxgiAdapterInfo>();
            try
            {
                Guid riid = DxgiFactory1Guid;
                // A non-zero HRESULT or a null factory yields an empty list.
                if (CreateDXGIFactory1(ref riid, out object factoryObj) != 0 || factoryObj == null)
                    return list;

                // Raw interface pointer for the vtable calls; the finally below releases it.
                IntPtr factoryPtr = Marshal.GetIUnknownForObject(factoryObj);
                try
                {
                    // The function in slot 12 of the factory's vtable is called through
                    // EnumAdapters1Delegate.
                    var enumAdapters = GetVtableDelegate<EnumAdapters1Delegate>(factoryPtr, 12);
                    if (enumAdapters == null)
                        return list;

                    for (uint i = 0; ; i++)
                    {
                        // Enumeration stops at the first non-zero HRESULT or null adapter, which
                        // is how the end of the adapter list is detected.
                        if (enumAdapters(factoryPtr, i, out IntPtr adapterPtr) != 0 || adapterPtr == IntPtr.Zero)
                            break;

                        try
                        {
                            // Slot 10 of the IDXGIAdapter1 vtable is GetDesc1.
                            var getDesc = GetVtableDelegate<GetDesc1Delegate>(adapterPtr, 10);
                            // An adapter whose description cannot be read is skipped; the finally
                            // still releases it.
                            if (getDesc == null || getDesc(adapterPtr, out DXGI_ADAPTER_DESC1 desc) != 0)
                                continue;

                            // Software adapters are dropped so they can never be matched as a GPU.
                            if ((desc.Flags & DxgiAdapterFlagSoftware) != 0)
                                continue;

                            // Read through UIntPtr, so the size is 64-bit in a 64-bit process.
                            ulong dedicated = desc.DedicatedVideoMemory.ToUInt64();
                            if (dedicated == 0)
                                continue;

                            // Index is the enumeration position, so adapters skipped above leave
                            // gaps in it.
                            list.Add(new DxgiAdapterInfo
                            {
                                Index = (int)i,
                                Description = desc.Description?.Trim(),
                                VendorId = desc.VendorId,
                                DeviceId = desc.DeviceId,
                                SubSysId = desc.SubSysId,
                                Revision = desc.Revision,
                                DedicatedVideoMemory = dedicated,
                            });
                        }
                        finally
                        {
                            // Runs on every path, including each continue above, so no adapter
                            // reference is left behind.
                            Marshal.Release(adapterPtr);
                        }
                    }
                }
                finally
                {
                    Marshal.Release(factoryPtr);
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Reads total memory for each device NVML reports; a device whose handle or memory cannot
        /// be read, or whose total is 0, is skipped, and one whose name cannot be read is kept with
        /// a null Name.
        /// </summary>
        private static List<NvmlGpuInfo> QueryNvmlGpusManaged()
        {
            var list = new List<NvmlGpuInfo>();
            // When init fails, shutdown is never called; each successful init is paired with
            // exactly one shutdown in the finally block. Without nvml.dll (no NVIDIA driver) the
            // list stays empty.
            try
            {
                if (NvmlNative.nvmlInit_v2() != NvmlSuccess)
                    return list;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return list;
            }

            try
            {
                uint count;
                if (NvmlNative.nvmlDeviceGetCount(out count) != NvmlSuccess)
                    return list;

                for (uint i = 0; i < count; i++)
                {
                    IntPtr device = IntPtr.Zero;
                    if (NvmlNative.nvmlDeviceGetHandleByIndex_v2(i, ref device) != NvmlSuccess)
                        continue;

                    NvmlMemoryInfo mem;
                    if (NvmlNative.nvmlDeviceGetMemoryInfo(device, out mem) != NvmlSuccess)
                        continue;

                    if (mem.Total == 0)
                        continue;

                    // Fixed 96-byte buffer; the name is decoded as ASCII with the trailing NUL
                    // padding trimmed, and stays null when the call fails.
                    byte[] nameBuffer = new byte[96];
                    string name = null;
                    if (NvmlNative.nvmlDeviceGetName(device, nameBuffer, (uint)nameBuffer.Length) == NvmlSuccess)
                        name = System.Text.Encoding.ASCII.GetString(nameBuffer).TrimEnd('\0');

                    list.Add(new NvmlGpuInfo
                    {
                        Index = (int)i,
                        Name = name,
                        TotalBytes = mem.Total,
                    });
                }
            }
            finally
            {
                NvmlNative.nvmlShutdown();
            }

            return list;
        }

        /// <summary>
        /// Reads every numeric subkey under the given class key in the 64-bit registry view,
        /// recording DriverDesc, a memory size and a few driver strings. Subkeys without a
        /// DriverDesc are skipped, but those with no size are kept with MemoryBytes 0. Any
        /// exception stops the scan and returns the entries read so far.
        /// </summary>
        private static List<RegistryGpuInfo> QueryRegistryVideoMemoryManaged()
        {
            var list = new List<RegistryGpuInfo>();
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey classKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                if (classKey == null)
                    return list;

                foreach (string subName in classKey.GetSubKeyNames())
                {
                    // Subkeys whose names do not parse as integers are ignored.
                    if (!int.TryParse(subName, out _))
                        continue;

                    using RegistryKey sub = classKey.OpenSubKey(subName);
                    if (sub == null)
                        continue;

                    string driverDesc = sub.GetValue("DriverDesc") as string;
                    if (string.IsNullOrWhiteSpace(driverDesc))
                        continue;

                    ulong qwMemorySize = ReadRegistryMemoryBytes(sub);

                    list.Add(new RegistryGpuInfo
                    {
                        Name = driverDesc,
                        MemoryBytes = qwMemorySize,
                        BiosString = sub.GetValue("HardwareInformation.BiosString") as string ?? sub.GetValue("BIOS") as string,
                        MatchingDeviceId = sub.GetValue("MatchingDeviceId") as string,
                        DriverVersion = sub.GetValue("DriverVersion") as string,
                    });
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Tries four value names in this order and keeps the first non-zero result.
        /// </summary>
        private static ulong ReadRegistryMemoryBytes(RegistryKey key)
        {
            ulong memory = ReadRegistryQword(key, "HardwareInformation.qwMemorySize");
            if (memory == 0)
                memory = ReadRegistryQword(key, "HardwareInformation.MemorySize");
            if (memory == 0)
                memory = ReadRegistryQword(key, "HardwareInformation.DedicatedVRAM");
            if (memory == 0)
                memory = ReadRegistryQword(key, "VideoMemorySize");

            return memory;
        }

        /// <summary>
        /// Accepts a positive QWORD, a positive DWORD or a binary value of at least 8 bytes;
        /// anything else, including zero or negative numbers, gives 0. Binary data is read from its
        /// first 8 bytes in machine byte order, and a DWORD is widened through uint so it cannot
        /// sign-extend.
        /// </summary>
        private static ulong ReadRegistryQword(RegistryKey key, string valueName)
        {
            object raw = key.GetValue(valueName);
            if (raw is long l && l > 0)
                return (ulong)l;
            if (raw is int i && i > 0)
                return (ulong)(uint)i;
            if (raw is byte[] bytes && bytes.Length >= 8)
                return BitConverter.ToUInt64(bytes, 0);

            return 0;
        }

        /// <summary>
        /// Maps each Win32_VideoController row with a usable name to a WmiGpuInfo; this query has
        /// no catch, so errors from WmiQueryCache reach the caller.
        /// </summary>
        private static List<WmiGpuInfo> QueryWmiControllersManaged()
        {
            var list = new List<WmiGpuInfo>();
            foreach (WmiQueryCache.WmiRow row in WmiQueryCache.Query(WmiGpuQuery))
            {
                string name = row.GetString("Name");
                if (string.IsNullOrWhiteSpace(name) || IsPhantomWmiAdapter(name))
                    continue;

                // Stored as reported; the cap values are filtered only later, in
                // ResolveDedicatedBytes.
                ulong raw = row.GetUInt64("AdapterRAM");
                list.Add(new WmiGpuInfo
                {
                    Name = name,
                    AdapterCompatibility = row.GetString("AdapterCompatibility"),
                    DriverVersion = row.GetString("DriverVersion"),
                    DriverDate = row.GetString("DriverDate"),
                    VideoProcessor = row.GetString("VideoProcessor"),
                    PnpDeviceId = row.GetString("PNPDeviceID"),
                    AdapterRamBytes = raw,
                    VideoMemoryType = row.GetString("VideoMemoryType"),
                    HorizontalResolution = (uint)row.GetInt32("CurrentHorizontalResolution"),
                    VerticalResolution = (uint)row.GetInt32("CurrentVerticalResolution"),
                    RefreshRate = (uint)row.GetInt32("CurrentRefreshRate"),
                    VideoArchitecture = row.GetString("VideoArchitecture"),
                });
            }

            return list;
        }

        /// <summary>
        /// Case-insensitive substring checks for display adapters that are not physical GPUs, e.g.
        /// "Microsoft Basic Display Adapter" contains "Microsoft Basic Display" and is dropped.
        /// </summary>
        private static bool IsPhantomWmiAdapter(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return true;

            return name.IndexOf("Microsoft Basic Display", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Microsoft Remote Display", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Microsoft Hyper-V Video", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Remote Desktop", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Virtual Display", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when either normalized name contains the other, ignoring case; false when either
        /// input is blank or normalizes to empty, as "NVIDIA GeForce" does.
        /// </summary>
        private static bool NamesRoughlyMatch(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;

            string l = NormalizeGpuName(left);
            string r = NormalizeGpuName(right);
            if (l.Length == 0 || r.Length == 0)
                return false;

            return l.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0
                || r.IndexOf(l, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Removes the vendor and brand tokens anywhere in the name, ignoring case, then trims only
        /// the ends. Example: "AMD Radeon(TM) Model Y" loses "AMD", "Radeon" and "(TM)" and trims
        /// to "Model Y"; spaces left between remaining words stay.
        /// </summary>
        private static string NormalizeGpuName(string name)
        {
            string normalized = name ?? string.Empty;
            foreach (string token in new[] { "NVIDIA", "GeForce", "AMD", "Radeon", "Intel", "Graphics", "(TM)", "(R)" })
                normalized = ReplaceIgnoreCase(normalized, token, string.Empty);

            return normalized.Trim();
        }

        /// <summary>
        /// Replaces every case-insensitive occurrence, searching again from the start after each
        /// replacement; a null input comes back as an empty string.
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(oldValue))
                return input ?? string.Empty;

            int index = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                input = input.Remove(index, oldValue.Length).Insert(index, newValue);
                index = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            }

            return input;
        }

        /// <summary>
        /// True only for the three exact cap values; any other size, however close, counts as
        /// reliable.
        /// </summary>
        private static bool IsUnreliableAdapterRam(ulong bytes)
        {
            return bytes == WmiAdapterRamTwoGbSentinel
                || bytes == WmiAdapterRamFourGbCap
                || bytes == WmiAdapterRamFourGbMinusOne;
        }

        private static TDelegate GetVtableDelegate<TDelegate>(IntPtr comObject, int methodIndex)
            where TDelegate : class
        {
            IntPtr vtable = Marshal.ReadIntPtr(comObject);
            // The object's first pointer is its vtable, and entries are pointer-sized, so in a
            // 64-bit process slot 12 sits at byte offset 96.
            IntPtr fnPtr = Marshal.ReadIntPtr(vtable, IntPtr.Size * methodIndex);
            return Marshal.GetDelegateForFunctionPointer<TDelegate>(fnPtr);
        }

        /// <summary>
        /// One list per source, each defaulting to an empty array, so matchers see an empty list
        /// rather than null unless a setter assigns null.
        /// </summary>
        internal sealed class GpuMemorySnapshot
        {
            public IReadOnlyList<DxgiAdapterInfo> DxgiAdapters { get; set; } = Array.Empty<DxgiAdapterInfo>();
            public IReadOnlyList<NvmlGpuInfo> NvmlGpus { get; set; } = Array.Empty<NvmlGpuInfo>();
            public IReadOnlyList<RegistryGpuInfo> RegistryEntries { get; set; } = Array.Empty<RegistryGpuInfo>();
            public IReadOnlyList<WmiGpuInfo> WmiControllers { get; set; } = Array.Empty<WmiGpuInfo>();
        }

        internal sealed class DxgiAdapterInfo
        {
            public int Index { get; set; }
            public string Description { get; set; }
            public uint VendorId { get; set; }
            public uint DeviceId { get; set; }
            public uint SubSysId { get; set; }
            public uint Revision { get; set; }
            public ulong DedicatedVideoMemory { get; set; }
        }

        internal sealed class NvmlGpuInfo
        {
            public int Index { get; set; }
            public string Name { get; set; }
            public ulong TotalBytes { get; set; }
        }

        internal sealed class RegistryGpuInfo
        {
            public string Name { get; set; }
            public ulong MemoryBytes { get; set; }
            public string BiosString { get; set; }
            public string MatchingDeviceId { get; set; }
            public string DriverVersion { get; set; }
        }

        internal sealed class WmiGpuInfo
        {
            public string Name { get; set; }
            public string AdapterCompatibility { get; set; }
            public string DriverVersion { get; set; }
            public string DriverDate { get; set; }
            public string VideoProcessor { get; set; }
            public string PnpDeviceId { get; set; }
            public ulong AdapterRamBytes { get; set; }
            public string VideoMemoryType { get; set; }
            public uint HorizontalResolution { get; set; }
            public uint VerticalResolution { get; set; }
            public uint RefreshRate { get; set; }
            public string VideoArchitecture { get; set; }
        }

        /// <summary>
        /// Receives the native adapter description by value: 128 UTF-16 characters of text, four
        /// IDs, three sizes as UIntPtr, the adapter LUID and the flags; field order and widths must
        /// stay as they are for the out parameter to land correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_ADAPTER_DESC1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;

            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            public UIntPtr DedicatedVideoMemory;
            public UIntPtr DedicatedSystemMemory;
            public UIntPtr SharedSystemMemory;
            public LUID AdapterLuid;
            public uint Flags;
        }

        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Filled through an out parameter, so the three fields must keep this order and width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvmlMemoryInfo
        {
            public ulong Total;
            public ulong Free;
            public ulong Used;
        }

        /// <summary>
        /// Function pointer types for the raw vtable calls; the first argument is the COM object
        /// pointer itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapters1Delegate(IntPtr factory, uint index, out IntPtr adapter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDesc1Delegate(IntPtr adapter, out DXGI_ADAPTER_DESC1 desc);

        /// <summary>
        /// Entry points resolved from nvml.dll when first called; a missing library surfaces as
        /// DllNotFoundException, which QueryNvmlGpusManaged catches at init.
        /// </summary>
        private static class NvmlNative
        {
            private const string DllName = "nvml.dll";

            [DllImport(DllName)]
            public static extern int nvmlInit_v2();

            [DllImport(DllName)]
            public static extern int nvmlShutdown();

            [DllImport(DllName)]
            public static extern int nvmlDeviceGetCount(out uint deviceCount);

            [DllImport(DllName)]
            public static extern int nvmlDeviceGetHandleByIndex_v2(uint index, ref IntPtr device);

            [DllImport(DllName)]
            public static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out NvmlMemoryInfo memory);

            [DllImport(DllName)]
            public static extern int nvmlDeviceGetName(IntPtr device, byte[] name, uint length);
        }
    }
}
