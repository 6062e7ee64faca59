/*
 * Drives RockSession through scripted RockTick frames and checks the step each tick returns:
 * walking to a stand, swinging, finishing when the rock is gone, failing for a named reason, and
 * asking for another stand when stuck, denied or blocked by a creature. AtStand builds a frame
 * already at the stand with a working tool, and each test edits only the fields its case needs.
 * The session keeps state across ticks, so the order and timestamps of the ticks matter.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class RockSessionTests
    {
        /// <summary>
        /// DistanceToStand 0.2 and MovedMeters 0 describe a companion standing still at its stand;
        /// triggers is the running total of accepted swing triggers, not a count for this tick
        /// alone.
        /// </summary>
        private static RockTick AtStand(float now, int triggers = 0)
            => new RockTick { Now = now, StandKnown = true, DistanceToStand = 0.2f, MovedMeters = 0f, TriggersAccepted = triggers, ToolDurability = 100f };

        [Fact]
        public void BreakWalksSwingsAndCreditsThePartWhenTheRockIsGone()
        {
            var s = new RockSession();
            // The third argument is the trigger total at start, so Landed below is 12 − 10 = 2
            // once the second tick reports 12 triggers.
            s.Start(0f, 4f, 10);
            var walk = AtStand(0.1f, 10); walk.DistanceToStand = 5f; walk.MovedMeters = 1f;
            Assert.Equal(RockStep.Walk, s.Tick(in walk).Step);
            Assert.Equal(RockStep.Swing, s.Tick(AtStand(1f, 12)).Step);
            Assert.Equal(2, s.Landed);
            // SourceGone ends the part as Done rather than as a failure, and NextPart then moves
            // SubRound from 1 to 2.
            var gone = AtStand(2f, 14); gone.SourceGone = true;
            Assert.Equal(RockStep.Done, s.Tick(in gone).Step);
            Assert.True(s.NextPart());
            Assert.Equal(2, s.SubRound);
        }

        [Theory]
        [InlineData("threat", RockFail.Threat)]
        [InlineData("order", RockFail.NewOrder)]
        [InlineData("swings", RockFail.Swings)]
        [InlineData("time", RockFail.Time)]
        [InlineData("tool", RockFail.Tool)]
        public void BreakEndsWithItsReason(string what, RockFail expected)
        {
            var s = new RockSession();
            s.Start(0f, 2f, 0); // budget: ceil(3) + 2 = 5 swings
            var t = AtStand(1f);
            switch (what)
            {
                case "threat": t.Threat = true; break;
                case "order": t.NewOrder = true; break;
                case "swings": t.TriggersAccepted = 5; break;
                // One second past the time allowed for a five-swing part, measured from the Start
                // time of 0.
                case "time": t.Now = RockSession.PartSeconds(5) + 1f; break;
                case "tool": t.ToolDurability = 0f; break;
            }
            RockDecision d = s.Tick(in t);
            Assert.Equal(RockStep.Fail, d.Step);
            Assert.Equal(expected, d.Fail);
            Assert.False(s.Active);
        }

        [Fact]
        public void StuckWalkDeniedSwingAndCreatureInTheWayAskForAnotherStand()
        {
            var s = new RockSession();
            s.Start(0f, 10f, 0);
            // Standing 3 m from the stand without moving: the first tick starts the stuck timer,
            // and the second, StuckSeconds later, asks for Reposition.
            var stuck = AtStand(0f); stuck.DistanceToStand = 3f;
            s.Tick(in stuck);
            stuck.Now = RockSession.StuckSeconds;
            Assert.Equal(RockStep.Reposition, s.Tick(in stuck).Step);

            // Clears the stuck state so the denied-swing timer starts fresh at 5 s; a denial alone
            // still returns Swing until DeniedSeconds have passed.
            s.StandChanged();
            var denied = AtStand(5f); denied.SwingDenied = true;
            Assert.Equal(RockStep.Swing, s.Tick(in denied).Step);
            denied.Now = 5f + RockSession.DeniedSeconds;
            Assert.Equal(RockStep.Reposition, s.Tick(in denied).Step);

            var creature = AtStand(10f); creature.SwingBlockedByCharacter = true;
            RockDecision d = default;
            // Each round waits once, then gives up on that stand after CharacterSeconds; after
            // MaxCharacterStands rounds the last decision carries the Character failure.
            for (int i = 0; i < RockSession.MaxCharacterStands; i++)
            {
                creature.Now = 10f + i * 10f;
                Assert.Equal(RockStep.Wait, s.Tick(in creature).Step);
                creature.Now += RockSession.CharacterSeconds;
                d = s.Tick(in creature);
            }
            Assert.Equal(RockFail.Character, d.Fail);
            Assert.Equal(1, s.RefusedStands);
        }

        [Theory]
        [InlineData(float.NaN, RockSession.DefaultSwings)]
        [InlineData(1f, RockSession.MinSwings)]
        [InlineData(10f, 17)]
        [InlineData(1000f, RockSession.MaxSwingsCap)]
        public void SwingBudgetFollowsTheEstimateWithinBounds(float estimate, int expected)
            => Assert.Equal(expected, RockSession.SwingBudget(estimate));
    }
}
