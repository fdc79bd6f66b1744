using System;
using System.Runtime.Serialization;

namespace SensorPulse.Helpers
{
    /// <summary>Settings of the keep-alive ("Aktivhalter"), stored as one JSON settings row.</summary>
    internal static partial class AktivhalterStore
    {
        public const string SettingKey = "Aktivhalter.v1";
        public const int DefaultIntervalSeconds = 60;
        public const int MinIntervalSeconds = 10;
        public const int MaxIntervalSeconds = 3600;

        /// <summary>How keep-alive signals are produced; the numbers are the option modes of the UI.</summary>
        public enum Method
        {
            System = 0,
            Mouse = 1,
            Shift = 2,
        }

        /// <summary>Intervals are 10 seconds to one hour; 0 or less means the default of 60.</summary>
        public static int ClampInterval(int seconds) =>
            seconds <= 0 ? DefaultIntervalSeconds : Math.Min(MaxIntervalSeconds, Math.Max(MinIntervalSeconds, seconds));

        [DataContract]
        public sealed class Settings
        {
            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; }

            [DataMember(Name = "preventLock")]
            public bool PreventLock { get; set; } = true;

            [DataMember(Name = "keepTeams")]
            public bool KeepTeams { get; set; }

            [DataMember(Name = "intervalSeconds")]
            public int IntervalSeconds { get; set; } = DefaultIntervalSeconds;

            [DataMember(Name = "method")]
            public Method Method { get; set; } = Method.System;
        }
    }
}
