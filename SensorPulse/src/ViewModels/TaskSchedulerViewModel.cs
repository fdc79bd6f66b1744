/*
 * Drives the scheduled-task screen. It keeps a list of row view models rebuilt from
 * ScheduledTaskService, a multi-row selection, and a set of editor fields that SaveTask copies
 * into a definition. Commands call the Begin, Save, Delete, Run and Toggle methods. Each method
 * that changes the service reloads the list and then reselects rows by Id, because a reload
 * creates new row objects. Service change events and language changes also trigger reloads.
 * Dispose detaches both handlers; without it, the static LanguageChanged event keeps this instance
 * referenced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    public sealed class TaskSchedulerViewModel : ObservableObject
    {
        private readonly ScheduledTaskService _service;
        /// <summary>
        /// Stored so Dispose can unsubscribe the same delegate instance; a fresh lambda there would
        /// not match.
        /// </summary>
        private readonly EventHandler _tasksChangedHandler;
        /// <summary>
        /// Holds any number of rows. Single-task features read SelectedTask, which is non-null only
        /// when exactly one row is selected.
        /// </summary>
        private readonly List<ScheduledTaskItemViewModel> _selectedTasks = new List<ScheduledTaskItemViewModel>();

        private bool _isEditing;
        private string _editorName;
        private ScheduledTaskType _editorTaskType;
        /// <summary>
        /// BeginAddTask writes these same starting values again (30 days, 24 hours, every 24 hours,
        /// 02:00), so keep both places in step.
        /// </summary>
        private int _editorRetentionDays = 30;
        private int _editorRetentionHours = 24;
        private RetentionPeriodUnit _editorRetentionUnit;
        private string _editorBackupFolder;
        private ScheduleFrequency _editorFrequency;
        private int _editorIntervalHours = 24;
        private int _editorHour = 2;
        private int _editorMinute;
        private string _statusText;

        public TaskSchedulerViewModel(ScheduledTaskService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _editorBackupFolder = DefaultBackupFolder;

            TaskTypes = BuildTaskTypes();
            Frequencies = BuildFrequencies();
            IntervalOptions = BuildIntervalOptions();
            RetentionUnits = BuildRetentionUnits();
            // Fixed numbers with no localized labels, so they are not rebuilt on a language
            // change.
            RetentionHourOptions = new[] { 1, 3, 6, 9, 12, 15, 18, 21 };
            HourOptions = Enumerable.Range(0, 24).ToArray();
            MinuteOptions = Enumerable.Range(0, 60).ToArray();
            Tasks = new ObservableCollection<ScheduledTaskItemViewModel>();

            // Edit and Run Now need exactly one selected row, while Delete accepts any non-empty
            // selection. NotifySelectionChanged refreshes their enabled state.
            AddTaskCommand = new RelayCommand(_ => BeginAddTask());
            EditTaskCommand = new RelayCommand(_ => BeginEditTask(), _ => SelectedTask != null);
            SaveTaskCommand = new RelayCommand(_ => SaveTask());
            CancelEditCommand = new RelayCommand(_ => CancelEdit());
            DeleteTaskCommand = new RelayCommand(_ => DeleteTask(), _ => HasSelectedTasks);
            RunNowCommand = new RelayCommand(_ => RunSelectedTask(), _ => SelectedTask != null);
            BrowseBackupFolderCommand = new RelayCommand(_ => BrowseBackupFolder());
            // Takes the command parameter, so a row control can pass its own item instead of
            // relying on the selection.
            ToggleEnabledCommand = new RelayCommand(ToggleEnabled);

            // Queues ReloadTasks on the WPF dispatcher so the bound Tasks collection is changed on
            // the UI thread, whichever thread raises the event. If there is no current
            // Application, the reload is skipped.
            _tasksChangedHandler = (s, e) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(ReloadTasks));
            _service.TasksChanged += _tasksChangedHandler;
            LocalizationService.LanguageChanged += OnLanguageChanged;

            ReloadTasks();
            StatusText = Loc.Get("Scheduler.Status.Initial");
        }

        private void OnLanguageChanged(object sender, EventArgs e) => RefreshLocalizedText();

        private void RefreshLocalizedText()
        {
            // Replacing the arrays and raising notices makes bound lists re-read labels. The
            // Selected* getters then find the matching option in the new arrays by value.
            TaskTypes = BuildTaskTypes();
            Frequencies = BuildFrequencies();
            IntervalOptions = BuildIntervalOptions();
            RetentionUnits = BuildRetentionUnits();
            OnPropertyChanged(nameof(TaskTypes));
            OnPropertyChanged(nameof(Frequencies));
            OnPropertyChanged(nameof(IntervalOptions));
            OnPropertyChanged(nameof(RetentionUnits));
            OnPropertyChanged(nameof(EditorTitle));
            // Rebuilds the rows, then has each new row re-raise its text properties.
            ReloadTasks();
            foreach (var item in Tasks)
                item.NotifyLocalizedTextChanged();
        }

        /// <summary>
        /// Each option keeps only a localization key; its Label is looked up again on every read.
        /// </summary>
        private static TaskTypeOption[] BuildTaskTypes() => new[]
        {
            new TaskTypeOption("Scheduler.TaskType.PurgeOldData", ScheduledTaskType.PurgeOldData),
            new TaskTypeOption("Scheduler.TaskType.BackupDatabase", ScheduledTaskType.BackupDatabase),
            new TaskTypeOption("Scheduler.TaskType.OptimizeDatabase", ScheduledTaskType.OptimizeDatabase)
        };

        private static IntervalHourOption[] BuildIntervalOptions() => new[]
        {
            new IntervalHourOption("Scheduler.Interval.EveryHour", 1),
            new IntervalHourOption("Scheduler.Interval.Every2Hours", 2),
            new IntervalHourOption("Scheduler.Interval.Every6Hours", 6),
            new IntervalHourOption("Scheduler.Interval.Every12Hours", 12),
            new IntervalHourOption("Scheduler.Interval.Every24Hours", 24)
        };

        private static RetentionUnitOption[] BuildRetentionUnits() => new[]
        {
            new RetentionUnitOption("Scheduler.RetentionUnit.Days", RetentionPeriodUnit.Days),
            new RetentionUnitOption("Scheduler.RetentionUnit.Hours", RetentionPeriodUnit.Hours)
        };

        private static FrequencyOption[] BuildFrequencies() => new[]
        {
            new FrequencyOption("Scheduler.Frequency.Daily", ScheduleFrequency.Daily),
            new FrequencyOption("Scheduler.Frequency.IntervalHours", ScheduleFrequency.IntervalHours),
            new FrequencyOption("Scheduler.Frequency.OnAppStart", ScheduleFrequency.OnAppStart)
        };

        public ObservableCollection<ScheduledTaskItemViewModel> Tasks { get; }
        public TaskTypeOption[] TaskTypes { get; private set; }
        public FrequencyOption[] Frequencies { get; private set; }
        public IntervalHourOption[] IntervalOptions { get; private set; }
        public int[] RetentionHourOptions { get; }
        public RetentionUnitOption[] RetentionUnits { get; private set; }
        public int[] HourOptions { get; }
        public int[] MinuteOptions { get; }

        /// <summary>
        /// Null for zero or several rows. For example, with two rows selected, EditTaskCommand and
        /// RunNowCommand are disabled, but DeleteTaskCommand is not.
        /// </summary>
        public ScheduledTaskItemViewModel SelectedTask => _selectedTasks.Count == 1 ? _selectedTasks[0] : null;
        public int SelectedTaskCount => _selectedTasks.Count;
        public bool HasSelectedTasks => _selectedTasks.Count > 0;
        public bool HasSelectedTask => SelectedTask != null;

        /// <summary>
        /// Replaces the whole selection with the view's current one. A null sequence clears it, and
        /// null entries are skipped.
        /// </summary>
        public void UpdateSelectedTasks(IEnumerable<ScheduledTaskItemViewModel> tasks)
        {
            _selectedTasks.Clear();
            if (tasks != null)
            {
                foreach (var task in tasks)
                    if (task != null)
                        _selectedTasks.Add(task);
            }

            NotifySelectionChanged();
        }

        public bool IsEditing
        {
            get => _isEditing;
            private set
            {
                // The dependent notices are raised only when SetProperty reports that the value
                // changed.
                if (SetProperty(ref _isEditing, value))
                {
                    OnPropertyChanged(nameof(IsNotEditing));
                    OnPropertyChanged(nameof(EditorTitle));
                }
            }
        }

        public bool IsNotEditing => !IsEditing;

        public string EditorTitle
        {
            get
            {
                // BeginAddTask clears the selection, so a new task shows the new-task title even
                // while editing.
                if (SelectedTask != null && IsEditing)
                    return Loc.Get("Scheduler.Editor.EditTask");
                return Loc.Get("Scheduler.Editor.NewTask");
            }
        }

        public string EditorName
        {
            get => _editorName;
            set => SetProperty(ref _editorName, value);
        }

        public ScheduledTaskType EditorTaskType
        {
            get => _editorTaskType;
            set
            {
                // Kept to tell whether the current name is still the generated default for the old
                // type.
                var previousType = _editorTaskType;
                if (SetProperty(ref _editorTaskType, value))
                {
                    NotifyEditorVisibility();
                    // A name the user typed survives a type change. Only a blank name, or one
                    // equal to the old type's default, is replaced. For example, the purge default
                    // name becomes the backup default when switching to BackupDatabase.
                    if (string.IsNullOrWhiteSpace(EditorName) || EditorName == ScheduledTaskDefinition.BuildDefaultName(previousType))
                        EditorName = ScheduledTaskDefinition.BuildDefaultName(value);
                }
            }
        }

        public TaskTypeOption SelectedTaskType
        {
            // If no option matches, the first option is shown. A null value is ignored, so
            // clearing the bound selection leaves the editor value unchanged.
            get => TaskTypes.FirstOrDefault(t => t.Value == EditorTaskType) ?? TaskTypes[0];
            set { if (value != null) EditorTaskType = value.Value; }
        }

        public int EditorRetentionDays
        {
            get => _editorRetentionDays;
            // Values below 1 are stored as 1, so 0 or -5 becomes 1. There is no upper limit.
            set => SetProperty(ref _editorRetentionDays, value < 1 ? 1 : value);
        }

        public int EditorRetentionHours
        {
            get => _editorRetentionHours;
            set => SetProperty(ref _editorRetentionHours, value < 1 ? 1 : value);
        }

        public RetentionPeriodUnit EditorRetentionUnit
        {
            get => _editorRetentionUnit;
            set
            {
                if (SetProperty(ref _editorRetentionUnit, value))
                    NotifyEditorVisibility();
            }
        }

        public RetentionUnitOption SelectedRetentionUnit
        {
            get => RetentionUnits.FirstOrDefault(u => u.Value == EditorRetentionUnit) ?? RetentionUnits[0];
            set { if (value != null) EditorRetentionUnit = value.Value; }
        }

        /// <summary>
        /// Shown only for purge tasks, and only for the editor of the chosen unit.
        /// </summary>
        public bool ShowRetentionDaysEditor => ShowRetentionEditor && EditorRetentionUnit == RetentionPeriodUnit.Days;

        public bool ShowRetentionHoursEditor => ShowRetentionEditor && EditorRetentionUnit == RetentionPeriodUnit.Hours;

        public string EditorBackupFolder
        {
            get => _editorBackupFolder;
            set => SetProperty(ref _editorBackupFolder, value);
        }

        public ScheduleFrequency EditorFrequency
        {
            get => _editorFrequency;
            set
            {
                if (SetProperty(ref _editorFrequency, value))
                    NotifyEditorVisibility();
            }
        }

        public FrequencyOption SelectedFrequency
        {
            get => Frequencies.FirstOrDefault(f => f.Value == EditorFrequency) ?? Frequencies[0];
            set { if (value != null) EditorFrequency = value.Value; }
        }

        public int EditorIntervalHours
        {
            get => _editorIntervalHours;
            set => SetProperty(ref _editorIntervalHours, value < 1 ? 1 : value);
        }

        public IntervalHourOption SelectedIntervalOption
        {
            // A stored value with no option, such as 3, shows the first option (every hour) while
            // EditorIntervalHours stays 3 until the user picks an option.
            get => IntervalOptions.FirstOrDefault(o => o.Hours == EditorIntervalHours) ?? IntervalOptions[0];
            set { if (value != null) EditorIntervalHours = value.Hours; }
        }

        public int EditorHour
        {
            get => _editorHour;
            // Clamped to 0–23; for example, 25 becomes 23.
            set => SetProperty(ref _editorHour, value < 0 ? 0 : (value > 23 ? 23 : value));
        }

        public int EditorMinute
        {
            get => _editorMinute;
            // Clamped to 0–59; for example, -1 becomes 0.
            set => SetProperty(ref _editorMinute, value < 0 ? 0 : (value > 59 ? 59 : value));
        }

        public bool ShowRetentionEditor => EditorTaskType == ScheduledTaskType.PurgeOldData;
        public bool ShowBackupEditor => EditorTaskType == ScheduledTaskType.BackupDatabase;
        public bool ShowDailyScheduleEditor => EditorFrequency == ScheduleFrequency.Daily;
        public bool ShowIntervalEditor => EditorFrequency == ScheduleFrequency.IntervalHours;

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public ICommand AddTaskCommand { get; }
        public ICommand EditTaskCommand { get; }
        public ICommand SaveTaskCommand { get; }
        public ICommand CancelEditCommand { get; }
        public ICommand DeleteTaskCommand { get; }
        public ICommand RunNowCommand { get; }
        public ICommand BrowseBackupFolderCommand { get; }
        public ICommand ToggleEnabledCommand { get; }

        public static string DefaultBackupFolder => AppPaths.DefaultBackupFolder;

        private void ReloadTasks()
        {
            // Ids are captured first because the rebuild replaces every row object. Ids no longer
            // returned by the service drop out of the selection.
            var selectedIds = _selectedTasks.Select(t => t.Id).ToList();
            Tasks.Clear();
            foreach (var task in _service.Tasks)
                Tasks.Add(new ScheduledTaskItemViewModel(task));

            _selectedTasks.Clear();
            foreach (var id in selectedIds)
            {
                var task = Tasks.FirstOrDefault(t => t.Id == id);
                if (task != null)
                    _selectedTasks.Add(task);
            }

            NotifySelectionChanged();
        }

        /// <summary>
        /// Used after reloads and by BeginAddTask to leave one row, or none, selected.
        /// </summary>
        private void SelectSingleTask(ScheduledTaskItemViewModel task)
        {
            _selectedTasks.Clear();
            if (task != null)
                _selectedTasks.Add(task);
            NotifySelectionChanged();
        }

        private void BeginAddTask()
        {
            // Clearing the selection makes SaveTask create a new definition instead of overwriting
            // the selected one.
            SelectSingleTask(null);
            // Set directly because the EditorTaskType setter does nothing when the type is already
            // PurgeOldData. If the type differs, the setter leaves this name alone, since it is
            // not the old type's default.
            EditorName = ScheduledTaskDefinition.BuildDefaultName(ScheduledTaskType.PurgeOldData);
            EditorTaskType = ScheduledTaskType.PurgeOldData;
            EditorRetentionDays = 30;
            EditorRetentionHours = 24;
            EditorRetentionUnit = RetentionPeriodUnit.Days;
            EditorBackupFolder = DefaultBackupFolder;
            EditorFrequency = ScheduleFrequency.Daily;
            EditorIntervalHours = 24;
            EditorHour = 2;
            EditorMinute = 0;
            IsEditing = true;
            StatusText = Loc.Get("Scheduler.Status.BeginAdd");
        }

        private void BeginEditTask()
        {
            // The editor fields are only copied here; the definition is not changed until
            // SaveTask.
            if (SelectedTask == null)
                return;

            var task = SelectedTask.Task;
            EditorName = task.Name;
            EditorTaskType = task.TaskType;
            EditorRetentionDays = task.RetentionDays;
            EditorRetentionHours = task.RetentionHours;
            EditorRetentionUnit = task.RetentionUnit;
            // A blank stored folder is shown as the default folder.
            EditorBackupFolder = string.IsNullOrWhiteSpace(task.BackupFolder) ? DefaultBackupFolder : task.BackupFolder;
            EditorFrequency = task.Frequency;
            EditorIntervalHours = task.IntervalHours;
            // Splits minutes since midnight; for example, 135 gives hour 2 and minute 15.
            // Out-of-range values are clamped by the setters.
            EditorHour = task.TimeOfDayMinutes / 60;
            EditorMinute = task.TimeOfDayMinutes % 60;
            IsEditing = true;
            StatusText = Loc.Get("Scheduler.Status.BeginEdit");
        }

        private void SaveTask()
        {
            // Leaves the editor open with a prompt when a backup task has no folder.
            if (EditorTaskType == ScheduledTaskType.BackupDatabase && string.IsNullOrWhiteSpace(EditorBackupFolder))
            {
                StatusText = Loc.Get("Scheduler.Status.ChooseBackupFolder");
                return;
            }

            // Edits the selected definition in place when exactly one row is selected. With none
            // or several rows selected, a new definition is created.
            var task = SelectedTask?.Task ?? new ScheduledTaskDefinition();
            task.Name = string.IsNullOrWhiteSpace(EditorName)
                ? ScheduledTaskDefinition.BuildDefaultName(EditorTaskType)
                : EditorName.Trim();
            task.TaskType = EditorTaskType;
            task.RetentionDays = EditorRetentionDays;
            task.RetentionHours = EditorRetentionHours;
            task.RetentionUnit = EditorRetentionUnit;
            task.BackupFolder = EditorBackupFolder?.Trim();
            task.Frequency = EditorFrequency;
            task.IntervalHours = EditorIntervalHours;
            // For example, 02:15 gives 2 * 60 + 15 = 135.
            task.TimeOfDayMinutes = EditorHour * 60 + EditorMinute;
            // Saving always enables the task, even one that was paused before editing.
            task.IsEnabled = true;

            _service.UpsertTask(task);
            IsEditing = false;
            // The reload builds new rows, so the saved task is found again by the definition's Id
            // after the upsert.
            ReloadTasks();
            SelectSingleTask(Tasks.FirstOrDefault(t => t.Id == task.Id));
            StatusText = Loc.Get("Scheduler.Status.Saved");
        }

        private void CancelEdit()
        {
            // The editor fields keep their values; the next BeginAddTask or BeginEditTask
            // overwrites them.
            IsEditing = false;
            StatusText = Loc.Get("Scheduler.Status.Cancelled");
        }

        private void DeleteTask()
        {
            if (_selectedTasks.Count == 0)
                return;

            var ids = _selectedTasks.Select(t => t.Id).ToList();
            // The message uses the count returned by the service. A count of 1 shows the
            // single-delete text; 0 or 3, for example, shows the plural text with that number.
            var deleted = _service.RemoveTasks(ids);
            SelectSingleTask(null);
            IsEditing = false;
            ReloadTasks();
            StatusText = deleted == 1
                ? Loc.Get("Scheduler.Status.Deleted")
                : Loc.Format("Scheduler.Status.DeletedMany", deleted);
        }

        private void RunSelectedTask()
        {
            if (SelectedTask == null)
                return;

            StatusText = Loc.Get("Scheduler.Status.Running");
            // The Id is captured before the asynchronous run, because the selection can change
            // before the run finishes.
            var taskId = SelectedTask.Id;
            _service.RunTaskNowAsync(taskId).ContinueWith(t =>
            {
                // The continuation hops back to the dispatcher before touching StatusText or the
                // bound list.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (t.IsFaulted)
                    {
                        // On failure, only the innermost exception message is shown, and the list
                        // is not reloaded.
                        StatusText = Loc.Format("SqlAdmin.Status.Error", "Task", t.Exception?.GetBaseException().Message ?? "—");
                        return;
                    }

                    ReloadTasks();
                    SelectSingleTask(Tasks.FirstOrDefault(x => x.Id == taskId));
                    // IsCanceled is checked before Result is read. On success, the status is the
                    // service's text, or the saved text when the service returns null.
                    StatusText = t.IsCanceled ? Loc.Get("Scheduler.Status.Cancelled") : (t.Result ?? Loc.Get("Scheduler.Status.Saved"));
                }));
            });
        }

        private void BrowseBackupFolder()
        {
            // The picker starts at the current folder, or the default one. A blank result leaves
            // the field unchanged.
            var folder = FolderBrowserHelper.PickFolder(EditorBackupFolder ?? DefaultBackupFolder);
            if (!string.IsNullOrWhiteSpace(folder))
                EditorBackupFolder = folder;
        }

        /// <summary>
        /// Does not flip IsEnabled itself. It saves the definition as the row holds it, after the
        /// row's IsEnabled setter has written the new value through.
        /// </summary>
        private void ToggleEnabled(object parameter)
        {
            // The passed row is used first; otherwise the single selected row is used, and nothing
            // happens if there is none.
            var item = parameter as ScheduledTaskItemViewModel ?? SelectedTask;
            if (item == null)
                return;

            _service.UpsertTask(item.Task);
            ReloadTasks();
            SelectSingleTask(Tasks.FirstOrDefault(t => t.Id == item.Id));
            // Reads the old row object, which shares its definition with the reloaded row.
            StatusText = item.IsEnabled ? Loc.Get("Scheduler.Status.Enabled") : Loc.Get("Scheduler.Status.Paused");
        }

        /// <summary>
        /// Besides property notices, it refreshes CanExecute on the selection-dependent commands.
        /// The casts match the RelayCommand instances created in the constructor.
        /// </summary>
        private void NotifySelectionChanged()
        {
            OnPropertyChanged(nameof(SelectedTask));
            OnPropertyChanged(nameof(SelectedTaskCount));
            OnPropertyChanged(nameof(HasSelectedTasks));
            OnPropertyChanged(nameof(HasSelectedTask));
            OnPropertyChanged(nameof(EditorTitle));
            ((RelayCommand)EditTaskCommand).RaiseCanExecuteChanged();
            ((RelayCommand)DeleteTaskCommand).RaiseCanExecuteChanged();
            ((RelayCommand)RunNowCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Detaches the service and language handlers attached in the constructor.
        /// </summary>
        public void Dispose()
        {
            _service.TasksChanged -= _tasksChangedHandler;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Raised whenever the task type, frequency or retention unit changes, because each
        /// visibility flag depends on one of them.
        /// </summary>
        private void NotifyEditorVisibility()
        {
            OnPropertyChanged(nameof(ShowRetentionEditor));
            OnPropertyChanged(nameof(ShowRetentionDaysEditor));
            OnPropertyChanged(nameof(ShowRetentionHoursEditor));
            OnPropertyChanged(nameof(ShowBackupEditor));
            OnPropertyChanged(nameof(ShowDailyScheduleEditor));
            OnPropertyChanged(nameof(ShowIntervalEditor));
        }

        /// <summary>
        /// ToString returns the localized label, so a control that shows items by ToString displays
        /// the text.
        /// </summary>
        public sealed class TaskTypeOption
        {
            public TaskTypeOption(string labelKey, ScheduledTaskType value)
            {
                LabelKey = labelKey;
                Value = value;
            }

            public string LabelKey { get; }
            public string Label => Loc.Get(LabelKey);
            public ScheduledTaskType Value { get; }
            public override string ToString() => Label;
        }

        public sealed class IntervalHourOption
        {
            public IntervalHourOption(string labelKey, int hours)
            {
                LabelKey = labelKey;
                Hours = hours;
            }

            public string LabelKey { get; }
            public string Label => Loc.Get(LabelKey);
            public int Hours { get; }
            public override string ToString() => Label;
        }

        public sealed class RetentionUnitOption
        {
            public RetentionUnitOption(string labelKey, RetentionPeriodUnit value)
            {
                LabelKey = labelKey;
                Value = value;
            }

            public string LabelKey { get; }
            public string Label => Loc.Get(LabelKey);
            public RetentionPeriodUnit Value { get; }
            public override string ToString() => Label;
        }

        public sealed class FrequencyOption
        {
            public FrequencyOption(string labelKey, ScheduleFrequency value)
            {
                LabelKey = labelKey;
                Value = value;
            }

            public string LabelKey { get; }
            public string Label => Loc.Get(LabelKey);
            public ScheduleFrequency Value { get; }
            public override string ToString() => Label;
        }
    }
}
