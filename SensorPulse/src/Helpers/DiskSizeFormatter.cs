/*
 * Turns an optional byte count into a short size text in 1024-based units. It picks the largest
 * unit the value reaches and prints at most one decimal in the current culture.
 */
using System.Globalization;

namespace SensorPulse.Helpers
{
    internal static class DiskSizeFormatter
    {
        private const double OneKib = 1024d;
        private const double OneMib = OneKib * 1024d;
        private const double OneGib = OneMib * 1024d;

        public static string Format(long? bytes)
        {
            // Null, zero and negative counts all give the localized unknown text.
            if (!bytes.HasValue || bytes.Value <= 0)
            {
                return Loc.Get("Main.Programs.DiskSize.Unknown");
            }

            var value = (double)bytes.Value;
            if (value >= OneGib)
            {
                // For example, 1610612736 bytes divided by OneGib gives 1.5, printed as "1.5 GB".
                return string.Format(CultureInfo.CurrentCulture, "{0:0.#} GB", value / OneGib);
            }

            if (value >= OneMib)
            {
                return string.Format(CultureInfo.CurrentCulture, "{0:0.#} MB", value / OneMib);
            }

            if (value >= OneKib)
            {
                return string.Format(CultureInfo.CurrentCulture, "{0:0.#} KB", value / OneKib);
            }

            // Counts below 1024 print the raw integer, so 512 gives "512 B", while 1536 is caught
            // above as "1.5 KB".
            return string.Format(CultureInfo.CurrentCulture, "{0} B", bytes.Value);
        }
    }
}
