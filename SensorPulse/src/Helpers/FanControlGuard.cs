namespace SensorPulse.Helpers
{
    /// <summary>
    /// Fans are only driven in admin mode; without administrator rights every fan stays read-only
    /// ("Fan.AdminHint").
    /// </summary>
    internal static class FanControlGuard
    {
        public static bool IsUserControlAllowed => ProcessElevationHelper.IsElevated();
    }
}
