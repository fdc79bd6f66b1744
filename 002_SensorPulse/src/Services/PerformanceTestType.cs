namespace SensorPulse.Services
{
    /// <summary>
    /// Benchmark kinds; the names are stored as text in benchmark_runs.TestType.
    /// </summary>
    public enum PerformanceTestType
    {
        Cpu,
        CpuStress,
        Memory,
        Disk,
        Network,
        Gpu,
        Gpu3D
    }
}
