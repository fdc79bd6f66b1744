namespace SensorPulse.Services
{
    /// <summary>
    /// The benchmark kinds in card order. The names are stored as text in benchmark_runs.TestType,
    /// so they must not be renamed.
    /// </summary>
    public enum PerformanceTestType
    {
        Cpu = 0,
        CpuStress,
        Memory,
        Disk,
        Network,
        Gpu,
        Gpu3D
    }

    /// <summary>FFT size of the CPU sustained-load test; the name is stored as the run's profile.</summary>
    public enum CpuStressProfile
    {
        SmallFft = 0,
        LargeFft
    }
}
