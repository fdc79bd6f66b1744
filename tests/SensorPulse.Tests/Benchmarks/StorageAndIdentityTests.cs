using System;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Benchmarks
{
    public class StorageAndIdentityTests
    {
        [Theory]
        // Intel: feature flags BFEBFBFF, signature 000906EA = family 6, model 0x9E.
        [InlineData("BFEBFBFF000906EA", 6u, 158u, false)]
        // AMD Zen 3: signature 00A20F10 = family 0x19, model 0x21.
        [InlineData("178BFBFF00A20F10", 25u, 33u, false)]
        // AMD Zen 4: signature 00A60F12 = family 0x19, model 0x61.
        [InlineData("178BFBFF00A60F12", 25u, 97u, true)]
        // AMD Zen 5: signature 00B40F40 = family 0x1A, model 0x44.
        [InlineData("178BFBFF00B40F40", 26u, 68u, true)]
        public void ProcessorId_DecodesSignatureFromLastEightDigits(string processorId, uint family, uint model, bool zen4Or5)
        {
            Assert.True(CpuIdentityHelper.TryParseProcessorId(processorId, out var parsedFamily, out var parsedModel));
            Assert.Equal(family, parsedFamily);
            Assert.Equal(model, parsedModel);
            var identity = new CpuIdentity { IsAmd = processorId.StartsWith("178B"), Family = parsedFamily, Model = parsedModel };
            Assert.Equal(zen4Or5, CpuIdentityHelper.UsesZen4OrZen5CcdLayout(identity));
        }

        [Fact]
        public void ProcessorId_RejectsBlankAndNonHex()
        {
            Assert.False(CpuIdentityHelper.TryParseProcessorId("  ", out _, out _));
            Assert.False(CpuIdentityHelper.TryParseProcessorId("BFEBFBFFZZZZZZZZ", out _, out _));
        }

        [Fact]
        public void CpuPanels_WithoutWmi_FallBackToProcessorIdentifierPanel()
        {
            Environment.SetEnvironmentVariable("PROCESSOR_IDENTIFIER", "AMD64 Family 25 Model 33 Stepping 0, AuthenticAMD");

            var panels = CpuInfoService.GetCpuPanels(CpuInfoQueryOptions.ForceRefresh);

            var panel = Assert.Single(panels);
            Assert.Equal("AMD64 Family 25 Model 33 Stepping 0, AuthenticAMD", panel["Name"]);
            Assert.Equal(Environment.ProcessorCount.ToString(), panel["Threads"]);
            Assert.Same(panels, CpuInfoService.TryGetCachedPanels());
        }

        [Theory]
        // Normalised value at or below the vendor threshold.
        [InlineData("05", "10", "10", "36", "0", SensorSeverity.Critical)]
        // Only the worst value crossed the threshold.
        [InlineData("01", "100", "30", "44", "0", SensorSeverity.Warning)]
        // No threshold ("—"): raw counters decide.
        [InlineData("C5", "100", "100", "—", "8", SensorSeverity.Critical)]
        [InlineData("BC", "100", "100", "—", "1", SensorSeverity.Warning)]
        // Temperature raw in °C, with digit grouping as the grid formats it.
        [InlineData("C2", "30", "25", "0", "72", SensorSeverity.Critical)]
        [InlineData("BE", "40", "35", "0", "58", SensorSeverity.Warning)]
        // SSD life left: current value is the remaining percentage.
        [InlineData("E7", "4", "4", "0", "0", SensorSeverity.Critical)]
        [InlineData("E7", "18", "18", "0", "0", SensorSeverity.Warning)]
        [InlineData("09", "99", "99", "0", "12,345", SensorSeverity.Normal)]
        public void SmartSeverity_FollowsThresholdRawAndLifeRules(string id, string current, string worst, string threshold, string raw, SensorSeverity expected)
        {
            Assert.Equal(expected, SmartAttributeSeverityHelper.Evaluate(id, current, worst, threshold, raw));
        }
    }
}
