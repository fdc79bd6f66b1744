/*
 * A bindable row for one process in a task-manager list. It holds the process metrics, the tree
 * layout state (depth, whether it has children, whether it is expanded) and formatted display
 * strings derived from them. The public setters raise PropertyChanged at once, both for the
 * property itself and for the display properties that depend on it. ApplyMetrics instead writes
 * the backing fields directly while notifications are suppressed, and only records dirty flags. A
 * caller then runs FlushDisplayNotifications to raise one batch of notifications. The row-to-row
 * ApplyMetrics overload copies another row into this instance, so the UI element bound to it stays
 * the same.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using SensorPulse.Helpers;

namespace SensorPulse.Models
{
    public sealed class TaskManagerProcessRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property: it raises no change notification, including when ApplyMetrics
        /// overwrites it.
        /// </summary>
        public int ProcessId { get; set; }

        private int _parentProcessId;
        public int ParentProcessId {
            get => _parentProcessId;
            set => SetField(ref _parentProcessId, value);
        }

        private int _childProcessCount;
        public int ChildProcessCount {
            get => _childProcessCount;
            set => SetField(ref _childProcessCount, value);
        }

        private string _name;
        public string Name {
            get => _name;
            set {
                // A rename changes the indented display text, so that text is announced too, but
                // only when the name really changed.
                if (SetField(ref _name, value))
                    OnPropertyChanged(nameof(DisplayNameIndented));
            }
        }

        private int _treeDepth;
        public int TreeDepth {
            get => _treeDepth;
            set {
                if (SetField(ref _treeDepth, value)) {
                    OnPropertyChanged(nameof(DisplayNameIndented));
                    // Depth feeds both the text indent and the margin computed by
                    // ProcessTreeDisplayHelper, so both are refreshed.
                    UpdateNameCellMargin();
                }
            }
        }

        private bool _hasTreeChildren;
        public bool HasTreeChildren {
            get => _hasTreeChildren;
            private set {
                if (SetField(ref _hasTreeChildren, value)) {
                    UpdateNameCellMargin();
                    OnPropertyChanged(nameof(TreeToggleGlyph));
                    OnPropertyChanged(nameof(TreeToggleToolTip));
                }
            }
        }

        /// <summary>
        /// Starts true, so a new row shows the collapse glyph and tooltip until SetTreePresentation
        /// says otherwise.
        /// </summary>
        private bool _isTreeExpanded = true;
        public bool IsTreeExpanded {
            get => _isTreeExpanded;
            private set {
                if (SetField(ref _isTreeExpanded, value)) {
                    OnPropertyChanged(nameof(TreeToggleGlyph));
                    OnPropertyChanged(nameof(TreeToggleToolTip));
                }
            }
        }

        private Thickness _nameCellMargin;
        public Thickness NameCellMargin {
            get => _nameCellMargin;
            private set => SetField(ref _nameCellMargin, value);
        }

        public string TreeToggleGlyph => _isTreeExpanded ? "−" : "+";

        /// <summary>
        /// The text is looked up through Loc on every read, so a new PropertyChanged makes bindings
        /// fetch the current localized string.
        /// </summary>
        public string TreeToggleToolTip => _isTreeExpanded
            ? Loc.Get("TaskManager.Tree.Collapse")
            : Loc.Get("TaskManager.Tree.Expand");

        /// <summary>
        /// Sets all three tree values together, computes the margin once and raises one set of
        /// notifications, instead of going through the individual setters in turn.
        /// </summary>
        public void SetTreePresentation(bool hasChildren, int depth, bool isExpanded)
        {
            // Returns early when nothing differs, so a tree rebuild that leaves a row unchanged
            // raises no events for it.
            if (_treeDepth == depth && _hasTreeChildren == hasChildren && _isTreeExpanded == isExpanded)
                return;

            // The fields are written directly rather than through SetField, which keeps SetField
            // from raising one notification per field before the margin is recomputed.
            _treeDepth = depth;
            _hasTreeChildren = hasChildren;
            _isTreeExpanded = isExpanded;
            UpdateNameCellMargin();
            // All six names are raised once any of the three inputs changed, even those whose own
            // value stayed the same.
            OnPropertyChanged(nameof(TreeDepth));
            OnPropertyChanged(nameof(HasTreeChildren));
            OnPropertyChanged(nameof(IsTreeExpanded));
            OnPropertyChanged(nameof(DisplayNameIndented));
            OnPropertyChanged(nameof(TreeToggleGlyph));
            OnPropertyChanged(nameof(TreeToggleToolTip));
        }

        private void UpdateNameCellMargin()
        {
            // Goes through the NameCellMargin setter, so an event is raised only when the
            // resulting Thickness differs from the current one.
            NameCellMargin = ProcessTreeDisplayHelper.BuildNameCellMargin(_treeDepth, _hasTreeChildren);
        }

        /// <summary>
        /// Jméno s textovým odsazením podle hloubky ve stromu.
        /// </summary>
        public string DisplayNameIndented {
            get {
                string n = Name ?? string.Empty;
                // Depth zero or below gives the bare name. Depth 2 gives six spaces, then "↳ ",
                // then the name.
                if (_treeDepth <= 0)
                    return n;
                return new string(' ', _treeDepth * 3) + "↳ " + n;
            }
        }

        private double _cpuPercent;
        /// <summary>
        /// A direct assignment takes the new value with no tolerance and announces DisplayCpu at
        /// once. ApplyMetrics instead skips changes under 0.05.
        /// </summary>
        public double CpuPercent { get => _cpuPercent; set { if (SetField(ref _cpuPercent, value))OnPropertyChanged(nameof(DisplayCpu)); } }

        private double _workingSetMb;
        public double WorkingSetMb { get => _workingSetMb; set { if (SetField(ref _workingSetMb, value))OnPropertyChanged(nameof(DisplayWorkingSet)); } }

        private double _privateMb;
        public double PrivateMb { get => _privateMb; set { if (SetField(ref _privateMb, value))OnPropertyChanged(nameof(DisplayPrivate)); } }

        private double _virtualMb;
        public double VirtualMb { get => _virtualMb; set { if (SetField(ref _virtualMb, value))OnPropertyChanged(nameof(DisplayVirtual)); } }

        private int _threadCount;
        public int ThreadCount { get => _threadCount; set => SetField(ref _threadCount, value); }

        private int _handleCount;
        public int HandleCount { get => _handleCount; set => SetField(ref _handleCount, value); }

        private ProcessPriorityClass _priorityClass;
        public ProcessPriorityClass PriorityClass { get => _priorityClass; set { if (SetField(ref _priorityClass, value))OnPropertyChanged(nameof(DisplayPriority)); } }

        private bool _isResponding;
        public bool IsResponding { get => _isResponding; set { if (SetField(ref _isResponding, value)) { OnPropertyChanged(nameof(DisplayResponding)); OnPropertyChanged(nameof(StatusSeverity)); } } }

        private bool _isSuspended;
        public bool IsSuspended { get => _isSuspended; set { if (SetField(ref _isSuspended, value)) { OnPropertyChanged(nameof(DisplayStatus)); OnPropertyChanged(nameof(StatusSeverity)); } } }

        private bool _isWow64;
        public bool IsWow64 { get => _isWow64; set { if (SetField(ref _isWow64, value))OnPropertyChanged(nameof(DisplayArchitecture)); } }

        private bool _hasMainWindow;
        public bool HasMainWindow { get => _hasMainWindow; set => SetField(ref _hasMainWindow, value); }

        private int _sessionId;
        public int SessionId { get => _sessionId; set => SetField(ref _sessionId, value); }

        private DateTime? _startTime;
        public DateTime? StartTime { get => _startTime; set { if (SetField(ref _startTime, value))OnPropertyChanged(nameof(DisplayStartTime)); } }

        private string _executablePath;
        public string ExecutablePath { get => _executablePath; set => SetField(ref _executablePath, value); }

        private string _commandLine;
        public string CommandLine { get => _commandLine; set => SetField(ref _commandLine, value); }

        private string _userName;
        public string UserName { get => _userName; set => SetField(ref _userName, value); }

        private string _company;
        public string Company { get => _company; set => SetField(ref _company, value); }

        private string _description;
        public string Description { get => _description; set => SetField(ref _description, value); }

        private string _productVersion;
        public string ProductVersion { get => _productVersion; set => SetField(ref _productVersion, value); }

        private TimeSpan _totalProcessorTime;
        public TimeSpan TotalProcessorTime { get => _totalProcessorTime; set { if (SetField(ref _totalProcessorTime, value))OnPropertyChanged(nameof(DisplayTotalCpuTime)); } }

        /// <summary>
        /// The "0.#" format keeps at most one decimal: 12.34 shows as "12.3 %" and 12.0 as "12 %".
        /// </summary>
        public string DisplayCpu => CpuPercent.ToString("0.#") + " %";
        public string DisplayWorkingSet => WorkingSetMb.ToString("0.#") + " MB";
        /// <summary>Podíl WorkingSet na celkové RAM (0–100 %), pokud je k dispozici.</summary>
        public double? MemoryBarPercent { get; private set; }

        /// <summary>
        /// Recomputes the bar share from the current WorkingSetMb and the given total RAM, and
        /// always raises the notification, whether or not the value moved.
        /// </summary>
        internal void UpdateMemoryBarPercent(double totalPhysicalMemoryMb)
        {
            MemoryBarPercent = SensorUsageBarHelper.MemoryBarPercent(WorkingSetMb, totalPhysicalMemoryMb);
            OnPropertyChanged(nameof(MemoryBarPercent));
        }
        public string DisplayPrivate => PrivateMb.ToString("0.#") + " MB";
        public string DisplayVirtual => VirtualMb.ToString("0.#") + " MB";
        /// <summary>
        /// The "g" format is the current culture's short date plus short time. A process without a
        /// start time shows a dash.
        /// </summary>
        public string DisplayStartTime => StartTime?.ToString("g") ?? "—";
        public string DisplayResponding => IsResponding ? Loc.Get("TaskManager.Value.Yes") : Loc.Get("TaskManager.Value.No");
        public string DisplayArchitecture => IsWow64 ? Loc.Get("TaskManager.Value.Arch32") : Loc.Get("TaskManager.Value.Arch64");
        /// <summary>
        /// The resource key is built from the enum name, for example "TaskManager.Priority.Normal",
        /// so each ProcessPriorityClass member needs a matching key.
        /// </summary>
        public string DisplayPriority => Loc.Get("TaskManager.Priority." + PriorityClass.ToString());
        public string DisplayStatus
        {
            get {
                // Suspended is checked first, so a suspended process that also does not respond
                // shows as suspended.
                if (IsSuspended)
                    return Loc.Get("TaskManager.Status.Suspended");
                if (!IsResponding)
                    return Loc.Get("TaskManager.Status.NotResponding");
                return Loc.Get("TaskManager.Status.Running");
            }
        }

        public SensorSeverity StatusSeverity
        {
            get {
                // Both non-running states map to Warning, which matches the two non-running texts
                // of DisplayStatus.
                if (IsSuspended || !IsResponding)
                    return SensorSeverity.Warning;
                return SensorSeverity.Normal;
            }
        }

        /// <summary>
        /// For example, 1 hour, 5 minutes and 3 seconds of CPU time renders as "01:05:03".
        /// </summary>
        public string DisplayTotalCpuTime => TotalProcessorTime.ToString(@"hh\:mm\:ss");

        /// <summary>
        /// While true, SetField still stores the value but neither it nor OnPropertyChanged raises
        /// any event. ApplyMetrics turns it on only for its own duration.
        /// </summary>
        private bool _suppressPropertyChanged;
        /// <summary>
        /// Each flag marks a display property whose inputs changed during ApplyMetrics and that is
        /// still waiting to be announced. The flags stay set across repeated ApplyMetrics calls
        /// until the next flush, so several snapshots collapse into one notification.
        /// </summary>
        private bool _dirtyDisplayCpu;
        private bool _dirtyDisplayWorkingSet;
        private bool _dirtyDisplayPrivate;
        private bool _dirtyDisplayVirtual;
        private bool _dirtyDisplayStartTime;
        private bool _dirtyDisplayResponding;
        private bool _dirtyDisplayArchitecture;
        private bool _dirtyDisplayPriority;
        private bool _dirtyDisplayStatus;
        private bool _dirtyDisplayTotalCpuTime;
        private bool _dirtyDisplayName;
        private bool _dirtyThreadCount;
        private bool _dirtyHandleCount;

        /// <summary>
        /// Aktualizace ze snapshotu bez události na každou property; UI notifikuje <see cref="FlushDisplayNotifications"/>.
        /// </summary>
        public void ApplyMetrics(TaskManagerProcessMetrics source)
        {
            // A null snapshot leaves every field and dirty flag as it was.
            if (source == null)
                return;

            _suppressPropertyChanged = true;
            // The finally block lifts the suppression even if reading the snapshot throws, so that
            // later setters still notify.
            try {
                // Parent, child count, main-window and session values are assigned without a dirty
                // flag, so the flush raises nothing for them.
                Assign(ref _parentProcessId, source.ParentProcessId);
                Assign(ref _childProcessCount, source.ChildProcessCount);
                // The string overload is chosen here because it fits better than the generic one.
                // Its non-empty third argument marks the name as dirty.
                Assign(ref _name, source.Name, nameof(DisplayNameIndented));
                AssignPercent(ref _cpuPercent, source.CpuPercent, ref _dirtyDisplayCpu);
                AssignMegabytes(ref _workingSetMb, source.WorkingSetMb, ref _dirtyDisplayWorkingSet);
                AssignMegabytes(ref _privateMb, source.PrivateMb, ref _dirtyDisplayPrivate);
                AssignMegabytes(ref _virtualMb, source.VirtualMb, ref _dirtyDisplayVirtual);
                Assign(ref _threadCount, source.ThreadCount, ref _dirtyThreadCount);
                Assign(ref _handleCount, source.HandleCount, ref _dirtyHandleCount);
                AssignEnum(ref _priorityClass, source.PriorityClass, ref _dirtyDisplayPriority);
                Assign(ref _isResponding, source.IsResponding, ref _dirtyDisplayResponding);
                Assign(ref _isSuspended, source.IsSuspended, ref _dirtyDisplayStatus);
                Assign(ref _isWow64, source.IsWow64, ref _dirtyDisplayArchitecture);
                Assign(ref _hasMainWindow, source.HasMainWindow);
                Assign(ref _sessionId, source.SessionId);
                Assign(ref _startTime, source.StartTime, ref _dirtyDisplayStartTime);
                AssignTimeSpan(ref _totalProcessorTime, source.TotalProcessorTime, ref _dirtyDisplayTotalCpuTime);
                // ProcessId is copied last, and as an auto-property it raises nothing either way.
                ProcessId = source.ProcessId;

                // A blank or whitespace path or command line in the snapshot leaves the value
                // already held, so earlier data is not erased.
                if (!string.IsNullOrWhiteSpace(source.ExecutablePath))
                    _executablePath = source.ExecutablePath;
                if (!string.IsNullOrWhiteSpace(source.CommandLine))
                    _commandLine = source.CommandLine;
            }
            finally {
                _suppressPropertyChanged = false;
            }
        }

        /// <summary>
        /// Dávkové UI notifikace po dokončení snapshotu.
        /// </summary>
        public void FlushDisplayNotifications()
        {
            // Each block raises the affected names and then clears its flag. A second flush with
            // no ApplyMetrics in between therefore raises only the tooltip.
            if (_dirtyDisplayCpu) {
                OnPropertyChanged(nameof(DisplayCpu));
                _dirtyDisplayCpu = false;
            }
            if (_dirtyDisplayWorkingSet) {
                OnPropertyChanged(nameof(DisplayWorkingSet));
                // MemoryBarPercent is announced with the working set, but its value changes only
                // when UpdateMemoryBarPercent runs.
                OnPropertyChanged(nameof(MemoryBarPercent));
                _dirtyDisplayWorkingSet = false;
            }
            if (_dirtyDisplayPrivate) {
                OnPropertyChanged(nameof(DisplayPrivate));
                _dirtyDisplayPrivate = false;
            }
            if (_dirtyDisplayVirtual) {
                OnPropertyChanged(nameof(DisplayVirtual));
                _dirtyDisplayVirtual = false;
            }
            if (_dirtyDisplayStartTime) {
                OnPropertyChanged(nameof(DisplayStartTime));
                _dirtyDisplayStartTime = false;
            }
            // Responsiveness feeds the responding text, the status text and the severity, so all
            // three are raised. DisplayStatus may also be raised again by the suspended block
            // below.
            if (_dirtyDisplayResponding) {
                OnPropertyChanged(nameof(DisplayResponding));
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(StatusSeverity));
                _dirtyDisplayResponding = false;
            }
            if (_dirtyDisplayArchitecture) {
                OnPropertyChanged(nameof(DisplayArchitecture));
                _dirtyDisplayArchitecture = false;
            }
            if (_dirtyDisplayPriority) {
                OnPropertyChanged(nameof(DisplayPriority));
                _dirtyDisplayPriority = false;
            }
            if (_dirtyDisplayStatus) {
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(StatusSeverity));
                _dirtyDisplayStatus = false;
            }
            if (_dirtyDisplayTotalCpuTime) {
                OnPropertyChanged(nameof(DisplayTotalCpuTime));
                _dirtyDisplayTotalCpuTime = false;
            }
            if (_dirtyDisplayName) {
                OnPropertyChanged(nameof(DisplayNameIndented));
                _dirtyDisplayName = false;
            }
            if (_dirtyThreadCount) {
                OnPropertyChanged(nameof(ThreadCount));
                _dirtyThreadCount = false;
            }
            if (_dirtyHandleCount) {
                OnPropertyChanged(nameof(HandleCount));
                _dirtyHandleCount = false;
            }
            // Raised on every flush whatever changed, so the tooltip text is looked up again
            // through Loc each time.
            OnPropertyChanged(nameof(TreeToggleToolTip));
        }

        private void Assign<T>(ref T field, T value, string displayProperty = null)
        {
            // Equals on object boxes value types. Two nulls count as equal.
            if (Equals(field, value))
                return;

            field = value;
            // Any non-empty name sets the single name flag, whichever property name is passed in.
            if (!string.IsNullOrEmpty(displayProperty))
                _dirtyDisplayName = true;
        }

        private void Assign(ref string field, string value, string displayProperty)
        {
            // An ordinal comparison, so a change in letter case alone counts as a change.
            if (string.Equals(field, value, StringComparison.Ordinal))
                return;

            field = value;
            if (!string.IsNullOrEmpty(displayProperty))
                _dirtyDisplayName = true;
        }

        private static void AssignPercent(ref double field, double value, ref bool dirty)
        {
            // Changes smaller than 0.05 are dropped, and the comparison is made against the stored
            // value. So with 10.0 stored, 10.04 is ignored, while 10.08 differs by 0.08 and is
            // stored.
            if (Math.Abs(field - value) < 0.05)
                return;

            field = value;
            dirty = true;
        }

        private static void AssignMegabytes(ref double field, double value, ref bool dirty)
        {
            // Same idea with a 0.1 tolerance. With 512.0 stored, 512.05 is ignored and 512.15 is
            // taken.
            if (Math.Abs(field - value) < 0.1)
                return;

            field = value;
            dirty = true;
        }

        private void AssignEnum(ref ProcessPriorityClass field, ProcessPriorityClass value, ref bool dirty)
        {
            if (field == value)
                return;

            field = value;
            dirty = true;
        }

        private static void AssignTimeSpan(ref TimeSpan field, TimeSpan value, ref bool dirty)
        {
            if (field == value)
                return;

            field = value;
            dirty = true;
        }

        /// <summary>
        /// Used for the int, bool and nullable DateTime fields. Equals on object boxes both values.
        /// </summary>
        private static void Assign<T>(ref T field, T value, ref bool dirty)
        {
            // For the nullable start time, two missing times compare equal and set no flag.
            if (Equals(field, value))
                return;

            field = value;
            dirty = true;
        }

        /// <summary>
        /// Zkopíruje metriky snapshotu do existujícího řádku (zachová odkaz na element ListView).
        /// </summary>
        public void ApplyMetrics(TaskManagerProcessRow source)
        {
            if (source == null)
                return;

            // Wrapping the other row in a metrics object sends its values through the same
            // tolerances and dirty flags. The caller still needs FlushDisplayNotifications to
            // announce them.
            ApplyMetrics(new TaskManagerProcessMetrics {
                ProcessId = source.ProcessId,
                ParentProcessId = source.ParentProcessId,
                ChildProcessCount = source.ChildProcessCount,
                Name = source.Name,
                CpuPercent = source.CpuPercent,
                WorkingSetMb = source.WorkingSetMb,
                PrivateMb = source.PrivateMb,
                VirtualMb = source.VirtualMb,
                ThreadCount = source.ThreadCount,
                HandleCount = source.HandleCount,
                PriorityClass = source.PriorityClass,
                IsResponding = source.IsResponding,
                IsSuspended = source.IsSuspended,
                IsWow64 = source.IsWow64,
                HasMainWindow = source.HasMainWindow,
                SessionId = source.SessionId,
                StartTime = source.StartTime,
                ExecutablePath = source.ExecutablePath,
                CommandLine = source.CommandLine,
                TotalProcessorTime = source.TotalProcessorTime
            });

            // Set after ApplyMetrics has lifted the suppression, so a changed depth notifies at
            // once and updates the margin. Of the tree state, only the depth is copied from the
            // source.
            TreeDepth = source.TreeDepth;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns true for a real change even while suppressed, which lets setters chain their
            // dependent notifications. Those notifications are then also silenced by
            // OnPropertyChanged.
            if (Equals(field, value))
                return false;
            field = value;
            if (!_suppressPropertyChanged)
                OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // This check makes every notification path quiet while ApplyMetrics runs, including
            // the dependent names raised straight from setters.
            if (_suppressPropertyChanged)
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
