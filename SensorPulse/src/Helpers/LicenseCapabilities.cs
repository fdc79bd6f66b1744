namespace SensorPulse.Helpers
{
    /// <summary>
    /// What the running edition may use. This is the free edition: remote databases (SQL Server,
    /// Oracle) need an Enterprise licence, which only a validated activation grants, so they stay
    /// locked.
    /// </summary>
    public static class LicenseCapabilities
    {
        public static bool CanUseRemoteDatabase => false;

        public static bool CanUseOverlay => true;

        public static bool CanControlProcesses => true;

        public static bool CanUseSnmpMonitoring => true;
    }
}
