/*
 * Drives ScheduledTaskService against a test database. Purge, backup and optimize tasks run on
 * demand and return a status string, and the service stores each task's last status and run time.
 * CheckDueTasks and Start then pick tasks to run according to their frequency. RemoveTasks deletes
 * only the ids it knows, and Start loads the stored tasks and runs the enabled start-up ones, with
 * completion observed through TasksChanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SensorPulse.Models;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Database
{
    public class ScheduledTaskTests
    {
        [Fact]
        public async Task Tasks_RunPurgeBackupAndOptimize_AndKeepTheirLastResult()
        {
            using (var db = TestDatabase.Create(out _))
            using (var service = new ScheduledTaskService(db))
            {
                // The alert is three hours old, beyond the purge task's one-hour retention, so the
                // first run deletes it and the second finds nothing.
                db.SaveAlert(new AlertEntry { SensorIdentifier = "/amdcpu/0/load/0", Message = "old", Timestamp = DateTime.Now.AddHours(-3) });
                var folder = Path.Combine(TestEnvironment.DataRoot, "scheduled-" + Guid.NewGuid().ToString("N"));
                var purge = new ScheduledTaskDefinition { TaskType = ScheduledTaskType.PurgeOldData, RetentionUnit = RetentionPeriodUnit.Hours, RetentionHours = 1, Frequency = ScheduleFrequency.IntervalHours, IntervalHours = 6 };
                var backup = new ScheduledTaskDefinition { TaskType = ScheduledTaskType.BackupDatabase, BackupFolder = folder, Frequency = ScheduleFrequency.Daily, TimeOfDayMinutes = 0 };
                var optimize = new ScheduledTaskDefinition { TaskType = ScheduledTaskType.OptimizeDatabase, Frequency = ScheduleFrequency.OnAppStart };
                foreach (var task in new[] { purge, backup, optimize })
                    service.UpsertTask(task);

                Assert.Equal("Deleted 1 old record(s).", await service.RunTaskNowAsync(purge.Id));
                Assert.Equal("No old records found.", await service.RunTaskNowAsync(purge.Id));
                // The status is "Backup created: " followed by the file path, so stripping that
                // prefix gives the file to check.
                var backupFile = (await service.RunTaskNowAsync(backup.Id)).Substring("Backup created: ".Length);
                Assert.True(File.Exists(backupFile), backupFile);
                Assert.Equal("Database optimized successfully.", await service.RunTaskNowAsync(optimize.Id));
                Assert.Equal("Task not found.", await service.RunTaskNowAsync("missing"));

                var stored = db.LoadScheduledTasks();
                // Tasks come back in the order they were upserted, each with its latest status and
                // a LastRunUtc within the last minute.
                Assert.Equal(new[] { purge.Id, backup.Id, optimize.Id }, stored.Select(t => t.Id));
                Assert.Equal(("No old records found.", RetentionPeriodUnit.Hours), (stored[0].LastStatus, stored[0].RetentionUnit));
                Assert.All(stored, t => Assert.True(DateTime.UtcNow - t.LastRunUtc.Value < TimeSpan.FromMinutes(1)));

                // Due check: the daily task whose last run was before today's slot runs, the
                // interval task that just ran does not, and a start-up task only runs at Start.
                backup.LastRunUtc = DateTime.UtcNow.AddDays(-2);
                // A folder path inside an existing file makes the backup fail, so the due run
                // shows up as a "Failed: " status instead of a new file.
                backup.BackupFolder = Path.Combine(backupFile, "not-a-folder");
                purge.LastStatus = optimize.LastStatus = null;
                // CheckDueTasks updates the same definition objects that were passed to
                // UpsertTask, which is why their LastStatus fields can be checked directly.
                service.CheckDueTasks();
                Assert.StartsWith("Failed: ", backup.LastStatus);
                Assert.Null(purge.LastStatus);
                Assert.Null(optimize.LastStatus);

                // Only the known id counts toward the returned number, and the unknown one is
                // ignored.
                Assert.Equal(1, service.RemoveTasks(new[] { backup.Id, "missing" }));
                Assert.Equal(2, db.LoadScheduledTasks().Count);
            }
        }

        [Fact]
        public void Start_LoadsTheStoredTasksAndRunsTheStartUpOnes()
        {
            using (var db = TestDatabase.Create(out _))
            {
                db.SaveScheduledTasks(new[]
                {
                    new ScheduledTaskDefinition { TaskType = ScheduledTaskType.OptimizeDatabase, Frequency = ScheduleFrequency.OnAppStart },
                    new ScheduledTaskDefinition { TaskType = ScheduledTaskType.OptimizeDatabase, Frequency = ScheduleFrequency.OnAppStart, IsEnabled = false }
                });

                using (var service = new ScheduledTaskService(db))
                using (var ran = new ManualResetEventSlim())
                {
                    // The handler fires on any change but only signals once some task has a
                    // status, meaning a start-up run has finished.
                    service.TasksChanged += (s, e) => { if (service.Tasks.Any(t => t.LastStatus != null)) ran.Set(); };
                    service.Start();

                    Assert.True(ran.Wait(TimeSpan.FromSeconds(20)));
                    Assert.Equal(new[] { true, false }, service.Tasks.Select(t => t.LastStatus == "Database optimized successfully."));
                }
            }
        }
    }
}
