/*
 * Holds one logical processor's chart state: a history buffer capped to a 0–100 scale, header
 * text, and the latest reading formatted as text. Update is the only writer of History and
 * CurrentValue. HeaderToolTip yields null when ChartLabel is null, while ChartHeaderLine
 * substitutes the em dash.
 */
using SensorPulse.Models;

namespace SensorPulse.ViewModels;

public sealed class TaskManagerCpuCoreViewModel : ObservableObject
{
    public TaskManagerCpuCoreViewModel(int index)
    {
        Index = index;
        History = new PerformanceHistoryBuffer(autoScaleToMax100: true);
    }

    public int Index { get; }

    public PerformanceHistoryBuffer History { get; }

    public string CurrentValue { get; private set; } = "—";

    public string? ChartLabel { get; internal set; }

    public string? ChartSubtitle { get; internal set; }

    public string ValueSuffix { get; internal set; } = " %";

    public string? HeaderToolTip =>
        string.IsNullOrWhiteSpace(ChartSubtitle)
            ? ChartLabel
            : ChartLabel + " · " + ChartSubtitle;

    public string ChartHeaderLine =>
        string.IsNullOrWhiteSpace(ChartSubtitle)
            ? ChartLabel ?? "—"
            : ChartLabel + " · " + ChartSubtitle;

    /// <summary>
    /// CurrentValue has a private setter with no notification of its own, so it is raised here. For
    /// example, 37.26 becomes "37.3 %" and 0 becomes "0 %".
    /// </summary>
    internal void Update(double percent)
    {
        History.Add(percent);
        CurrentValue = percent.ToString("0.#") + ValueSuffix;
        OnPropertyChanged(nameof(CurrentValue));
    }
}
