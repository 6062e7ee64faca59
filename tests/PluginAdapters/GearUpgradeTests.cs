/*
 * Checks how GearUpgradeChain reads upgrade ids and judges whether an item upgrade can be offered.
 * Plan builds a ready progression plan whose goal is the sword's id and whose steps come from
 * tuples, and Assess maps the plan's steps and blocks, together with the gear facts, to one
 * Sourcing value. The facts also carry whether the gear is worn and how many pieces exist, and
 * those alone can make an upgrade unfit.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginAdapters
{
    public class GearUpgradeTests
    {
        private static readonly GearUpgradeFacts SwordAt2 = new GearUpgradeFacts("SwordIron", 2, 4, "forge", 2, 1,
            new[] { new ProgressionIngredient("Iron", 10), new ProgressionIngredient("Wood", 2) }, worn: true, pieces: 1);

        /// <summary>
        /// Steps get Amount 1, and a null Where becomes an empty string.
        /// </summary>
        private static ProgressionPlan Plan(params (ProgressionStepKind Kind, string Item, string Where, ProgressionBlock Block)[] steps)
        {
            var plan = new ProgressionPlan { Status = ProgressionStatus.Ready };
            plan.Goal.Item = SwordAt2.Id;
            foreach (var s in steps)
                plan.Steps.Add(new ProgressionStep { Kind = s.Kind, Item = s.Item, Where = s.Where ?? "", Block = s.Block, Amount = 1 });
            return plan;
        }

        /// <summary>
        /// An id is prefab@quality: 3 and 64 are read, while 1, 65, a leading zero, a second @ or
        /// an empty prefab are refused with "" and 0.
        /// </summary>
        [Theory]
        [InlineData("SwordIron@3", true, "SwordIron", 3)]
        [InlineData("SwordIron@64", true, "SwordIron", 64)]
        [InlineData("SwordIron@1", false, "", 0)]
        [InlineData("SwordIron@03", false, "", 0)]
        [InlineData("SwordIron@65", false, "", 0)]
        [InlineData("a@b@3", false, "", 0)]
        [InlineData("@3", false, "", 0)]
        public void Upgrade_id_is_read_back_only_when_well_formed(string id, bool ok, string prefab, int quality)
        {
            Assert.Equal(ok, GearUpgradeChain.TryParse(id, out var p, out var q));
            Assert.Equal(prefab, p);
            Assert.Equal(quality, q);
        }

        [Fact]
        public void Upgrade_with_materials_to_smelt_is_offered()
        {
            // Iron to smelt, then the craft at the forge, with no block anywhere, gives Offer.
            var plan = Plan((ProgressionStepKind.Smelt, "Iron", "", ProgressionBlock.None),
                            (ProgressionStepKind.Craft, SwordAt2.Id, "forge", ProgressionBlock.None));
            Assert.Equal(GearUpgradeSourcing.Offer, GearUpgradeChain.Assess(plan, SwordAt2).Sourcing);
        }

        [Theory]
        [InlineData(ProgressionStepKind.NeedStation, ProgressionBlock.MissingStation, GearUpgradeSourcing.StationLow)]
        [InlineData(ProgressionStepKind.NeedHelp, ProgressionBlock.SourceNotAutomatable, GearUpgradeSourcing.Hunt)]
        [InlineData(ProgressionStepKind.NeedHelp, ProgressionBlock.NoAcquisitionPath, GearUpgradeSourcing.Blocked)]
        [InlineData(ProgressionStepKind.Scout, ProgressionBlock.None, GearUpgradeSourcing.Gather)]
        [InlineData(ProgressionStepKind.UseExistingStock, ProgressionBlock.None, GearUpgradeSourcing.Stocked)]
        public void Upgrade_names_what_holds_it_back(ProgressionStepKind kind, ProgressionBlock block, GearUpgradeSourcing expected)
        {
            // Only the station step is placed at the forge; the others are placed in inventory, so
            // the block and kind decide the result.
            var plan = Plan((kind, "Iron", kind == ProgressionStepKind.NeedStation ? "forge" : "inventory", block));
            Assert.Equal(expected, GearUpgradeChain.Assess(plan, SwordAt2).Sourcing);
        }

        [Fact]
        public void Upgrade_of_gear_neither_worn_nor_single_is_unfit()
        {
            // Neither worn nor the only piece (two exist), so the upgrade is Unfit even though its
            // plan would be offered.
            var spare = new GearUpgradeFacts("SwordIron", 2, 4, "forge", 2, 1,
                new[] { new ProgressionIngredient("Iron", 10) }, worn: false, pieces: 2);
            var plan = Plan((ProgressionStepKind.Smelt, "Iron", "", ProgressionBlock.None));
            Assert.Equal(GearUpgradeSourcing.Unfit, GearUpgradeChain.Assess(plan, spare).Sourcing);
        }
    }
}
