/*
 * Maps SNMP template ids to text keys and to the metric definitions each template polls.
 * GetTemplateMetrics normalizes the id through SnmpSettingsStore, then builds the list for that
 * template. Each definition carries an OID, a text key or name, a sensor type and a unit, and
 * optionally a scale, a Kind and a SecondOid. Where a scale is given, it turns the device's raw
 * unit into the unit listed, e.g. 0.01 from hundredths of a second to seconds. An id that matches
 * no case gives an empty list. The key helpers match the id through ResolveName, each with its own
 * fallback for unknown ids.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// The device templates of the SNMP monitor: their ids, text keys and the metrics each one
    /// polls. Values follow SensorUnitHelper: throughput in B/s, memory in bytes, times in seconds.
    /// </summary>
    internal static class SnmpTemplates
    {
        /// <summary>
        /// A table column without an instance suffix, unlike the scalar OIDs that end in .0.
        /// </summary>
        private const string HrProcessorLoad = "1.3.6.1.2.1.25.3.3.1.2";
        private const string SysUpTime = "1.3.6.1.2.1.1.3.0";
        private const string UcdMemTotalReal = "1.3.6.1.4.1.2021.4.5.0";
        private const string UcdMemAvailReal = "1.3.6.1.4.1.2021.4.6.0";

        /// <summary>Canonical ids in display order.</summary>
        public static readonly IReadOnlyList<string> AllTemplateIds = new[]
        {
            "system", "network", "nas", "synology", "qnap", "printer", "ups", "custom"
        };

        /// <summary>
        /// An unknown id gives "Snmp.Template.Unknown"; " NAS " gives "Snmp.Template.Nas".
        /// </summary>
        public static string GetTemplateLabelKey(string templateId)
        {
            var name = ResolveName(templateId);
            return name == null ? "Snmp.Template.Unknown" : "Snmp.Template." + name;
        }

        /// <summary>
        /// An unknown id falls back to the System hint rather than to an unknown key.
        /// </summary>
        public static string GetTemplateHintKey(string templateId)
        {
            return "Snmp.Template.Hint." + (ResolveName(templateId) ?? "System");
        }

        /// <summary>
        /// An unknown id gives the plain "Snmp.Host" key.
        /// </summary>
        public static string GetHostLabelKey(string templateId)
        {
            var name = ResolveName(templateId);
            return name == null ? "Snmp.Host" : "Snmp.Host." + name;
        }

        /// <summary>
        /// Case-insensitive match on the id exactly as given.
        /// </summary>
        public static bool UsesNetworkInterface(string templateId)
        {
            return string.Equals(templateId, "network", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Interface indexes start at 1, so anything lower becomes the first interface.</summary>
        public static int NormalizeInterfaceIndex(int index)
        {
            // 0 and -5 both become 1.
            return index < 1 ? 1 : index;
        }

        public static IReadOnlyList<SnmpMetricDefinition> GetTemplateMetrics(string templateId, SnmpDeviceSettings device)
        {
            var metrics = new List<SnmpMetricDefinition>();
            // An id that no case matches leaves the list empty.
            switch (SnmpSettingsStore.NormalizeTemplateId(templateId))
            {
                case "system":
                    metrics.Add(HostCpuLoad());
                    metrics.Add(Uptime());
                    break;
                case "network":
                    // With no device the first interface is used. The index is appended to the in-
                    // and out-octet columns, so index 3 gives "1.3.6.1.2.1.2.2.1.10.3" and
                    // "…16.3".
                    var index = NormalizeInterfaceIndex(device?.NetworkInterfaceIndex ?? 1);
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.2.1.2.2.1.10." + index, "Snmp.Metric.Download", "Throughput", "B/s", true));
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.2.1.2.2.1.16." + index, "Snmp.Metric.Upload", "Throughput", "B/s", true));
                    break;
                case "nas":
                    // CPU load plus total, free and used memory from UCD-SNMP.
                    AddNasMetrics(metrics);
                    break;
                case "synology":
                    AddNasMetrics(metrics);
                    // Adds the CPU temperature from the vendor subtree and uptime on top of the
                    // generic NAS set.
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.4.1.6574.1.2.0", "Snmp.Metric.CpuTemp", "Temperature", "°C"));
                    metrics.Add(Uptime());
                    break;
                case "qnap":
                    // QTS reports these as text such as "12.3 %" or "3955.8 MB"; the poller reads the
                    // leading number.
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.4.1.24681.1.2.1.0", "Snmp.Metric.CpuLoad", "Load", "%"));
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.4.1.24681.1.2.5.0", "Snmp.Metric.CpuTemp", "Temperature", "°C"));
                    // QTS memory is in MB, so the scale 1024 × 1024 gives bytes.
                    AddMemoryMetrics(metrics, "1.3.6.1.4.1.24681.1.2.2.0", "1.3.6.1.4.1.24681.1.2.3.0", 1024d * 1024d);
                    break;
                case "printer":
                    // The page counter is shown as a plain number with no unit.
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.2.1.43.10.2.1.4.1.1", "Snmp.Metric.PagesPrinted", "Factor", string.Empty));
                    // Toner is the supply level (…9.1.1) taken against the maximum capacity in
                    // SecondOid (…8.1.1), times 100; a level of 300 out of 1200 shows as 25 %.
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.2.1.43.11.1.1.9.1.1", "Snmp.Metric.TonerLevel", "Level", "%", scale: 100)
                    {
                        Kind = SnmpMetricKind.Ratio,
                        SecondOid = "1.3.6.1.2.1.43.11.1.1.8.1.1"
                    });
                    break;
                case "ups":
                    // Battery status is shown as a raw number; minutes remaining are scaled by 60
                    // to seconds, so 12 becomes 720 s.
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.2.1.33.1.2.1.0", "Snmp.Metric.UpsBatteryStatus", "Factor", string.Empty));
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.2.1.33.1.2.3.0", "Snmp.Metric.UpsMinutesRemaining", "TimeSpan", "s", scale: 60));
                    metrics.Add(new SnmpMetricDefinition("1.3.6.1.2.1.33.1.2.4.0", "Snmp.Metric.UpsCharge", "Level", "%"));
                    break;
                case "custom":
                    // A blank custom OID adds no metric at all.
                    var oid = device?.CustomOid?.Trim();
                    if (!string.IsNullOrEmpty(oid))
                    {
                        // Unlike the built-in templates, which pass a text key, this passes a
                        // literal name: the trimmed custom name, or else the OID itself.
                        var name = string.IsNullOrWhiteSpace(device.CustomMetricName) ? oid : device.CustomMetricName.Trim();
                        // The unit is trimmed and may stay null; GuessSensorType treats null as
                        // empty.
                        metrics.Add(new SnmpMetricDefinition(oid, name, GuessSensorType(device.CustomUnit), device.CustomUnit?.Trim()));
                    }

                    break;
            }

            return metrics;
        }

        /// <summary>
        /// Sensor type for a unit typed by the user (custom template, extra sensors); unknown units
        /// give a plain number.
        /// </summary>
        public static string GuessSensorType(string unit)
        {
            // Units must match exactly apart from surrounding spaces. "RPM" and "rpm" are both
            // listed, but "c" or "kB" fall to Factor.
            switch ((unit ?? string.Empty).Trim())
            {
                case "°C":
                case "C":
                    return "Temperature";
                case "%":
                    return "Load";
                case "W":
                    return "Power";
                case "V":
                    return "Voltage";
                case "A":
                    return "Current";
                case "RPM":
                case "rpm":
                    return "Fan";
                case "B/s":
                    return "Throughput";
                case "B":
                    return "Data";
                default:
                    return "Factor";
            }
        }

        private static SnmpMetricDefinition HostCpuLoad()
        {
            // HOST-RESOURCES keeps one row per processor; the load is their mean.
            return new SnmpMetricDefinition(HrProcessorLoad, "Snmp.Metric.CpuLoad", "Load", "%") { Kind = SnmpMetricKind.Average };
        }

        /// <summary>
        /// For example, 360000 hundredths × 0.01 give 3600 s.
        /// </summary>
        private static SnmpMetricDefinition Uptime()
        {
            // sysUpTime counts hundredths of a second.
            return new SnmpMetricDefinition(SysUpTime, "Snmp.Metric.Uptime", "TimeSpan", "s", scale: 0.01);
        }

        private static void AddNasMetrics(List<SnmpMetricDefinition> metrics)
        {
            metrics.Add(HostCpuLoad());
            // UCD-SNMP reports memory in kB.
            AddMemoryMetrics(metrics, UcdMemTotalReal, UcdMemAvailReal, 1024d);
        }

        /// <summary>
        /// Used memory is a Difference of the total and free OIDs with the same scale. Total
        /// 8,000,000 and free 2,000,000 kB give 6,000,000 × 1024 bytes used.
        /// </summary>
        private static void AddMemoryMetrics(List<SnmpMetricDefinition> metrics, string totalOid, string freeOid, double scale)
        {
            metrics.Add(new SnmpMetricDefinition(totalOid, "Snmp.Metric.MemoryTotal", "Data", "B", scale: scale));
            metrics.Add(new SnmpMetricDefinition(freeOid, "Snmp.Metric.MemoryFree", "Data", "B", scale: scale));
            metrics.Add(new SnmpMetricDefinition(totalOid, "Snmp.Metric.MemoryUsed", "Data", "B", scale: scale)
            {
                Kind = SnmpMetricKind.Difference,
                SecondOid = freeOid
            });
        }

        /// <summary>
        /// Accepts any case with surrounding spaces and returns the casing the text keys use; null
        /// tells callers to apply their own fallback.
        /// </summary>
        private static string ResolveName(string templateId)
        {
            switch ((templateId ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "system": return "System";
                case "network": return "Network";
                case "nas": return "Nas";
                case "synology": return "Synology";
                case "qnap": return "Qnap";
                case "printer": return "Printer";
                case "ups": return "Ups";
                case "custom": return "Custom";
                default: return null;
            }
        }
    }
}
