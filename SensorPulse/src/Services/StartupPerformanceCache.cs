/*
 * Starts, once, a background task that primes the task-manager snapshot and the GPU, CPU and
 * overview services.
 */
using System.Threading;
using System.Threading.Tasks;
using SensorPulse.Helpers;
using SensorPulse.Services;

namespace SensorPulse.Services
{
    public static class StartupPerformanceCache
    {
        private static int _started;

        public static void BeginWarmup()
        {
            // Exchange returns the old flag, so only the first call proceeds; the flag is never
            // reset.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;

            Task.Run(() =>
            {
                try
                {
                    using (var svc = new TaskManagerService())
                    {
                        svc.CollectSnapshot(forceFreshHardware: false);
                    }
                }
                catch
                {
                    /* warmup is best-effort */
                }

                // These calls sit outside the try, so they run even if the snapshot step throws.
                SensorPulse.Services.GpuInfoService.WarmupSnapshot();
                CpuInfoService.Warmup();
                SystemOverviewService.Warmup();
            });
        }
    }
}
