/*
 * Classifies hardware sensors as storage-wear or battery-charge health readings, using the
 * hardware type, the sensor name text and the sensor type, and maps their values to severities. A
 * storage reading is first turned into a wear percentage, with remaining-life sensors inverted,
 * and then checked against fixed 90% and 100% limits. A battery charge level is checked against
 * 25% and 10% limits.
 */
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    public static class HardwareSensorHealthHelper
    {
        public enum HealthCategory
        {
            None,
            StorageWear,
            BatteryCharge
        }

        /// <summary>
        /// Returns false with wearPercent 0 for non-Storage hardware or unmatched names. Names
        /// containing "percentage used", or containing "wear" but neither "threshold" nor "life",
        /// hold the wear value directly. Remaining-life names are inverted: "Remaining Life" at 93
        /// gives wear 7, and a used value of 120 clamps to 100.
        /// </summary>
        public static bool TryGetStorageWearPercent(SensorInfo info, double value, out double wearPercent)
        {
            wearPercent = 0;
            if (info == null || !string.Equals(info.HardwareType, "Storage", System.StringComparison.OrdinalIgnoreCase))
                return false;

            var name = info.Name ?? string.Empty;
            if (name.IndexOf("percentage used", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                (name.IndexOf("wear", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                 name.IndexOf("threshold", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                 name.IndexOf("life", System.StringComparison.OrdinalIgnoreCase) < 0))
            {
                wearPercent = ClampPercent(value);
                return true;
            }

            // A name that contains both "wear" and "life" fails the first test and lands here, so
            // it is read as remaining life.
            if (IsStorageLifeLeftSensor(name))
            {
                wearPercent = ClampPercent(100.0 - value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only for Battery hardware whose name contains "charge" and whose sensor type is
        /// "Level".
        /// </summary>
        public static bool IsBatteryChargeSensor(SensorInfo info)
        {
            if (info == null || !string.Equals(info.HardwareType, "Battery", System.StringComparison.OrdinalIgnoreCase))
                return false;

            var name = info.Name ?? string.Empty;
            return name.IndexOf("charge", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                   string.Equals(info.SensorType, "Level", System.StringComparison.OrdinalIgnoreCase);
        }

        public static HealthCategory GetHealthCategory(SensorInfo info)
        {
            if (info == null)
                return HealthCategory.None;

            // Only the boolean result is used here, so the value passed in does not affect the
            // category.
            if (TryGetStorageWearPercent(info, 0, out _))
                return HealthCategory.StorageWear;

            if (IsBatteryChargeSensor(info))
                return HealthCategory.BatteryCharge;

            return HealthCategory.None;
        }

        public static bool IsBackgroundHealthSensor(SensorInfo info)
        {
            return GetHealthCategory(info) != HealthCategory.None;
        }

        /// <summary>
        /// Example: 89.9 is Normal, 90 is Warning and 100 is Critical.
        /// </summary>
        public static SensorSeverity EvaluateStorageWear(double wearPercent)
        {
            if (wearPercent >= 100.0)
                return SensorSeverity.Critical;
            if (wearPercent >= 90.0)
                return SensorSeverity.Warning;
            return SensorSeverity.Normal;
        }

        public static SensorSeverity EvaluateBatteryCharge(double chargePercent)
        {
            // 0% means remaining-level unavailable or an adapter-side placeholder.
            if (chargePercent <= 0)
                return SensorSeverity.Normal;
            // Example: 10 is Critical, 10.5 and 25 are Warning, and 25.1 is Normal.
            if (chargePercent <= 10)
                return SensorSeverity.Critical;
            if (chargePercent <= 25)
                return SensorSeverity.Warning;
            return SensorSeverity.Normal;
        }

        /// <summary>
        /// Takes the raw reading. Storage readings go through the same conversion as
        /// TryGetStorageWearPercent, battery readings are used as they are, and every other sensor
        /// is Normal.
        /// </summary>
        public static SensorSeverity EvaluateHealth(SensorInfo info, double value)
        {
            double wear;
            if (TryGetStorageWearPercent(info, value, out wear))
                return EvaluateStorageWear(wear);
            if (IsBatteryChargeSensor(info))
                return EvaluateBatteryCharge(value);
            return SensorSeverity.Normal;
        }

        private static bool IsStorageLifeLeftSensor(string name)
        {
            return name.IndexOf("life left", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("remaining life", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (name.IndexOf("life", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    name.IndexOf("threshold", System.StringComparison.OrdinalIgnoreCase) < 0);
        }

        /// <summary>
        /// NaN passes through unchanged, because both comparisons are false for it.
        /// </summary>
        private static double ClampPercent(double value)
        {
            if (value < 0)
                return 0;
            if (value > 100)
                return 100;
            return value;
        }
    }
}
