/*
 * Traces SensorThreshold.Evaluate, which takes a value and the previous severity and returns the
 * new one. It covers hysteresis, lower-is-worse limits, a careful level and zero limits.
 */
using SensorPulse.Models;
using Xunit;

namespace SensorPulse.Tests.Foundations
{
    public class SensorThresholdTests
    {
        [Fact]
        public void Evaluate_CriticalHoldsWithinItsOwnHysteresis_AndNaNIsUnknown()
        {
            var t = new SensorThreshold("Temperature", 80, 90) { WarningHysteresis = 3, CriticalHysteresis = 2 };

            // The warning hold and release are checked through AlertService (Sensors/AlertServiceTests).
            Assert.Equal(SensorSeverity.Critical, t.Evaluate(88.5, SensorSeverity.Critical));
            // With critical at 90 and CriticalHysteresis 2, Critical holds down to 88. So 88.5
            // stays Critical, while 87.9 falls to Warning, still above 80.
            Assert.Equal(SensorSeverity.Warning, t.Evaluate(87.9, SensorSeverity.Critical));
            // NaN yields Unknown whatever the previous severity.
            Assert.Equal(SensorSeverity.Unknown, t.Evaluate(double.NaN, SensorSeverity.Warning));
        }

        [Fact]
        public void Evaluate_LowerIsWorse_MirrorsTheRules()
        {
            var fan = new SensorThreshold("Fan", 300, 100, lowerIsWorse: true) { WarningHysteresis = 50 };

            Assert.Equal(SensorSeverity.Normal, fan.Evaluate(1200, SensorSeverity.Normal));
            // For the fan the rules mirror: 300 or less is Warning and 90 is past the 100 critical
            // limit. A Warning holds until 300 + 50 = 350, so 340 stays Warning.
            Assert.Equal(SensorSeverity.Warning, fan.Evaluate(300, SensorSeverity.Normal));
            Assert.Equal(SensorSeverity.Critical, fan.Evaluate(90, SensorSeverity.Warning));
            Assert.Equal(SensorSeverity.Warning, fan.Evaluate(340, SensorSeverity.Warning));
            Assert.Equal(SensorSeverity.Normal, fan.Evaluate(350, SensorSeverity.Warning));
        }

        [Fact]
        public void Evaluate_CarefulLevelAndMissingLimits()
        {
            var careful = new SensorThreshold("Load", 92, 99) { CarefulValue = 70 };
            // CarefulValue 70 adds a level under the 92 warning limit: 75 is Careful, 69 Normal.
            Assert.Equal(SensorSeverity.Careful, careful.Evaluate(75, SensorSeverity.Normal));
            Assert.Equal(SensorSeverity.Normal, careful.Evaluate(69, SensorSeverity.Normal));

            // Both limits 0 mean the type has no limit.
            Assert.Equal(SensorSeverity.Normal, new SensorThreshold("Clock", 0, 0, false).Evaluate(4800, SensorSeverity.Normal));
        }
    }
}
