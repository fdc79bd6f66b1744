/*
 * Runs the Ollama insight service against a small HTTP listener on the loopback address. The
 * listener answers the tags probe with two model names and answers generate with a canned text,
 * while keeping the generate request body for inspection. The tests check how the answer is split
 * into analysis and recommendations, which model and prompt content are sent, and which status
 * text appears for an empty answer, an unreachable server and a disabled setting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.ReadingDetail
{
    public class OllamaReadingInsightServiceTests
    {
        private static readonly SensorOption Sensor = new SensorOption("/amdcpu/0/temperature/2", "Core (Tctl)", "Ryzen 7", "°C", "Temperature", "Cpu");
        private static readonly SensorReading Reading = new SensorReading
        {
            Value = 91, DisplayValue = "91 °C", SensorType = "Temperature", Unit = "°C", Severity = SensorSeverity.Critical, Timestamp = DateTime.Now
        };

        /// <summary>Test stand-in for a local Ollama server on 127.0.0.1: answers /api/tags and /api/generate.</summary>
        internal sealed class FakeOllama : IDisposable
        {
            /// <summary>
            /// Serves every request on a background thread until Dispose closes it.
            /// </summary>
            private readonly HttpListener _listener = new HttpListener();

            /// <summary>
            /// The answer is placed into the JSON reply unescaped, so callers pass a quoted JSON
            /// string literal with its own escapes.
            /// </summary>
            public FakeOllama(string answer)
            {
                // Binding to port 0 lets the OS choose a free port; that number is read off and
                // the probe is stopped so the HTTP listener can take the port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _listener.Prefixes.Add(Endpoint + "/");
                _listener.Start();
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        try
                        {
                            // GetContext blocks until a request arrives; once the listener is
                            // closed it throws, and the catch below ends the thread.
                            var context = _listener.GetContext();
                            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                            var path = context.Request.Url.AbsolutePath;
                            // Only the generate body is kept, so the tests can inspect the prompt
                            // and model that were actually sent.
                            if (path == "/api/generate")
                                GenerateRequest = body;
                            var reply = path == "/api/tags"
                                ? "{\"models\":[{\"name\":\"llama3.2:latest\"},{\"name\":\"qwen\"}]}"
                                : "{\"model\":\"llama3.2:latest\",\"response\":" + answer + ",\"done\":true}";
                            var bytes = Encoding.UTF8.GetBytes(reply);
                            context.Response.ContentType = "application/json";
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            public string Endpoint { get; }

            /// <summary>
            /// Written by the server thread and read by the test after the awaited call has
            /// returned.
            /// </summary>
            public string GenerateRequest { get; private set; }

            /// <summary>
            /// Closing the listener makes later requests fail; the second test relies on this to
            /// get the unavailable status.
            /// </summary>
            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// With the default empty model, the test expects the first model name from the tags reply
        /// to be used in the generate request.
        /// </summary>
        private static OllamaInsightResult Analyze(string endpoint, string model = "")
        {
            var service = new OllamaReadingInsightService(new OllamaSettingsStore.Settings { Endpoint = endpoint, Model = model });
            var trend = new ReadingTrendSnapshot { HasTrend = true, DirectionKey = "History.Detail.Trend.Rising", FormattedDelta = "+6 °C" };
            // Passes a rising trend of +6 °C, one context line and one solution, which should
            // reach the prompt; .Result blocks until the call completes.
            return service.TryAnalyzeAsync(Sensor, Reading, null, trend, new[] { "Peak of the range" }, new[] { "Clean the fans" }, CancellationToken.None).Result;
        }

        [Fact]
        public void Analysis_ProbesThenGenerates_SplittingBulletLinesIntoRecommendations()
        {
            // Two prose lines, then one bullet starting with "- " and one starting with "2. ",
            // inside a JSON string with escaped newlines.
            using (var ollama = new FakeOllama("\"The CPU ran hot under load.\\nCooling is likely short.\\n- Check the cooler\\n2. Lower the power limit\""))
            {
                // The endpoint has a trailing slash here and none in the next test, so both forms
                // must be accepted.
                var result = Analyze(ollama.Endpoint + "/");

                Assert.True(result.IsAvailable);
                // The prose lines are joined with Environment.NewLine, and the bullet markers are
                // removed from the recommendations.
                Assert.Equal("The CPU ran hot under load." + Environment.NewLine + "Cooling is likely short.", result.Analysis);
                Assert.Equal(new[] { "Check the cooler", "Lower the power limit" }, result.Recommendations);
                Assert.Contains("\"model\":\"llama3.2:latest\"", ollama.GenerateRequest);
                Assert.Contains("\"stream\":false", ollama.GenerateRequest);
                Assert.Contains("91 °C", ollama.GenerateRequest);
                Assert.Contains("Clean the fans", ollama.GenerateRequest);
            }
        }

        [Fact]
        public void Analysis_IsUnavailableWithoutServerOrAnswer_AndOffWhenDisabled()
        {
            // An answer holding only spaces and a newline counts as no answer.
            using (var ollama = new FakeOllama("\"  \\n \""))
            {
                var empty = Analyze(ollama.Endpoint, "qwen");
                Assert.False(empty.IsAvailable);
                Assert.Equal(Loc.Get("History.Detail.Ai.Empty"), empty.StatusText);
                Assert.Contains("\"model\":\"qwen\"", ollama.GenerateRequest);
                // Closing the server while still inside the using block leaves a dead endpoint for
                // the next call.
                ollama.Dispose();

                Assert.Equal(Loc.Get("History.Detail.Ai.Unavailable"), Analyze(ollama.Endpoint).StatusText);
            }

            // A disabled service must return its status without a server, even with null trend,
            // insights and solutions.
            var disabled = new OllamaReadingInsightService(new OllamaSettingsStore.Settings { Enabled = false })
                .TryAnalyzeAsync(Sensor, Reading, null, null, null, null, CancellationToken.None).Result;
            Assert.Equal(Loc.Get("History.Detail.Ai.Disabled"), disabled.StatusText);
        }
    }
}
