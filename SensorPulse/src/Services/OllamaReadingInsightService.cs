/*
 * Asks a local Ollama server to comment on one stored sensor reading and splits its reply for
 * display. TryAnalyzeAsync resolves the endpoint and probes /api/tags through SendAsync with a
 * short timeout. It takes the configured model, or else the first one the server lists. It then
 * posts the prompt from BuildPrompt to /api/generate, and ParseAnswer turns the reply into
 * analysis text plus bullet recommendations. Missing settings, sensor or reading give a disabled
 * result. Every failure other than caller cancellation gives an unavailable result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Services
{
    /// <summary>
    /// Optional analysis of one history reading by a local Ollama server: GET /api/tags first
    /// (2 s) to see that it runs and which model to use, then POST /api/generate (60 s). Lines of
    /// the answer that start with a bullet or a number become recommendations.
    /// </summary>
    internal sealed class OllamaReadingInsightService
    {
        /// <summary>
        /// One static client serves every instance and has no timeout of its own, so each request's
        /// limit comes only from the linked token built in SendAsync.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan GenerateTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Matches leading spaces, then "-", "*", "•" or digits followed by "." or ")", then at
        /// least one space: "2) Clean the fan" matches "2) ", while "2.5 GHz" fails because no
        /// space follows "2.".
        /// </summary>
        private static readonly Regex Bullet = new Regex(@"^\s*(?:[-*•]|\d+[.)])\s+", RegexOptions.Compiled);

        /// <summary>
        /// May be null; TryAnalyzeAsync then returns a disabled result without any network call.
        /// </summary>
        private readonly OllamaSettingsStore.Settings _settings;

        public OllamaReadingInsightService(DatabaseService database)
            : this(OllamaSettingsStore.Load(database))
        {
        }

        /// <summary>
        /// Takes settings directly instead of loading them through OllamaSettingsStore.
        /// </summary>
        internal OllamaReadingInsightService(OllamaSettingsStore.Settings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Never throws except when ct is cancelled; an unreachable server or a failed request
        /// gives an unavailable result.
        /// </summary>
        public async Task<OllamaInsightResult> TryAnalyzeAsync(
            SensorOption sensor,
            SensorReading reading,
            ReadingDetailChartContext chart,
            ReadingTrendSnapshot trend,
            IReadOnlyList<string> contextInsights,
            IReadOnlyList<string> ruleSolutions,
            CancellationToken ct)
        {
            if (_settings == null || !_settings.Enabled || sensor == null || reading == null)
                return OllamaInsightResult.Disabled();

            // Trailing slashes are removed so that an endpoint ending in "/" plus "/api/tags" does
            // not produce a double slash; a blank endpoint falls back to the store's default.
            var endpoint = (string.IsNullOrWhiteSpace(_settings.Endpoint) ? OllamaSettingsStore.DefaultEndpoint : _settings.Endpoint).Trim().TrimEnd('/');
            try
            {
                // The probe runs even when a model is configured, so an unreachable server fails
                // within 2 s instead of after the 60 s generate limit; its model list also
                // supplies the fallback.
                var tags = await SendAsync(HttpMethod.Get, endpoint + "/api/tags", null, ProbeTimeout, ct).ConfigureAwait(false);
                var model = string.IsNullOrWhiteSpace(_settings.Model) ? FirstModel(tags) : _settings.Model.Trim();
                // Reached when no model is configured and the server lists none with a non-blank
                // name.
                if (string.IsNullOrEmpty(model))
                    return OllamaInsightResult.Unavailable(Loc.Get("History.Detail.Ai.Unavailable"));

                // With "stream" false the server answers with one JSON object whose "response"
                // holds the whole text; temperature 0.2 makes the output less random.
                var request = new Dictionary<string, object>
                {
                    ["model"] = model,
                    ["prompt"] = BuildPrompt(sensor, reading, chart, trend, contextInsights, ruleSolutions),
                    ["stream"] = false,
                    ["options"] = new Dictionary<string, object> { ["temperature"] = 0.2 }
                };
                var answer = await SendAsync(HttpMethod.Post, endpoint + "/api/generate", new JavaScriptSerializer().Serialize(request), GenerateTimeout, ct).ConfigureAwait(false);
                // A missing or non-string "response" becomes null, which ParseAnswer treats as an
                // empty answer.
                return ParseAnswer(answer.TryGetValue("response", out var text) ? text as string : null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation propagates; a timeout from the linked source in
                // SendAsync leaves ct uncancelled and falls to the general handler below.
                throw;
            }
            catch (Exception)
            {
                // HTTP errors, timeouts and unreadable JSON all end here as the same localized
                // message.
                return OllamaInsightResult.Unavailable(Loc.Get("History.Detail.Ai.Unavailable"));
            }
        }

        /// <summary>
        /// Returns the response body as a JSON object; a non-2xx status throws in
        /// EnsureSuccessStatusCode, and a body that is not a JSON object fails in Deserialize.
        /// </summary>
        private static async Task<IDictionary<string, object>> SendAsync(HttpMethod method, string url, string json, TimeSpan timeout, CancellationToken ct)
        {
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var request = new HttpRequestMessage(method, url))
            {
                // With the default completion option the body is buffered inside Http.SendAsync,
                // so this limit covers both the send and the download.
                timeoutSource.CancelAfter(timeout);
                if (json != null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var response = await Http.SendAsync(request, timeoutSource.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // MaxJsonLength is raised because the serializer's default length limit could
                    // reject a long generated answer.
                    return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(body);
                }
            }
        }

        /// <summary>
        /// JavaScriptSerializer yields "models" as an array of dictionaries; the first entry with a
        /// non-blank "name" wins, and null comes back when the key or the array is absent.
        /// </summary>
        private static string FirstModel(IDictionary<string, object> tags)
        {
            if (tags == null || !tags.TryGetValue("models", out var models) || !(models is IEnumerable list))
                return null;

            return list.OfType<IDictionary<string, object>>()
                .Select(m => m.TryGetValue("name", out var name) ? name as string : null)
                .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        }

        private static string BuildPrompt(
            SensorOption sensor,
            SensorReading reading,
            ReadingDetailChartContext chart,
            ReadingTrendSnapshot trend,
            IReadOnlyList<string> contextInsights,
            IReadOnlyList<string> ruleSolutions)
        {
            var prompt = new StringBuilder();
            // The reply language follows the current UI language.
            prompt.AppendLine("You help a PC user understand one stored hardware sensor reading. Answer in " + LocalizationService.CurrentLanguage + ".");
            prompt.AppendLine("Sensor: " + sensor.Name + " on " + sensor.HardwareName + " (" + sensor.HardwareType + ", type " + (reading.SensorType ?? sensor.SensorType) + ")");
            // DisplayValue is preferred; otherwise the raw value uses invariant culture plus the
            // reading's unit or the sensor's, and the timestamp has a fixed format, so the prompt
            // does not vary with the UI culture.
            prompt.AppendLine("Value: " + (string.IsNullOrWhiteSpace(reading.DisplayValue)
                ? reading.Value.ToString(CultureInfo.InvariantCulture) + " " + (reading.Unit ?? sensor.Unit)
                : reading.DisplayValue) + " at " + reading.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            prompt.AppendLine("Severity: " + reading.Severity);
            // The chart line is written only when a minimum display exists; the other chart fields
            // are used as they are.
            if (chart != null && !string.IsNullOrWhiteSpace(chart.MinimumDisplay))
                prompt.AppendLine("Chart " + chart.RangeLabel + ": min " + chart.MinimumDisplay + ", max " + chart.MaximumDisplay + ", average " + chart.AverageDisplay);
            if (trend != null && trend.HasTrend)
                prompt.AppendLine("Trend: " + Loc.Get(trend.DirectionKey) + " " + trend.FormattedDelta);
            AppendList(prompt, "Context:", contextInsights);
            AppendList(prompt, "Rule-based recommendations already shown:", ruleSolutions);
            // The requested "- " lines are what the Bullet pattern recognizes, which lets
            // ParseAnswer separate recommendations.
            prompt.AppendLine("Write a short analysis of two to four sentences, then up to five concrete recommendations, each on its own line starting with \"- \".");
            return prompt.ToString();
        }

        private static void AppendList(StringBuilder prompt, string heading, IReadOnlyList<string> lines)
        {
            // A null or empty list omits its heading as well.
            if (lines == null || lines.Count == 0)
                return;

            prompt.AppendLine(heading);
            foreach (var line in lines)
                prompt.AppendLine("- " + line);
        }

        private static OllamaInsightResult ParseAnswer(string text)
        {
            var analysis = new List<string>();
            var recommendations = new List<string>();
            // The text is split on '\n', and Trim drops the '\r' of CRLF endings; order is kept
            // and the count of recommendations is not capped.
            foreach (var rawLine in (text ?? string.Empty).Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0)
                    continue;

                // "- Clean the fan" becomes the recommendation "Clean the fan", "1. Check paste"
                // becomes "Check paste", and any other non-blank line goes to the analysis, joined
                // by newlines.
                var bullet = Bullet.Match(line);
                if (bullet.Success)
                    recommendations.Add(line.Substring(bullet.Length).Trim());
                else
                    analysis.Add(line);
            }

            // A blank or whitespace-only answer is reported as empty rather than as unavailable.
            if (analysis.Count == 0 && recommendations.Count == 0)
                return OllamaInsightResult.Unavailable(Loc.Get("History.Detail.Ai.Empty"));

            return new OllamaInsightResult
            {
                IsAvailable = true,
                Analysis = string.Join(Environment.NewLine, analysis),
                Recommendations = recommendations
            };
        }
    }
}
