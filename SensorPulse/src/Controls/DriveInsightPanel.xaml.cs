/*
 * A WPF user control whose dependency properties carry a drive's wear gauge value, severity,
 * caption, space figures, status text and SMART counts, so a parent view can bind to them. Two of
 * them, the critical and warning SMART counts, share one change callback. That callback rewrites
 * both boolean SMART flags from the current counts, so the flags follow whichever count last
 * changed. Every other property only stores its value.
 */
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Models;

namespace SensorPulse.Controls;

/// <summary>
/// Dashboard insight panel showing a drive wear gauge alongside used
/// percentage, used/free space, and SMART warning badges.
/// </summary>
public partial class DriveInsightPanel : UserControl
{
    /// <summary>
    /// Nullable with a null default, so the panel can tell "no wear reading" apart from a real 0
    /// percent.
    /// </summary>
    public static readonly DependencyProperty WearPercentProperty =
        DependencyProperty.Register(nameof(WearPercent), typeof(double?), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Defaults to SensorSeverity.Unknown until a caller supplies a severity for the wear value.
    /// </summary>
    public static readonly DependencyProperty WearSeverityProperty =
        DependencyProperty.Register(nameof(WearSeverity), typeof(SensorSeverity), typeof(DriveInsightPanel),
            new PropertyMetadata(SensorSeverity.Unknown));

    public static readonly DependencyProperty WearCaptionProperty =
        DependencyProperty.Register(nameof(WearCaption), typeof(string), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Used percentage is nullable like wear, and it is stored apart from the text in UsedDisplay
    /// and FreeDisplay: nothing here derives one from the other.
    /// </summary>
    public static readonly DependencyProperty UsedPercentProperty =
        DependencyProperty.Register(nameof(UsedPercent), typeof(double?), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty UsedDisplayProperty =
        DependencyProperty.Register(nameof(UsedDisplay), typeof(string), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty FreeDisplayProperty =
        DependencyProperty.Register(nameof(FreeDisplay), typeof(string), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty StatusLabelProperty =
        DependencyProperty.Register(nameof(StatusLabel), typeof(string), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty HeadlineProperty =
        DependencyProperty.Register(nameof(Headline), typeof(string), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(DriveInsightPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Registered with OnSmartCountChanged, so setting this count also refreshes HasCriticalSmart
    /// and HasWarningSmart. WPF raises the callback only when the stored value actually changes.
    /// </summary>
    public static readonly DependencyProperty CriticalSmartCountProperty =
        DependencyProperty.Register(nameof(CriticalSmartCount), typeof(int), typeof(DriveInsightPanel),
            new PropertyMetadata(0, OnSmartCountChanged));

    /// <summary>
    /// Shares the same callback as CriticalSmartCount, so a change to either count recomputes both
    /// flags at once.
    /// </summary>
    public static readonly DependencyProperty WarningSmartCountProperty =
        DependencyProperty.Register(nameof(WarningSmartCount), typeof(int), typeof(DriveInsightPanel),
            new PropertyMetadata(0, OnSmartCountChanged));

    /// <summary>
    /// Derived from CriticalSmartCount by the callback. Its default of false matches the count's
    /// default of 0, so the two agree before any count is set. A value written directly is replaced
    /// on the next count change.
    /// </summary>
    public static readonly DependencyProperty HasCriticalSmartProperty =
        DependencyProperty.Register(nameof(HasCriticalSmart), typeof(bool), typeof(DriveInsightPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasWarningSmartProperty =
        DependencyProperty.Register(nameof(HasWarningSmart), typeof(bool), typeof(DriveInsightPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// InitializeComponent loads the control's companion XAML and must run before any named element
    /// from it is used.
    /// </summary>
    public DriveInsightPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each CLR wrapper only calls GetValue or SetValue. WPF bindings and styles set the dependency
    /// property directly and skip the wrapper, so logic added to a setter would not run for bound
    /// values.
    /// </summary>
    public double? WearPercent
    {
        get => (double?)GetValue(WearPercentProperty);
        set => SetValue(WearPercentProperty, value);
    }

    public SensorSeverity WearSeverity
    {
        get => (SensorSeverity)GetValue(WearSeverityProperty);
        set => SetValue(WearSeverityProperty, value);
    }

    public string? WearCaption
    {
        get => (string?)GetValue(WearCaptionProperty);
        set => SetValue(WearCaptionProperty, value);
    }

    public double? UsedPercent
    {
        get => (double?)GetValue(UsedPercentProperty);
        set => SetValue(UsedPercentProperty, value);
    }

    public string? UsedDisplay
    {
        get => (string?)GetValue(UsedDisplayProperty);
        set => SetValue(UsedDisplayProperty, value);
    }

    public string? FreeDisplay
    {
        get => (string?)GetValue(FreeDisplayProperty);
        set => SetValue(FreeDisplayProperty, value);
    }

    public string? StatusLabel
    {
        get => (string?)GetValue(StatusLabelProperty);
        set => SetValue(StatusLabelProperty, value);
    }

    public string? Headline
    {
        get => (string?)GetValue(HeadlineProperty);
        set => SetValue(HeadlineProperty, value);
    }

    public string? Detail
    {
        get => (string?)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public int CriticalSmartCount
    {
        get => (int)GetValue(CriticalSmartCountProperty);
        set => SetValue(CriticalSmartCountProperty, value);
    }

    public int WarningSmartCount
    {
        get => (int)GetValue(WarningSmartCountProperty);
        set => SetValue(WarningSmartCountProperty, value);
    }

    public bool HasCriticalSmart
    {
        get => (bool)GetValue(HasCriticalSmartProperty);
        set => SetValue(HasCriticalSmartProperty, value);
    }

    public bool HasWarningSmart
    {
        get => (bool)GetValue(HasWarningSmartProperty);
        set => SetValue(HasWarningSmartProperty, value);
    }

    /// <summary>
    /// Ignores the event arguments and reads both counts back from the panel. Example:
    /// CriticalSmartCount goes from 0 to 3 while WarningSmartCount stays 0, which gives
    /// HasCriticalSmart true and HasWarningSmart false.
    /// </summary>
    private static void OnSmartCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var panel = (DriveInsightPanel)d;
        // The test is strictly greater than zero, so 0 and any negative count both clear the flag.
        panel.HasCriticalSmart = panel.CriticalSmartCount > 0;
        panel.HasWarningSmart = panel.WarningSmartCount > 0;
    }
}
