/*
 * Checks the long-trip texts against the trip rules. A refused far order gets a refusal sentence,
 * every leg, stop, refusal and recall value has a text entry, and the status line reports the leg,
 * trip number and distances. English looks keys up with LongTripTexts.TryGet and falls back to the
 * key itself, so a missing entry shows up as a raw key in the compared string.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBL
{
    public class LongTripTextTests
    {
        private static string English(string key) =>
            LongTripTexts.TryGet(key, out LongTripTexts.Entry entry) ? entry.En : key;

        /// <summary>
        /// Every switch is on and the maximum is 300 m, so only the requested distance can get the
        /// order refused.
        /// </summary>
        private static LongTripOrderFacts Ready(float meters) => new LongTripOrderFacts
        {
            FarLoopOn = true, TripsOn = true, HostSingle = true, RightGranted = true, BaseChestKnown = true,
            RequestedMeters = meters, MaxDistance = 300f, TripSeconds = 900,
        };

        [Fact]
        public void TooFarAFarOrderIsRefusedWithTheLimits()
        {
            LongTripPlan plan = LongTripRules.PlanOrder(Ready(5000f));
            Assert.False(plan.Allowed);
            string text = LongTripTexts.Refusal(in plan, 375f, English);
            // The site limit comes from the plan and is rounded, so the expected text follows
            // whatever PlanOrder computes.
            Assert.Equal("Too far: no more than " + System.Math.Round(plan.MaxSiteMeters) + " m (the world limit is 375 m).", text);
        }

        [Fact]
        public void EveryLegStopRefusalAndRecallHasAText()
        {
            // Every enum value is walked, so adding a value without a text entry fails here, and
            // the failing value's name is the message.
            foreach (FarLeg leg in System.Enum.GetValues(typeof(FarLeg))) Assert.True(LongTripTexts.TryGet(LongTripTexts.LegKey(leg), out _), leg.ToString());
            foreach (FarStop stop in System.Enum.GetValues(typeof(FarStop))) Assert.True(LongTripTexts.TryGet(LongTripTexts.StopKey(stop), out _), stop.ToString());
            foreach (FarRefusal r in System.Enum.GetValues(typeof(FarRefusal))) Assert.True(LongTripTexts.TryGet(LongTripTexts.RefuseKey(r), out _), r.ToString());
            foreach (RecallRefusal r in System.Enum.GetValues(typeof(RecallRefusal))) Assert.True(LongTripTexts.TryGet(LongTripTexts.RecallKey(r), out _), r.ToString());
        }

        [Fact]
        public void StatusLineNamesTheLegAndDistances() =>
            Assert.Equal("Carrying home; trip 2; 140 m to the site, 36 m to base.",
                LongTripTexts.Status(FarLeg.Back, 2, 139.6, 35.5, English));
    }
}
