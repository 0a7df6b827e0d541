using Mothra1961.Flight;
using MothraLarva1961;
using Xunit;

namespace KaijuProject.Tests
{
    // Battle calls rest on these clocks: one call per 9 s of battle time, restarted when the battle stops.
    public class CallClockTests
    {
        [Fact]
        public void MothraClockFiresEveryNineSecondsAndRestartsWhenInactive()
        {
            var clock = new MothraCallClock(1);
            for (int i = 0; i < 449; i++) Assert.Equal(-1, clock.Advance(0.02f, true, 3));
            Assert.InRange(clock.Advance(0.02f, true, 3), 0, 2);
            Assert.Equal(-1, clock.Advance(5f, false, 3));
            Assert.Equal(0.0, clock.Elapsed);
            // A 30 s stall fires once and keeps only the remainder inside one interval.
            Assert.InRange(clock.Advance(30f, true, 3), 0, 2);
            Assert.Equal(3.0, clock.Elapsed, 3);
            Assert.Equal(-1, clock.Advance(float.NaN, true, 3));
        }

        [Fact]
        public void LarvaClockUsesTheIntervalEvenWithNothingLoaded()
        {
            var clock = new LarvaCallClock(1);
            Assert.Equal(-1, clock.Advance(9f, true, 0));
            Assert.Equal(0.0, clock.Elapsed, 3);
            Assert.InRange(clock.Advance(20f, true, 2), 0, 1);
            Assert.Equal(2.0, clock.Elapsed, 3);
        }
    }
}
