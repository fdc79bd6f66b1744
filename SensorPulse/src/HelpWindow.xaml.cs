/*
 * Shows the help manual in a WebView2 browser. Each topic change or theme change renders the
 * manual file to HTML and passes it to the browser as a string; if the file is missing, a fallback
 * page naming the expected path is shown instead. The browser core is created on first display,
 * and two flags ensure that callers arriving during that work wait for it rather than starting a
 * second one. Once the core exists, scripts, dialogs, dev tools and web messages are switched off.
 * Closing the window unsubscribes from theme notifications and disposes the browser.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using SensorPulse.Helpers;
using SensorPulse.Localization;

namespace SensorPulse
{
    public partial class HelpWindow : Window
    {
        private bool _webViewReady;
        private bool _webViewInitializing;
        /// <summary>
        /// Passed to the renderer and used to build the "Help.Topic.{id}" title key; blank input
        /// resets it to "overview".
        /// </summary>
        private string _currentTopicId = "overview";

        public HelpWindow()
        {
            InitializeComponent();
            WindowPlacementHelper.AttachSaveOnClose(this, "HelpWindow");
            Loaded += OnLoaded;
            Closed += OnClosed;
            ThemeChangeNotifier.Changed += OnThemeChanged;
        }

        public void RefreshBrowserTheme()
        {
            // Clearing the cache forces the reload to render the manual again rather than reuse
            // earlier output.
            HelpManualRenderer.ClearRenderCache();
            LoadManualContent();
        }

        public void RefreshLocalizedChrome()
        {
            ApplyLocalizedChrome();
        }

        public void NavigateToTopic(string topicId)
        {
            _currentTopicId = string.IsNullOrWhiteSpace(topicId) ? "overview" : topicId;
            ApplyLocalizedChrome();
            // For example, a topic id "sensors" looks up the key "Help.Topic.sensors".
            TopicTitleText.Text = HelpStrings.Get($"Help.Topic.{_currentTopicId}");
            LoadManualContent();
        }

        public async Task WaitForScreenshotReadyAsync()
        {
            // Polls every 100 ms until the browser is ready or 20,000 ms have passed (at most 200
            // rounds), then always waits another 1,200 ms; it returns normally even if the browser
            // never became ready.
            for (var waited = 0; !_webViewReady && waited < 20000; waited += 100)
                await Task.Delay(100).ConfigureAwait(true);

            await Task.Delay(1200).ConfigureAwait(true);
        }

        /// <summary>
        /// Fire-and-forget: callers such as NavigateToTopic return before the HTML is actually
        /// displayed.
        /// </summary>
        private async void LoadManualContent()
        {
            UpdateBrowserHostChrome();
            var path = HelpService.GetManualFilePath();
            if (!File.Exists(path))
            {
                await ShowHtmlAsync(BuildMissingManualHtml(path)).ConfigureAwait(true);
                return;
            }

            var html = HelpManualRenderer.Render(path, _currentTopicId);
            await ShowHtmlAsync(html).ConfigureAwait(true);
        }

        private async Task ShowHtmlAsync(string html)
        {
            // When initialization fails, nothing is shown; the error has already been logged by
            // EnsureWebViewAsync.
            if (!await EnsureWebViewAsync().ConfigureAwait(true))
                return;

            HelpBrowser.NavigateToString(html);
        }

        private async Task<bool> EnsureWebViewAsync()
        {
            if (_webViewReady)
                return true;

            // A caller arriving mid-initialization polls every 50 ms instead of calling
            // EnsureCoreWebView2Async again; it returns false if that attempt ended without
            // setting the ready flag.
            if (_webViewInitializing)
            {
                while (_webViewInitializing && !_webViewReady)
                    await Task.Delay(50).ConfigureAwait(true);

                return _webViewReady;
            }

            _webViewInitializing = true;
            try
            {
                // The background is set on the control before the core exists, and the core theme
                // only after EnsureCoreWebView2Async completes.
                WebView2ThemeHelper.ApplyBackground(HelpBrowser);
                await HelpBrowser.EnsureCoreWebView2Async().ConfigureAwait(true);
                WebView2ThemeHelper.ApplyCoreTheme(HelpBrowser);
                if (HelpBrowser.CoreWebView2 != null)
                {
                    // Content arrives only through NavigateToString, so the page runs without
                    // scripts or a message channel.
                    HelpBrowser.CoreWebView2.Settings.IsScriptEnabled = false;
                    HelpBrowser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                    HelpBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    HelpBrowser.CoreWebView2.Settings.IsWebMessageEnabled = false;
                }

                _webViewReady = true;
                return true;
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Failed to initialize help browser (WebView2).", "HelpWindow");
                return false;
            }
            finally
            {
                // Cleared on both success and failure so waiting callers leave their loop; after a
                // failure _webViewReady stays false, so the next call tries again.
                _webViewInitializing = false;
            }
        }

        private void UpdateBrowserHostChrome()
        {
            if (HelpBrowserHost == null)
                return;

            // A resource reference keeps the border tied to "BackgroundBrush", so it follows later
            // changes to that resource instead of keeping the current brush.
            HelpBrowserHost.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WindowPlacementHelper.TryRestore(this, "HelpWindow");
            WindowThemeHelper.Attach(this);
            ApplyLocalizedChrome();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // The event is reached through the type, so leaving the handler attached would keep
            // calling into this window after its browser is disposed.
            ThemeChangeNotifier.Changed -= OnThemeChanged;
            ReleaseBrowserResources();
        }

        private void ReleaseBrowserResources()
        {
            // Each step has its own empty catch so a failure while blanking the page does not skip
            // disposal; both steps run only if initialization had succeeded.
            try
            {
                if (_webViewReady && HelpBrowser.CoreWebView2 != null)
                    HelpBrowser.NavigateToString("about:blank");
            }
            catch
            {
            }

            try
            {
                if (_webViewReady)
                    HelpBrowser.Dispose();
            }
            catch
            {
            }

            _webViewReady = false;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            RefreshBrowserTheme();
        }

        private void ApplyLocalizedChrome()
        {
            // The window caption and the header text use the same key.
            Title = HelpStrings.Get("Help.Title");
            HelpTitleText.Text = HelpStrings.Get("Help.Title");
            PrintButton.Content = HelpStrings.Get("Help.Print");
            CloseButton.Content = HelpStrings.Get("Help.Close");
            FooterText.Text = HelpStrings.Get("Help.Footer");
        }

        /// <summary>
        /// Failures from initialization or the print UI are shown as a warning box that includes
        /// the exception message via "Help.PrintFailed".
        /// </summary>
        private async void OnPrintClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await EnsureWebViewAsync().ConfigureAwait(true))
                    return;

                HelpBrowser.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    HelpStrings.Format("Help.PrintFailed", ex.Message),
                    HelpStrings.Get("Help.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string BuildMissingManualHtml(string path)
        {
            var title = LocalizationService.GetString("Help.ManualNotFound.Title");
            var expected = LocalizationService.GetString("Help.ManualNotFound.Expected");
            // Only the path is escaped with SecurityElement.Escape; the localized title and text
            // are inserted as they are. The colours are fixed and do not follow the current theme.
            return "<html><body style='font-family:Segoe UI;padding:24px;color:#ffffff;background:#0f1117'>" +
                   $"<h2>{title}</h2>" +
                   $"<p>{expected}<br/><code>{System.Security.SecurityElement.Escape(path)}</code></p>" +
                   "</body></html>";
        }
    }
}
