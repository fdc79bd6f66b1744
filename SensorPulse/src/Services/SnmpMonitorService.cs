/*
 * Polls SNMP devices on a timer and keeps each device's latest readings in memory. ApplySettings
 * turns the settings into DevicePlan copies and restarts the timer; OnTimer or PollNow runs
 * PollCycle under _pollGate; PollDevice fetches each plan's metrics and optional ping and swaps in
 * a new Values list; AppendCachedSamples turns those lists into SensorSample items. _sync guards
 * the plan list, each plan's Values and the status properties, while _counters holds each counter
 * metric's previous raw value so a rate can span two polls. TestConnection, TestPing and
 * DiscoverInterfaces are one-off calls outside the polling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Polls the configured SNMP devices on a timer and keeps their latest readings for the
    /// dashboard (through SnmpSensorProvider). Nothing here throws: failures end up in LastError,
    /// in a failed test result or in an empty interface list.
    /// </summary>
    public sealed class SnmpMonitorService : IDisposable
    {
        public const string HardwareType = "Snmp";

        private const int RequestTimeoutMs = 2000;
        private const int PingTimeoutMs = 1000;
        /// <summary>Settings arrive on every edit in the SNMP window, so the first poll waits for typing to settle.</summary>
        private const int FirstPollDelayMs = 2000;
        private const string SysDescr = "1.3.6.1.2.1.1.1.0";
        private const string SysName = "1.3.6.1.2.1.1.5.0";
        /// <summary>
        /// ifDescr and ifName are table column prefixes that are walked, so each row's OID ends in
        /// the interface index.
        /// </summary>
        private const string IfDescr = "1.3.6.1.2.1.2.2.1.2";
        private const string IfName = "1.3.6.1.2.1.31.1.1.1.1";

        private static readonly SnmpMetricDefinition PingMetric =
            new SnmpMetricDefinition("ping", "Snmp.Metric.Ping", "TimeSpan", "ms");

        private readonly object _sync = new object();
        private readonly object _pollGate = new object();
        /// <summary>
        /// Keyed by sensor identifier, with the raw value and UTC time of each counter's previous
        /// poll. It has its own lock because Compute runs outside _sync.
        /// </summary>
        private readonly Dictionary<string, (double Raw, DateTime Utc)> _counters = new Dictionary<string, (double Raw, DateTime Utc)>(StringComparer.Ordinal);
        private List<DevicePlan> _plans = new List<DevicePlan>();
        private Timer _timer;
        private bool _disposed;

        public DateTime LastSuccessUtc { get; private set; } = DateTime.MinValue;

        public string LastError { get; private set; }

        /// <summary>
        /// Takes what it needs from the settings at once, because the caller keeps editing the same
        /// instance, and restarts the timer at the poll interval.
        /// </summary>
        public void ApplySettings(SnmpMonitoringSettings settings)
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                // Any of these conditions clears the plans and pauses the timer without disposing
                // it, so a later call can resume it with Change.
                if (settings == null || !LicenseCapabilities.CanUseSnmpMonitoring || !SnmpSettingsStore.HasActiveDevices(settings))
                {
                    _plans = new List<DevicePlan>();
                    LastError = null;
                    _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }

                // Existing plans are indexed by device id, case-insensitively, so a device whose
                // host is unchanged can carry its readings over.
                var previous = _plans.ToDictionary(p => p.Device.Id, StringComparer.OrdinalIgnoreCase);
                var plans = new List<DevicePlan>();
                foreach (var device in settings.Devices.Where(SnmpSettingsStore.IsDeviceConfigured))
                {
                    var plan = BuildPlan(device);
                    // Readings of an unchanged address stay on the dashboard until the next poll.
                    if (previous.TryGetValue(plan.Device.Id, out var old) &&
                        string.Equals(old.Device.Host, plan.Device.Host, StringComparison.OrdinalIgnoreCase))
                    {
                        // The list object is shared with the old plan; PollDevice assigns a fresh
                        // list rather than adding to it.
                        plan.Values = old.Values;
                    }

                    plans.Add(plan);
                }

                _plans = plans;
                // With a normalized interval of 30 s the timer fires 2000 ms after this call, then
                // every 30000 ms. Each call restarts the 2-second delay, so rapid edits keep
                // pushing the first poll back.
                var periodMs = SnmpSettingsStore.NormalizePollInterval(settings.PollIntervalSeconds) * 1000;
                if (_timer == null)
                    _timer = new Timer(OnTimer, null, FirstPollDelayMs, periodMs);
                else
                    _timer.Change(FirstPollDelayMs, periodMs);
            }
        }

        /// <summary>One sample per cached reading, stamped with the caller's poll time.</summary>
        public void AppendCachedSamples(List<SensorSample> samples, DateTime timestamp)
        {
            lock (_sync)
            {
                foreach (var plan in _plans)
                {
                    var label = SnmpSettingsStore.ResolveDeviceLabel(plan.Device);
                    var groupKey = SnmpSettingsStore.BuildGroupKey(plan.Device);
                    foreach (var reading in plan.Values)
                    {
                        var metric = reading.Metric;
                        samples.Add(new SensorSample
                        {
                            Info = new SensorInfo
                            {
                                Identifier = SnmpSettingsStore.BuildIdentifier(plan.Device, IdentifierOid(metric)),
                                Name = metric.LabelKey.StartsWith("Snmp.", StringComparison.Ordinal) ? Loc.Get(metric.LabelKey) : metric.LabelKey,
                                HardwareName = label,
                                HardwareType = HardwareType,
                                SensorType = metric.SensorType,
                                Unit = metric.Unit,
                                GroupKey = groupKey
                            },
                            Value = reading.Value,
                            Timestamp = timestamp
                        });
                    }
                }
            }
        }

        /// <summary>Reads sysName (or sysDescr when the name is empty) from the device.</summary>
        public SnmpTestResult TestConnection(SnmpDeviceSettings device)
        {
            if (string.IsNullOrWhiteSpace(device?.Host))
                return new SnmpTestResult(false, Loc.Get("Snmp.Test.MissingHost"));

            try
            {
                // Both OIDs go in one request; sysName is preferred and sysDescr is the fallback
                // when the name is blank.
                var answers = CreateClient(device).Get(new[] { SysDescr, SysName });
                var name = answers.FirstOrDefault(a => a.Oid == SysName)?.Text;
                var message = string.IsNullOrWhiteSpace(name) ? answers.FirstOrDefault(a => a.Oid == SysDescr)?.Text : name;
                return string.IsNullOrWhiteSpace(message)
                    ? new SnmpTestResult(false, Loc.Get("Snmp.Test.EmptyResponse"))
                    : new SnmpTestResult(true, message.Trim());
            }
            catch (Exception ex)
            {
                return new SnmpTestResult(false, DescribeError(ex));
            }
        }

        /// <summary>On success the message is the round-trip time in ms.</summary>
        public SnmpTestResult TestPing(SnmpDeviceSettings device)
        {
            if (string.IsNullOrWhiteSpace(device?.Host))
                return new SnmpTestResult(false, Loc.Get("Snmp.Test.MissingHost"));

            try
            {
                // The test allows twice the polling ping timeout, 2000 ms, so a slow reply can
                // still pass here.
                var reply = SendPing(device.Host, PingTimeoutMs * 2);
                return reply.Status == IPStatus.Success
                    ? new SnmpTestResult(true, reply.RoundtripTime.ToString(CultureInfo.CurrentCulture))
                    : new SnmpTestResult(false, reply.Status.ToString());
            }
            catch (Exception ex)
            {
                // Ping failures such as an unknown host arrive wrapped in a PingException, so the
                // inner exception is passed on for DescribeError to recognize.
                return new SnmpTestResult(false, DescribeError(ex.InnerException ?? ex));
            }
        }

        /// <summary>The device's interfaces (ifDescr, or ifName where set); empty on any failure.</summary>
        public IReadOnlyList<SnmpInterfaceInfo> DiscoverInterfaces(SnmpDeviceSettings device)
        {
            var result = new List<SnmpInterfaceInfo>();
            try
            {
                var client = CreateClient(device);
                var rows = client.Walk(IfDescr);
                // ifName is walked only when ifDescr returned rows, and its entries are keyed by
                // the last OID arc so they pair with ifDescr rows by interface index.
                var names = rows.Count > 0
                    ? client.Walk(IfName).ToDictionary(r => LastArc(r.Oid), r => r.Text)
                    : new Dictionary<int, string>();
                foreach (var row in rows)
                {
                    var index = LastArc(row.Oid);
                    names.TryGetValue(index, out var name);
                    result.Add(new SnmpInterfaceInfo(index, string.IsNullOrWhiteSpace(name) ? row.Text : name));
                }
            }
            catch
            {
                // Any failure, including one in the second walk, discards partial rows, so the
                // caller gets an empty list rather than a half-read table.
                result.Clear();
            }

            return result;
        }

        /// <summary>Runs one poll of every device now, waiting for a poll already running.</summary>
        internal void PollNow()
        {
            // Unlike OnTimer's TryEnter, this waits for a running poll to finish and then polls
            // again.
            lock (_pollGate)
                PollCycle();
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                // Replacing the list makes a poll already in progress drop its status at the end,
                // because PollCycle's reference check no longer matches.
                _plans = new List<DevicePlan>();
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void OnTimer(object state)
        {
            // A poll still running (slow or offline devices) makes this tick skip.
            if (!Monitor.TryEnter(_pollGate))
                return;

            try
            {
                PollCycle();
            }
            finally
            {
                Monitor.Exit(_pollGate);
            }
        }

        private void PollCycle()
        {
            List<DevicePlan> plans;
            // The reference is read once; ApplySettings replaces the list rather than changing it,
            // so the loop can run its slow network calls without holding _sync.
            lock (_sync)
                plans = _plans;

            if (plans.Count == 0)
                return;

            var errors = new List<string>();
            var anySuccess = false;
            foreach (var plan in plans)
            {
                var error = PollDevice(plan);
                if (error == null)
                    anySuccess = true;
                else
                    errors.Add(SnmpSettingsStore.ResolveDeviceLabel(plan.Device) + ": " + error);
            }

            lock (_sync)
            {
                // If settings were applied during the poll, _plans is a different list, and this
                // poll's status is dropped so it cannot overwrite the state for the new
                // configuration.
                if (!ReferenceEquals(plans, _plans))
                    return;

                if (anySuccess)
                    LastSuccessUtc = DateTime.UtcNow;
                // LastSuccessUtc advances when at least one device answered. LastError joins every
                // failing device as "label: error" with "; " and is null only when all succeeded.
                LastError = errors.Count == 0 ? null : string.Join("; ", errors);
            }
        }

        /// <summary>Returns null on success, else the error text.</summary>
        private string PollDevice(DevicePlan plan)
        {
            string error = null;
            var values = new List<(SnmpMetricDefinition Metric, double Value)>();
            if (plan.Metrics.Count > 0)
            {
                try
                {
                    var client = CreateClient(plan.Device);
                    // Average metrics are walked separately, so they are left out of the single
                    // Get. Two-OID metrics contribute both OIDs, and normalizing before Distinct
                    // sends a shared OID only once.
                    var oids = plan.Metrics
                        .Where(m => m.Kind != SnmpMetricKind.Average)
                        .SelectMany(m => m.SecondOid == null ? new[] { m.Oid } : new[] { m.Oid, m.SecondOid })
                        .Select(SnmpV2cClient.NormalizeOid)
                        .Distinct()
                        .ToList();
                    var answers = new Dictionary<string, SnmpVarBind>(StringComparer.Ordinal);
                    if (oids.Count > 0)
                    {
                        foreach (var answer in client.Get(oids))
                            answers[answer.Oid] = answer;
                    }

                    // The device counts as answering if the Get or any walk returned data.
                    // Individual metrics with no value do not make the poll an error.
                    var answered = answers.Count > 0;
                    foreach (var metric in plan.Metrics)
                    {
                        double? value;
                        if (metric.Kind == SnmpMetricKind.Average)
                        {
                            var rows = client.Walk(metric.Oid).Where(r => r.Number.HasValue).ToList();
                            answered |= rows.Count > 0;
                            // Rows 10, 20 and 30 with Scale 1 give 20; rows without a number are
                            // skipped, and a walk with no numeric rows gives no value.
                            value = rows.Count > 0 ? rows.Average(r => r.Number.Value) * metric.Scale : (double?)null;
                        }
                        else
                        {
                            value = Compute(metric, answers, SnmpSettingsStore.BuildIdentifier(plan.Device, IdentifierOid(metric)));
                        }

                        // NaN and infinite results are left out, so that metric is missing from
                        // this poll's readings.
                        if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
                            values.Add((metric, value.Value));
                    }

                    if (!answered)
                        error = Loc.Get("Snmp.Error.EmptyResponse");
                }
                catch (Exception ex)
                {
                    error = DescribeError(ex);
                }
            }
            else if (!plan.PingEnabled)
            {
                error = Loc.Get("Snmp.Error.NoMetrics");
            }

            // Ping runs after the SNMP requests and is added even when it fails, as NaN, so the
            // ping sensor shows no reading instead of disappearing.
            if (plan.PingEnabled)
                values.Add((PingMetric, PingRoundTripMs(plan.Device.Host)));

            // AppendCachedSamples reads Values under the same lock. The whole list is swapped in
            // one assignment, so a reader sees either the previous poll or this one, never a mix.
            lock (_sync)
                plan.Values = values;
            return error;
        }

        private double? Compute(SnmpMetricDefinition metric, Dictionary<string, SnmpVarBind> answers, string identifier)
        {
            if (!answers.TryGetValue(SnmpV2cClient.NormalizeOid(metric.Oid), out var first) || !first.Number.HasValue)
                return null;

            var value = first.Number.Value;
            if (metric.SecondOid != null)
            {
                if (!answers.TryGetValue(SnmpV2cClient.NormalizeOid(metric.SecondOid), out var second) || !second.Number.HasValue)
                    return null;

                if (metric.Kind == SnmpMetricKind.Difference)
                {
                    // For example, a first value of 8000 and a second of 3000 give 5000 before
                    // Scale is applied.
                    value -= second.Number.Value;
                }
                else
                {
                    // Printer-MIB uses negative levels for "unknown" or "some remaining".
                    if (value < 0 || second.Number.Value <= 0)
                        return null;
                    // For example, a level of 40 against a second value of 200 gives 0.2, which
                    // Scale then multiplies.
                    value /= second.Number.Value;
                }
            }

            if (!metric.IsCounter)
                return value * metric.Scale;

            // Counters turn into a rate against the previous poll; the first poll only records.
            var now = DateTime.UtcNow;
            bool known;
            (double Raw, DateTime Utc) previous;
            lock (_counters)
            {
                known = _counters.TryGetValue(identifier, out previous);
                // The new raw value is stored even when no rate can be returned yet, so the next
                // poll has a baseline.
                _counters[identifier] = (value, now);
            }

            if (!known)
                return null;

            var seconds = (now - previous.Utc).TotalSeconds;
            var delta = value - previous.Raw;
            // A drop in a Counter32 is taken as one wrap past 2^32: previous 4294967000 and
            // current 200 give -4294966800 + 4294967296 = 496. A drop in any other counter type
            // yields no value.
            if (delta < 0 && first.Type == SnmpV2cClient.TypeCounter32)
                delta += 4294967296d;
            if (seconds <= 0 || delta < 0)
                return null;

            // A delta of 1500 over 30 seconds with Scale 8 gives 1500 / 30 * 8 = 400.
            return delta / seconds * metric.Scale;
        }

        private static DevicePlan BuildPlan(SnmpDeviceSettings device)
        {
            // Disabled metric keys are matched case-insensitively. Enabled extra sensors with an
            // OID are then appended, using the trimmed OID as the name when no name is given.
            var metrics = SnmpTemplates.GetTemplateMetrics(device.TemplateId, device)
                .Where(m => device.DisabledMetrics == null ||
                            !device.DisabledMetrics.Any(k => string.Equals(k, m.MetricKey, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var extra in device.ExtraSensors ?? new List<SnmpExtraMetricSettings>())
            {
                if (extra == null || !extra.Enabled || string.IsNullOrWhiteSpace(extra.Oid))
                    continue;

                var oid = extra.Oid.Trim();
                var name = string.IsNullOrWhiteSpace(extra.Name) ? oid : extra.Name.Trim();
                metrics.Add(new SnmpMetricDefinition(oid, name, SnmpTemplates.GuessSensorType(extra.Unit), extra.Unit?.Trim()));
            }

            return new DevicePlan
            {
                // Only what the poll and the sample labels read is kept.
                Device = new SnmpDeviceSettings
                {
                    Id = device.Id,
                    Host = device.Host.Trim(),
                    Port = device.Port,
                    Community = device.Community,
                    DeviceLabel = device.DeviceLabel
                },
                PingEnabled = device.PingEnabled,
                Metrics = metrics
            };
        }

        private static string IdentifierOid(SnmpMetricDefinition metric)
        {
            // Derived readings name both OIDs, so "RAM used" does not collide with "RAM total".
            return metric.SecondOid == null ? metric.Oid : metric.Oid + "-" + metric.SecondOid;
        }

        private static SnmpV2cClient CreateClient(SnmpDeviceSettings device)
        {
            // A port of 0 or below falls back to SnmpSettingsStore.DefaultPort.
            return new SnmpV2cClient(device.Host, device.Port > 0 ? device.Port : SnmpSettingsStore.DefaultPort, device.Community, RequestTimeoutMs);
        }

        private static PingReply SendPing(string host, int timeoutMs)
        {
            using (var ping = new Ping())
                return ping.Send(SnmpV2cClient.ResolveAddress(host), timeoutMs);
        }

        /// <summary>NaN while the device does not answer.</summary>
        private static double PingRoundTripMs(string host)
        {
            try
            {
                var reply = SendPing(host, PingTimeoutMs);
                return reply.Status == IPStatus.Success ? reply.RoundtripTime : double.NaN;
            }
            catch
            {
                return double.NaN;
            }
        }

        private static string DescribeError(Exception ex)
        {
            // A timeout is reported with the same text as an empty response, since the device gave
            // no answer either way.
            if (ex is TimeoutException)
                return Loc.Get("Snmp.Test.EmptyResponse");

            if (ex is SocketException socket &&
                (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData))
            {
                return Loc.Get("Snmp.Test.InvalidHost");
            }

            return ex.Message;
        }

        private static int LastArc(string oid)
        {
            var dot = oid.LastIndexOf('.');
            // The text after the last dot is parsed, so an ifDescr row OID ending in ".12" gives
            // 12. A non-numeric tail gives 0, and an OID with no dot is parsed whole.
            return int.TryParse(oid.Substring(dot + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ? index : 0;
        }

        /// <summary>
        /// The poll-time copy of one device: its connection fields, the metrics to read, and the
        /// Values list that each poll replaces.
        /// </summary>
        private sealed class DevicePlan
        {
            public SnmpDeviceSettings Device;
            public bool PingEnabled;
            public List<SnmpMetricDefinition> Metrics;
            public List<(SnmpMetricDefinition Metric, double Value)> Values = new List<(SnmpMetricDefinition Metric, double Value)>();
        }
    }

    public sealed class SnmpTestResult
    {
        public SnmpTestResult(bool success, string message)
        {
            Success = success;
            Message = message ?? string.Empty;
        }

        public bool Success { get; }

        public string Message { get; }
    }

    public sealed class SnmpInterfaceInfo
    {
        public SnmpInterfaceInfo(int index, string description)
        {
            Index = index;
            Description = description ?? string.Empty;
        }

        public int Index { get; }

        public string Description { get; }
    }
}
