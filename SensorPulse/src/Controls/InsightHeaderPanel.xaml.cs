/*
 * A WPF user control that exposes dependency properties for a gauge, an overall severity, status
 * and headline text, four distribution counts and an optional utilization card, so a parent view
 * can bind to them. No property has a change callback. Each one only stores its value, and nothing
 * here links a Show flag to the data it guards. A caller that supplies a gauge value, counts or
 * utilization figures must also set the matching Show flag. Every Show flag defaults to false, so
 * those sections start turned off.
 */
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Models;

namespace SensorPulse.Controls;

/// <summary>
/// Reusable dashboard insight panel showing a gauge alongside a status
/// summary, headline, and detail text.
/// </summary>
public partial class InsightHeaderPanel : UserControl
{
    /// <summary>
    /// Nullable with a null default, so a missing reading stays distinct from 0. Setting it does
    /// not change ShowGauge.
    /// </summary>
    public static readonly DependencyProperty GaugeValueProperty =
        DependencyProperty.Register(nameof(GaugeValue), typeof(double?), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty GaugeCaptionProperty =
        DependencyProperty.Register(nameof(GaugeCaption), typeof(string), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Stays false unless it is set. Assigning GaugeValue or GaugeCaption does not turn the gauge
    /// on.
    /// </summary>
    public static readonly DependencyProperty ShowGaugeProperty =
        DependencyProperty.Register(nameof(ShowGauge), typeof(bool), typeof(InsightHeaderPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// Severity of the summarized readings.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(SensorSeverity), typeof(InsightHeaderPanel),
            new PropertyMetadata(SensorSeverity.Unknown));

    /// <summary>
    /// Stored as given. It is not derived from Severity, so the caller keeps the label and the
    /// severity consistent.
    /// </summary>
    public static readonly DependencyProperty StatusLabelProperty =
        DependencyProperty.Register(nameof(StatusLabel), typeof(string), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty HeadlineProperty =
        DependencyProperty.Register(nameof(Headline), typeof(string), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// The four distribution counts default to 0 and are not checked or totalled here. Negative
    /// values are stored as given.
    /// </summary>
    public static readonly DependencyProperty NormalCountProperty =
        DependencyProperty.Register(nameof(NormalCount), typeof(int), typeof(InsightHeaderPanel),
            new PropertyMetadata(0));

    public static readonly DependencyProperty WarningCountProperty =
        DependencyProperty.Register(nameof(WarningCount), typeof(int), typeof(InsightHeaderPanel),
            new PropertyMetadata(0));

    public static readonly DependencyProperty CriticalCountProperty =
        DependencyProperty.Register(nameof(CriticalCount), typeof(int), typeof(InsightHeaderPanel),
            new PropertyMetadata(0));

    public static readonly DependencyProperty PausedCountProperty =
        DependencyProperty.Register(nameof(PausedCount), typeof(int), typeof(InsightHeaderPanel),
            new PropertyMetadata(0));

    /// <summary>
    /// Shows the optional Normal/Warning/Critical/Paused distribution counts.
    /// </summary>
    public static readonly DependencyProperty ShowDistributionProperty =
        DependencyProperty.Register(nameof(ShowDistribution), typeof(bool), typeof(InsightHeaderPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// Optional utilization value shown in the summary card.
    /// </summary>
    public static readonly DependencyProperty UtilizationValueProperty =
        DependencyProperty.Register(nameof(UtilizationValue), typeof(double?), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Holds display text that is independent of UtilizationValue. No formatting or rounding
    /// happens in this class, so the caller keeps the number and the text in step.
    /// </summary>
    public static readonly DependencyProperty UtilizationDisplayProperty =
        DependencyProperty.Register(nameof(UtilizationDisplay), typeof(string), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    public static readonly DependencyProperty UtilizationDetailProperty =
        DependencyProperty.Register(nameof(UtilizationDetail), typeof(string), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Nullable with a null default, unlike Severity, which defaults to Unknown. This lets the
    /// utilization card carry "no severity" separately from an explicit Unknown.
    /// </summary>
    public static readonly DependencyProperty UtilizationSeverityProperty =
        DependencyProperty.Register(nameof(UtilizationSeverity), typeof(SensorSeverity?), typeof(InsightHeaderPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// Off by default and not derived from UtilizationValue, just like ShowGauge and
    /// ShowDistribution.
    /// </summary>
    public static readonly DependencyProperty ShowUtilizationProperty =
        DependencyProperty.Register(nameof(ShowUtilization), typeof(bool), typeof(InsightHeaderPanel),
            new PropertyMetadata(false));

    /// <summary>
    /// InitializeComponent loads the companion XAML and must run before the control's named
    /// elements are touched.
    /// </summary>
    public InsightHeaderPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The wrappers only forward to GetValue and SetValue. Bindings and styles write the dependency
    /// properties directly without passing through these setters.
    /// </summary>
    public double? GaugeValue
    {
        get => (double?)GetValue(GaugeValueProperty);
        set => SetValue(GaugeValueProperty, value);
    }

    public string? GaugeCaption
    {
        get => (string?)GetValue(GaugeCaptionProperty);
        set => SetValue(GaugeCaptionProperty, value);
    }

    public bool ShowGauge
    {
        get => (bool)GetValue(ShowGaugeProperty);
        set => SetValue(ShowGaugeProperty, value);
    }

    public SensorSeverity Severity
    {
        get => (SensorSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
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

    public int NormalCount
    {
        get => (int)GetValue(NormalCountProperty);
        set => SetValue(NormalCountProperty, value);
    }

    public int WarningCount
    {
        get => (int)GetValue(WarningCountProperty);
        set => SetValue(WarningCountProperty, value);
    }

    public int CriticalCount
    {
        get => (int)GetValue(CriticalCountProperty);
        set => SetValue(CriticalCountProperty, value);
    }

    public int PausedCount
    {
        get => (int)GetValue(PausedCountProperty);
        set => SetValue(PausedCountProperty, value);
    }

    public bool ShowDistribution
    {
        get => (bool)GetValue(ShowDistributionProperty);
        set => SetValue(ShowDistributionProperty, value);
    }

    /// <summary>
    /// Nullable, so an absent utilization reading stays null rather than 0.
    /// </summary>
    public double? UtilizationValue
    {
        get => (double?)GetValue(UtilizationValueProperty);
        set => SetValue(UtilizationValueProperty, value);
    }

    public string? UtilizationDisplay
    {
        get => (string?)GetValue(UtilizationDisplayProperty);
        set => SetValue(UtilizationDisplayProperty, value);
    }

    public string? UtilizationDetail
    {
        get => (string?)GetValue(UtilizationDetailProperty);
        set => SetValue(UtilizationDetailProperty, value);
    }

    /// <summary>
    /// Casting the stored object to SensorSeverity? yields null for the default value instead of
    /// throwing. The non-nullable Severity cast above depends on its Unknown default never being
    /// null.
    /// </summary>
    public SensorSeverity? UtilizationSeverity
    {
        get => (SensorSeverity?)GetValue(UtilizationSeverityProperty);
        set => SetValue(UtilizationSeverityProperty, value);
    }

    public bool ShowUtilization
    {
        get => (bool)GetValue(ShowUtilizationProperty);
        set => SetValue(ShowUtilizationProperty, value);
    }
}
