/*
 * Holds the settings of one maintenance task and turns them into the localized texts the
 * Automation tab shows. The data members carry the schedule, retention and backup choices plus the
 * last run result. BuildDefaultName names a new task by its type, DescribeAction says what a run
 * does and DescribeSchedule says when it runs. Each of them reads only the fields that its current
 * type or frequency uses.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using SensorPulse.Helpers;

namespace SensorPulse.Models
{
    /// <summary>Maintenance action of a scheduled task; the first member is the editor default.</summary>
    public enum ScheduledTaskType
    {
        /// <summary>
        /// Values outside the listed members also get the purge texts, because each switch sends
        /// them through its default branch.
        /// </summary>
        PurgeOldData,
        BackupDatabase,
        OptimizeDatabase
    }

    /// <summary>
    /// Decides whether DescribeAction reads RetentionHours or RetentionDays. Days is the zero
    /// value, so an unset unit means days.
    /// </summary>
    public enum RetentionPeriodUnit
    {
        Days,
        Hours
    }

    /// <summary>Daily at TimeOfDayMinutes, every IntervalHours, or once at each program start.</summary>
    public enum ScheduleFrequency
    {
        /// <summary>
        /// Daily is the zero value, and DescribeSchedule's default branch handles it together with
        /// any unlisted value.
        /// </summary>
        Daily,
        IntervalHours,
        OnAppStart
    }

    /// <summary>
    /// One maintenance task of the Automation tab, stored as JSON in the "ScheduledTasks.v1" setting.
    /// </summary>
    [DataContract]
    public sealed class ScheduledTaskDefinition
    {
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ScheduledTaskType TaskType { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Days and hours are kept in separate members, so switching RetentionUnit keeps the other
        /// count.
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; } = 30;

        [DataMember]
        public int RetentionHours { get; set; } = 24;

        [DataMember]
        public RetentionPeriodUnit RetentionUnit { get; set; }

        [DataMember]
        public string BackupFolder { get; set; }

        [DataMember]
        public ScheduleFrequency Frequency { get; set; }

        [DataMember]
        public int IntervalHours { get; set; } = 24;

        /// <summary>Minutes after local midnight for daily tasks (120 = 02:00).</summary>
        [DataMember]
        public int TimeOfDayMinutes { get; set; } = 120;

        [DataMember]
        public DateTime? LastRunUtc { get; set; }

        [DataMember]
        public string LastStatus { get; set; }

        public static string BuildDefaultName(ScheduledTaskType taskType)
        {
            switch (taskType)
            {
                case ScheduledTaskType.BackupDatabase:
                    return Loc.Get("Scheduler.DefaultName.Backup");
                case ScheduledTaskType.OptimizeDatabase:
                    return Loc.Get("Scheduler.DefaultName.Optimize");
                default:
                    return Loc.Get("Scheduler.DefaultName.Purge");
            }
        }

        public string DescribeAction()
        {
            switch (TaskType)
            {
                case ScheduledTaskType.BackupDatabase:
                    return Loc.Get("Scheduler.Action.Backup");
                case ScheduledTaskType.OptimizeDatabase:
                    return Loc.Get("Scheduler.Action.Optimize");
                default:
                    if (RetentionUnit == RetentionPeriodUnit.Hours)
                    {
                        // Exactly 1 hour picks the singular text. Any other count, 0 included,
                        // goes into the plural format, so 6 gives PurgeHours with 6.
                        return RetentionHours == 1
                            ? Loc.Get("Scheduler.Action.PurgeHour")
                            : Loc.Format("Scheduler.Action.PurgeHours", RetentionHours);
                    }

                    return Loc.Format("Scheduler.Action.Purge", RetentionDays);
            }
        }

        public string DescribeSchedule()
        {
            switch (Frequency)
            {
                case ScheduleFrequency.IntervalHours:
                    return IntervalHours == 1
                        ? Loc.Get("Scheduler.Schedule.EveryHour")
                        : Loc.Format("Scheduler.Schedule.EveryNHours", IntervalHours);
                case ScheduleFrequency.OnAppStart:
                    return Loc.Get("Scheduler.Schedule.OnAppStart");
                default:
                    // Minutes are split into two-digit hour and minute parts: the default 120
                    // gives "02" and "00", and 125 gives "02" and "05". No range is applied here,
                    // so 1500 gives "25" and "00".
                    return Loc.Format(
                        "Scheduler.Schedule.DailyAt",
                        (TimeOfDayMinutes / 60).ToString("00", CultureInfo.InvariantCulture),
                        (TimeOfDayMinutes % 60).ToString("00", CultureInfo.InvariantCulture));
            }
        }
    }
}
