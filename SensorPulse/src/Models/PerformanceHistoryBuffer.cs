using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace SensorPulse.Models
{
    /// <summary>
    /// Ring buffer of the last samples of one task manager chart (one per second, 60 by default).
    /// The flags tell the chart how to scale: a fixed 0–100 % axis, or one that follows the data.
    /// </summary>
    public sealed class PerformanceHistoryBuffer : INotifyPropertyChanged, ISparklineSampleSource
    {
        private readonly List<double> _values = new List<double>();
        private readonly int _capacity;
        private double? _current;

        public PerformanceHistoryBuffer(bool percentScale = true, bool autoScaleToMax100 = false, bool showPercentGrid = true, int capacity = 60)
        {
            IsPercentScale = percentScale;
            AutoScaleToMax100 = autoScaleToMax100;
            ShowPercentGrid = showPercentGrid;
            _capacity = Math.Max(2, capacity);
        }

        /// <summary>The samples are percentages (CPU, memory, disk, GPU), not rates such as Mbps.</summary>
        public bool IsPercentScale { get; }

        /// <summary>The axis follows the data but never goes past 100.</summary>
        public bool AutoScaleToMax100 { get; }

        public bool ShowPercentGrid { get; }

        /// <summary>
        /// Top of the chart axis: 100 for a fixed percent chart, NaN (automatic) for the others.
        /// </summary>
        public double ChartMaximum => IsPercentScale && ShowPercentGrid && !AutoScaleToMax100 ? 100d : double.NaN;

        public int ValueCount => _values.Count;

        public double? Current
        {
            get => _current;
            private set
            {
                if (_current == value)
                    return;

                _current = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler SamplesChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        IReadOnlyList<double> ISparklineSampleSource.GetSamples() => _values;

        /// <summary>
        /// NaN, infinite and negative samples are dropped. Calls from another thread are posted to
        /// the UI dispatcher; with no application the sample is added inline.
        /// </summary>
        public void Add(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                return;

            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => Add(value)));
                return;
            }

            while (_values.Count >= _capacity)
                _values.RemoveAt(0);

            _values.Add(value);
            Current = value;
            NotifyChanged();
        }

        public void Clear()
        {
            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(Clear));
                return;
            }

            _values.Clear();
            Current = null;
            NotifyChanged();
        }

        private void NotifyChanged()
        {
            OnPropertyChanged(nameof(ValueCount));
            SamplesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
