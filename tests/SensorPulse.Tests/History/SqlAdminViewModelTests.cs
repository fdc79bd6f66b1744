/*
 * Runs SqlAdminViewModel on a test database. The editor executes SQL through the database's admin
 * policy and reports results and refusals, the structure pane shows a table's columns, and the
 * scheduler adds, stores and runs a task. ExecuteAsync is awaited directly, but the command route
 * runs in the background, so that path waits on IsBusy.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.Tests.Database;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.History
{
    public class SqlAdminViewModelTests
    {
        [Fact]
        public async Task Editor_RunsReadsThroughThePolicy_AndReportsRefusals()
        {
            using (var db = TestDatabase.Create(out _))
            {
                // Both readings have HardwareType Cpu and so land in readings_cpu.
                db.SaveReadings(new[]
                {
                    new SensorReading { SensorIdentifier = "/amdcpu/0/load/0", HardwareType = "Cpu", Value = 7, Timestamp = DateTime.Now.AddMinutes(-1) },
                    new SensorReading { SensorIdentifier = "/amdcpu/0/load/0", HardwareType = "Cpu", Value = 8, Timestamp = DateTime.Now }
                });

                // No ScheduledTaskService is passed here.
                using (var vm = new SqlAdminViewModel(db, null))
                {
                    await vm.InitializeAsync();
                    Assert.Contains("readings_cpu", vm.TableNames);

                    // The editor starts on the "all sensor readings" marker.
                    await vm.ExecuteAsync();
                    // The initial editor text lists all sensor readings tagged with their
                    // component, cpu for both rows.
                    Assert.Equal(new object[] { "cpu", "cpu" }, vm.Results.Rows.Cast<DataRow>().Select(r => r["Component"]));

                    vm.SelectedTable = "v_readings_cpu";
                    vm.ExecuteCommand.Execute(null);
                    while (vm.IsBusy)
                        await Task.Delay(20);
                    // The view lists the newer reading, 8, before the older 7.
                    Assert.Equal(new object[] { 8.0, 7.0 }, vm.Results.Rows.Cast<DataRow>().Select(r => r["Value"]));
                    Assert.StartsWith("2 row(s) returned in ", vm.StatusText);
                    Assert.Equal(SqlAdminViewModel.ResultsTabIndex, vm.SelectedResultTabIndex);

                    vm.SqlText = "DROP TABLE readings_cpu";
                    await vm.ExecuteAsync();
                    Assert.StartsWith("Error (SQL): This SQL command is not allowed in SQL Admin (DROP).", vm.StatusText);
                    // A refusal switches to the messages tab, where a success showed the results
                    // tab.
                    Assert.Equal(SqlAdminViewModel.MessagesTabIndex, vm.SelectedResultTabIndex);
                    // The refused DROP left the table with both rows.
                    Assert.Equal(2L, Convert.ToInt64(db.ExecuteAdminSql("SELECT COUNT(*) FROM readings_cpu").ResultTable.Rows[0][0]));

                    vm.SqlText = " ";
                    await vm.ExecuteAsync();
                    // Blank SQL is refused before running, with its message in MessagesText.
                    Assert.Equal("Enter a SQL command first.", vm.MessagesText);
                }
            }
        }

        [Fact]
        public async Task Structure_ShowsThePickedTable_AndKeepsItWhenTheOtherListClearsItsSelection()
        {
            using (var db = TestDatabase.Create(out _))
            using (var vm = new SqlAdminViewModel(db, null))
            {
                await vm.InitializeAsync();
                vm.SelectedStructureObject = "readings_cpu";
                Assert.True(vm.IsStructureTable);
                Assert.Contains(vm.StructureColumns, c => c.Name == "Value");

                // The views list, which does not hold the table, pushes null back.
                vm.SelectedStructureObject = null;
                // A null from the other list is ignored, so the picked table and its columns stay.
                Assert.Equal("readings_cpu", vm.SelectedStructureObject);
                Assert.Contains(vm.StructureColumns, c => c.Name == "Value");
            }
        }

        [Fact]
        public async Task Automation_AddsATaskInTheEditor_PersistsItAndRunsIt()
        {
            using (var db = TestDatabase.Create(out _))
            using (var service = new ScheduledTaskService(db))
            using (var vm = new SqlAdminViewModel(db, service))
            {
                var scheduler = vm.Scheduler;
                scheduler.AddTaskCommand.Execute(null);
                // The tasks grid and Add/Edit/Delete are unusable while the editor is open.
                Assert.False(scheduler.IsNotEditing);
                // After Add, choosing the type and frequency and saving stores a single task,
                // named for the optimize type.
                scheduler.SelectedTaskType = scheduler.TaskTypes.Single(t => t.Value == ScheduledTaskType.OptimizeDatabase);
                scheduler.SelectedFrequency = scheduler.Frequencies.Single(f => f.Value == ScheduleFrequency.IntervalHours);
                scheduler.SaveTaskCommand.Execute(null);

                var stored = Assert.Single(db.LoadScheduledTasks());
                Assert.Equal(("Weekly database optimization", ScheduledTaskType.OptimizeDatabase, ScheduleFrequency.IntervalHours),
                    (stored.Name, stored.TaskType, stored.Frequency));
                // The saved task becomes the selection and the editor closes.
                Assert.Equal(stored.Id, scheduler.SelectedTask.Id);
                Assert.True(scheduler.IsNotEditing);

                scheduler.RunNowCommand.Execute(null);
                // Waits up to 10 s in 50 ms steps for the service's task to get a status; the
                // status is then read back from the database.
                for (int waited = 0; waited < 10000 && service.Tasks[0].LastStatus == null; waited += 50)
                    await Task.Delay(50);
                Assert.Equal("Database optimized successfully.", db.LoadScheduledTasks()[0].LastStatus);
            }
        }
    }
}
