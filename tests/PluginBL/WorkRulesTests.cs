/*
 * Checks small work decisions, each a pure function of the values passed in. They cover where a
 * feller may stand, when a harvester may strike, which hidden forage is worth walking to, when the
 * rested effect is renewed, and which modes a trusted commander may order.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBL
{
    public class WorkRulesTests
    {
        [Theory]
        [InlineData(5f, 0f, TreeStandVerdict.InFallCone)]    // right where the trunk comes down
        [InlineData(-5f, 0f, TreeStandVerdict.Safe)]         // behind the stump
        [InlineData(float.NaN, 0f, TreeStandVerdict.Degenerate)]
        public void FellerNeverStandsWhereTheTreeFalls(float px, float pz, TreeStandVerdict expected) =>
            Assert.Equal(expected, TreeSafetyRules.AssessPoint(0f, 0f, 1f, 0f, 10f, 0f, 0f, 0f, px, pz));

        [Theory]
        [InlineData(10, 7, 3L, HarvestStrikeDecision.HoldPickupPending)]  // drops on the ground count
        [InlineData(10, 7, 2L, HarvestStrikeDecision.Strike)]
        [InlineData(10, 10, 0L, HarvestStrikeDecision.QuotaReached)]
        [InlineData(0, 0, 0L, HarvestStrikeDecision.QuotaReached)]
        public void HarvestStrikesOnlyWhileTheQuotaIsOpen(int limit, int collected, long ready, HarvestStrikeDecision expected) =>
            Assert.Equal(expected, HarvestQuotaRules.Decide(limit, collected, ready));

        [Theory]
        [InlineData(true, 25f, ForageSelection.Visible)]
        [InlineData(false, 15f, ForageSelection.HiddenNearby)]
        [InlineData(false, 25f, ForageSelection.Rejected)]   // hidden beyond perception
        public void ForagerOnlyGoesForHiddenThingsNearby(bool visible, float distance, ForageSelection expected) =>
            Assert.Equal(expected, ForagingTargetPerception.Classify(true, visible, distance));

        [Theory]
        [InlineData(false, 0f, RestedKeepAction.Add)]
        [InlineData(true, 299f, RestedKeepAction.Refresh)]
        [InlineData(true, 301f, RestedKeepAction.None)]
        [InlineData(true, float.NaN, RestedKeepAction.Refresh)]
        public void RestedEffectIsAddedOrToppedUpNearItsEnd(bool hasEffect, float remaining, RestedKeepAction expected) =>
            Assert.Equal(expected, RestedKeepRules.Decide(true, true, hasEffect, remaining));

        [Fact]
        public void TrustedCommanderCannotGiveAnUnknownMode()
        {
            Assert.True(CommanderPolicy.AllowsMode(CommanderRole.Trusted, (int)CompanionMode.Follow));
            // -1 is no CompanionMode value, so even a trusted commander is refused.
            Assert.False(CommanderPolicy.AllowsMode(CommanderRole.Trusted, -1));
        }
    }
}
