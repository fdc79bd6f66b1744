using System;
using System.Collections.Generic;
using System.Globalization;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Bewertet eine einzelne SMART-Attribut-Zeile (ID + Current/Worst/Threshold/Raw) per
    /// Worst-Case-Vergleich zwischen normalisiertem Wert und Schwellwert sowie Rohwert-Heuristiken.
    /// Threshold 0 bedeutet „nicht aktiv/unbekannt“ und fließt nicht in die Rot/Gelb-Logik ein.
    /// </summary>
    internal static class SmartAttributeSeverityHelper
    {
        // Attribute mit „mehr = schlechter“ (RAW Rot bei RAW > 0).
        private static readonly HashSet<string> CriticalWhenRawPositive = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "05", // Reallocated Sectors
            "C5", // Current Pending Sectors
            "C6", // Uncorrectable Sectors
            "BB", // Reported Uncorrectable Errors
            "B8"  // End-to-End Errors
        };

        private static readonly HashSet<string> WarningWhenRawPositive = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "C4", // Reallocation Events
            "0A", // Spin Retry Count
            "B7", // SATA Downshift
            "BC"  // Command Timeout
        };

        /// <summary>
        /// Checks run in priority order, and the first match wins. A failed parse leaves current or
        /// worst at 0, which skips the threshold checks.
        /// </summary>
        public static SensorSeverity Evaluate(string idHex, string currentText, string worstText, string thresholdText, string rawText)
        {
            byte current;
            if (!TryParseByte(currentText, out current))
            {
                current = 0;
            }

            byte worst;
            if (!TryParseByte(worstText, out worst))
            {
                worst = 0;
            }

            bool thresholdActive = TryParseByte(thresholdText, out byte threshold) && threshold > 0;
            bool rawParsed = TryParseUInt64(rawText, out ulong raw);
            string id = (idHex ?? string.Empty).Trim();

            // 1) Normalisierter Wert gegen Herstellerschwelle.
            if (thresholdActive && current > 0 && current <= threshold)
            {
                return SensorSeverity.Critical;
            }

            // Only the historical worst has crossed the threshold while the current value has
            // recovered, so this is a warning rather than critical.
            if (thresholdActive && worst > 0 && worst <= threshold)
            {
                return SensorSeverity.Warning;
            }

            // 2) Attribut-spezifische RAW-Heuristik (wenn der Threshold-Sektor nicht greift).
            if (rawParsed && raw > 0 && CriticalWhenRawPositive.Contains(id))
            {
                return SensorSeverity.Critical;
            }

            if (rawParsed && raw > 0 && WarningWhenRawPositive.Contains(id))
            {
                return SensorSeverity.Warning;
            }

            // 3) Temperatur als RAW (Rohwert als °C).
            if ((id.Equals("C2", StringComparison.OrdinalIgnoreCase) ||
                 id.Equals("BE", StringComparison.OrdinalIgnoreCase)) && rawParsed)
            {
                // These are the °C limits for the raw value: 70 and above is critical, 55 to 69 is
                // a warning.
                if (raw >= 70)
                {
                    return SensorSeverity.Critical;
                }

                if (raw >= 55)
                {
                    return SensorSeverity.Warning;
                }
            }

            // 4) Verbrauchsanzeigen invertieren (z. B. E7 „SSD Life Left“: normalisierter Wert ist
            //    RESTLEBEN in Prozent, nicht Verbrauch).
            if (id.Equals("E7", StringComparison.OrdinalIgnoreCase) && current > 0)
            {
                // Remaining life: 5 % or less is critical, 20 % or less is a warning.
                if (current <= 5)
                {
                    return SensorSeverity.Critical;
                }

                if (current <= 20)
                {
                    return SensorSeverity.Warning;
                }
            }

            return SensorSeverity.Normal;
        }

        /// <summary>
        /// "—" is the placeholder the info helper writes when there is no threshold.
        /// </summary>
        private static bool TryParseByte(string text, out byte value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "—")
            {
                return false;
            }

            return byte.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseUInt64(string text, out ulong value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "—")
            {
                return false;
            }

            // Zifferngruppierungszeichen entfernen, nur Ziffern behalten.
            string cleaned = text.Trim().Replace(",", string.Empty).Replace(".", string.Empty);
            System.Text.StringBuilder digits = new System.Text.StringBuilder(cleaned.Length);
            foreach (char c in cleaned)
            {
                if (char.IsDigit(c))
                {
                    digits.Append(c);
                }
            }

            if (digits.Length == 0)
            {
                return false;
            }

            return ulong.TryParse(digits.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
