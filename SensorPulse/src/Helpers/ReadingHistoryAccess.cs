namespace SensorPulse.Helpers
{
    /// <summary>
    /// Whether per-reading History is available in the current session.
    /// </summary>
    internal static class ReadingHistoryAccess
    {
        /// <summary>
        /// Defaults to false, so until it is set the tooltip uses the no-history text.
        /// </summary>
        public static bool IsAvailable { get; set; }
    }
}
