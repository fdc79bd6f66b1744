/*
 * Shows a TaskManagerViewModel in a window. The embedded View is attached with disposal on unload,
 * notified when the window gains or loses activation, and detached on close. The window placement
 * is saved on close and restored at construction under the key "TaskManagerWindow".
 */
using System;
using System.Windows;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    public partial class TaskManagerWindow : Window
    {
        public TaskManagerWindow(TaskManagerViewModel viewModel)
        {
            // A null view model fails here, before any UI is created.
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));

            InitializeComponent();
            DataContext = viewModel;
            View.Attach(viewModel, this, disposeOnUnload: true);
            Activated += (_, _) => View.OnSectionActivated();
            Deactivated += (_, _) => View.OnSectionDeactivated();
            Closed += (_, _) => View.Detach();

            WindowPlacementHelper.AttachSaveOnClose(this, "TaskManagerWindow");
            // Save-on-close and restore use the same key, so a restored placement is the last one
            // saved.
            WindowPlacementHelper.TryRestore(this, "TaskManagerWindow");

            WindowInitializationHelper.AttachOnLoaded(this, viewModel);
        }
    }
}
