namespace SensorPulse.Models
{
    /// <summary>Startup impact as Windows rates it; entries read here are not measured.</summary>
    public enum StartupAppImpactLevel
    {
        NotMeasured = 0,
        None,
        Low,
        Medium,
        High
    }

    /// <summary>Where a startup entry lives, so the catalog can toggle it again.</summary>
    internal enum StartupAppSourceKind
    {
        RegistryRun,
        StartupFolder,
        ScheduledTask
    }

    /// <summary>
    /// One program that starts with Windows: a Run registry value, a Startup folder shortcut or a
    /// logon scheduled task. The internal fields locate it for WindowsStartupAppsCatalog.
    /// </summary>
    public sealed class WindowsStartupAppEntry
    {
        public string Name { get; set; }

        public string Publisher { get; set; }

        public string Command { get; set; }

        public string LocationDisplay { get; set; }

        public bool IsEnabled { get; set; }

        public bool CanToggle { get; set; }

        public StartupAppImpactLevel Impact { get; set; }

        public string ExecutablePath { get; set; }

        internal StartupAppSourceKind SourceKind { get; set; }

        /// <summary>True for HKEY_LOCAL_MACHINE entries and the common Startup folder.</summary>
        internal bool IsMachineWide { get; set; }

        /// <summary>Run value name, or the shortcut's file name for folder entries.</summary>
        internal string ApprovedValueName { get; set; }

        /// <summary>StartupApproved sub-key: "Run", "Run32" or "StartupFolder".</summary>
        internal string ApprovedSubKey { get; set; }
    }
}
