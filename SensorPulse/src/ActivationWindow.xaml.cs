/*
 * Hosts the license activation dialog. The constructor binds a new ActivationViewModel, applies
 * the theme and localization, and subscribes to language, load and close events, which OnClosed
 * removes again. On load, the view model refreshes its dialog state and awaits the store license
 * check before the window is first sized. After that, a change to any of a fixed set of visibility
 * or text properties queues a single height recalculation on the dispatcher. The window grows with
 * its content up to a cap, then switches to scrolling.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Upper bound for the window height. Content taller than this, minus the chrome height,
        /// gets a vertical scroll bar instead.
        /// </summary>
        private const double WindowMaxHeight = 900;
        /// <summary>
        /// Height added to the measured ContentPanel height to get the window height.
        /// </summary>
        private const double WindowChromeHeight = 88;

        private readonly ActivationViewModel _viewModel;
        /// <summary>
        /// True while a height adjustment is queued on the dispatcher, so a burst of property
        /// changes collapses into one pass.
        /// </summary>
        private bool _heightAdjustScheduled;

        public ActivationWindow(Window owner, Action onLicenseChanged)
        {
            InitializeComponent();
            Owner = owner;
            _viewModel = new ActivationViewModel(onLicenseChanged);
            DataContext = _viewModel;

            // This handler and the static LanguageChanged subscription are both removed in
            // OnClosed, so the closed window stops reacting to later changes.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            WindowThemeHelper.Apply(this);
            LocalizationService.ApplyToWindow(this);
            LocalizationService.LanguageChanged += OnLanguageChanged;
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// Anleitungs-Screenshots: Lizenz-Hinweise neu laden und Texte neu berechnen.
        /// </summary>
        internal void PrepareForWebsiteScreenshot()
        {
            // Does nothing outside screenshot mode.
            if (!ScreenshotMode.IsActive)
                return;

            _viewModel.ReloadSuggestedLicenseKeys();
            _viewModel.RefreshLocalizedText();
            WindowThemeHelper.Apply(this);
        }

        internal void AdjustHeightToContent()
        {
            // Calls made before the window has loaded are ignored; OnLoaded performs the first
            // adjustment.
            if (!IsLoaded)
                return;

            // Measures at the current width, or the set Width before the first layout, at least
            // MinWidth, less 32. Example: ActualWidth 520 and MinWidth 480 measure the panel at
            // 488 wide with unlimited height.
            var contentWidth = Math.Max(MinWidth, ActualWidth > 0 ? ActualWidth : Width) - 32;
            ContentPanel.Measure(new Size(contentWidth, double.PositiveInfinity));
            var desiredHeight = ContentPanel.DesiredSize.Height + WindowChromeHeight;

            // Example: a desired content height of 700 gives Height 788 with no scroll bar. A
            // content height of 850 would need 938, so the scroll viewer is capped at 812 and the
            // window at 900.
            if (desiredHeight <= WindowMaxHeight)
            {
                ContentScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                ContentScrollViewer.MaxHeight = double.PositiveInfinity;
                Height = desiredHeight;
            }
            else
            {
                ContentScrollViewer.MaxHeight = WindowMaxHeight - WindowChromeHeight;
                ContentScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                Height = WindowMaxHeight;
            }

            // Forces layout now so the new height takes effect before the method returns.
            UpdateLayout();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _viewModel.RefreshDialogState();
            // The store license state is awaited before sizing so the first height already
            // reflects the sections it shows or hides.
            await _viewModel.RefreshStoreLicenseAsync();
            AdjustHeightToContent();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Detach();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only properties that can change which sections or texts are visible trigger a
            // resize; all other property changes are ignored.
            if (e.PropertyName is nameof(_viewModel.ShowWebsitePurchase)
                or nameof(_viewModel.ShowStorePurchase)
                or nameof(_viewModel.ShowManualKeyActivation)
                or nameof(_viewModel.ShowStoreManualKeyHint)
                or nameof(_viewModel.ShowLicenseKeyComboBox)
                or nameof(_viewModel.ShowLicenseKeyTextBox)
                or nameof(_viewModel.ShowSwitchToManualKeyLink)
                or nameof(_viewModel.ShowSwitchToHistoryLink)
                or nameof(_viewModel.HasSuggestedLicenseKeys)
                or nameof(_viewModel.IsLicensed)
                or nameof(_viewModel.CanPurchase)
                or nameof(_viewModel.ShowActiveLicenseKey)
                or nameof(_viewModel.ShowStoreLicenseManageHint)
                or nameof(_viewModel.LicenseKey)
                or nameof(_viewModel.LicenseStatusText)
                or nameof(_viewModel.StatusMessage))
            {
                ScheduleHeightAdjust();
            }
        }

        private void ScheduleHeightAdjust()
        {
            if (_heightAdjustScheduled)
                return;

            _heightAdjustScheduled = true;
            // Queued at Loaded priority, which runs after pending data binding and render work, so
            // the measure sees content that the changed bindings have already updated.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before adjusting, so a change raised during the adjustment
                // can queue another pass.
                _heightAdjustScheduled = false;
                AdjustHeightToContent();
            }), DispatcherPriority.Loaded);
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // The title is set here alongside the view model texts. The height is then recomputed
            // at once, because translated texts can change the content height.
            Title = Loc.Get("Activation.Title");
            _viewModel.RefreshLocalizedText();
            AdjustHeightToContent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
