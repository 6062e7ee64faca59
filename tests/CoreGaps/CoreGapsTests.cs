/*
 * Small checks on rule classes that take plain values or delegates and return counts, legs,
 * categories or refusals. They cover stock batches, the walk to a grave inside an interior, chest
 * sorting, obstacle and site picking, claims on world objects, and item handovers. The tests feed
 * fixed numbers and compare the results.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreGaps
{
    public class CoreGapsTests
    {
        [Theory]
        [InlineData(10, 6, 2)]   // 4 wood arrived above the 6 kept: two batches, fewer than planned
        [InlineData(20, 6, 3)]   // more than planned arrived: the plan caps it
        [InlineData(5, 6, 0)]    // the pack's own stock is never spent
        public void KeepStockBatchesAfterSupplyCountOnlyWhatArrived(int woodNow, int woodKept, int expected)
        {
            // First case: 10 wood minus the 6 kept leaves 4, which is 2 batches at 2 each, while 3
            // resin at 1 each would allow 3, so 2. With 20 wood, the 14 spare would allow 7, yet
            // only 3 are expected, a limit that the 3 resin and the final argument share.
            var perBatch = new Dictionary<string, int> { ["Wood"] = 2, ["Resin"] = 1 };
            var kept = new Dictionary<string, int> { ["Wood"] = woodKept, ["Resin"] = 0 };
            var now = new Dictionary<string, int> { ["Wood"] = woodNow, ["Resin"] = 3 };
            Assert.Equal(expected, KeepStockRules.BatchesAfterSupply(perBatch, k => now[k], kept, 3));
        }

        [Fact]
        public void InteriorGraveTripWalksCrossesAndReachesTheGrave()
        {
            // From the origin the leg is ToEntrance. About 1.4 m from the point (100, 30, 100) it
            // becomes Cross and stays there while the door only reports Approach. Once the door
            // reports Inside at height 5000, the target X is the grave's 120. Standing 1 m short
            // of it in X and Z counts as AtGrave.
            var trip = new InteriorGraveTrip(100f, 30f, 100f, 120f, 5000f, 120f);
            Assert.Equal(InteriorLeg.ToEntrance, trip.Step(0f, 30f, 0f, false, 1d, null).Leg);
            Assert.Equal(InteriorLeg.Cross, trip.Step(99f, 30f, 99f, false, 2d, null).Leg);
            Assert.Equal(InteriorLeg.Cross, trip.Step(99f, 30f, 99f, false, 3d, GraveDoorState.Approach).Leg);
            InteriorStep walk = trip.Step(99f, 5000f, 99f, true, 4d, GraveDoorState.Inside);
            Assert.Equal(InteriorLeg.ToGrave, walk.Leg);
            Assert.Equal(120f, walk.TargetX);
            Assert.Equal(InteriorLeg.AtGrave, trip.Step(119f, 5000f, 119f, true, 5d, null).Leg);
        }

        [Fact]
        public void InteriorGraveTripFailsOnARepeatedlyRefusedDoor()
        {
            var trip = new InteriorGraveTrip(0f, 30f, 0f, 10f, 5000f, 10f);
            InteriorStep step = trip.Step(0f, 30f, 0f, false, 1d, null);
            // A Refused door on every step up to MaximumRefusals turns the leg into Failed, and
            // the failure must carry a non-empty reason.
            for (int i = 0; i < DeathInteriorRules.MaximumRefusals; i++)
                step = trip.Step(0f, 30f, 0f, false, 2d + i, GraveDoorState.Refused);
            Assert.Equal(InteriorLeg.Failed, step.Leg);
            Assert.NotEqual("", step.Reason);
        }

        /// <summary>
        /// The type decides first: a helmet with the Swords skill is still Armor. A two-handed
        /// weapon becomes a Tool when its skill is Pickaxes, and a consumable is Food when the food
        /// flag is set. Material items are told apart by prefab name, and Resin falls to Other.
        /// </summary>
        [Theory]
        [InlineData("SwordIron", "OneHandedWeapon", "Swords", false, ChestSortCategory.Weapon)]
        [InlineData("PickaxeBronze", "TwoHandedWeapon", "Pickaxes", false, ChestSortCategory.Tool)]
        [InlineData("HelmetBronze", "Helmet", "Swords", false, ChestSortCategory.Armor)]
        [InlineData("MeadHealthMinor", "Consumable", "Swords", false, ChestSortCategory.Potion)]
        [InlineData("CookedMeat", "Consumable", "Swords", true, ChestSortCategory.Food)]
        [InlineData("BirchSeeds", "Material", "Swords", false, ChestSortCategory.Seed)]
        [InlineData("CopperOre", "Material", "Swords", false, ChestSortCategory.OreMetal)]
        [InlineData("FineWood", "Material", "Swords", false, ChestSortCategory.WoodStone)]
        [InlineData("DeerHide", "Material", "Swords", false, ChestSortCategory.Hide)]
        [InlineData("RawMeat", "Material", "Swords", false, ChestSortCategory.Cooking)]
        [InlineData("Resin", "Material", "Swords", false, ChestSortCategory.Other)]
        public void ChestSortClassifierSortsByTypeThenName(string prefab, string type, string skill, bool food, ChestSortCategory expected)
            => Assert.Equal(expected, ChestSortClassifier.Classify(prefab, type, skill, food));

        /// <summary>
        /// A (Clone) suffix still yields Log, Stub means a stump, and copper makes a mine rock even
        /// in lower case. A pickable plant is Unknown.
        /// </summary>
        [Theory]
        [InlineData("Beech_log(Clone)", ObstacleKind.Log)]
        [InlineData("Pinetree_01_Stub", ObstacleKind.Stump)]
        [InlineData("MineRock_Copper", ObstacleKind.MineRock)]
        [InlineData("Rock_4", ObstacleKind.Rock)]
        [InlineData("rock4_copper", ObstacleKind.MineRock)]
        [InlineData("Beech1", ObstacleKind.Tree)]
        [InlineData("offeraltar_eikthyr", ObstacleKind.Altar)]
        [InlineData("Pickable_Dandelion", ObstacleKind.Unknown)]
        public void ObstacleKindFromPrefabName(string prefab, ObstacleKind expected)
            => Assert.Equal(expected, ObstacleClassifier.FromPrefab(prefab));

        /// <summary>
        /// The points sit one metre apart along X, so a clump of 10 at x=300 runs from 300 to 309.
        /// </summary>
        private static List<SitePoint> Clump(float x, float z, int count)
        {
            var list = new List<SitePoint>();
            for (int i = 0; i < count; i++) list.Add(new SitePoint(x + i, z));
            return list;
        }

        [Fact]
        public void LongTripSitePicksTheClumpNearestTheTargetPastFailedSites()
        {
            var points = Clump(300f, 0f, 10);
            points.AddRange(Clump(0f, 500f, 10));
            points.AddRange(Clump(-200f, 0f, 3));
            // The clump at z=500 wins first. Once (0, 500) is listed as failed, the x=300 clump is
            // picked, and its X of 304.5 is the average of 300 through 309.
            Assert.True(LongTripSites.Pick(points, 0f, 0f, 450f, 70f, 600f, null, null, out var site, out _));
            Assert.Equal(500f, site.Z, 0);
            Assert.True(LongTripSites.Pick(points, 0f, 0f, 450f, 70f, 600f, null,
                new List<SitePoint> { new SitePoint(0f, 500f) }, out site, out _));
            Assert.Equal(304.5f, site.X, 1);
        }

        [Theory]
        [InlineData(100f, SiteFailure.NoCandidates)]
        [InlineData(600f, SiteFailure.TooFewTrees)]
        public void LongTripSiteSaysWhyNothingFits(float maxMeters, SiteFailure expected)
        {
            // The 3-point clump 200 m away is beyond a 100 m reach, which gives NoCandidates.
            // Within 600 m it is still refused as TooFewTrees.
            Assert.False(LongTripSites.Pick(Clump(-200f, 0f, 3), 0f, 0f, 450f, 70f, maxMeters, null, null, out _, out var why));
            Assert.Equal(expected, why);
        }

        /// <summary>
        /// Only two rows may claim. One is a persistent, unowned object with a session. The other
        /// is the companion's own object, owned but with no peers present. Ownership with peers, a
        /// non-persistent object or a session of 0 each refuse.
        /// </summary>
        [Theory]
        [InlineData(true, false, 5L, 1, false, true)]    // a persistent ownerless object
        [InlineData(true, true, 5L, 0, false, false)]    // owned: never taken
        [InlineData(false, false, 5L, 0, false, false)]  // not persistent
        [InlineData(true, true, 5L, 0, true, true)]      // the companion itself, alone in the world
        [InlineData(true, true, 5L, 2, true, false)]     // the companion itself, owned with peers around
        [InlineData(true, false, 0L, 0, false, false)]   // no session
        public void ActiveWorldClaimsOnlyWhatNoOneHolds(bool persistent, bool owned, long session, int peers, bool own, bool expected)
            => Assert.Equal(expected, ActiveWorldClaimRules.MayClaim(persistent, owned, session, peers, true, false, own));

        [Theory]
        [InlineData("n", 25, new[] { 20, 5 })]      // a dictated number spreads over the stacks in order
        [InlineData("one", 0, new[] { 20 })]        // no number: one stack's worth
        [InlineData("all", 0, new[] { 20, 20, 20, 20, 20, 20 })] // everything, but at most six stacks
        public void HandoverPlansUnitsOverStacks(string mode, int amount, int[] expected)
        {
            var movable = new List<int> { 20, 20, 20, 20, 20, 20, 20 };
            // For n the dictated 25 is split over 20-unit stacks in order, giving 20 and 5, and
            // one means a single stack's worth. For all, CapStacks trims the plan to six of the
            // seven stacks. Whatever it trims is reported as shortfall, so shortfall always equals
            // wanted minus planned.
            int wanted = ItemHandoverRules.Wanted(mode, amount, 140, 20);
            int[] plan = ItemHandoverRules.Split(wanted, movable);
            ItemHandoverRules.CapStacks(plan, 6, out int shortfall, out int planned);
            Assert.Equal(expected, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(plan, u => u > 0)));
            Assert.Equal(wanted - planned, shortfall);
        }

        [Theory]
        [InlineData(false, false, false, HandoverRefusal.None)]
        [InlineData(true, false, false, HandoverRefusal.EquippedInFight)]
        [InlineData(false, true, false, HandoverRefusal.NeededForTask)]
        [InlineData(false, false, true, HandoverRefusal.EquippedGear)]
        public void CompanionKeepsWhatHeNeeds(bool fighting, bool lastToolOnTask, bool wornUnnamed, HandoverRefusal expected)
            => Assert.Equal(expected, ItemHandoverRules.CompanionRefusal(false, fighting || wornUnnamed, fighting, lastToolOnTask,
                lastToolOnTask, true, 1, !wornUnnamed, false));
    }
}
