/*
 * Plain data classes for sensor readings, sensor metadata and SNMP monitoring settings.
 * SnmpMonitoringSettings holds a list of SnmpDeviceSettings, and each device carries its own
 * disabled metric keys and extra metric entries. SnmpMetricDefinition is fixed at construction
 * except for Kind and SecondOid, which stay settable. SnmpMetricKind selects how one or two polled
 * OIDs become a reading.
 */
using System.Collections.Generic;
using SensorPulse.Localization;

namespace SensorPulse.Models
{
    /// <summary>
    /// One sampled sensor value. Value holds the raw number and DisplayValue the formatted text;
    /// the screenshot code builds the latter with SensorUnitHelper.Format, for example 72 formatted
    /// with "0.##".
    /// </summary>
    public class SensorReading
    {
        public long Id { get; set; }

        public string SensorIdentifier { get; set; }

        public string SensorName { get; set; }

        public string TileTitle { get; set; }

        public string HardwareName { get; set; }

        public string SensorType { get; set; }

        public string Unit { get; set; }

        public string HardwareType { get; set; }

        public double Value { get; set; }

        public string DisplayValue { get; set; }

        public System.DateTime Timestamp { get; set; }

        public SensorSeverity Severity { get; set; }
    }

    public sealed class SnmpDeviceSettings
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" format (32 hex digits, no hyphens), so two
        /// devices created without an explicit Id never share one.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public bool Enabled { get; set; } = true;
        public string Host { get; set; } = string.Empty;
        /// <summary>
        /// 161 is the standard SNMP agent UDP port; Community starts as "public".
        /// </summary>
        public int Port { get; set; } = 161;
        public string Community { get; set; } = "public";
        public string DeviceLabel { get; set; } = string.Empty;
        public string TemplateId { get; set; } = "system";
        public bool PingEnabled { get; set; } = true;
        /// <summary>
        /// Defaults to 1 when a device is created without an explicit value.
        /// </summary>
        public int NetworkInterfaceIndex { get; set; } = 1;
        /// <summary>MetricKey values that should not create sensors.</summary>
        public List<string> DisabledMetrics { get; set; } = new List<string>();
        public List<SnmpExtraMetricSettings> ExtraSensors { get; set; } = new List<SnmpExtraMetricSettings>();
        public string CustomOid { get; set; } = string.Empty;
        public string CustomMetricName { get; set; } = string.Empty;
        public string CustomUnit { get; set; } = string.Empty;
    }

    /// <summary>
    /// The constructor normalizes its string arguments, and the properties it sets have no setters.
    /// </summary>
    public sealed class SnmpMetricDefinition
    {
        public SnmpMetricDefinition(
            string oid,
            string labelKey,
            string sensorType,
            string unit,
            bool isCounter = false,
            double scale = 1.0,
            string metricKey = null)
        {
            // Null arguments become empty strings, so the string properties set here are never
            // null.
            Oid = oid ?? string.Empty;
            LabelKey = labelKey ?? string.Empty;
            // An empty or null metricKey falls back to LabelKey. For example, labelKey "cpu" with
            // no metricKey gives MetricKey "cpu". DisabledMetrics entries are compared against
            // this key.
            MetricKey = string.IsNullOrEmpty(metricKey) ? LabelKey : metricKey;
            SensorType = sensorType ?? string.Empty;
            Unit = unit ?? string.Empty;
            IsCounter = isCounter;
            Scale = scale;
        }

        public string Oid { get; }
        public string LabelKey { get; }
        public string MetricKey { get; }
        public string SensorType { get; }
        public string Unit { get; }
        public bool IsCounter { get; }
        public double Scale { get; }
        /// <summary>How the polled values become the reading; Value reads Oid alone.</summary>
        public SnmpMetricKind Kind { get; set; }
        /// <summary>The second OID of a Difference or Ratio metric.</summary>
        public string SecondOid { get; set; }
    }

    /// <summary>
    /// Value: Oid × Scale. Average: the mean of every row below the Oid subtree × Scale.
    /// Difference: (Oid − SecondOid) × Scale. Ratio: Oid / SecondOid × Scale.
    /// </summary>
    public enum SnmpMetricKind
    {
        /// <summary>
        /// The zero member, so any SnmpMetricKind that is never assigned reads as Value.
        /// </summary>
        Value,
        Average,
        Difference,
        Ratio
    }

    public sealed class SnmpMonitoringSettings
    {
        public bool Enabled { get; set; }
        /// <summary>One of SnmpSettingsStore.ValidPollIntervalsSeconds (30, 60, 120, 300).</summary>
        public int PollIntervalSeconds { get; set; } = 60;
        /// <summary>
        /// Starts empty rather than null, so callers can add devices without checking for null.
        /// </summary>
        public List<SnmpDeviceSettings> Devices { get; set; } = new List<SnmpDeviceSettings>();
    }

    /// <summary>
    /// Sensor metadata without a value. The screenshot code copies these fields into a synthetic
    /// SensorReading.
    /// </summary>
    public class SensorInfo
    {
        public string Identifier { get; set; }

        public string Name { get; set; }

        public string HardwareName { get; set; }

        public string HardwareType { get; set; }

        public string SensorType { get; set; }

        public string Unit { get; set; }

        public string GroupKey { get; set; }

        public string HardwareInstanceId { get; set; }

        public bool IsInactive { get; set; }
    }

    public sealed class SnmpExtraMetricSettings
    {
        /// <summary>
        /// Defaults to false, while SnmpDeviceSettings.Enabled defaults to true.
        /// </summary>
        public bool Enabled { get; set; }
        public string Oid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
    }
}
