/*
 * Shows one setup guide topic in its own window. The title and body are rebuilt from the stored
 * topic id when the window loads, when ShowTopic is called, and whenever the language or theme
 * changes. Both static event subscriptions are removed when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Helpers;
using SensorPulse.Localization;

namespace SensorPulse
{
    public partial class SetupGuideWindow : Window
    {
        /// <summary>
        /// Used until ShowTopic supplies a topic; blank topics fall back to it.
        /// </summary>
        private string _topicId = "localhost-api";

        public SetupGuideWindow()
        {
            InitializeComponent();
            WindowPlacementHelper.AttachSaveOnClose(this, "SetupGuideWindow");
            Loaded += OnLoaded;
            LocalizationService.LanguageChanged += OnLanguageChanged;
            ThemeChangeNotifier.Changed += OnThemeChanged;
            Closed += OnClosed;
        }

        public void ShowTopic(string topicId)
        {
            // May run before Loaded; OnLoaded rebuilds the content again from the stored id.
            _topicId = string.IsNullOrWhiteSpace(topicId) ? "localhost-api" : topicId;
            ApplyContent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WindowPlacementHelper.TryRestore(this, "SetupGuideWindow");
            WindowThemeHelper.Attach(this);
            ApplyContent();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // These are static events, so unsubscribing stops them from updating a closed window.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            ThemeChangeNotifier.Changed -= OnThemeChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e) => ApplyContent();

        private void OnThemeChanged(object sender, EventArgs e) => ApplyContent();

        private void ApplyContent()
        {
            // The title key comes from the topic id, and the header copies the localized window
            // title. Populate then fills ContentHost with the topic's body.
            Title = Loc.Get(SetupGuideContentBuilder.GetTitleKey(_topicId));
            TitleText.Text = Title;
            SetupGuideContentBuilder.Populate(ContentHost, _topicId);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
