/*
 * Exercises the task manager against real processes, real performance counters and the per-user
 * Run registry key instead of demo data. The tests change a child process's priority through the
 * view model and check that auto-refresh stays on after overlapping refresh requests. They also
 * check that the sampler turns memory and disk readings into percentages while tolerating a GPU
 * source that throws, that the CPU page keeps a history per core, and that a startup entry can be
 * listed and disabled. Each test removes what it creates, killing the child process or deleting
 * the registry values in finally blocks.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.TaskManager
{
    /// <summary>The task manager on live processes, counters and the (Mono-emulated) Run key.</summary>
    public class TaskManagerLiveTests
    {
        [Fact]
        public async Task SetPriority_ChangesTheSelectedProcess()
        {
            // A "sleep 30" child gives the test its own process to reprioritise, and it stays
            // alive long enough for the whole test.
            using (var child = Process.Start("sleep", "30"))
            using (var vm = new TaskManagerViewModel())
            {
                try
                {
                    await vm.InitializeAsync();
                    // Single throws unless InitializeAsync has already loaded the child, so the
                    // load must finish before selection.
                    vm.SelectedProcess = vm.Processes.Single(p => p.ProcessId == child.Id);

                    vm.SetPriorityCommand.Execute(ProcessPriorityClass.BelowNormal);

                    // Refresh discards the cached process data, so PriorityClass is read again
                    // from the system.
                    child.Refresh();
                    Assert.Equal(ProcessPriorityClass.BelowNormal, child.PriorityClass);
                    Assert.Equal(ProcessPriorityClass.BelowNormal, vm.SelectedPriority);
                }
                finally
                {
                    child.Kill();
                }
            }
        }

        [Fact]
        public async Task AutoRefresh_StaysOn_AfterARefreshRequestedDuringAnother()
        {
            using (var vm = new TaskManagerViewModel())
            {
                var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                // Reflection reads the private timer and in-progress flag, because the view model
                // does not expose either one.
                var timer = (System.Windows.Threading.DispatcherTimer)typeof(TaskManagerViewModel).GetField("_refreshTimer", flags).GetValue(vm);
                var inProgress = typeof(TaskManagerViewModel).GetField("_refreshInProgress", flags);
                vm.AutoRefresh = true;

                // The second click waits for the first refresh and runs after it.
                vm.RefreshCommand.Execute(null);
                // Executing twice back to back makes the second request arrive while the first is
                // still running.
                vm.RefreshCommand.Execute(null);

                var watch = Stopwatch.StartNew();
                // Polls for up to 20 seconds until no refresh is running and the timer is enabled
                // again, so the assertion fails only if the timer stays off.
                while ((!timer.IsEnabled || (bool)inProgress.GetValue(vm)) && watch.Elapsed.TotalSeconds < 20)
                    await Task.Delay(50);
                Assert.True(timer.IsEnabled);
            }
        }

        [Fact]
        public void MiniChartSample_ChartsMemoryAndDiskAsPercentages_AndSkipsAFailingGpuSource()
        {
            using (var sampler = new TaskManagerPerformanceSampler())
            {
                var memory = new PerformanceHistoryBuffer();
                var disk = new PerformanceHistoryBuffer();
                var gpu = new PerformanceHistoryBuffer();
                sampler.WarmUp();

                // 2048 and 8192 give the 25 expected below, since 2048 / 8192 = 25 percent; the
                // GPU delegate throws on purpose.
                sampler.Sample(12, 2048, 8192, () => throw new System.InvalidOperationException("no GPU"), null, memory, disk, gpu, null);

                Assert.Equal(25, memory.Current);
                Assert.InRange(disk.Current.Value, 0, 100);
                // The throwing GPU source leaves its buffer without a value instead of failing the
                // whole sample.
                Assert.Null(gpu.Current);
            }
        }

        [Fact]
        public async Task CpuPage_ChartsTheTotalAndEveryCoreWithinZeroToHundred()
        {
            using (var page = new TaskManagerCpuPerformanceViewModel(null, 0, 0, 0))
            {
                await page.InitializeAsync();

                // One core chart is expected per logical processor.
                Assert.Equal(System.Environment.ProcessorCount, page.Cores.Count);
                // Two padding points, then the first sample read from the counters.
                Assert.Equal(3, page.TotalHistory.ValueCount);
                Assert.InRange(page.TotalHistory.Current.Value, 0, 100);
                Assert.All(page.Cores, core => Assert.InRange(core.History.Current.Value, 0, 100));
            }
        }

        [Fact]
        public void StartupApps_ListARunValueThatCanBeDisabled()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            const string name = "SensorPulseTestTray";
            using (var key = Registry.CurrentUser.CreateSubKey(run))
                key.SetValue(name, "\"/opt/pulse tray/tray\" --minimized");
            try
            {
                var entry = WindowsStartupAppsCatalog.ListAll().Single(e => e.Name == name);
                // The stored command line quotes a path that contains a space, so the expected
                // path has no quotes and no --minimized argument; a freshly added value counts as
                // enabled.
                Assert.Equal(("/opt/pulse tray/tray", true), (entry.ExecutablePath, entry.IsEnabled));

                // failureKey is the assertion message, so a failed toggle shows its reason.
                Assert.True(WindowsStartupAppsCatalog.TrySetEnabled(entry, false, out var failureKey), failureKey);
                // A fresh listing checks that the change was stored, not only set on the entry
                // object.
                Assert.False(WindowsStartupAppsCatalog.ListAll().Single(e => e.Name == name).IsEnabled);
            }
            finally
            {
                using (var key = Registry.CurrentUser.OpenSubKey(run, true))
                    key.DeleteValue(name, false);
                // Disabling may leave a value under StartupApproved\Run; the null-conditional call
                // covers the case where that key does not exist.
                using (var approved = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true))
                    approved?.DeleteValue(name, false);
            }
        }
    }
}
