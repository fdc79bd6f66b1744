/*
 * Tests the start-up helpers. SingleInstanceGuard lets one start hold a named guard, lets a plain
 * later start give up and wake the holder, and lets a start that carries a replace-pid argument
 * wait until the holder releases. The tests also cover how that argument is parsed and the Run-key
 * autostart entry, whose command must be recognised by AutostartMode on the next start.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SensorPulse.Helpers;
using Xunit;

namespace SensorPulse.Tests.MainWindow
{
    public class StartupTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void SecondStart_SignalsTheRunningInstance_AndAReplacingStartTakesOverAfterHandoff()
        {
            // A GUID-suffixed name keeps this guard apart from a running copy of the program and
            // from other test runs.
            var name = "SensorPulse.Test." + Guid.NewGuid().ToString("N");
            using (var first = new SingleInstanceGuard(name))
            using (var activated = new ManualResetEventSlim())
            {
                Assert.True(first.TryAcquire(new string[0]));
                // activated is set when another start calls SignalOwner, and the five-second wait
                // below checks this.
                first.ListenForActivation(activated.Set);

                // A plain second start gives up after its short wait and wakes the first instance.
                var second = OnOwnThread(() =>
                {
                    using (var guard = new SingleInstanceGuard(name))
                    {
                        var acquired = guard.TryAcquire(new string[0]);
                        if (!acquired)
                            guard.SignalOwner();
                        return acquired;
                    }
                });
                Assert.False(second.Result);
                Assert.True(activated.Wait(TimeSpan.FromSeconds(5)));

                // A restart is started before the old instance hands over, and waits for it.
                var replacing = OnOwnThread(() =>
                {
                    using (var guard = new SingleInstanceGuard(name))
                        return guard.TryAcquire(new[] { "--replace-pid", "4242" });
                });
                // The sleep outlasts StartWait by half a second, so a true result shows that the
                // replacing start waited past a plain start's limit until first released.
                Thread.Sleep(SingleInstanceGuard.StartWait + TimeSpan.FromMilliseconds(500));
                first.Release();
                Assert.True(replacing.Result);
            }
        }

        /// <summary>A mutex is owned per thread, so each start runs on a thread of its own.</summary>
        private static Task<bool> OnOwnThread(Func<bool> start)
        {
            var result = new TaskCompletionSource<bool>();
            // start runs entirely on the new thread, so each guard is acquired and disposed on the
            // same thread.
            new Thread(() => result.SetResult(start())).Start();
            return result.Task;
        }

        [Theory]
        [InlineData(new[] { "--autostart", "--REPLACE-PID", "4242" }, 4242)]
        [InlineData(new[] { "--replace-pid", "abc" }, null)]
        [InlineData(new[] { "--replace-pid" }, null)]
        public void ReplacePid_IsReadOnlyFromAWellFormedArgument(string[] args, int? expected)
        {
            // The flag matches without regard to case, and its value must follow it and parse as
            // an integer; otherwise the result is null.
            Assert.Equal(expected, SingleInstanceGuard.ParseReplacePid(args));
        }

        [Fact]
        public void WindowsAutostart_WritesTheRunCommandThatTheNextStartRecognises()
        {
            // Creating and at once disposing the Run key makes sure that it exists before
            // SetEnabled writes to it.
            using (Registry.CurrentUser.CreateSubKey(RunKey))
            {
            }

            try
            {
                WindowsStartupHelper.SetEnabled(true);
                Assert.True(WindowsStartupHelper.IsEnabled());
                using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    var command = (string)run.GetValue("SensorPulse");
                    Assert.EndsWith(" " + AutostartMode.Argument, command);
                    // What the next start is handed as its arguments (this executable path has no space).
                    Assert.True(AutostartMode.TryActivate(command.Split(' ').Skip(1).ToArray()));
                    Assert.True(AutostartMode.IsActive);
                }
            }
            finally
            {
                // Autostart is turned off in finally, so the entry is removed even when an
                // assertion fails.
                WindowsStartupHelper.SetEnabled(false);
            }

            Assert.False(WindowsStartupHelper.IsEnabled());
        }
    }
}
