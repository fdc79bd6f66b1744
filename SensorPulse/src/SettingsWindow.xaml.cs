/*
 * Hosts the settings as a navigation list and a stack of pages, and shows the page whose Tag
 * matches the selected item's Tag. The main view model is the window's data context, and the
 * database provider panel gets its own view model. Clicks go to helper and service calls for
 * autostart, help, setup guides, language packs, update checks and the SNMP and SQL Admin windows.
 * The language pack list is rebuilt whenever packs or the UI language change, and those
 * subscriptions end when the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Services;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// The settings: one page per navigation entry, bound to the MainViewModel; the Data page hosts
    /// the database provider settings.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private const string PlacementId = "SettingsWindow";
        private const string DownloadPageUrl = "https://product-site.example/download.html";

        private readonly MainViewModel _viewModel;
        private readonly DatabaseProviderSettingsViewModel _databaseProvider;

        public SettingsWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            // The provider view model receives the main view model's ApplyDatabaseSaveGate. The
            // panel's own DataContext overrides the window-wide one, so its bindings resolve
            // against the provider settings.
            _databaseProvider = new DatabaseProviderSettingsViewModel(viewModel.ApplyDatabaseSaveGate);
            DatabaseProviderPanel.DataContext = _databaseProvider;
            // The check box is not bound; code sets it from the current autostart state here and
            // after each click.
            WindowsAutostartCheckBox.IsChecked = WindowsStartupHelper.IsEnabled();

            // Placement is saved on close and restored on Loaded, both under PlacementId; the two
            // calls must use the same key to find each other's data.
            WindowPlacementHelper.AttachSaveOnClose(this, PlacementId);
            LocalizationService.ApplyToWindow(this);
            Loaded += (_, _) =>
            {
                WindowPlacementHelper.TryRestore(this, PlacementId);
                WindowThemeHelper.Attach(this);
            };

            RefreshLanguagePacks();
            // The handler is kept in a local so that Closed can remove the exact same delegate.
            // Without the removal, the services would keep referring to the closed window and keep
            // rebuilding its list.
            EventHandler refreshLanguagePacks = (_, _) => RefreshLanguagePacks();
            LanguagePackService.PacksChanged += refreshLanguagePacks;
            LocalizationService.LanguageChanged += refreshLanguagePacks;
            Closed += (_, _) =>
            {
                LanguagePackService.PacksChanged -= refreshLanguagePacks;
                LocalizationService.LanguageChanged -= refreshLanguagePacks;
            };
        }

        /// <summary>Shows the page with the key ("monitoring", "data", "app" …); an unknown or empty key shows the first.</summary>
        public void ShowPage(string pageKey)
        {
            // Tags are compared ignoring case, so "Data" finds the "data" item. With no match the
            // first item is used, which requires PageList to hold at least one ListBoxItem.
            var item = PageList.Items.OfType<ListBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, pageKey, StringComparison.OrdinalIgnoreCase))
                       ?? (ListBoxItem)PageList.Items[0];
            // Setting the selection raises SelectionChanged, so OnPageSelectionChanged does the
            // actual page switch.
            PageList.SelectedItem = item;
        }

        private void OnPageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var key = (PageList.SelectedItem as ListBoxItem)?.Tag as string;
            // A page in PageHost is shown only if its Tag equals the selected item's Tag exactly,
            // and here case matters. Every other page is collapsed.
            foreach (var page in PageHost.Children.OfType<FrameworkElement>())
                page.Visibility = (string)page.Tag == key ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The preview event reaches the window before the focused control, so F1 opens the
            // settings help from any page. Marking it handled stops the key from going further.
            if (e.Key == Key.F1)
            {
                HelpService.ShowHelp("main-settings", this);
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        private void OnProviderChecked(object sender, RoutedEventArgs e)
        {
            // The radio button's Tag must name a DatabaseProviderKind member; a tag that does not
            // parse is ignored.
            if (Enum.TryParse((string)((FrameworkElement)sender).Tag, out DatabaseProviderKind kind))
                _databaseProvider.TrySelectProvider(kind);
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound in WPF, so each change is copied into the provider
        /// view model by hand.
        /// </summary>
        private void OnSqlServerPasswordChanged(object sender, RoutedEventArgs e) =>
            _databaseProvider.SqlServerPassword = SqlServerPasswordBox.Password;

        /// <summary>
        /// The same hand copy, for the Oracle password box.
        /// </summary>
        private void OnOraclePasswordChanged(object sender, RoutedEventArgs e) =>
            _databaseProvider.OraclePassword = OraclePasswordBox.Password;

        private void OnWindowsAutostartClick(object sender, RoutedEventArgs e)
        {
            WindowsStartupHelper.SetEnabled(WindowsAutostartCheckBox.IsChecked == true);
            // The check box is reread from the helper, so if enabling or disabling did not take
            // effect it shows the real state rather than the click.
            WindowsAutostartCheckBox.IsChecked = WindowsStartupHelper.IsEnabled();
        }

        /// <summary>
        /// The clicked element's Tag selects which guide is shown.
        /// </summary>
        private void OnSetupGuideClick(object sender, RoutedEventArgs e) =>
            SetupGuideService.ShowGuide((string)((FrameworkElement)sender).Tag, this);

        private void OnOpenLanguagePackPageClick(object sender, RoutedEventArgs e) => MainWindow.OpenUrl(DownloadPageUrl);

        /// <summary>The six languages with the status of their help; each item's tag is the language folder.</summary>
        private void RefreshLanguagePacks()
        {
            // The list is cleared and refilled, so any selection is lost on each refresh.
            LanguagePackList.Items.Clear();
            foreach (AppLanguage language in Enum.GetValues(typeof(AppLanguage)))
            {
                var folder = LocalizationService.GetLanguageFolder(language);
                // Each item reads as the display name and the pack status joined by a dash.
                LanguagePackList.Items.Add(new ListBoxItem { Tag = folder, Content = LanguagePackConfig.GetDisplayName(folder) + " – " + LanguagePackService.GetStatusText(folder) });
            }
        }

        private void OnInstallLanguagePackClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Loc.Get("Main.LanguagePack.FileFilter"), Title = Loc.Get("Main.LanguagePack.FileDialogTitle") };
            // Only a confirmed dialog (true) installs, and the service's returned text becomes the
            // status line.
            if (dialog.ShowDialog(this) == true)
                LanguagePackStatusText.Text = LanguagePackService.InstallFromZip(dialog.FileName);
        }

        /// <summary>Removes the selected language's pack; the removing note is drawn before the folder goes.</summary>
        private async void OnUninstallLanguagePackClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless a list item with a string Tag, the language folder, is
            // selected.
            if (!(LanguagePackList.SelectedItem is ListBoxItem { Tag: string folder }))
                return;

            LanguagePackStatusText.Text = Loc.Get("Main.LanguagePack.Uninstalling");
            // Yielding at Background priority lets the dispatcher render the new status text
            // before the synchronous Uninstall call holds the UI thread.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            LanguagePackStatusText.Text = LanguagePackService.Uninstall(folder);
        }

        /// <summary>
        /// Each click opens a new non-modal window owned by this one, with a fresh view model from
        /// the main view model.
        /// </summary>
        private void OnSnmpMonitorClick(object sender, RoutedEventArgs e) =>
            new SnmpMonitorWindow(_viewModel.CreateSnmpMonitorViewModel()) { Owner = this }.Show();

        private void OnSqlAdminClick(object sender, RoutedEventArgs e) =>
            new SqlAdminWindow(_viewModel.CreateSqlAdminViewModel()) { Owner = this }.Show();

        /// <summary>The manual update check: tells the result and opens the download page when a newer version exists.</summary>
        private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
        {
            // Disabling the button keeps a second check from starting while one runs.
            // ConfigureAwait(true) brings the continuation back to the UI thread, which the button
            // and the dialog need.
            CheckUpdatesButton.IsEnabled = false;
            var result = await ReleaseCheckService.CheckForUpdateAsync(_viewModel.Database).ConfigureAwait(true);
            CheckUpdatesButton.IsEnabled = true;

            // Any status other than UpToDate or UpdateAvailable gets the failure text.
            var message = result.Status switch
            {
                UpdateCheckStatus.UpToDate => Loc.Format("Main.UpdateCheck.UpToDate", result.CurrentVersion),
                UpdateCheckStatus.UpdateAvailable => Loc.Format("Main.UpdateCheck.Available", result.AvailableVersion),
                _ => Loc.Get("Main.UpdateCheck.Failed")
            };
            // Failures use the plain Ok mode; the other results use the Information mode.
            ThemedDialogHelper.ShowOk(this, Loc.Get("Main.UpdateCheck.Title"), message,
                result.Status == UpdateCheckStatus.Failed ? ThemedDialogMode.Ok : ThemedDialogMode.Information);
            // Only an available update opens the download page URL that the check returned.
            if (result.Status == UpdateCheckStatus.UpdateAvailable)
                MainWindow.OpenUrl(result.DownloadPageUrl);
        }
    }
}
