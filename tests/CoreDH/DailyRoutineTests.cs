/*
 * Tests for the daily routine tracker's night-time rest decision. Night(d) builds an input at
 * DayFraction 0.8 with RestAtHome permission, the last player command 600 s ago, the commander 10
 * m from home and a NaN post distance. That leaves the companion's own distance to home as the
 * variable. Each case evaluates a new tracker, so no state from an earlier Evaluate call carries
 * over.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class DailyRoutineTests
    {
        static DailyRoutineInput Night(float homeDistance) => new DailyRoutineInput
        {
            Now = 1000f, DayFraction = 0.8f, Permissions = RoutinePermissions.RestAtHome, Role = RoutineRole.Follow,
            SecondsSincePlayerCommand = 600f, Ready = true, HasHome = true, DistanceToHome = homeDistance,
            CommanderDistanceToHome = 10f, DistanceToPost = float.NaN,
        };

        [Fact]
        public void AtNightTheCompanionWalksHomeAndRests()
        {
            var tracker = new DailyRoutineTracker();
            DailyRoutineDecision walk = tracker.Evaluate(Night(30f));
            Assert.Equal(RoutineAction.GoHome, walk.Action);
            Assert.Equal(RoutineReason.WalkingHomeToRest, walk.Reason);

            // At 3 m from home the companion is expected to Rest instead of walking, while 30 m
            // gave GoHome.
            Assert.Equal(RoutineAction.Rest, new DailyRoutineTracker().Evaluate(Night(3f)).Action);
        }

        [Theory]
        [InlineData("threat", RoutineReason.VisibleThreat)]
        [InlineData("command", RoutineReason.FreshCommand)]
        [InlineData("far", RoutineReason.HomeTooFar)]
        [InlineData("nopermission", RoutineReason.NoPermission)]
        public void RestDoesNotStartWhenSomethingHoldsIt(string change, RoutineReason expected)
        {
            DailyRoutineInput i = Night(30f);
            if (change == "threat") i.VisibleThreat = true;
            if (change == "command") i.SecondsSincePlayerCommand = 10f;
            if (change == "far") i.DistanceToHome = 200f;
            if (change == "nopermission") i.Permissions = RoutinePermissions.None;
            // Each row breaks one condition of the 30 m walking case: a visible threat, a command
            // only 10 s old, home 200 m away, or no permissions. Every row must give no action and
            // name what holds the rest.
            DailyRoutineDecision d = new DailyRoutineTracker().Evaluate(i);
            Assert.Equal(RoutineAction.None, d.Action);
            Assert.Equal(expected, d.Reason);
        }
    }
}
