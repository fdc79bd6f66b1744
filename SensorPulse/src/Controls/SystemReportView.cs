/*
 * Shows a system report as HTML in a WebView2 browser, rebuilding it from the view model's
 * SystemReportSource. Attach subscribes to view-model, theme and language events, and each of
 * these, like Loaded, funnels into EnsureReportDisplayedAsync. That method sets up the browser
 * core and the save context menu on first use, then navigates to freshly built HTML. Detach undoes
 * the subscriptions and disposes the browser. In embedded mode, source changes and Attach do not
 * render and unloading does not detach, so the host decides when these happen.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Controls
{
    public partial class SystemReportView : UserControl
    {
        /// <summary>
        /// Defaults to false; when true, the view leaves detaching to its host and renders only on
        /// Loaded or theme and language changes.
        /// </summary>
        public static readonly DependencyProperty IsEmbeddedProperty =
            DependencyProperty.Register(
                nameof(IsEmbedded),
                typeof(bool),
                typeof(SystemReportView),
                new PropertyMetadata(false));

        private MainViewModel? _viewModel;
        /// <summary>
        /// Set once the browser core exists; it gates one-time setup here and whether
        /// DisposeWebView disposes the browser.
        /// </summary>
        private bool _webViewReady;
        private bool _saveMenuConfigured;
        /// <summary>
        /// Kept in a field so the delegates passed to the save menu stay reachable for the life of
        /// the view.
        /// </summary>
        private SystemReportExportContext? _exportContext;

        public SystemReportView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public bool IsEmbedded
        {
            get => (bool)GetValue(IsEmbeddedProperty);
            set => SetValue(IsEmbeddedProperty, value);
        }

        public void Attach(MainViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = viewModel;
            // These three subscriptions are the ones Detach removes, so every Attach should be
            // paired with a Detach.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            ThemeChangeNotifier.Changed += OnThemeOrLanguageChanged;
            LocalizationService.LanguageChanged += OnThemeOrLanguageChanged;

            // A report that already exists raises no change notification, so it is rendered here
            // right away.
            if (_viewModel.SystemReportSource != null && !IsEmbedded)
            {
                _ = EnsureReportDisplayedAsync();
            }
        }

        public void Detach()
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            ThemeChangeNotifier.Changed -= OnThemeOrLanguageChanged;
            LocalizationService.LanguageChanged -= OnThemeOrLanguageChanged;
            DisposeWebView();
            _viewModel = null;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.SystemReportSource) && !IsEmbedded)
            {
                _ = EnsureReportDisplayedAsync();
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Renders on load even in embedded mode, because this check does not look at
            // IsEmbedded.
            if (_viewModel?.SystemReportSource != null)
            {
                await EnsureReportDisplayedAsync().ConfigureAwait(true);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!IsEmbedded)
            {
                Detach();
            }
        }

        private void OnThemeOrLanguageChanged(object? sender, EventArgs e)
        {
            // Queues the work on the control's dispatcher so the browser is touched on its UI
            // thread, whichever thread raised the event.
            _ = Dispatcher.BeginInvoke(new Action(async () =>
            {
                WebView2ThemeHelper.ApplyBackground(ReportBrowser);
                await EnsureReportDisplayedAsync().ConfigureAwait(true);
            }));
        }

        public async Task EnsureReportDisplayedAsync()
        {
            var source = _viewModel?.SystemReportSource;
            // With no report source yet, the call does nothing and shows no error.
            if (source == null)
            {
                return;
            }

            try
            {
                WebView2ThemeHelper.ApplyBackground(ReportBrowser);
                if (!_webViewReady)
                {
                    // CoreWebView2 only exists after this await, so the core theme and save menu
                    // can only be set up after it.
                    await ReportBrowser.EnsureCoreWebView2Async().ConfigureAwait(true);
                    WebView2ThemeHelper.ApplyCoreTheme(ReportBrowser);
                    _webViewReady = true;
                    EnsureSaveContextMenuConfigured();
                }

                // Builds the full HTML each time with the Both scope, so theme and language
                // changes show up in the new page.
                var html = SystemReportBuilder.BuildReportHtml(source, SystemReportExportScope.Both);
                ReportBrowser.NavigateToString(html);
            }
            catch (Exception ex)
            {
                // Any failure in setup or rendering is logged and shown to the user instead of
                // escaping the async call.
                ApplicationLogger.LogError(ex, "Failed to display system report.", nameof(SystemReportView));
                MessageBox.Show(
                    GetOwnerWindow(),
                    Loc.Format("Export.Error", ex.Message),
                    Loc.Get("SystemReport.Window.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void EnsureSaveContextMenuConfigured()
        {
            if (_saveMenuConfigured || ReportBrowser?.CoreWebView2 == null)
            {
                return;
            }

            // The lambdas read the source and owner window when an export runs, not when the menu
            // is set up, so later reports are exported.
            _exportContext = new SystemReportExportContext
            {
                GetSource = () => _viewModel?.SystemReportSource,
                GetOwner = GetOwnerWindow,
                GetErrorTitle = () => Loc.Get("SystemReport.Window.Title")
            };

            SystemReportExportHelper.ConfigureWebViewSaveMenu(ReportBrowser, _exportContext);
            _saveMenuConfigured = true;
        }

        private Window? GetOwnerWindow() => Window.GetWindow(this);

        private void DisposeWebView()
        {
            try
            {
                if (_webViewReady)
                {
                    ReportBrowser.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                // Clears the flag even if disposal throws, because the exception is ignored.
                _webViewReady = false;
            }
        }
    }
}
