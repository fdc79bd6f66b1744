/*
 * Feeds the overlay frame tracker a series of fps ticks and checks three things: the 1% low figure
 * as ticks arrive, how NaN and zero ticks are treated, and how older ticks leave the window behind
 * the normalized graph.
 */
using System.Linq;
using SensorPulse.Helpers;
using Xunit;

namespace SensorPulse.Tests.Overlay
{
    public class OverlayFrametimeTrackerTests
    {
        [Fact]
        public void OnePercentLow_IsTheSlowestFramesFps_OverTheLastMinuteOfTicks()
        {
            var tracker = new OverlayFrametimeTracker();
            for (var i = 0; i < 9; i++)
                tracker.RecordFps(100);
            tracker.RecordFps(double.NaN);
            tracker.RecordFps(0);
            // Nine valid ticks plus a NaN and a zero must still give no figure; the next tick of
            // 20 then yields exactly 20.
            Assert.Null(tracker.GetFps1PercentLow());

            tracker.RecordFps(20);
            Assert.Equal(20, tracker.GetFps1PercentLow().Value, 6);

            // 120 newer ticks push the slow frame out, and of 120 frames the worst 1% is two.
            for (var i = 0; i < 119; i++)
                tracker.RecordFps(i == 50 ? 40 : 100);
            tracker.RecordFps(50);
            // The two slowest of the 120 frames are 40 fps (25 ms) and 50 fps (20 ms); their mean
            // frametime of 22.5 ms gives 1000 / 22.5 ≈ 44.44 fps.
            Assert.Equal(1000.0 / 22.5, tracker.GetFps1PercentLow().Value, 6);

            // The graph keeps 60 points, each scaled into 0..1, and the newest point is expected
            // at exactly 1.0.
            var graph = tracker.GetNormalizedGraphPoints();
            Assert.Equal(60, graph.Count);
            Assert.Equal(1.0, graph.Last());
            Assert.All(graph, p => Assert.InRange(p, 0, 1));
        }
    }
}
