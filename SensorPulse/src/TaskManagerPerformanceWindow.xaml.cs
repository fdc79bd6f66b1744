using System;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// Performance detail window (CPU, memory, disk, GPU, network, startup apps). The window owns
    /// the shell and disposes it when it closes.
    /// </summary>
    public partial class TaskManagerPerformanceWindow
    {
        public TaskManagerPerformanceWindow(TaskManagerPerformanceShellViewModel shell)
        {
            if (shell == null) throw new ArgumentNullException(nameof(shell));

            InitializeComponent();
            DataContext = shell;

            Activated += delegate { shell.OnActivated(); };
            Deactivated += delegate { shell.OnDeactivated(); };
            Closed += delegate { shell.Dispose(); };

            WindowPlacementHelper.AttachSaveOnClose(this, "TaskManagerPerformanceWindow");
            WindowPlacementHelper.TryRestore(this, "TaskManagerPerformanceWindow");
            WindowInitializationHelper.AttachOnLoaded(this, shell);
        }
    }
}
