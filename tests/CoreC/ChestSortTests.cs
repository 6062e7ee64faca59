/*
 * Tests chest sorting in the core: phrase parsing, the planner that turns chests into item moves,
 * replaying those moves with Simulate and counting them with Total, the container skip rules, the
 * ledger text format, sign words, stack layout and station pull. Two helpers build 2 by 2 chests
 * and items with a default max stack of 50, which keeps every fixture small enough to trace by
 * hand.
 */
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreC
{
    public class ChestSortTests
    {
        /// <summary>
        /// Name is set to the prefab, and a maxStack of 1 makes an item unstackable, as with the
        /// sword below.
        /// </summary>
        private static ChestSortItem Item(string prefab, ChestSortCategory category, int stack, int maxStack = 50)
            => new ChestSortItem { Prefab = prefab, Name = prefab, Stack = stack, MaxStack = maxStack, Category = category };

        /// <summary>
        /// Items come last as params, so a chest can be written with or without contents.
        /// </summary>
        private static ChestSortChest Chest(string key, ChestSortCategory hint = ChestSortCategory.None,
            ChestSortSource source = ChestSortSource.None, params ChestSortItem[] items)
        {
            var chest = new ChestSortChest { Key = key, Width = 2, Height = 2, Hint = hint, HintSource = source };
            chest.Items.AddRange(items);
            return chest;
        }

        [Theory]
        [InlineData("sort the chests", DialogueIntentKind.ChestSortOrder, "")]
        [InlineData("отсортируй все мои сундуки красиво", DialogueIntentKind.ChestSortOrder, "")]
        [InlineData("этот сундук для оружия", DialogueIntentKind.ChestSortLabel, "Weapon")]
        [InlineData("label this chest as ore", DialogueIntentKind.ChestSortLabel, "OreMetal")]
        public void TypedChestOrderIsParsed(string text, DialogueIntentKind kind, string code)
        {
            Assert.True(ChestSortPhraseParser.TryParse(text, out var result));
            Assert.Equal(kind, result.Intent.Kind);
            // Order phrases give no category, so Resource may be null, hence the fallback to an
            // empty string. Label phrases give the category as its enum name.
            Assert.Equal(code, result.Intent.Resource ?? "");
        }

        [Fact]
        public void PlanCarriesAStrayWeaponToTheLabelledWeaponChest()
        {
            var chests = new List<ChestSortChest>
            {
                Chest("1:1", ChestSortCategory.Weapon, ChestSortSource.Sign),
                Chest("1:2", ChestSortCategory.None, ChestSortSource.None,
                    Item("SwordBronze", ChestSortCategory.Weapon, 1, 1),
                    Item("Wood", ChestSortCategory.WoodStone, 50),
                    Item("Stone", ChestSortCategory.WoodStone, 50)),
            };

            // Chest 1:1 is empty and labelled Weapon by a sign, and 1:2 is unlabelled with a sword
            // and full stacks of wood and stone. Only the sword gets a move, one unit to 1:1, and
            // both chests count as touched.
            var plan = ChestSortPlanner.Plan(chests);

            var move = Assert.Single(plan.Moves);
            Assert.Equal(("1:2", "1:1", "SwordBronze", 1), (move.From, move.To, move.Prefab, move.Units));
            Assert.False(plan.Refused);
            Assert.Equal(2, plan.ChestsTouched);
            var after = ChestSortPlanner.Simulate(chests, plan);
            // Total counts by the key "SwordBronze|0|", and after the simulated move chest 1:1
            // holds exactly one sword.
            Assert.Equal(1L, ChestSortPlanner.Total(after.Where(c => c.Key == "1:1"), "SwordBronze|0|"));
        }

        [Fact]
        public void RepeatedChestKeyRefusesTheWholePlan()
        {
            // A repeated key refuses the whole plan, which leaves it with no moves at all.
            var plan = ChestSortPlanner.Plan(new List<ChestSortChest> { Chest("1:1"), Chest("1:1") });
            Assert.True(plan.Refused);
            Assert.True(plan.Empty);
        }

        [Fact]
        public void SortMeLeftoverWithoutALabelledHomeIsReportedAsNoChest()
        {
            var chests = new List<ChestSortChest>
            {
                Chest("1:1", ChestSortCategory.SortMe, ChestSortSource.Label, Item("SwordBronze", ChestSortCategory.Weapon, 1, 1)),
                Chest("1:2"),
            };

            // The sword sits in a SortMe chest, but no chest is labelled Weapon, so no move is
            // made. It is reported in SortMeLeft with reason NoChest and the key "NoChest:Weapon".
            var plan = ChestSortPlanner.Plan(chests);

            Assert.Empty(plan.Moves);
            var left = Assert.Single(plan.SortMeLeft);
            Assert.Equal(ChestSortLeftReason.NoChest, left.Reason);
            Assert.Equal("NoChest:Weapon", left.Key);
        }

        /// <summary>
        /// The rows name the first failing check in this order: container, vehicle when not a
        /// piece, world loot when neither a piece nor a vehicle, not loaded, then keep sign. All
        /// other facts are set true, so a row with none of these failing gives None.
        /// </summary>
        [Theory]
        [InlineData(false, true, true, true, false, ChestSortSkip.Invalid)]
        [InlineData(true, false, true, true, false, ChestSortSkip.Vehicle)]
        [InlineData(true, false, false, true, false, ChestSortSkip.WorldLoot)]
        [InlineData(true, true, false, false, false, ChestSortSkip.NotLoaded)]
        [InlineData(true, true, false, true, true, ChestSortSkip.KeepSign)]
        [InlineData(true, true, false, true, false, ChestSortSkip.None)]
        public void ContainerRulesNameTheFirstFailingCheck(bool container, bool piece, bool vehicle, bool loaded, bool keepSign, ChestSortSkip expected)
        {
            var f = new ChestSortContainerFacts
            {
                HasContainer = container, HasPiece = piece, PlacedByPlayer = true, IsVehicle = vehicle, Loaded = loaded,
                Owner = true, WardOk = true, AccessOk = true, KeepSign = keepSign, Readable = true, InRange = true, Visible = true
            };
            Assert.Equal(expected, ChestSortRules.Evaluate(f));
        }

        [Fact]
        public void LedgerReadsBackWhatItWroteAndDropsBadRows()
        {
            var move = ChestSortMove.Create("1:2", "1:1", "Wood", 0, "", 30, 50, ChestSortCategory.WoodStone);
            // A hand-written row is appended after a semicolon, and ParseLedger drops it,
            // returning only the Wood row. The units read back are the paired 20, not the move's
            // own 30.
            string text = ChestSortRules.FormatLedger(new[] { (move, 20) }) + ";1:2|1:1|Stone|-1||5|50|7";

            // Sign text is matched in Russian and English: "keep out" sets Keep with no category,
            // and an empty sign gives neither.
            var rows = ChestSortRules.ParseLedger(text);

            var (back, units) = Assert.Single(rows);
            Assert.Equal(20, units);
            Assert.Equal(("1:2", "1:1", "Wood", 50, ChestSortCategory.WoodStone), (back.From, back.To, back.Prefab, back.MaxStack, back.Category));
        }

        [Theory]
        [InlineData("Оружие", false, ChestSortCategory.Weapon)]
        [InlineData("ore & metal", false, ChestSortCategory.OreMetal)]
        [InlineData("keep out", true, ChestSortCategory.None)]
        [InlineData("", false, ChestSortCategory.None)]
        public void SignTextGivesKeepAndCategory(string sign, bool keep, ChestSortCategory category)
        {
            Assert.Equal(keep, ChestSortWords.Keep(sign));
            Assert.Equal(category, ChestSortWords.FirstCategory(sign));
        }

        /// <summary>
        /// FromCode accepts only category names, so a number such as "3" and an unknown word both
        /// give None.
        /// </summary>
        [Theory]
        [InlineData("Weapon", ChestSortCategory.Weapon)]
        [InlineData("3", ChestSortCategory.None)]
        [InlineData("Nonsense", ChestSortCategory.None)]
        public void CategoryCodesReadBack(string code, ChestSortCategory category)
            => Assert.Equal(category, ChestSortWords.FromCode(code));

        [Fact]
        public void LayoutMergesSplitStacksIntoFullOnesFromTheTopLeft()
        {
            // Two stacks of 30 wood with a max of 50 make 60 in all. Arrange fills (0,0) with 50
            // and puts the remaining 10 at (1,0), and IsTidy calls the split input untidy.
            var items = new List<ChestSortItem> { Item("Wood", ChestSortCategory.WoodStone, 30), Item("Wood", ChestSortCategory.WoodStone, 30) };

            var arrangement = ChestSortLayout.Arrange(items, 2, 2);

            Assert.True(arrangement.Fits);
            Assert.Equal(new[] { (50, 0, 0), (10, 1, 0) }, arrangement.Placements.Select(p => (p.Stack, p.X, p.Y)));
            Assert.False(ChestSortLayout.IsTidy(items, 2, 2));
        }

        [Fact]
        public void StationsNearAChestPullItsCategoryOnly()
        {
            // The chest has a position, with a forge 5 m away and a garden 40 m away.
            var chest = new ChestSortChest { Key = "1:1", Width = 1, Height = 1, HasPosition = true };
            ChestSortStations.Attach(new[] { chest }, new[]
            {
                new ChestSortStation(ChestSortStations.KindOfPrefab("forge"), 5f, 0f, 0f),
                new ChestSortStation(ChestSortStationKind.Garden, 40f, 0f, 0f),
            });

            // Ore and metal pulls one station, and the forge kind from KindOfPrefab counts for it.
            // Seeds with CarrotSeeds pull none here.
            Assert.Equal(1, ChestSortStations.Pull(chest, ChestSortStations.KindsOfCategory(ChestSortCategory.OreMetal)));
            Assert.Equal(0, ChestSortStations.Pull(chest, ChestSortStations.KindsFor(ChestSortCategory.Seed, "CarrotSeeds")));
        }
    }
}
