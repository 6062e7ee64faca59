/*
 * Tests smelter load planning against one smelter that holds 10 ore and 20 fuel, burns 2 fuel and
 * 30 seconds per product, and converts only CopperOre. The Plan helper starts from a load that
 * fits on every count, and each test overrides only the values it needs, so every refusal or trim
 * traces back to a single limit. The last test checks how the chain planner splits an order into
 * batches.
 */
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class SmeltLoadTests
    {
        private static SmelterSpec Smelter()
        {
            var s = new SmelterSpec
            {
                Prefab = "smelter", FuelItem = "Coal", MaxOre = 10, MaxFuel = 20, FuelPerProduct = 2, SecPerProduct = 30f,
            };
            s.Conversions.Add(new KeyValuePair<string, string>("CopperOre", "Copper"));
            return s;
        }

        /// <summary>
        /// Defaults: an empty smelter, 5 ore wanted out of 20 held, 40 fuel held, 3 trips and 3600
        /// seconds of waiting allowed.
        /// </summary>
        private static SmeltLoadPlan Plan(int queued = 0, float fuel = 0f, int wanted = 5, int oreHeld = 20, int oreProtected = 0,
            int fuelHeld = 40, int fuelProtected = 0, int trips = 3, float cap = 3600f, string ore = "CopperOre") =>
            SmeltRules.PlanLoad(Smelter(), new SmelterObservation(queued, fuel, 0), ore, wanted, oreHeld, oreProtected,
                fuelHeld, fuelProtected, trips, cap);

        [Fact]
        public void SmeltOrderLoadsOreWithTheFuelItNeeds()
        {
            var p = Plan();
            Assert.True(p.Ok);
            Assert.Equal(5, p.Ore);
            Assert.Equal(10, p.Fuel);
            // 5 ore need 5 × 2 = 10 fuel and 5 × 30 = 150 seconds.
            Assert.Equal(150f, p.Seconds);
        }

        [Theory]
        [InlineData("wanted", SmeltReason.NothingRequested)]
        [InlineData("ore", SmeltReason.NotConvertible)]
        [InlineData("protected", SmeltReason.ProtectedOre)]
        [InlineData("noore", SmeltReason.NoOre)]
        [InlineData("trips", SmeltReason.TripBudget)]
        [InlineData("full", SmeltReason.SmelterFull)]
        [InlineData("wait", SmeltReason.WaitBudget)]
        [InlineData("nofuel", SmeltReason.NoFuel)]
        [InlineData("fuelprotected", SmeltReason.ProtectedFuel)]
        public void LoadIsRefusedForTheFirstReasonThatApplies(string why, SmeltReason reason)
        {
            // Each row breaks one limit: nothing wanted, ore the smelter does not convert, all
            // held ore protected, no ore, no trips, a full queue of 10, a 10-second wait cap below
            // one product's 30 seconds, no fuel, and all fuel protected.
            SmeltLoadPlan p = why switch
            {
                "wanted" => Plan(wanted: 0),
                "ore" => Plan(ore: "Wood"),
                "protected" => Plan(oreHeld: 5, oreProtected: 5),
                "noore" => Plan(oreHeld: 0),
                "trips" => Plan(trips: 0),
                "full" => Plan(queued: 10),
                "wait" => Plan(cap: 10f),
                "nofuel" => Plan(fuelHeld: 0),
                _ => Plan(fuelHeld: 5, fuelProtected: 5),
            };
            Assert.False(p.Ok);
            Assert.Equal(reason, p.Refusal);
        }

        [Fact]
        public void LoadIsTrimmedToCapacityProtectionAndFuel()
        {
            // 8 already queued leaves room for 2; 5 held with 2 protected leaves 3; 6 fuel pays
            // for 3 ore at 2 each.
            Assert.True(Plan(queued: 8).CapacityLimited);
            Assert.Equal(2, Plan(queued: 8).Ore);
            Assert.Equal(3, Plan(oreHeld: 5, oreProtected: 2).Ore);
            var fuelShort = Plan(fuelHeld: 6);
            Assert.Equal(3, fuelShort.Ore);
            Assert.True(fuelShort.FuelLimited);
        }

        [Fact]
        public void ChainPlansFullFuelForTheBatchAfterQueuedOre()
        {
            var s = SmeltChainPlanner.Plan(Smelter(), new SmelterObservation(4, 0f, 0), 10, 20, 40, null, 0);
            // 20 equals 2 fuel for each of the 4 queued ore plus the 6 more that fill the 10-ore
            // smelter, and 8 equals 2 for each of 4 further ore.
            Assert.Equal(new[] { 20, 8 }, s.Batches.Select(b => b.Fuel));
        }
    }
}
