/*
 * Holds one fan's readings and control state, plus a key for matching it in a list and the
 * identifier to use when controlling it.
 */
namespace SensorPulse.Services
{
    public sealed class FanControlItem
    {
        public string? Identifier { get; set; }
        public string? ControlIdentifier { get; set; }
        public string? Name { get; set; }
        public string? HardwareName { get; set; }
        public float? CurrentPercent { get; set; }
        public float? CurrentRpm { get; set; }
        public bool CanControl { get; set; }
        public string? ControlMode { get; set; }

        public string ListKey => BuildListKey(HardwareName, Name);

        /// <summary>
        /// Falls back to Identifier when ControlIdentifier is null, empty or whitespace.
        /// </summary>
        public string? EffectiveControlIdentifier => string.IsNullOrWhiteSpace(ControlIdentifier)
            ? Identifier
            : ControlIdentifier;

        /// <summary>
        /// Joins the hardware and fan names with '|', turning null parts into empty strings. "GPU"
        /// and "Fan 1" give "GPU|Fan 1", and two nulls give "|".
        /// </summary>
        public static string BuildListKey(string? hardwareName, string? fanName)
        {
            return (hardwareName ?? string.Empty) + "|" + (fanName ?? string.Empty);
        }
    }
}
