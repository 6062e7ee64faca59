/*
 * Pins down the pure rules behind production chains: what each smelting outcome means for the
 * chain, how sap collection counts units against time and capacity, how many runs an order needs,
 * and how stored charcoal is counted after kiln losses.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class ProductionChainTests
    {
        [Theory]
        [InlineData(SmeltReason.NoOre, SmeltChainAction.Replan, CampaignBlock.None, true, false)]
        [InlineData(SmeltReason.WaitBudget, SmeltChainAction.Restart, CampaignBlock.None, true, false)]
        [InlineData(SmeltReason.NotConvertible, SmeltChainAction.Block, CampaignBlock.Unsupported, false, false)]
        [InlineData(SmeltReason.SmelterLost, SmeltChainAction.Block, CampaignBlock.MissingStation, true, false)]
        [InlineData(SmeltReason.SmelterRoof, SmeltChainAction.Block, CampaignBlock.NeedHelp, false, true)]
        [InlineData(SmeltReason.Cancelled, SmeltChainAction.Block, CampaignBlock.ExecutorBusy, true, false)]
        [InlineData(SmeltReason.OutputMissing, SmeltChainAction.Block, CampaignBlock.Unverified, false, false)]
        public void SmeltingOutcomeDecidesHowTheChainGoesOn(SmeltReason reason, SmeltChainAction action,
            CampaignBlock block, bool retryable, bool question)
        {
            // Each smelt reason maps to one chain action, one campaign block, and fixed values of
            // the retryable and question flags.
            var v = SmeltChainRules.Classify(reason);
            Assert.Equal(action, v.Action);
            Assert.Equal(block, v.Block);
            Assert.Equal(retryable, v.Retryable);
            Assert.Equal(question, v.Question);
        }

        [Theory]
        [InlineData(0, 10, 60f, 130.0, 2)]
        [InlineData(9, 10, 60f, 1000.0, 10)]
        [InlineData(3, 10, 60f, double.NaN, 3)]
        public void SapCollectorFillsOnItsTickCadenceUpToCapacity(int level, int capacity, float period, double seconds, int units)
        {
            // An effective 65 seconds per unit for a 60-second period gives 130 / 65 = 2 units
            // from empty. Starting from 9, 1000 seconds is capped at the capacity of 10, and NaN
            // seconds leaves the level at 3.
            Assert.Equal(units, SapTapRules.UnitsAfter(level, capacity, period, seconds));
        }

        [Theory]
        [InlineData(25, 10, 3)]
        [InlineData(0, 10, 0)]
        [InlineData(5, 0, int.MaxValue)]
        public void SapRunsNeededForAnOrder(int wanted, int capacity, int runs) => Assert.Equal(runs, SapTapRules.Runs(wanted, capacity));

        [Fact]
        public void SapWaitCountsWholeCollectorTicks()
        {
            Assert.Equal(65.0, SapTapRules.EffectiveSecondsPerUnit(60f));
            // Going from 3 to 7 units takes 4 whole ticks of 65 seconds, 260 in total.
            Assert.Equal(260.0, SapTapRules.SecondsUntil(3, 7, 10, 60f));
        }

        [Fact]
        public void CoalLostInTheKilnDoesNotHoldBackMadeCoalFromStorage()
        {
            var order = CharcoalLoop.NewOrder("o", "npc", 1, 1, 5);
            // Of 5 fed, 3 were made and 2 lost; Stored(3) is expected to count all 3 made, with
            // the 2 lost not held against it.
            order.Fed = 5; order.Made = 3; order.Lost = 2; order.Phase = CharcoalPhase.Storing;
            Assert.Equal(3, new CharcoalLoop(order).Stored(3));
        }
    }
}
