/*
 * Exercises SnmpMonitorService against a FakeSnmpAgent on loopback. Settings go in through
 * ApplySettings, PollNow polls, and readings are read back through the static SnmpSensorProvider
 * once Bind has pointed it at the service. The tests cover template metrics with extras and ping,
 * counter rates across a Counter32 wrap, connection tests, interface discovery, a poll the agent
 * ignores, and host input checking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Snmp
{
    public class SnmpMonitorServiceTests
    {
        /// <summary>
        /// Points the device at loopback; the 300-second interval is far longer than any test runs.
        /// </summary>
        private static SnmpMonitoringSettings Settings(SnmpDeviceSettings device)
        {
            device.Host = "127.0.0.1";
            return new SnmpMonitoringSettings { Enabled = true, PollIntervalSeconds = 300, Devices = new List<SnmpDeviceSettings> { device } };
        }

        private static List<SensorSample> Samples()
        {
            var samples = new List<SensorSample>();
            // AppendSamples reads from whichever service was last passed to Bind.
            SnmpSensorProvider.AppendSamples(samples, DateTime.Now);
            return samples;
        }

        [Fact]
        public void Poll_ReadsTheNasTemplateExtrasAndPing_AsSnmpSensorsOfTheDevice()
        {
            using (var agent = new FakeSnmpAgent())
            using (var service = new SnmpMonitorService())
            {
                // Two CPU load rows of 20 and 40; the assertion below expects their average, 30.
                agent.SetInteger("1.3.6.1.2.1.25.3.3.1.2.196608", 20);
                agent.SetInteger("1.3.6.1.2.1.25.3.3.1.2.196609", 40);
                // Total 4096 and free 1024; used is expected as (4096 - 1024) * 1024 = 3072 *
                // 1024, so the values are scaled by 1024.
                agent.SetInteger("1.3.6.1.4.1.2021.4.5.0", 4096);
                agent.SetInteger("1.3.6.1.4.1.2021.4.6.0", 1024);
                // The text "47 C/116 F" must come out as 47, and the extra's "°C" unit makes it a
                // Temperature sensor.
                agent.SetText("1.3.6.1.4.1.24681.1.2.5.0", "47 C/116 F");
                var device = new SnmpDeviceSettings
                {
                    Id = "Nas1", Port = agent.Port, TemplateId = "nas", DeviceLabel = "Storage",
                    DisabledMetrics = new List<string> { "snmp.metric.memoryfree" },
                    ExtraSensors = new List<SnmpExtraMetricSettings>
                    {
                        new SnmpExtraMetricSettings { Oid = ".1.3.6.1.4.1.24681.1.2.5.0", Name = "Disk temp", Unit = "°C", Enabled = true },
                        new SnmpExtraMetricSettings { Oid = "1.3.6.1.9.9", Name = "Off", Enabled = false }
                    }
                };
                service.ApplySettings(Settings(device));
                SnmpSensorProvider.Bind(service);
                service.PollNow();

                // ToDictionary throws on a repeated name, so this also checks that sensor names
                // are unique.
                var samples = Samples().ToDictionary(s => s.Info.Name);
                Assert.Null(service.LastError);
                Assert.True(service.LastSuccessUtc > DateTime.UtcNow.AddMinutes(-1));
                string cpuLoad = Loc.Get("Snmp.Metric.CpuLoad"), total = Loc.Get("Snmp.Metric.MemoryTotal"), used = Loc.Get("Snmp.Metric.MemoryUsed");
                Assert.Equal(new[] { cpuLoad, "Disk temp", Loc.Get("Snmp.Metric.Ping"), total, used }.OrderBy(k => k), samples.Keys.OrderBy(k => k));
                Assert.Equal(30, samples[cpuLoad].Value);
                Assert.Equal(3072 * 1024, samples[used].Value);
                Assert.Equal(47, samples["Disk temp"].Value);
                Assert.Equal("Temperature", samples["Disk temp"].Info.SensorType);
                Assert.True(samples[Loc.Get("Snmp.Metric.Ping")].Value >= 0);
                var cpu = samples[cpuLoad].Info;
                Assert.Equal("Snmp", cpu.HardwareType);
                Assert.Equal("Storage", cpu.HardwareName);
                // The Id "Nas1" appears in lower case, and the identifier ends at the table OID
                // without the row suffix .196608.
                Assert.Equal("snmp:nas1", cpu.GroupKey);
                Assert.Equal("snmp://127.0.0.1/nas1/1.3.6.1.2.1.25.3.3.1.2", cpu.Identifier);
                Assert.NotEqual(samples[total].Info.Identifier, samples[used].Info.Identifier);

                // Switching monitoring off stops the readings and clears the error.
                service.ApplySettings(new SnmpMonitoringSettings { Enabled = false, Devices = new List<SnmpDeviceSettings> { device } });
                Assert.Empty(Samples());
            }
        }

        [Fact]
        public void NetworkCounters_BecomeARate_AcrossACounter32Wrap()
        {
            using (var agent = new FakeSnmpAgent())
            using (var service = new SnmpMonitorService())
            {
                long octets = 4294967296L - 4000;
                // Each request adds 3000 modulo 2^32: the first poll reads 2^32 - 1000, the second
                // reads 2000, and the rate must count the wrapped delta as 3000. Interlocked is
                // used because the agent thread runs this function.
                agent.Set("1.3.6.1.2.1.2.2.1.10.2", 0x41, () => FakeSnmpAgent.Unsigned(Interlocked.Add(ref octets, 3000) % 4294967296L));
                // 0x41 is the Counter32 tag; a constant upload counter must give a rate of 0.
                agent.SetInteger("1.3.6.1.2.1.2.2.1.16.2", 5, 0x41);
                var device = new SnmpDeviceSettings { Port = agent.Port, TemplateId = "network", NetworkInterfaceIndex = 2, PingEnabled = false };
                service.ApplySettings(Settings(device));
                SnmpSensorProvider.Bind(service);

                service.PollNow();
                // The first poll has no earlier counter to compare against, and ping is off, so
                // there is nothing to report yet.
                Assert.Empty(Samples());
                Thread.Sleep(600);
                service.PollNow();

                var samples = Samples().ToDictionary(s => s.Info.Name);
                var download = samples[Loc.Get("Snmp.Metric.Download")];
                // At least 0.6 s and, going by the range, at most 5 s pass between the polls, so
                // 3000 octets give 600 to 5000 per second.
                Assert.InRange(download.Value, 3000 / 5.0, 3000 / 0.6);
                Assert.Equal("Throughput", download.Info.SensorType);
                Assert.Equal(0, samples[Loc.Get("Snmp.Metric.Upload")].Value);
            }
        }

        [Fact]
        public void Tests_AndDiscovery_AnswerFromTheAgent_AndAnUnansweredPollReportsNoResponse()
        {
            using (var agent = new FakeSnmpAgent())
            using (var service = new SnmpMonitorService())
            {
                agent.SetText("1.3.6.1.2.1.1.1.0", "Linux nas 5.10");
                agent.SetText("1.3.6.1.2.1.1.5.0", "nas01");
                agent.SetText("1.3.6.1.2.1.2.2.1.2.1", "eth0");
                agent.SetText("1.3.6.1.2.1.2.2.1.2.2", "eth1");
                agent.SetText("1.3.6.1.2.1.31.1.1.1.1.2", "lan2");
                agent.SetInteger("1.3.6.1.2.1.2.2.1.10.1", 1, 0x41);
                var device = new SnmpDeviceSettings { Host = "127.0.0.1", Port = agent.Port };

                var test = service.TestConnection(device);
                Assert.True(test.Success);
                // The success message is the sysName value, "nas01".
                Assert.Equal("nas01", test.Message);
                Assert.True(service.TestPing(device).Success);
                var interfaces = service.DiscoverInterfaces(device);
                // Index 2's ifName "lan2" replaces its ifDescr "eth1"; index 1 has no ifName and
                // keeps "eth0".
                Assert.Equal(new[] { "1 eth0", "2 lan2" }, interfaces.Select(i => i.Index + " " + i.Description));

                // A device without a host is refused before anything is sent.
                Assert.Equal(Loc.Get("Snmp.Test.MissingHost"), service.TestConnection(new SnmpDeviceSettings()).Message);

                // An agent that ignores the community never answers.
                agent.Community = "secret";
                service.ApplySettings(Settings(new SnmpDeviceSettings { Port = agent.Port, PingEnabled = false }));
                service.PollNow();
                // The agent drops the request, so the poll records the empty-response text as
                // LastError.
                Assert.Contains(Loc.Get("Snmp.Test.EmptyResponse"), service.LastError);
            }
        }

        [Theory]
        [InlineData("192.168.1.20", true)]
        [InlineData("nas-01.fritz.box.", true)]
        [InlineData("[fe80::1%4]", true)]
        [InlineData("1.2.3", false)]
        [InlineData("http://router", false)]
        [InlineData("-nas.local", false)]
        [InlineData("my nas", false)]
        public void HostInput_IsCheckedAsIpv4Ipv6OrDnsName(string host, bool plausible)
        {
            // A trailing dot and a bracketed IPv6 address with a zone pass; three numeric parts, a
            // URL scheme, a leading hyphen and a space fail.
            Assert.Equal(plausible, SnmpHostAddressHelper.IsPlausibleHostInput(host));
        }
    }
}
