using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// SQL Admin window: editor with results, Automation (maintenance scheduler) and Structure tabs.
    /// Closing it disposes the view model.
    /// </summary>
    public partial class SqlAdminWindow : Window
    {
        private readonly SqlAdminViewModel _viewModel;

        public SqlAdminWindow(SqlAdminViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            viewModel.ConfirmSchemaChange = (title, message) => ThemedDialogHelper.ShowYesNo(this, title, message);
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            ResultsGrid.BindResultsTable(viewModel.Results);

            // F5 and Ctrl+Enter run the query, as the Run button's tooltip says.
            InputBindings.Add(new KeyBinding(viewModel.ExecuteCommand, Key.F5, ModifierKeys.None));
            InputBindings.Add(new KeyBinding(viewModel.ExecuteCommand, Key.Enter, ModifierKeys.Control));

            Closed += (s, e) =>
            {
                viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                viewModel.Dispose();
            };

            WindowThemeHelper.Apply(this);
            WindowPlacementHelper.AttachSaveOnClose(this, nameof(SqlAdminWindow));
            WindowPlacementHelper.TryRestore(this, nameof(SqlAdminWindow));
            LocalizationService.ApplyToWindow(this);
            WindowInitializationHelper.AttachOnLoaded(this, viewModel);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The results grid builds its columns per table, so it is bound by call rather than
            // by a binding.
            if (e.PropertyName == nameof(SqlAdminViewModel.Results))
                ResultsGrid.BindResultsTable(_viewModel.Results);
        }

        private void OnTasksSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel.Scheduler?.UpdateSelectedTasks(TasksGrid.SelectedItems.OfType<ScheduledTaskItemViewModel>());
        }
    }
}
