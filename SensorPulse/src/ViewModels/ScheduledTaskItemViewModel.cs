/*
 * Wraps one ScheduledTaskDefinition for a list row and turns its fields into display text, writing
 * enable changes straight into that same definition object. Each text property is computed on
 * every read from the definition and from localized strings, so the view only refreshes that text
 * when NotifyLocalizedTextChanged raises notices for it.
 */
using System;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    public sealed class ScheduledTaskItemViewModel : ObservableObject
    {
        private readonly ScheduledTaskDefinition _task;

        public ScheduledTaskItemViewModel(ScheduledTaskDefinition task)
        {
            _task = task ?? throw new ArgumentNullException(nameof(task));
        }

        public ScheduledTaskDefinition Task => _task;

        public string Id => _task.Id;
        /// <summary>
        /// A blank stored name falls back to the action description, so an unnamed task still shows
        /// a label.
        /// </summary>
        public string Name => string.IsNullOrWhiteSpace(_task.Name) ? _task.DescribeAction() : _task.Name;
        public string ActionText => _task.DescribeAction();
        public string ScheduleText => _task.DescribeSchedule();

        public bool IsEnabled
        {
            get => _task.IsEnabled;
            set
            {
                if (_task.IsEnabled == value)
                    return;
                // Writes into the shared definition. TaskSchedulerViewModel.ToggleEnabled later
                // saves that definition without flipping the flag itself.
                _task.IsEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public string LastRunText => _task.LastRunUtc == null
            ? Loc.Get("Scheduler.LastRun.Never")
            : _task.LastRunUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        public string LastStatus => string.IsNullOrWhiteSpace(_task.LastStatus)
            ? Loc.Get("Common.Dash")
            : _task.LastStatus;

        /// <summary>
        /// A blank status counts as not succeeded. Otherwise the run succeeded unless the status
        /// starts with the failure prefix.
        /// </summary>
        public bool LastRunSucceeded => !string.IsNullOrWhiteSpace(_task.LastStatus)
            && !IsFailureStatus(_task.LastStatus);

        private static bool IsFailureStatus(string status)
        {
            // Formats the failure text with an empty argument and trims trailing spaces to get its
            // leading text. The prefix follows the current language and is rebuilt on every call.
            var prefix = Loc.Format("Scheduler.Run.Failed", string.Empty).TrimEnd();
            return status.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        internal void NotifyLocalizedTextChanged()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(ActionText));
            OnPropertyChanged(nameof(ScheduleText));
            OnPropertyChanged(nameof(LastRunText));
            OnPropertyChanged(nameof(LastStatus));
            OnPropertyChanged(nameof(LastRunSucceeded));
        }
    }
}
