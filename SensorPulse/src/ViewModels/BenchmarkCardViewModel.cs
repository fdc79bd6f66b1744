/*
 * Holds the fixed display data for one benchmark choice card (test type, texts, accent color,
 * vector icon) together with the selection, enabled and tooltip state the view binds to;
 * CardToolTip is derived from DisabledToolTip and Subtitle.
 */
using System.Windows.Media;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    public sealed class BenchmarkCardViewModel : ObservableObject
    {
        private bool _isSelected;
        private string _disabledToolTip;
        private bool _isEnabled = true;

        public BenchmarkCardViewModel(
            PerformanceTestType testType,
            string title,
            string subtitle,
            Color accentColor,
            string iconGeometry)
        {
            TestType = testType;
            Title = title;
            Subtitle = subtitle;
            AccentColor = accentColor;
            // A null, empty or whitespace geometry string leaves Icon null instead of being passed
            // to Geometry.Parse, which reads path markup.
            Icon = string.IsNullOrWhiteSpace(iconGeometry)
                ? null
                : Geometry.Parse(iconGeometry);
        }

        public PerformanceTestType TestType { get; }

        public string Title { get; }

        public string Subtitle { get; }

        public Color AccentColor { get; }

        public Geometry Icon { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        public string DisabledToolTip
        {
            get => _disabledToolTip;
            set
            {
                if (!SetProperty(ref _disabledToolTip, value))
                {
                    return;
                }

                // CardToolTip has no backing field, so its change notice must be raised here; it
                // is skipped when SetProperty reports no change.
                OnPropertyChanged(nameof(CardToolTip));
            }
        }

        /// <summary>
        /// A blank or null DisabledToolTip shows Subtitle; any non-blank text replaces it.
        /// </summary>
        public string CardToolTip => string.IsNullOrWhiteSpace(DisabledToolTip)
            ? Subtitle
            : DisabledToolTip;
    }
}
