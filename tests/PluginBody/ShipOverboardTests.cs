/*
 * Exercises the recovery of a companion that has fallen from a ship. ShipOverboardSession is begun
 * with an OverboardFrame and then stepped frame by frame, moving from Approach to Climb and ending
 * Recovered, or falling back to a ShoreSwim phase with a recorded reason. Wet builds a frame where
 * the commander is aboard a slow ship and the swimming companion is 6 m from the hull with ample
 * stamina, and each test bends one field. ShipOverboardRules holds the stateless checks: whether a
 * fall counts as overboard, whether a swim to board is worth it and which way to leave a ship.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class ShipOverboardTests
    {
        /// <summary>
        /// ShoreDistance is NaN, so no shore is known; the no-shore test relies on this to run out
        /// of time.
        /// </summary>
        private static OverboardFrame Wet(float now, float hull = 6f, float point = 7f) => new OverboardFrame
        {
            Now = now, Executor = true, NpcAlive = true, CommanderAlive = true, CommanderOnShip = true,
            ShipPresent = true, NpcSwimming = true, ShipSpeed = 0.5f, NpcToHull = hull,
            NpcToBoardPoint = point, BoardRise = 1.8f, BoardPointAvailable = true,
            Stamina = 80f, MaxStamina = 100f, SwimDrainPerSecond = 5f, JumpStamina = 10f, SwimSpeed = 2f,
            ShoreDistance = float.NaN,
        };

        [Fact]
        public void FallenCompanionSwimsToTheHullJumpsAndIsRecoveredOnDeck()
        {
            var s = new ShipOverboardSession();
            Assert.True(s.Begin(Wet(0f)));
            Assert.Equal(OverboardPhase.Approach, s.Phase);
            Assert.Equal(OverboardAction.SwimToHull, s.Step(Wet(0.1f)).Action);
            // With the hull at 0 m and the board point 1 m away, the session switches to Climb and
            // asks for a jump.
            Assert.Equal(OverboardAction.PushJump, s.Step(Wet(1f, 0f, 1f)).Action);
            Assert.Equal(OverboardPhase.Climb, s.Phase);
            Assert.Equal(OverboardAction.PushHull, s.Step(Wet(1.5f, 0f, 1f)).Action);
            // NpcStandingOnShip is what ends the session; Jumps counts the single PushJump above.
            var aboard = Wet(2f, 0f, 0f); aboard.NpcStandingOnShip = true;
            Assert.Equal(OverboardEnd.Recovered, s.Step(aboard).End);
            Assert.False(s.Active);
            Assert.Equal(1, s.Jumps);
        }

        [Fact]
        public void FailedJumpsTakeTheAssistTwiceThenGiveUpForTheShore()
        {
            var s = new ShipOverboardSession();
            s.Begin(Wet(0f, 0f, 1f));
            float now = 0f;
            int assists = 0;
            OverboardStep step = default;
            // Stepping every 0.5 s with the companion held at the hull makes each climb attempt
            // fail; the loop stops as soon as a step reports the switch to the shore swim, or
            // after 30 s.
            while (now < 30f && !step.SwitchedToShore)
            {
                now += 0.5f;
                step = s.Step(Wet(now, 0f, 1f));
                if (step.AssistStarted) assists++;
            }
            Assert.Equal(ShipOverboardSession.MaxAssists, assists);
            Assert.Equal(OverboardEnd.ClimbFailed, s.FallbackReason);
            Assert.Equal(OverboardPhase.ShoreSwim, s.Phase);
            // OnShore ends the shore swim as ShoreReached, an end distinct from Recovered.
            var ashore = Wet(now + 1f); ashore.OnShore = true;
            Assert.Equal(OverboardEnd.ShoreReached, s.Step(ashore).End);
        }

        [Theory]
        [InlineData("fast", OverboardEnd.ShipTooFast)]
        [InlineData("far", OverboardEnd.ShipTooFar)]
        [InlineData("high", OverboardEnd.NoBoardingPoint)]
        [InlineData("tired", OverboardEnd.TiredOut)]
        public void UnreachableShipStartsOnTheSwimAshore(string what, OverboardEnd reason)
        {
            // Each case leaves the frame otherwise boardable: the ship at 4 m/s, the hull 30 m
            // off, a 5 m rise, or only 12 stamina. Begin still succeeds but starts in ShoreSwim
            // with the case's reason.
            OverboardFrame f = Wet(0f);
            switch (what)
            {
                case "fast": f.ShipSpeed = 4f; break;
                case "far": f.NpcToHull = 30f; break;
                case "high": f.BoardRise = 5f; break;
                case "tired": f.Stamina = 12f; break;
            }
            var s = new ShipOverboardSession();
            Assert.True(s.Begin(f));
            Assert.Equal(OverboardPhase.ShoreSwim, s.Phase);
            Assert.Equal(reason, s.FallbackReason);
        }

        [Fact]
        public void SwimAshoreWithNoShoreFoundEndsShoreFailed()
        {
            // A fast ship forces ShoreSwim from the start; with no known shore the companion
            // rests, and NoShoreSeconds after that first step the session ends ShoreFailed.
            var f = Wet(0f); f.ShipSpeed = 4f;
            var s = new ShipOverboardSession();
            s.Begin(f);
            f.Now = 1f;
            Assert.Equal(OverboardAction.Rest, s.Step(f).Action);
            f.Now = 1f + ShipOverboardSession.NoShoreSeconds;
            Assert.Equal(OverboardEnd.ShoreFailed, s.Step(f).End);
        }

        /// <summary>
        /// Only a NoDryApproach verdict is weighed for swimming, and a hostile in the water turns
        /// it into HostileInWater; Board or TooFar give NotApplicable whatever the other flags say.
        /// </summary>
        [Theory]
        [InlineData(ShipBoardVerdict.NoDryApproach, false, false, BoardSwimVerdict.Swim)]
        [InlineData(ShipBoardVerdict.Board, true, false, BoardSwimVerdict.NotApplicable)]
        [InlineData(ShipBoardVerdict.TooFar, false, false, BoardSwimVerdict.NotApplicable)]
        [InlineData(ShipBoardVerdict.NoDryApproach, false, true, BoardSwimVerdict.HostileInWater)]
        public void BoardSwimIsWeighedOnlyWithoutADryApproach(ShipBoardVerdict basic, bool dry, bool hostile, BoardSwimVerdict expected)
            => Assert.Equal(expected, ShipOverboardRules.EvaluateBoardSwim(basic, dry, hostile, true, Wet(0f)));

        /// <summary>
        /// A shore 10 m off at 2 m/s is 5 s of swimming, or 25 stamina at 5 per second against the
        /// 60 held. A 1.5 m bridge gap is taken but a 3 m gap falls through to Swim; with no walk,
        /// no bridge and a hostile in the water, no exit is chosen.
        /// </summary>
        [Theory]
        [InlineData(true, false, 0f, false, ShipExitKind.Walk)]
        [InlineData(false, true, 1.5f, false, ShipExitKind.Bridge)]
        [InlineData(false, true, 3f, false, ShipExitKind.Swim)]
        [InlineData(false, false, 0f, true, ShipExitKind.None)]
        public void ExitPrefersWalkThenBridgeThenSwim(bool dryWalk, bool bridge, float gap, bool hostile, ShipExitKind expected)
        {
            var f = new ShipExitFacts
            {
                DryWalk = dryWalk, BridgeFound = bridge, BridgeGap = gap, ShoreKnown = true, ShoreDistance = 10f,
                HostileInWater = hostile, Stamina = 60f, MaxStamina = 100f, SwimDrainPerSecond = 5f, SwimSpeed = 2f,
            };
            Assert.Equal(expected, ShipOverboardRules.ChooseExit(in f));
        }

        /// <summary>
        /// Arguments are commander on ship, companion on ship, fell recently, wet and seconds wet.
        /// A companion still on the ship, or one with no recent fall, is never overboard; 0.5 s of
        /// wetness is too short while 1.2 s is enough.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, true, 1.2f, true)]
        [InlineData(true, false, false, true, 5f, false)]
        [InlineData(true, false, true, true, 0.5f, false)]
        [InlineData(true, true, true, true, 5f, false)]
        public void OverboardNeedsARecentFallAndAConfirmedWetSpell(bool cmdOnShip, bool npcOnShip, bool recently, bool wet, float wetSeconds, bool expected)
            => Assert.Equal(expected, ShipOverboardRules.IsOverboard(cmdOnShip, npcOnShip, recently, wet, wetSeconds));
    }
}
