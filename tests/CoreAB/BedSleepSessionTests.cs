/*
 * Drives the bed-sleep session through timed updates and checks the action each returns and the
 * phase it keeps. The session holds state between calls, so the tests replay a night in time
 * order: a wait, the walk to bed, lying down, sleep and standing up. Blocker is a static check on
 * a single input, apart from any session.
 */
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class BedSleepSessionTests
    {
        /// <summary>
        /// By default the commander is in bed, 5 m from it, the bed is valid and sleep is allowed.
        /// The companion is 10 m away and moving, with the bed-edge distance NaN.
        /// </summary>
        static BedSleepInput Night(double now, float toBed = 10f, bool lying = false) => new BedSleepInput
        {
            Now = now, Available = true, CommanderInBed = true, CanSleep = true, BedValid = true, DistanceToBed = toBed,
            CommanderToBed = 5f, Moving = true, AnimLying = lying, DistanceToBedEdge = float.NaN, BodyRadius = 0.5f,
        };

        [Fact]
        public void WhenTheCommanderSleepsTheCompanionWalksToBedAndLiesDown()
        {
            var s = new BedSleepSession();
            // The first update only starts a wait. The walk begins at 2 seconds, and lying down is
            // asked for at 1 m from the bed.
            Assert.Equal(BedSleepAction.None, s.Update(Night(0)).Action);            // debounce starts
            Assert.Equal(BedSleepAction.WalkToBed, s.Update(Night(2)).Action);
            Assert.Equal(BedSleepAction.LieDown, s.Update(Night(5, toBed: 1f)).Action);
            s.Update(Night(5.5, toBed: 1f, lying: true));
            // Lying is reported at 5.5 and again at 7, and the phase is expected to be Asleep only
            // after both.
            s.Update(Night(7, toBed: 1f, lying: true));
            Assert.Equal(BedSleepPhase.Asleep, s.Phase);
        }

        [Fact]
        public void ThreatStandsTheSleeperUp()
        {
            var s = new BedSleepSession();
            s.Update(Night(0)); s.Update(Night(2)); s.Update(Night(5, 1f));
            s.Update(Night(5.5, 1f, true)); s.Update(Night(7, 1f, true));
            var i = Night(8, 1f, true);
            i.Threat = true;
            BedSleepDecision d = s.Update(i);
            Assert.Equal(BedSleepAction.StandUp, d.Action);
            Assert.Equal(BedStandReason.Threat, d.Reason);
        }

        [Theory]
        [InlineData("threat", BedStandReason.Threat)]
        [InlineData("bed", BedStandReason.BedInvalid)]
        [InlineData("far", BedStandReason.FarFromCommander)]
        [InlineData("none", BedStandReason.None)]
        public void WhatKeepsTheCompanionOutOfBed(string what, BedStandReason reason)
        {
            var i = Night(0);
            // With a threat and an invalid bed together, Threat is expected, so the threat check
            // comes first. A commander 50 m from the bed counts as far.
            if (what == "threat") { i.Threat = true; i.BedValid = false; }
            if (what == "bed") i.BedValid = false;
            if (what == "far") i.CommanderToBed = 50f;
            Assert.Equal(reason, BedSleepSession.Blocker(i));
        }

        [Fact]
        public void CommanderLeavingBedEndsTheWalk()
        {
            var s = new BedSleepSession();
            s.Update(Night(0)); s.Update(Night(2));
            // The commander's absence is fed at 3 and again at 5 before the session is expected to
            // be Awake, with CommanderLeftBed as the last stand reason.
            var up = Night(3); up.CommanderInBed = false;
            s.Update(up);
            up.Now = 5;
            s.Update(up);
            Assert.Equal(BedSleepPhase.Awake, s.Phase);
            Assert.Equal(BedStandReason.CommanderLeftBed, s.LastStand);
        }
    }
}
