using System;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>One reading of a sensor; a NaN value means no reading.</summary>
    public sealed class SensorSample
    {
        public SensorInfo Info { get; set; }

        public double Value { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
