/*
 * Checks GatherJunkRules.Decide, which plans what a full pack drops when no chest can take it. A
 * parsed never-discard set and a set of items still being gathered both keep items out of the drop
 * plan. Drops are made only when the feature is enabled, the pack is full and no chest is
 * available.
 */
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBL
{
    public class PackCleanupTests
    {
        /// <summary>
        /// Parsed once for all tests; the trophy row depends on this set keeping TrophyBoar.
        /// </summary>
        private static readonly HashSet<string> Never = GatherJunkRules.ParseNeverDiscard(GatherJunkRules.DefaultNeverDiscard);

        [Fact]
        public void FullPackWithoutChestDropsHeaviestSurplusMaterialsWithinTheCaps()
        {
            var pack = new List<JunkItem>
            {
                new JunkItem("Stone", 50, JunkKind.Material, false, 2f),
                new JunkItem("Resin", 30, JunkKind.Material, false, 0.3f),
                new JunkItem("Wood", 50, JunkKind.Material, false, 2f),       // being gathered
                new JunkItem("TrophyBoar", 3, JunkKind.Trophy, false, 2f),    // on the keep-list
                new JunkItem("AxeBronze", 1, JunkKind.Tool, false, 2f),       // tools never go
            };
            JunkPlan plan = GatherJunkRules.Decide(true, true, false, pack, Never, new HashSet<string> { "Wood" });
            Assert.Equal(JunkRefusal.None, plan.Refusal);
            // Wood is being gathered, the trophy is kept and tools never go. That leaves Stone,
            // which drops whole, and Resin, which drops only 10 of its 30 units, so a cap limits
            // how much goes.
            Assert.Equal(new[] { "Stone:50", "Resin:10" }, plan.Drops.Select(d => d.Prefab + ":" + d.Units));
        }

        [Theory]
        [InlineData(false, true, false, JunkRefusal.Disabled)]
        [InlineData(true, false, false, JunkRefusal.PackNotFull)]
        [InlineData(true, true, true, JunkRefusal.ChestAvailable)]
        public void NothingIsDroppedUnlessEnabledFullAndChestless(bool enabled, bool full, bool chest, JunkRefusal expected)
        {
            var pack = new List<JunkItem> { new JunkItem("Stone", 50, JunkKind.Material, false, 2f) };
            JunkPlan plan = GatherJunkRules.Decide(enabled, full, chest, pack, Never, new HashSet<string>());
            // A single failing condition gives its own refusal and an empty drop list.
            Assert.Equal((expected, 0), (plan.Refusal, plan.Drops.Count));
        }
    }
}
