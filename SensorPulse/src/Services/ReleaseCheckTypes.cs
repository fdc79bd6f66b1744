namespace SensorPulse.Services;

/// <summary>Icon of a tray balloon; the tray maps it onto the Windows Forms tool-tip icon.</summary>
public enum TrayNotificationIcon
{
    None,
    Info,
    Warning,
    Error
}

/// <summary>Outcome of a manual update check.</summary>
public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}
