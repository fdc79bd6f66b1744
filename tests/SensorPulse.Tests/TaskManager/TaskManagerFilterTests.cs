/*
 * Drives the task manager view model's search text and filter toggles against its built-in demo
 * process list, and checks which rows remain in Processes after each change. The test expects
 * search to match case-insensitively on the process name, the process id and the path text.
 * Filters combine with the search. ProcessCount keeps the unfiltered total, while FilteredCount
 * follows the visible rows.
 */
using System.Linq;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.TaskManager
{
    public class TaskManagerFilterTests
    {
        [Fact]
        public void SearchAndFilters_NarrowTheVisibleProcesses()
        {
            var vm = new TaskManagerViewModel();
            try
            {
                // Demo data replaces the live process list, so the counts below are fixed at eight
                // rows.
                vm.UseScreenshotDemoData();
                Assert.Equal(8, vm.Processes.Count);

                vm.SearchText = "CHROME";
                Assert.Equal(new[] { "chrome.exe" }, vm.Processes.Select(p => p.Name));
                vm.SearchText = "4412";
                Assert.Equal(new[] { "Code.exe" }, vm.Processes.Select(p => p.Name));
                vm.SearchText = @"Program Files (x86)";
                Assert.Equal(new[] { "steam.exe" }, vm.Processes.Select(p => p.Name));
                vm.SearchText = "demouser";
                // A term that every demo row shares leaves all eight rows, read here through
                // FilteredCount.
                Assert.Equal(8, vm.FilteredCount);

                vm.SearchText = string.Empty;
                // Hiding zero-CPU rows still leaves all eight, so every demo row must report some
                // CPU use.
                vm.HideZeroCpu = true;
                Assert.Equal(8, vm.Processes.Count);
                vm.ShowOnlySuspended = true;
                Assert.Empty(vm.Processes);
                vm.ShowOnlySuspended = false;
                // The demo rows belong to DEMO-PC\DemoUser, not to the user running the tests.
                vm.ShowOnlyMyProcesses = true;
                Assert.Empty(vm.Processes);
                Assert.Equal(0, vm.FilteredCount);
                Assert.Equal(8, vm.ProcessCount);
            }
            finally
            {
                // Disposing in finally tears the view model down even when an assertion fails.
                vm.Dispose();
            }
        }
    }
}
