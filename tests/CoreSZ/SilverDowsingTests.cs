/*
 * Exercises a silver dowsing run started at time 100 with the stock finder: its first-tick refusal
 * when mountain readiness is unknown, the order time limit overriding danger, and how ping speed
 * is banded by distance.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class SilverDowsingTests
    {
        private static SilverDowsingRun Run() => new SilverDowsingRun(FinderSpec.Stock, 0, 0, now: 100);

        [Fact]
        public void OrderWithoutKnownMountainReadinessIsRefused()
        {
            var run = Run();
            Assert.Equal(DowsingPhase.Check, run.Phase);
            Assert.Equal(DowsingOutcome.Running, run.Outcome);
            var a = run.Tick(new DowsingFacts { Now = 101 });
            Assert.Equal(DowsingActionKind.Finish, a.Kind);
            Assert.Equal("dowse.refuse.unknown", a.TextKey);
            Assert.Equal(DowsingOutcome.Refused, run.Outcome);
            Assert.Equal(DowsingPhase.Done, run.Phase);
            // After finishing, the run stays done and further ticks ask for nothing.
            Assert.Equal(DowsingActionKind.None, run.Tick(new DowsingFacts { Now = 102 }).Kind);
        }

        [Theory]
        [InlineData(false, 100 + SilverDowsingRun.OrderSeconds + 1, DowsingActionKind.Finish, DowsingOutcome.Timeout)]
        [InlineData(true, 200, DowsingActionKind.Yield, DowsingOutcome.Running)]
        [InlineData(true, 100 + SilverDowsingRun.OrderSeconds + 1, DowsingActionKind.Finish, DowsingOutcome.Timeout)]
        public void DangerYieldsButTheHourStillRuns(bool danger, double now, DowsingActionKind kind, DowsingOutcome outcome)
        {
            var run = Run();
            // The first row has no readiness facts, which alone refused the run in the test above,
            // yet it expects a timeout, so the time limit is judged before readiness. In danger at
            // 200, the run only yields and keeps running.
            Assert.Equal(kind, run.Tick(new DowsingFacts { Now = now, InDanger = danger }).Kind);
            Assert.Equal(outcome, run.Outcome);
        }

        [Theory]
        [InlineData(0.0, PingBand.Near)]
        [InlineData(0.5, PingBand.Medium)]
        [InlineData(0.9, PingBand.Far)]
        public void PingSpeedBandsByDistance(double fractionOfRange, PingBand band)
        {
            var spec = FinderSpec.Stock;
            // Distance is given as a fraction of the finder's range: 0 is near, half is medium and
            // 0.9 is far.
            Assert.Equal(band, SilverDowsingRules.Band(spec, fractionOfRange * spec.Range));
        }
    }
}
