/*
 * Checks the process snapshot service and the module lister on the test's own process. The first
 * snapshot has no earlier sample, so CPU reads zero, and a 400 ms busy loop then gives the second
 * snapshot a measurable delta. Suspended state set through MarkSuspended and MarkResumed shows up
 * in later snapshots. Slow metrics such as the path and the start time are requested for the ids
 * in slowTargetIds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.TaskManager
{
    public class TaskManagerServiceTests
    {
        [Fact]
        public void CollectSnapshot_MeasuresCpuBetweenSnapshotsAndKeepsSuspendedFlag()
        {
            var pid = Process.GetCurrentProcess().Id;
            using (var service = new TaskManagerService())
            {
                var first = service.CollectSnapshot(includeSlowMetrics: false).Processes.Single(p => p.ProcessId == pid);
                Assert.Equal(0, first.CpuPercent);

                var watch = Stopwatch.StartNew();
                var spin = 0d;
                // Busy-waits instead of sleeping so the process really uses CPU; spin goes into
                // the assertion message so the loop's result is used.
                while (watch.ElapsedMilliseconds < 400)
                    spin += System.Math.Sqrt(watch.ElapsedTicks);

                service.MarkSuspended(pid);
                var snapshot = service.CollectSnapshot(includeSlowMetrics: true, slowTargetIds: new HashSet<int> { pid });
                var own = snapshot.Processes.Single(p => p.ProcessId == pid);

                Assert.True(own.CpuPercent > 0, "cpu " + own.CpuPercent + " " + spin);
                Assert.True(own.WorkingSetMb > 0 && own.ThreadCount > 0);
                Assert.True(own.IsSuspended);
                Assert.False(string.IsNullOrEmpty(own.ExecutablePath));
                Assert.True(own.StartTime.HasValue);
                // The machine total must be at least this process's share and no more than 100.
                Assert.InRange(snapshot.TotalCpuPercent, own.CpuPercent, 100);
                Assert.True(snapshot.TotalWorkingSetMb >= own.WorkingSetMb);
                Assert.Equal(System.Environment.ProcessorCount, snapshot.LogicalProcessors);

                service.MarkResumed(pid);
                Assert.False(service.CollectSnapshot(forceFreshHardware: true).Processes.Single(p => p.ProcessId == pid).IsSuspended);
            }
        }

        [Fact]
        public void ListModulePaths_ReadsTheModulesOfARunningProcess()
        {
            var pid = Process.GetCurrentProcess().Id;

            var modules = ProcessModuleService.ListModulePaths(pid, maxModules: 250);
            var two = ProcessModuleService.ListModulePaths(pid, maxModules: 2);

            Assert.NotEmpty(modules);
            // Modules are expected in case-insensitive sorted order with no duplicates, and
            // maxModules takes the first n of that order.
            Assert.Equal(modules.OrderBy(m => m, System.StringComparer.OrdinalIgnoreCase), modules);
            Assert.Equal(modules.Count, modules.Distinct(System.StringComparer.OrdinalIgnoreCase).Count());
            Assert.Equal(modules.Take(2), two);
        }
    }
}
