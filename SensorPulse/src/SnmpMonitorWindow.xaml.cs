using System;
using System.Windows;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// The SNMP devices window: add, edit, test and remove devices. Every edit is saved and handed
    /// to the running monitor by the view model.
    /// </summary>
    public partial class SnmpMonitorWindow : Window
    {
        public SnmpMonitorWindow(SnmpMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            ApplyTexts();
            LocalizationService.LanguageChanged += OnLanguageChanged;
            Closed += (_, __) => LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            ApplyTexts();
        }

        private void ApplyTexts()
        {
            Title = Loc.Get("Snmp.Window.Title");
            LocalizedTagText.Apply(this);
        }

        private void OnTemplateTextLoaded(object sender, RoutedEventArgs e)
        {
            // Rows of the extra-sensor list are built from a template after the window texts were set.
            LocalizedTagText.Apply((DependencyObject)sender);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
