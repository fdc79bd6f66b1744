/*
 * Opens the tools view in its own window, bound to a required view model. Window activation,
 * deactivation and closing are forwarded to the view's section activation, deactivation and detach
 * methods. Window placement is saved on close under the "ToolsWindow" key and restored from that
 * key.
 */
using System;
using SensorPulse.ViewModels;
using SensorPulse.Helpers;

namespace SensorPulse
{
    /// <summary>Standalone window hosting the tools view.</summary>
    public partial class ToolsWindow
    {
        public ToolsWindow(ToolsViewModel viewModel)
        {
            if (viewModel == null) throw new ArgumentNullException("viewModel");

            InitializeComponent();
            ApplicationIconHelper.ApplyToWindowWhenReady(this);
            DataContext = viewModel;
            View.Attach(viewModel, this, true);

            Activated += delegate { View.OnSectionActivated(); };
            Deactivated += delegate { View.OnSectionDeactivated(); };
            Closed += delegate { View.Detach(); };

            WindowPlacementHelper.AttachSaveOnClose(this, "ToolsWindow");
            WindowPlacementHelper.TryRestore(this, "ToolsWindow");
            WindowThemeHelper.Attach(this);
            WindowInitializationHelper.AttachOnLoaded(this, viewModel);
        }
    }
}
