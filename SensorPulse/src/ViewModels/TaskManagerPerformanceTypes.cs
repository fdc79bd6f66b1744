using System;
using System.Threading.Tasks;
using SensorPulse.Helpers;

namespace SensorPulse
{
    /// <summary>Tabs of the task manager; SelectedMainTabIndex casts to and from this order.</summary>
    public enum TaskManagerMainTab
    {
        Processes = 0,
        Startup = 1,
        Services = 2,
        Network = 3
    }

    /// <summary>Pages of the performance window; XAML passes them by name.</summary>
    public enum TaskManagerPerformancePage
    {
        Cpu = 0,
        Memory,
        Disk,
        Gpu,
        Network,
        Startup
    }

    /// <summary>One page of the performance window, as the shell drives it.</summary>
    public interface ITaskManagerPerformancePageViewModel : IDisposable
    {
        string WindowTitle { get; }

        string NavTitle { get; }

        string NavIconGlyph { get; }

        LoadingOverlayController LoadingOverlay { get; }

        Task InitializeAsync();

        void OnActivated();

        void OnDeactivated();
    }

    /// <summary>CPU readings from the sensor poll for the CPU page; null when not measured.</summary>
    public sealed class TaskManagerCpuSensorMetrics
    {
        public static TaskManagerCpuSensorMetrics Empty { get; } = new TaskManagerCpuSensorMetrics();

        public double? CpuTemperatureC { get; set; }

        public double? MaxCoreFrequencyMhz { get; set; }
    }

    /// <summary>GPU readings from the sensor poll for the GPU page; null when not measured.</summary>
    public sealed class TaskManagerGpuSensorMetrics
    {
        public static TaskManagerGpuSensorMetrics Empty { get; } = new TaskManagerGpuSensorMetrics();

        public string GpuName { get; set; }

        public double? GpuLoadPercent { get; set; }

        public double? GpuTemperatureC { get; set; }

        public double? DedicatedMemoryUsedMb { get; set; }

        public double? DedicatedMemoryTotalMb { get; set; }
    }
}
