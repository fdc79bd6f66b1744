using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace SensorPulse.Models
{
    /// <summary>
    /// Buffer posledních vzorků benchmarku.
    /// </summary>
    public sealed class BenchmarkSampleBuffer : INotifyPropertyChanged, ISparklineSampleSource
    {
        /// <summary>
        /// At most 120 samples. The oldest is dropped first.
        /// </summary>
        private const int Capacity = 120;

        private readonly ObservableCollection<double> _values = new ObservableCollection<double>();

        /// <summary>
        /// Kruhový buffer posledních hodnot.
        /// </summary>
        public ObservableCollection<double> Values {
            get { return _values; }
        }

        /// <summary>
        /// Počet vzorků v bufferu.
        /// </summary>
        public int ValueCount {
            get { return _values.Count; }
        }

        /// <summary>
        /// Poslední přidaná hodnota.
        /// </summary>
        private double? _current;

        IReadOnlyList<double> ISparklineSampleSource.GetSamples()
        {
            // Returns the live collection, so readers see every later Add and Clear.
            return _values;
        }

        /// <summary>
        /// Nastane po změně počtu vzorků nebo poslední hodnoty — pro živý sparkline graf.
        /// </summary>
        public event EventHandler SamplesChanged;

        public double? Current {
            get { return _current; }
            private set {
                // Adding the same value again raises no Current change, but the chart events still
                // fire.
                if (_current == value)
                    return;

                _current = value;
                OnPropertyChanged(nameof(Current));
            }
        }

        /// <summary>
        /// Přidá vzorek a udržuje maximální velikost kruhového bufferu.
        /// </summary>
        public void Add(double value)
        {
            // NaN, infinite and negative samples are dropped silently and leave Current unchanged.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                return;

            Dispatcher dispatcher = ResolveDispatcher();
            // Calls from other threads are posted at DataBind priority and return at once, so the
            // sample lands later. With no Application, the sample is applied inline on the calling
            // thread.
            if (dispatcher != null && !dispatcher.CheckAccess()) {
                dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => Add(value)));
                return;
            }

            ApplySample(value);
        }

        public void Clear()
        {
            Dispatcher dispatcher = ResolveDispatcher();
            if (dispatcher != null && !dispatcher.CheckAccess()) {
                dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(Clear));
                return;
            }

            _values.Clear();
            Current = null;
            NotifyChartChanged();
        }

        /// <summary>
        /// Set once the WPF application type failed to load (a host without PresentationFramework,
        /// such as the Mono test runner); samples are then applied inline.
        /// </summary>
        private static bool _noApplicationType;

        private static Dispatcher ResolveDispatcher()
        {
            if (_noApplicationType)
                return null;

            try {
                return ApplicationDispatcher();
            } catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is TypeLoadException) {
                _noApplicationType = true;
                return null;
            }
        }

        /// <summary>
        /// Kept apart so only this method needs PresentationFramework when it is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dispatcher ApplicationDispatcher()
        {
            return System.Windows.Application.Current?.Dispatcher;
        }

        private void ApplySample(double value)
        {
            // A loop rather than one removal, so the count is always below Capacity before the
            // add.
            while (_values.Count >= Capacity)
                _values.RemoveAt(0);

            _values.Add(value);
            Current = value;
            NotifyChartChanged();
        }

        private void NotifyChartChanged()
        {
            // Values is raised even though the instance never changes, so bindings read the
            // collection again.
            OnPropertyChanged(nameof(Values));
            OnPropertyChanged(nameof(ValueCount));
            SamplesChanged?.Invoke(this, EventArgs.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
