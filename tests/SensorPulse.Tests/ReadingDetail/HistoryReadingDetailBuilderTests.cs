/*
 * Builds the detail content for one critical CPU temperature reading and checks each part against
 * the localized texts: the status summary, the intro, the threshold text, the context lines, the
 * rule-based solutions and the nearby alert read from a test database. It then merges an AI
 * insight into the same content object and checks the result.
 */
using System;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.Tests.Database;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.ReadingDetail
{
    public class HistoryReadingDetailBuilderTests
    {
        [Fact]
        public void Content_ExplainsACriticalReading_WithTrendThresholdsAndNearbyAlerts()
        {
            const string id = "/amdcpu/0/temperature/2";
            var at = new DateTime(2024, 5, 4, 20, 15, 0);
            var sensor = new SensorOption(id, "Core (Tctl)", "Ryzen 7", "°C", "Temperature", "Cpu");
            // Makes readings of the same sensor, offset in minutes from the reading under test, so
            // the chart and the reading share one identifier.
            SensorReading Point(int minutes, double value, SensorSeverity severity = SensorSeverity.Normal) => new SensorReading
            {
                SensorIdentifier = id, SensorName = "Core (Tctl)", SensorType = "Temperature", Unit = "°C",
                HardwareType = "Cpu", Value = value, Severity = severity, Timestamp = at.AddMinutes(minutes)
            };
            var reading = Point(0, 93, SensorSeverity.Critical);
            // The chart series is 80, 85, 93 and 88, so the reading under test is both the peak
            // and part of a rise.
            var chart = new ReadingDetailChartContext { ChartReadings = new[] { Point(-2, 80), Point(-1, 85), reading, Point(1, 88) } };
            using var database = TestDatabase.Create(out _);
            // The alert is stored five minutes before the reading; the assertions below expect it
            // to count as one nearby alert and to show its message.
            database.SaveAlert(new AlertEntry
            {
                SensorIdentifier = id, SensorName = "Core (Tctl)", HardwareName = "Ryzen 7", Value = 91, Unit = "°C",
                Severity = SensorSeverity.Critical, Message = "CPU too hot", Timestamp = at.AddMinutes(-5)
            });

            var content = HistoryReadingDetailBuilder.Build(sensor, reading, new AlertService(), chart, database);

            var shown = SensorUnitHelper.Format("Temperature", "°C", 93);
            Assert.Equal(Loc.Format("History.Detail.Status.Temperature.Critical", "Core (Tctl)", "Ryzen 7", shown), content.Summary);
            Assert.StartsWith(Loc.Get("History.Detail.Intro.Temperature"), content.Explanation);
            // 80 and 90 are the Temperature warning and critical limits that a fresh AlertService
            // is expected to hold.
            Assert.Equal(Loc.Format("History.Detail.Threshold.HigherIsWorse",
                SensorUnitHelper.Format("Temperature", "°C", 80), SensorUnitHelper.Format("Temperature", "°C", 90)), content.ThresholdText);
            Assert.Contains(Loc.Format("History.Detail.Context.NearbyAlerts", 1), content.ContextInsights);
            Assert.Contains(content.ContextInsights, line => line.EndsWith("CPU too hot", StringComparison.Ordinal));
            // 93 is the largest value in the chart series, which produces the maximum insight.
            Assert.Contains(Loc.Get("History.Detail.Context.IsMaximum"), content.ContextInsights);
            Assert.Contains(Loc.Get("History.Detail.Solution.Temperature.Critical.1"), content.Solutions);
            Assert.Contains(Loc.Get("History.Detail.Smart.RisingTemperatureOrWear"), content.Solutions);
            // 93 °C against the critical limit of 90 °C leaves 3, formatted with the "0.##"
            // pattern.
            Assert.Contains(Loc.Format("History.Detail.Smart.AboveCriticalBy", SensorUnitHelper.Format("Temperature", "°C", 3, "0.##")), content.Solutions);
            Assert.Equal(3, content.RuleSolutions.Count);

            var before = content.Solutions.Count;
            // One recommendation is new and one repeats the first existing solution, so only one
            // line should be added.
            HistoryReadingDetailBuilder.ApplyAiInsight(content, new OllamaInsightResult
            {
                IsAvailable = true, Analysis = "Cooling is short.", Recommendations = new[] { "Replace the paste", content.Solutions[0] }
            });
            // The repeated recommendation is not added a second time, so the list grows by exactly
            // one.
            Assert.Equal(before + 1, content.Solutions.Count);
            Assert.Equal("Cooling is short.", content.AiAnalysis);
            Assert.True(content.HasAiSection && content.IsAiAvailable);
        }
    }
}
