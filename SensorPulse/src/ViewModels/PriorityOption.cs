/*
 * Pairs a process priority class with a display label; ToString shows the label, or the enum name
 * when the label is null.
 */
using System.Diagnostics;

namespace SensorPulse.ViewModels;

public sealed class PriorityOption
{
    public PriorityOption(ProcessPriorityClass value, string label)
    {
        Value = value;
        Label = label;
    }

    public ProcessPriorityClass Value { get; }

    public string Label { get; }

    public override string ToString() => Label ?? Value.ToString();
}
