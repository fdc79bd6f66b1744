/*
 * Shows a system report in an embedded WebView2 browser. The report is either built from report
 * source data or passed in as ready-made HTML. On load, and again after theme or language changes,
 * EnsureReportDisplayedAsync initializes the browser once, sets up the save context menu and
 * navigates to freshly built HTML. Failures are logged and shown in a message box that uses the
 * error title. Closing unsubscribes from the change events and disposes the browser if it was
 * initialized.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse
{
    public partial class SystemReportWindow : Window
    {
        private readonly SystemReportSourceData _source;
        private readonly string _customHtml;
        private readonly string _errorTitle;
        private readonly bool _usesCustomTitle;
        /// <summary>The preview always uses the Both layout.</summary>
        private readonly SystemReportExportScope _previewScope = SystemReportExportScope.Both;
        /// <summary>
        /// Set only after browser initialization succeeds, so a failed attempt is retried the next
        /// time the report is displayed.
        /// </summary>
        private bool _webViewReady;
        private bool _saveMenuConfigured;
        private SystemReportExportContext _exportContext;

        public SystemReportWindow(SystemReportSourceData source)
        {
            _source = source ?? throw new ArgumentNullException("source");
            _customHtml = null;
            _errorTitle = Loc.Get("SystemReport.Window.Title");

            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
            ThemeChangeNotifier.Changed += OnThemeOrLanguageChanged;
            Localization.LocalizationService.LanguageChanged += OnThemeOrLanguageChanged;
        }

        public SystemReportWindow(string html)
            : this(html, null, null)
        {
        }

        public SystemReportWindow(string html, string title, string subtitle = null)
        {
            _source = null;
            _customHtml = html ?? string.Empty;
            _usesCustomTitle = !string.IsNullOrWhiteSpace(title);
            // _usesCustomTitle is true only in this constructor, and only when the title is not
            // blank. It keeps that title on the window and also turns off theme and language
            // refreshes.
            _errorTitle = string.IsNullOrWhiteSpace(title) ? Loc.Get("SystemReport.Window.Title") : title;

            InitializeComponent();
            if (_usesCustomTitle)
            {
                Title = title;
            }
            Loaded += OnLoaded;
            Closed += OnClosed;
            ThemeChangeNotifier.Changed += OnThemeOrLanguageChanged;
            Localization.LocalizationService.LanguageChanged += OnThemeOrLanguageChanged;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            WindowThemeHelper.Attach(this);
            await EnsureReportDisplayedAsync().ConfigureAwait(true);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // The handlers are attached to events reached through their types, so removing them
            // here stops those events from keeping this closed window alive.
            ThemeChangeNotifier.Changed -= OnThemeOrLanguageChanged;
            Localization.LocalizationService.LanguageChanged -= OnThemeOrLanguageChanged;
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
        }

        private void OnThemeOrLanguageChanged(object sender, EventArgs e)
        {
            // A window with a custom title keeps its first rendering. Every other window
            // re-applies the background and renders again, including one showing raw HTML without
            // a title.
            if (_usesCustomTitle)
            {
                return;
            }

            // Queued on the window's dispatcher, so the browser is used on the UI thread after the
            // change notification has returned.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                WebView2ThemeHelper.ApplyBackground(ReportBrowser);
                await EnsureReportDisplayedAsync().ConfigureAwait(true);
            }));
        }

        private string BuildDisplayHtml()
        {
            if (_source != null)
            {
                return SystemReportBuilder.BuildReportHtml(_source, _previewScope);
            }
            return _customHtml ?? string.Empty;
        }

        private async Task EnsureReportDisplayedAsync()
        {
            try
            {
                WebView2ThemeHelper.ApplyBackground(ReportBrowser);
                if (!_webViewReady)
                {
                    // A null environment makes WebView2 use its default environment.
                    // ConfigureAwait(true) resumes on the UI thread, which the browser calls that
                    // follow require.
                    await ReportBrowser.EnsureCoreWebView2Async((CoreWebView2Environment)null).ConfigureAwait(true);
                    WebView2ThemeHelper.ApplyCoreTheme(ReportBrowser);

                    _webViewReady = true;
                    EnsureSaveContextMenuConfigured();
                }

                // The HTML is rebuilt on every call rather than cached, so each refresh renders
                // anew.
                ReportBrowser.NavigateToString(BuildDisplayHtml());
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Failed to display system report.", "SystemReportWindow");
                MessageBox.Show(this, Loc.Format("Export.Error", ex.Message),
                    _errorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EnsureSaveContextMenuConfigured()
        {
            if (_saveMenuConfigured || ReportBrowser?.CoreWebView2 == null)
            {
                return;
            }

            // The export context reads state through delegates, so a later save uses the HTML and
            // title current at save time rather than at setup.
            _exportContext = new SystemReportExportContext
            {
                GetSource = () => _source,
                GetCustomHtml = BuildDisplayHtml,
                GetOwner = () => this,
                GetErrorTitle = () => _errorTitle
            };

            SystemReportExportHelper.ConfigureWebViewSaveMenu(ReportBrowser, _exportContext);
            _saveMenuConfigured = true;
        }
    }
}
