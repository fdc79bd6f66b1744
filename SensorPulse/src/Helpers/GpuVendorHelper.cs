/*
 * Classifies a GPU adapter name as NVIDIA, AMD or Intel by searching its upper-cased text for
 * vendor markers, in that fixed order, then maps the result to a PCI vendor id and display
 * strings. The first vendor with a whole-word marker hit wins, so a name holding markers of two
 * vendors goes to the earlier one.
 */
using System;

namespace SensorPulse.Helpers
{
    public enum GpuVendorKind
    {
        /// <summary>
        /// Unknown is 0, so a default enum value means no vendor.
        /// </summary>
        Unknown = 0,
        Nvidia,
        Amd,
        Intel
    }

    /// <summary>GPU vendor inferred from an adapter name, with its PCI vendor id and display names.</summary>
    public static class GpuVendorHelper
    {
        private static readonly string[] NvidiaMarkers = { "NVIDIA", "GEFORCE", "QUADRO", "RTX", "GTX", "TESLA" };
        private static readonly string[] AmdMarkers = { "AMD", "RADEON", "ATI " };
        private static readonly string[] IntelMarkers = { "INTEL", "ARC", "IRIS", "UHD GRAPHICS", "HD GRAPHICS" };

        public static GpuVendorKind InferFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return GpuVendorKind.Unknown;

            // Padding each side with a space means every hit has a character before it, so
            // ContainsAny can read upperName[index - 1] safely. It also makes a marker at the
            // start or end of the name sit at a word edge.
            var upper = " " + name.ToUpperInvariant() + " ";
            if (ContainsAny(upper, NvidiaMarkers))
                return GpuVendorKind.Nvidia;
            if (ContainsAny(upper, AmdMarkers))
                return GpuVendorKind.Amd;
            if (ContainsAny(upper, IntelMarkers))
                return GpuVendorKind.Intel;
            return GpuVendorKind.Unknown;
        }

        /// <summary>PCI vendor id; 0 for an unknown vendor.</summary>
        public static uint VendorId(GpuVendorKind vendor)
        {
            switch (vendor)
            {
                case GpuVendorKind.Nvidia: return 0x10DE;
                case GpuVendorKind.Amd: return 0x1002;
                case GpuVendorKind.Intel: return 0x8086;
                default: return 0;
            }
        }

        public static bool IsNvidia(GpuVendorKind vendor) => vendor == GpuVendorKind.Nvidia;

        /// <summary>Vendor name as GpuInfoService shows it; empty for an unknown vendor.</summary>
        public static string DisplayVendorName(GpuVendorKind vendor)
        {
            switch (vendor)
            {
                case GpuVendorKind.Nvidia: return "NVIDIA";
                case GpuVendorKind.Amd: return "AMD";
                case GpuVendorKind.Intel: return "Intel";
                default: return string.Empty;
            }
        }

        public static string DisplayHardwareType(GpuVendorKind vendor)
        {
            var name = DisplayVendorName(vendor);
            // An unknown vendor shows the localized "Gpu.Unknown" text; the others become, for
            // example, "AMD GPU".
            return name.Length == 0 ? Loc.Get("Gpu.Unknown") : name + " GPU";
        }

        private static bool ContainsAny(string upperName, string[] markers)
        {
            foreach (var marker in markers)
            {
                // Short markers need a word boundary, so "ARC" does not match "SEARCH".
                var index = upperName.IndexOf(marker, StringComparison.Ordinal);
                while (index >= 0)
                {
                    // A letter before the hit rejects it. A letter after the hit also rejects it,
                    // unless the marker ends in a space as "ATI " does. In " RESEARCH ", "ARC"
                    // follows "E" and fails; in " INTEL ARC A770 " it sits between spaces and
                    // matches.
                    var before = upperName[index - 1];
                    var afterIndex = index + marker.Length;
                    var after = afterIndex < upperName.Length ? upperName[afterIndex] : ' ';
                    if (!char.IsLetter(before) && (marker.EndsWith(" ", StringComparison.Ordinal) || !char.IsLetter(after)))
                        return true;
                    // The search resumes one character past the rejected hit, so a later
                    // whole-word occurrence of the same marker is still found.
                    index = upperName.IndexOf(marker, index + 1, StringComparison.Ordinal);
                }
            }

            return false;
        }
    }
}
