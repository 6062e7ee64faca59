/*
 * Walks a stone pile session through its steps: picking loose stones while a drop is close,
 * walking to the spot once none are left, dropping there, and finishing. It also checks the ways
 * the errand ends early. The session keeps state between ticks, so the NotePick and NoteDrop calls
 * between ticks are what move it on.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class StonePileTests
    {
        /// <summary>
        /// A drop 0.5 m away and a known spot 10 m away; tests change single fields to steer the
        /// next step.
        /// </summary>
        private static PileTick At(double now) => new PileTick
        {
            Now = now, HaveDrop = true, DistanceToDrop = 0.5f, SpotKnown = true, DistanceToSpot = 10f,
        };

        [Fact]
        public void ErrandPicksLooseStonesCarriesThemAndDropsThemAtTheSpot()
        {
            var s = new StonePileSession();
            Assert.Equal(PileStep.Pick, s.Tick(At(0)).Step);
            s.NotePick(20);
            var noMore = At(1); noMore.HaveDrop = false;
            Assert.Equal(PileStep.WalkToSpot, s.Tick(noMore).Step);
            // Once within 1 m of the spot, the companion drops instead of walking.
            noMore.DistanceToSpot = 1f;
            Assert.Equal(PileStep.Drop, s.Tick(noMore).Step);
            s.NoteDrop(20);
            var end = s.Tick(noMore);
            Assert.Equal(PileStep.Done, end.Step);
            Assert.Equal(PileFail.None, end.Fail);
        }

        [Theory]
        [InlineData("order", PileFail.NewOrder)]
        [InlineData("threat", PileFail.Threat)]
        [InlineData("time", PileFail.Time)]
        public void ErrandEndsEarly(string why, PileFail fail)
        {
            var s = new StonePileSession();
            s.Tick(At(0));
            var t = At(why == "time" ? StonePileSession.MaxSeconds + 1 : 1);
            t.NewOrder = why == "order";
            t.Threat = why == "threat";
            var d = s.Tick(t);
            Assert.Equal(PileStep.Fail, d.Step);
            Assert.Equal(fail, d.Fail);
            // The failure is kept: a later ordinary tick still reports the same reason.
            Assert.Equal(fail, s.Tick(At(2)).Fail);
        }

        [Theory]
        [InlineData(true, false, PileStep.Wait)]
        [InlineData(false, true, PileStep.SkipDrop)]
        public void OnTheWayToADrop(bool busy, bool stalled, PileStep step)
        {
            // With the drop 5 m away, a busy companion waits and a stalled one skips that drop.
            var t = At(0); t.Busy = busy; t.Stalled = stalled; t.DistanceToDrop = 5f;
            Assert.Equal(step, new StonePileSession().Tick(t).Step);
        }

        [Fact]
        public void StallOnTheWayToTheSpotFailsAsStand()
        {
            var s = new StonePileSession();
            s.Tick(At(0));
            s.NotePick(6);
            var t = At(1); t.HaveDrop = false; t.Stalled = true;
            // A stall while carrying stones to the spot fails the errand as Stand instead of
            // skipping.
            Assert.Equal(PileFail.Stand, s.Tick(t).Fail);
        }
    }
}
