using System;
using System.Collections.Generic;

namespace SensorPulse.Models
{
    /// <summary>
    /// Severity of a reading. The database stores the number (Normal=0, Warning=1, Critical=2), and
    /// Unknown is what rows without a reading carry.
    /// </summary>
    public enum SensorSeverity
    {
        Normal = 0,
        Warning = 1,
        Critical = 2,
        Unknown = 3,
        Careful = 4,
    }

    /// <summary>Warning and critical limits of a sensor type, or of one sensor as an override.</summary>
    public class SensorThreshold
    {
        public SensorThreshold()
        {
        }

        public SensorThreshold(string sensorType, double warningValue, double criticalValue, bool lowerIsWorse = false)
        {
            SensorType = sensorType;
            WarningValue = warningValue;
            CriticalValue = criticalValue;
            LowerIsWorse = lowerIsWorse;
        }

        /// <summary>The sensor type, or the sensor identifier for a per-sensor override.</summary>
        public string SensorType { get; set; }

        public double WarningValue { get; set; }

        public double CriticalValue { get; set; }

        /// <summary>Zero or less means no careful level.</summary>
        public double CarefulValue { get; set; }

        /// <summary>How far a reading must fall back below the warning limit before Warning ends.</summary>
        public double WarningHysteresis { get; set; }

        /// <summary>How far a reading must fall back below the critical limit before Critical ends.</summary>
        public double CriticalHysteresis { get; set; }

        /// <summary>Lower readings are worse (fan speed, battery level).</summary>
        public bool LowerIsWorse { get; set; }

        /// <summary>
        /// Severity of a value. The previous severity holds a level until the value has moved back
        /// past the limit by its hysteresis. Both limits 0 mean no limit.
        /// </summary>
        public SensorSeverity Evaluate(double value, SensorSeverity previousSeverity)
        {
            if (double.IsNaN(value))
            {
                return SensorSeverity.Unknown;
            }

            if (WarningValue == 0 && CriticalValue == 0)
            {
                return SensorSeverity.Normal;
            }

            // Lower-is-worse limits are evaluated on the negated scale, so one rule set serves both.
            double sign = LowerIsWorse ? -1 : 1;
            double v = value * sign;
            double critical = CriticalValue * sign;
            double warning = WarningValue * sign;

            if (v >= critical
                || (previousSeverity == SensorSeverity.Critical && v > critical - CriticalHysteresis))
            {
                return SensorSeverity.Critical;
            }

            if (v >= warning
                || ((previousSeverity == SensorSeverity.Warning || previousSeverity == SensorSeverity.Critical)
                    && v > warning - WarningHysteresis))
            {
                return SensorSeverity.Warning;
            }

            if (CarefulValue > 0 && v >= CarefulValue * sign)
            {
                return SensorSeverity.Careful;
            }

            return SensorSeverity.Normal;
        }
    }

    /// <summary>Monitoring profiles; the names are persisted.</summary>
    public enum MonitoringProfileId
    {
        None,
        Custom,
        Quiet,
        Gaming,
        Benchmark,
        Night,
    }

    /// <summary>Dashboard filter by severity; persisted by name.</summary>
    public enum SensorSeverityFilter
    {
        All,
        Normal,
        Warning,
        Critical,
    }

    /// <summary>The sections of the main window.</summary>
    public enum MainContentSection
    {
        Sensors,
        Programs,
        Tools,
        TaskManager,
        SystemReport,
    }

    /// <summary>A series a Sparkline draws, with notice when it changes.</summary>
    public interface ISparklineSampleSource
    {
        event EventHandler SamplesChanged;

        IReadOnlyList<double> GetSamples();
    }

    /// <summary>Which Y-axis labels a Sparkline draws.</summary>
    public enum SparklineAxisLabelMode
    {
        None,
        ScaleEndpoints,
        AllDivisions,
    }
}
