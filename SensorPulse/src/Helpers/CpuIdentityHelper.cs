/*
 * Identifies the processor once per process and answers whether an AMD part uses the newer CCD
 * temperature register layout. Detect first tries the first Win32_Processor row from WmiQueryCache
 * and then falls back to the PROCESSOR_IDENTIFIER environment variable. It caches whatever comes
 * back under a lock, null included. Vendor flags come from case-insensitive substring matches on
 * the manufacturer or name text. Family and model come from decoding the last eight hex digits of
 * ProcessorId. The environment fallback never sets Family or Model, so both stay 0 on that path.
 */
using System;
using System.Globalization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Plain result holder shared by every caller of Detect; Family and Model stay 0 when no
    /// ProcessorId could be parsed.
    /// </summary>
    internal sealed class CpuIdentity
    {
        public bool IsAmd { get; set; }

        public bool IsIntel { get; set; }

        public uint Family { get; set; }

        public uint Model { get; set; }

        public string Name { get; set; }
    }

    internal static class CpuIdentityHelper
    {
        /// <summary>
        /// Sync guards both statics below; _detected is kept apart from _cached so that a null
        /// result is also remembered and detection is not retried on every call.
        /// </summary>
        private static readonly object Sync = new object();
        private static CpuIdentity _cached;
        private static bool _detected;

        /// <summary>
        /// The first call runs the WMI query and later calls return the same CpuIdentity instance,
        /// so callers should not modify it.
        /// </summary>
        public static CpuIdentity Detect()
        {
            lock (Sync)
            {
                if (_detected)
                {
                    return _cached;
                }

                _cached = TryDetectFromWmi() ?? TryDetectFromEnvironment();
                _detected = true;
                return _cached;
            }
        }

        /// <summary>
        /// True for AMD family 26 and above, for family 25 from model 0x61, and for AMD models 0x61
        /// or 0x44 at any family; for example family 25 model 0x21 gives false, and family 25 model
        /// 0x44 gives true through the last check.
        /// </summary>
        public static bool UsesZen4OrZen5CcdLayout(CpuIdentity identity)
        {
            if (identity == null || !identity.IsAmd)
            {
                return false;
            }

            // Zen 5 = Family 1Ah; Zen 4 = Family 19h from Model 0x61.
            if (identity.Family >= 26)
            {
                return true;
            }

            // Reached only when Family is below 26, so this effectively tests family 25.
            if (identity.Family >= 25 && identity.Model >= 0x61)
            {
                return true;
            }

            // Specific models that use the same CCD register layout.
            if (identity.Model == 0x61 || identity.Model == 0x44)
            {
                return true;
            }

            return false;
        }

        private static CpuIdentity TryDetectFromWmi()
        {
            // Only the first row is used, because the loop body always returns.
            foreach (var row in WmiQueryCache.Query("SELECT Name, Manufacturer, ProcessorId FROM Win32_Processor"))
            {
                var result = new CpuIdentity
                {
                    Name = row.GetString("Name") ?? string.Empty
                };

                // The Manufacturer text is tried first, and the processor name only when it
                // matched neither vendor.
                ApplyVendor(result, row.GetString("Manufacturer"));
                if (!result.IsAmd && !result.IsIntel)
                {
                    ApplyVendor(result, result.Name);
                }

                // A failed parse still returns the identity, with vendor flags set and
                // Family/Model at 0.
                if (TryParseProcessorId(row.GetString("ProcessorId"), out var family, out var model))
                {
                    result.Family = family;
                    result.Model = model;
                }

                return result;
            }

            return null;
        }

        private static CpuIdentity TryDetectFromEnvironment()
        {
            var identifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return null;
            }

            // A vendor other than AMD or Intel yields null, and Detect then caches null for the
            // rest of the process.
            var result = new CpuIdentity { Name = identifier.Trim() };
            ApplyVendor(result, identifier);
            if (!result.IsAmd && !result.IsIntel)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Sets at most one flag per call and never clears one; AMD is tested first, so text
        /// containing both vendor words counts as AMD.
        /// </summary>
        private static void ApplyVendor(CpuIdentity result, string vendorText)
        {
            if (string.IsNullOrWhiteSpace(vendorText))
            {
                return;
            }

            if (vendorText.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                vendorText.IndexOf("AuthenticAMD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.IsAmd = true;
            }
            else if (vendorText.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     vendorText.IndexOf("GenuineIntel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.IsIntel = true;
            }
        }

        /// <summary>
        /// Parses the last 8 hex digits of ProcessorId as the signature word (the first 8 of the
        /// usual 16 are the EDX feature flags). For 178BFBFF00A20F12, base family F plus extended
        /// family 0A gives 0x19 (25), and base model 1 plus extended model 2 &lt;&lt; 4 gives 0x21.
        /// </summary>
        internal static bool TryParseProcessorId(string processorId, out uint family, out uint model)
        {
            family = 0;
            model = 0;

            if (string.IsNullOrWhiteSpace(processorId))
            {
                return false;
            }

            // Only the final eight characters are parsed, so a 16-digit ProcessorId yields just
            // its signature half.
            processorId = processorId.Trim();
            if (processorId.Length < 8)
            {
                return false;
            }

            if (!uint.TryParse(processorId.Substring(processorId.Length - 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var cpuid))
            {
                return false;
            }

            // Base family is bits 11:8 and base model bits 7:4; the extended fields are bits 27:20
            // and 19:16.
            family = (cpuid >> 8) & 0xF;
            model = (cpuid >> 4) & 0xF;

            var extFamily = (cpuid >> 20) & 0xFF;
            var extModel = (cpuid >> 16) & 0xF;
            if (family == 0xF)
            {
                family = family + extFamily;
            }

            // For 0x000906EA the base family is 6 and gets no extended family; model 0xE plus
            // extended model 9 shifted left by 4 gives 0x9E.
            if (family == 0xF || family >= 0x6)
            {
                model = model + (extModel << 4);
            }

            // Reports failure only when both decoded fields are zero.
            return family > 0 || model != 0;
        }
    }
}
