/*
 * Starts LocalSensorApiServer on a free loopback port with stub handlers and calls it over HTTP.
 * It checks status codes, the sensors JSON from LocalSensorApiJsonBuilder, and the token rules. It
 * then restarts without a token, stops the server, and checks that LocalSensorApiActivityTracker's
 * static event counts only requests from other machines.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.LocalApi
{
    public class LocalSensorApiServerTests
    {
        private const string Token = "0123456789abcdef";

        /// <summary>
        /// Binding port 0 makes the system pick a free port, which is read and released for the
        /// server to bind.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Sends a GET with a Bearer header only when bearer is given, blocks on the result, and
        /// returns the status and body.
        /// </summary>
        private static (HttpStatusCode Status, string Body) Get(HttpClient client, string url, string bearer = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (bearer != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using (var response = client.SendAsync(request).Result)
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Api_ServesHealthAndSensors_WithTheTokenAskedForOnceOneIsSet()
        {
            var cpu = new SensorViewModel(new SensorInfo
            {
                Identifier = "/amdcpu/0/load/0", Name = "CPU Total", HardwareName = "Ryzen", HardwareType = "Cpu",
                SensorType = "Load", Unit = "%", GroupKey = "cpu"
            });
            // 12 becomes the view model's reading and shows as "min":12 in the JSON.
            cpu.Update(12, SensorSeverity.Normal);
            // The poll entry for the same id supplies the live value: the JSON shows 97.5 and
            // Critical.
            var poll = new Dictionary<string, LocalApiSensorReading>
            {
                ["/amdcpu/0/load/0"] = new LocalApiSensorReading { Value = 97.5, HasReading = true, Severity = SensorSeverity.Critical }
            };
            var deferred = new List<LocalSensorApiJsonBuilder.LocalApiDeferredSensorEntry>
            {
                new LocalSensorApiJsonBuilder.LocalApiDeferredSensorEntry
                {
                    // A NaN value is written as "hasReading":false even though HasReading is true.
                    Info = new SensorInfo { Identifier = "snmp://nas/1/ping", Name = "Ping", SensorType = "TimeSpan", Unit = "ms" },
                    Reading = new LocalApiSensorReading { Value = double.NaN, HasReading = true }
                }
            };
            // Captures the id and minutes the history route passes on.
            string historyId = null;
            // The alerts handler throws, which the server answers with 500. With no quicklook
            // handler set, that route answers 503.
            var handlers = new LocalSensorApiHandlers
            {
                Sensors = () => LocalSensorApiJsonBuilder.BuildSensorsJson(new[] { cpu }, poll, deferred),
                History = (id, minutes) => { historyId = id + "|" + minutes; return "[]"; },
                Alerts = () => throw new InvalidOperationException("alerts broke")
            };
            var port = FreePort();
            var root = "http://127.0.0.1:" + port;

            var remoteActivity = 0;
            EventHandler onActivity = (_, __) => remoteActivity++;
            LocalSensorApiActivityTracker.ActivityRecorded += onActivity;

            using (var server = new LocalSensorApiServer())
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                // With a token set, /api/sensors answers 401 without it or with a wrong one, while
                // /api/health answers without it.
                server.Start(port, handlers, Token, remoteAccessEnabled: false);
                Assert.True(server.IsRunning);

                var health = Get(client, root + "/api/health");
                Assert.Equal(HttpStatusCode.OK, health.Status);
                Assert.Contains("\"status\":\"ok\"", health.Body);

                Assert.Equal(HttpStatusCode.Unauthorized, Get(client, root + "/api/sensors").Status);
                Assert.Equal(HttpStatusCode.Unauthorized, Get(client, root + "/api/sensors", "wrong-token-0000").Status);
                var sensors = Get(client, root + "/api/sensors", Token);
                Assert.Equal(HttpStatusCode.OK, sensors.Status);
                Assert.Contains("\"id\":\"/amdcpu/0/load/0\"", sensors.Body);
                Assert.Contains("\"value\":97.5", sensors.Body);
                Assert.Contains("\"severity\":\"Critical\"", sensors.Body);
                Assert.Contains("\"min\":12", sensors.Body);
                Assert.Contains("\"id\":\"snmp://nas/1/ping\",\"name\":\"Ping\"", sensors.Body);
                Assert.Contains("\"hasReading\":false", sensors.Body);

                // The id arrives percent-encoded and reaches the handler decoded; the token here
                // is in the query string.
                Assert.Equal(HttpStatusCode.OK, Get(client, root + "/api/history/%2Famdcpu%2F0%2Fload%2F0?minutes=5&token=" + Token).Status);
                Assert.Equal("/amdcpu/0/load/0|5", historyId);
                Assert.Equal(HttpStatusCode.InternalServerError, Get(client, root + "/api/alerts", Token).Status);
                Assert.Equal(HttpStatusCode.ServiceUnavailable, Get(client, root + "/api/quicklook", Token).Status);
                Assert.Equal(HttpStatusCode.NotFound, Get(client, root + "/api/nothing", Token).Status);

                // A restart without a token opens the API on this PC again.
                server.Start(port, handlers, null, remoteAccessEnabled: false);
                // After starting again with a null token, /api/sensors answers without one.
                Assert.Equal(HttpStatusCode.OK, Get(client, root + "/api/sensors").Status);

                server.Stop();
                Assert.False(server.IsRunning);
                // After Stop nothing listens on the port, so the request throws.
                Assert.ThrowsAny<Exception>(() => Get(client, root + "/api/health"));
            }

            // Calls from this PC are no remote activity; a client on the LAN is.
            Assert.Equal(0, remoteActivity);
            LocalSensorApiActivityTracker.RecordRequest("/api/companion", IPAddress.Parse("192.168.1.50"));
            LocalSensorApiActivityTracker.ActivityRecorded -= onActivity;
            Assert.Equal(1, remoteActivity);
            Assert.Equal("192.168.1.50", LocalSensorApiActivityTracker.LastRemoteClient);
        }
    }
}
