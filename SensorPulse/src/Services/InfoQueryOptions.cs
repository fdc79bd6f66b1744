using System;

namespace SensorPulse.Services
{
    /// <summary>How CpuInfoService.GetCpuPanels reads its caches.</summary>
    [Flags]
    public enum CpuInfoQueryOptions
    {
        None = 0,
        /// <summary>Drops the panel cache and the WMI result before reading.</summary>
        ForceRefresh = 1,
        /// <summary>Builds new panels without reading the panel cache.</summary>
        SkipPanelCache = 2,
        /// <summary>One WMI-free panel from the processor identity; never cached.</summary>
        PreferFastIdentity = 4
    }

    /// <summary>How GpuInfoService.GetGpuPanels reads its caches and sources.</summary>
    [Flags]
    public enum GpuInfoQueryOptions
    {
        None = 0,
        ForceRefresh = 1,
        SkipPanelCache = 2,
        PreferFastSnapshot = 4,
        SkipLiveSensors = 8
    }
}
