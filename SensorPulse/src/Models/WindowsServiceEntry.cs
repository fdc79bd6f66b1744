using System.ServiceProcess;

namespace SensorPulse.Models
{
    /// <summary>
    /// One Windows service as read by WindowsServicesCatalog. StartMode keeps the WMI spelling
    /// ("Auto", "Manual", "Disabled", "Automatic (Delayed Start)").
    /// </summary>
    public sealed class WindowsServiceEntry
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public ServiceControllerStatus Status { get; set; }

        public string StartMode { get; set; }

        public string Account { get; set; }

        public string Description { get; set; }

        public string Path { get; set; }

        public int ProcessId { get; set; }
    }
}
