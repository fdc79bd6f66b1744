using System;

namespace SensorPulse.Models
{
    /// <summary>
    /// Where an installed entry came from: a desktop program (Start Menu shortcut) or a Store app.
    /// </summary>
    public enum InstalledAppSourceKind
    {
        Program = 0,
        App
    }

    /// <summary>
    /// One installed program or app as found by the scanners and kept in the installed_apps table.
    /// LaunchPath is a .lnk path, or "appx:&lt;AUMID&gt;" for a Store app.
    /// </summary>
    public sealed class InstalledAppEntry
    {
        public string Name { get; set; }

        public string LaunchPath { get; set; }

        public string ExePath { get; set; }

        /// <summary>"Games", "Apps", "General" or the Start Menu folder name.</summary>
        public string CategoryKey { get; set; }

        public bool IsGame { get; set; }

        public InstalledAppSourceKind SourceKind { get; set; }

        public string Publisher { get; set; }

        public string Version { get; set; }

        public DateTime? InstallDate { get; set; }

        public long? DiskBytes { get; set; }

        public DateTime ScannedAt { get; set; }
    }
}
