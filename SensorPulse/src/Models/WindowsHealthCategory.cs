namespace SensorPulse.Models
{
    /// <summary>Category of a Windows health finding (labels "WindowsHealth.Category.*").</summary>
    public enum WindowsHealthCategory
    {
        Summary,
        Storage,
        Memory,
        Performance,
        Disk,
        Battery,
        Backup
    }
}
