/*
 * Keeps the maintenance task list loaded from the database and runs those tasks. Start loads the
 * list, starts a one-minute timer that calls CheckDueTasks, and queues the enabled OnAppStart
 * tasks on a worker thread; RunTaskNowAsync runs a single task on request. Every run goes through
 * RunTask, which holds _runSync so only one task executes at a time, then stamps LastRunUtc and
 * LastStatus, saves the whole list and raises TasksChanged. _sync guards the list, and edits
 * through UpsertTask or RemoveTasks are saved at once. Nothing runs on a schedule until Start has
 * been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Runs the Automation tab's maintenance tasks (purge, backup, optimize) while SensorPulse is
    /// open: OnAppStart tasks once at Start, Daily and IntervalHours tasks from a one-minute check.
    /// Tasks run one at a time; the list is kept in the database settings.
    /// </summary>
    public sealed class ScheduledTaskService : IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(60);

        private readonly DatabaseService _database;
        private readonly object _sync = new object();
        /// <summary>
        /// _runSync serializes executions from the timer, the start-up batch and manual runs, while
        /// _sync is held only briefly, so reading Tasks is not blocked by a long backup.
        /// </summary>
        private readonly object _runSync = new object();
        private List<ScheduledTaskDefinition> _tasks = new List<ScheduledTaskDefinition>();
        private Timer _timer;
        /// <summary>
        /// Set to 1 while a check runs, so a tick that fires while the previous check is still
        /// executing tasks returns at once instead of running the same due tasks again.
        /// </summary>
        private int _checkRunning;

        public ScheduledTaskService(DatabaseService database)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
        }

        /// <summary>May be raised on a worker thread.</summary>
        public event EventHandler TasksChanged;

        /// <summary>A snapshot of the task list; the items are the live definitions.</summary>
        public IReadOnlyList<ScheduledTaskDefinition> Tasks
        {
            get
            {
                lock (_sync)
                    return _tasks.ToList();
            }
        }

        public void Start()
        {
            var loaded = _database.LoadScheduledTasks();
            lock (_sync)
                _tasks = loaded;
            TasksChanged?.Invoke(this, EventArgs.Empty);

            // Ids rather than objects are queued, so RunTask looks up the current definition when
            // its turn comes and skips tasks removed in the meantime.
            var startTasks = Tasks
                .Where(t => t.IsEnabled && t.Frequency == ScheduleFrequency.OnAppStart)
                .Select(t => t.Id)
                .ToList();

            lock (_sync)
            {
                _timer?.Dispose();
                // Disposing any earlier timer lets Start be called again without leaving two
                // timers running; the first check comes one minute after Start.
                _timer = new Timer(_ => CheckDueTasks(), null, CheckInterval, CheckInterval);
            }

            if (startTasks.Count > 0)
                Task.Run(() => startTasks.ForEach(id => RunTask(id)));
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose() => Stop();

        /// <summary>Replaces the task with the same Id, or appends it, then persists the list.</summary>
        public void UpsertTask(ScheduledTaskDefinition task)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            lock (_sync)
            {
                // A blank Id is replaced by a new 32-character hex GUID, written onto the caller's
                // object before the lookup.
                if (string.IsNullOrWhiteSpace(task.Id))
                    task.Id = Guid.NewGuid().ToString("N");

                var index = _tasks.FindIndex(t => t.Id == task.Id);
                if (index >= 0)
                    _tasks[index] = task;
                else
                    _tasks.Add(task);

                // Saving inside the lock writes the list exactly as this change left it, with no
                // edit from another thread in between.
                _database.SaveScheduledTasks(_tasks);
            }

            TasksChanged?.Invoke(this, EventArgs.Empty);
        }

        public int RemoveTasks(IEnumerable<string> ids)
        {
            // Ordinal comparison matches the == test used for ids elsewhere; a null argument
            // removes nothing and returns 0.
            var idSet = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            int removed;
            lock (_sync)
            {
                removed = _tasks.RemoveAll(t => idSet.Contains(t.Id));
                if (removed > 0)
                    _database.SaveScheduledTasks(_tasks);
            }

            if (removed > 0)
                TasksChanged?.Invoke(this, EventArgs.Empty);
            return removed;
        }

        /// <summary>Runs one task on a worker thread and returns the status text it stored.</summary>
        public Task<string> RunTaskNowAsync(string id) => Task.Run(() => RunTask(id));

        /// <summary>One check of the schedule: runs every enabled task that is due now.</summary>
        internal void CheckDueTasks()
        {
            // Exchange returns the previous flag, so only the caller that flips it from 0 to 1
            // goes on.
            if (Interlocked.Exchange(ref _checkRunning, 1) == 1)
                return;

            try
            {
                var nowLocal = DateTime.Now;
                // Enumerating a copy lets UpsertTask or RemoveTasks change the list while due
                // tasks run.
                foreach (var task in Tasks.Where(t => t.IsEnabled && IsDue(t, nowLocal)))
                    RunTask(task.Id);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Scheduled task check failed.", nameof(ScheduledTaskService));
            }
            finally
            {
                Interlocked.Exchange(ref _checkRunning, 0);
            }
        }

        private static bool IsDue(ScheduledTaskDefinition task, DateTime nowLocal)
        {
            switch (task.Frequency)
            {
                case ScheduleFrequency.Daily:
                    // With TimeOfDayMinutes 150 the slot is 02:30 today. A check at 02:31 runs a
                    // task last run yesterday; the next check sees a LastRunUtc after 02:30 and
                    // skips it until tomorrow.
                    var slot = nowLocal.Date.AddMinutes(task.TimeOfDayMinutes);
                    return nowLocal >= slot && (task.LastRunUtc == null || task.LastRunUtc.Value.ToLocalTime() < slot);
                case ScheduleFrequency.IntervalHours:
                    return task.LastRunUtc == null
                        || DateTime.UtcNow - task.LastRunUtc.Value >= TimeSpan.FromHours(Math.Max(1, task.IntervalHours));
                default:
                    return false;
            }
        }

        private string RunTask(string id)
        {
            lock (_runSync)
            {
                ScheduledTaskDefinition task;
                lock (_sync)
                    task = _tasks.FirstOrDefault(t => t.Id == id);
                // A task removed after being queued ends here with a not-found status; nothing is
                // saved or raised.
                if (task == null)
                    return Loc.Get("Scheduler.Run.TaskNotFound");

                string status;
                try
                {
                    status = Execute(task);
                    ApplicationLogger.LogAutomation(task.Name + ": " + status, nameof(ScheduledTaskService));
                }
                catch (Exception ex)
                {
                    status = Loc.Format("Scheduler.Run.Failed", ex.Message);
                    ApplicationLogger.LogWarning(task.Name + ": " + status, nameof(ScheduledTaskService));
                }

                // Success and failure both stamp LastRunUtc, so a failing task waits for its next
                // due time instead of being retried on every check.
                task.LastRunUtc = DateTime.UtcNow;
                task.LastStatus = status;
                // A failed save is only logged, so the status still reaches TasksChanged
                // subscribers and the caller.
                try
                {
                    lock (_sync)
                        _database.SaveScheduledTasks(_tasks);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError(ex, "Saving scheduled tasks failed.", nameof(ScheduledTaskService));
                }

                TasksChanged?.Invoke(this, EventArgs.Empty);
                return status;
            }
        }

        private string Execute(ScheduledTaskDefinition task)
        {
            switch (task.TaskType)
            {
                case ScheduledTaskType.BackupDatabase:
                    var folder = string.IsNullOrWhiteSpace(task.BackupFolder) ? AppPaths.DefaultBackupFolder : task.BackupFolder;
                    return Loc.Format("Scheduler.Run.BackupCreated", _database.BackupDatabase(folder));
                case ScheduledTaskType.OptimizeDatabase:
                    _database.OptimizeDatabase();
                    return Loc.Get("Scheduler.Run.Optimized");
                default:
                    // Any task type other than backup and optimize is handled as a purge. It keeps
                    // data newer than RetentionHours or RetentionDays, depending on RetentionUnit.
                    var retention = task.RetentionUnit == RetentionPeriodUnit.Hours
                        ? TimeSpan.FromHours(task.RetentionHours)
                        : TimeSpan.FromDays(task.RetentionDays);
                    var removed = _database.PurgeOldData(retention);
                    return removed == 0
                        ? Loc.Get("Scheduler.Run.NoOldRecords")
                        : Loc.Format("Scheduler.Run.DeletedRecords", removed);
            }
        }
    }
}
