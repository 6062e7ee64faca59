/*
 * Checks the building, upkeep and offering rules from the outside. Each test builds its inputs
 * inline or through a small helper (Home, Altar), calls one static entry point
 * (ArchGenerator.Generate, ArchStaging.Plan, BaseUpkeepRules.PlanCoal, BossOffering.Check,
 * ArchPlanner.Plan), and asserts on the verdict or reason it returns. Terrain and the refuel port
 * are replaced by in-file fakes, so each result depends only on the values set here. The refuel
 * test is the one with state: its fake hearth keeps a wood count, a fuel level, a saved pack and
 * the Wal bytes, and the test reads these back after the operation.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    /// <summary>
    /// Each kind is generated on flat or all-water terrain and then checked by ArchAnalysis, so a
    /// design counts only if its geometry holds as well as its generation.
    /// </summary>
    public class ArchTests
    {
        [Theory]
        [InlineData(ArchKind.SmallHouse, ArchRoofMode.Gable)]
        [InlineData(ArchKind.Workshop, ArchRoofMode.Shed)]
        [InlineData(ArchKind.Hall, ArchRoofMode.Hip)]
        public void HouseIsDesignedWholeAndClosed(ArchKind kind, ArchRoofMode roof)
        {
            // Every row uses the same 4 by 3 Axis and Cross, so the only thing that varies is the
            // kind and its roof.
            var result = ArchGenerator.Generate(new ArchSpec { Kind = kind, Roof = roof, Axis = 4, Cross = 3 },
                ArchStockCatalog.Default, new ArchFlatTerrain());
            // Failure and Detail go into the message, so a failing row shows why generation
            // stopped.
            Assert.True(result.Ok, result.Failure + " " + result.Detail);
            ArchFacts facts = ArchAnalysis.Analyze(result.Blueprint);
            // The message lists the clash, overlap and floating counts behind a false Geometric.
            Assert.True(facts.Geometric, "clashes " + facts.SlotClashes + ", overlaps " + facts.BoxOverlaps + ", floating " + facts.Floating);
            // A closed house still needs at least one way in.
            Assert.True(facts.Doors >= 1);
        }

        [Fact]
        public void BuildingOnWaterIsRefused()
        {
            // WaterTerrain marks every cell as water and none as blocked, so the refusal can only
            // come from the water.
            var result = ArchGenerator.Generate(new ArchSpec { Kind = ArchKind.SmallHouse }, ArchStockCatalog.Default, new WaterTerrain());
            Assert.False(result.Ok);
        }

        /// <summary>
        /// A null spec is expected to come back as an InvalidSpec failure rather than an exception.
        /// </summary>
        [Fact]
        public void MissingInputIsAnInvalidSpec()
            => Assert.Equal(ArchFailure.InvalidSpec, ArchGenerator.Generate(null, ArchStockCatalog.Default, new ArchFlatTerrain()).Failure);

        [Fact]
        public void StagedPlanGivesTheNextTripsWeight()
        {
            // Three pieces of 30 wood at 2 kg with an 80 kg limit (cap 60 kg) and an empty pack: one piece a trip.
            var piece = new Dictionary<string, int> { ["Wood"] = 30 };
            // Each piece weighs 30 × 2 = 60 kg, which is exactly the cap, so no two pieces share a
            // trip.
            ArchStagePlan plan = ArchStaging.Plan(new IReadOnlyDictionary<string, int>[] { piece, piece, piece }, 0, item => 0, 0f, 80f, item => 2f);
            Assert.Equal(3, plan.Trips);
            // Next and the plan's FetchKg both give 60 kg: the weight of the coming trip, not the
            // 180 kg total.
            Assert.Equal(60f, plan.Next.FetchKg);
            Assert.Equal(60f, plan.FetchKg);
        }

        sealed class WaterTerrain : IArchTerrain
        {
            /// <summary>
            /// Ground is found at -40, so the refusal cannot come from missing ground.
            /// </summary>
            public bool TryGroundQ(int xq, int zq, out int groundQ) { groundQ = -40; return true; }
            public bool IsWater(int xq, int zq) => true;
            public bool IsBlocked(int xq, int zq) => false;
        }
    }

    public class CoalPlanTests
    {
        /// <summary>
        /// Defaults are a standing kiln with 25 free, a known stock against a target of 50, and 100
        /// wood with 20 held back, with no ore; each test changes only what it needs.
        /// </summary>
        static CoalFacts Home(int coal, int target = 50, int wood = 100, int reserve = 20, bool kiln = true, int free = 25, bool ore = false)
            => new CoalFacts { KilnStands = kiln, KilnFree = free, CoalStock = coal, StockKnown = true, CoalTarget = target,
                WoodStock = wood, WoodReserve = reserve, OreWaiting = ore };

        [Fact]
        public void LowCoalStockSendsWoodToTheKilnUpToTheGap()
        {
            // The gap is 50 − 30 = 20. Spare wood is 60 − 20 = 40, so the gap sets the 20 units.
            CoalPlan plan = BaseUpkeepRules.PlanCoal(Home(coal: 30, wood: 60));
            Assert.Equal(UpkeepNeed.Low, plan.Need);
            Assert.Equal(20, plan.WoodUnits);
        }

        [Theory]
        [InlineData(40, false, 25, 100, false, false, false)]   // 40 of 50 is above the 70% start line
        [InlineData(0, true, 25, 100, true, false, true)]       // ore waits: urgent, but no kiln
        [InlineData(10, false, 25, 20, false, true, false)]     // all wood is the reserve
        [InlineData(10, false, 0, 100, false, false, false)]    // kiln full
        public void CoalIsLeftAloneWhenItCannotOrNeedNotBeMade(int coal, bool ore, int free, int wood,
            bool noKilnExpected, bool noWoodExpected, bool kilnMissing)
        {
            // The kiln is missing only in the ore row, so there NoKiln is reported even though the
            // need is None.
            CoalPlan plan = BaseUpkeepRules.PlanCoal(Home(coal, wood: wood, free: free, ore: ore, kiln: !kilnMissing));
            Assert.Equal(UpkeepNeed.None, plan.Need);
            Assert.Equal(noKilnExpected, plan.NoKiln);
            // NoWood is true only in the row where wood equals the reserve; a full kiln sets
            // neither flag.
            Assert.Equal(noWoodExpected, plan.NoWood);
        }

        /// <summary>
        /// The same empty stock with waiting ore and a standing kiln is Urgent, unlike the ore row
        /// without a kiln, which stays None.
        /// </summary>
        [Fact]
        public void OreWaitingWithNoCoalIsUrgent()
            => Assert.Equal(UpkeepNeed.Urgent, BaseUpkeepRules.PlanCoal(Home(coal: 0, ore: true)).Need);
    }

    public class RefuelTests
    {
        [Fact]
        public void AddFuelThatTakesTwoUnitsEndsNotSavedAndKeepsTheDebitedRecord()
        {
            // With Taken at 2 the add-fuel call takes two wood, while the snapshot's After expects
            // one less than Before.
            var port = new Hearth { Taken = 2 };
            BaseKeepingOperationResult result = BaseKeepingOperation.Execute(port);
            Assert.Equal(BaseKeepingReason.NotSaved, result.Reason);
            Assert.False(result.Confirmed);
            // Decoding uses world 7 and npc1, which match the World and Npc of the snapshot.
            Assert.True(BaseKeepingReceiptCodec.TryDecode(port.Wal, 7, "npc1", out var kept));
            Assert.Equal(BaseKeepingPhase.Debited, kept.Phase);
        }

        // A fire pit with 5 fuel of 10 and a pack of 5 wood; the add-fuel call takes Taken more wood
        // from the pack and adds one fuel.
        sealed class Hearth : IBaseKeepingOperationPort
        {
            public int Taken;
            /// <summary>
            /// Left public so the test can decode whatever the operation last wrote.
            /// </summary>
            public byte[] Wal;
            int wood = 5;
            float fuel = 5f;
            /// <summary>
            /// Stays null until SaveInventory runs, and ReadSavedInventory returns it as it is.
            /// </summary>
            byte[] saved;
            /// <summary>
            /// A new one-byte array on each read, holding the current wood count.
            /// </summary>
            byte[] Pack => new[] { (byte)wood };

            /// <summary>
            /// Describes one fire pit whose rights and conditions are all set to true, so only the
            /// inventory mismatch can change the outcome.
            /// </summary>
            public BaseKeepingOperationSnapshot Observe() => new BaseKeepingOperationSnapshot
            {
                World = 7, Author = 3, Command = 1, Current = true, Npc = "npc1", Before = Pack, After = new[] { (byte)(wood - 1) },
                Spec = new BaseKeepingSpec("fire_pit", "Wood", 5000, 10, true),
                Facts = new BaseKeepingFacts { Key = "1:2", Fuel = fuel, Enabled = true, RefuelRight = true, Owned = true, Visible = true,
                    GameAccess = true, InventoryReady = true, Attended = true, SafeFireArea = true, Burning = true, Held = wood },
            };
            public bool StillCurrent(BaseKeepingOperationSnapshot scope) => true;
            public byte[] ReadWal() => Wal;
            public void WriteWal(byte[] bytes) => Wal = bytes;
            public byte[] CaptureInventory() => Pack;
            /// <summary>
            /// Always succeeds and lowers the wood by one.
            /// </summary>
            public bool DebitOne(string prefab) { wood--; return true; }
            public void SaveInventory() => saved = Pack;
            public byte[] ReadSavedInventory() => saved;
            public int Held(string prefab) => wood;
            public float Fuel() => fuel;
            public void InvokeAddFuel() { wood -= Taken; fuel += 1f; }
        }
    }

    public class BossOfferingTests
    {
        /// <summary>
        /// Eikthyr needs 2 TrophyDeer here; the altar is 2 m away and visible.
        /// </summary>
        static BossAltarFacts Altar(int have, bool stands = false) => new BossAltarFacts
        {
            BossPrefab = "Eikthyr", ItemPrefab = "TrophyDeer", Needed = 2, Have = have, UsesItemStands = stands, Distance = 2f, Visible = true,
        };

        [Fact]
        public void OfferingIsMadeWithEnoughTrophies()
        {
            var v = BossOffering.Check(Altar(2), "Eikthyr", "TrophyDeer", 2);
            Assert.True(v.Ok);
            // The default BossPolicy is expected to count 2 m as in reach.
            Assert.True(BossOffering.InReach(Altar(2), new BossPolicy()));
        }

        /// <summary>
        /// Each row breaks one condition of the passing case: too few trophies, item stands, the
        /// wrong boss or the wrong item.
        /// </summary>
        [Theory]
        [InlineData(1, false, "Eikthyr", "TrophyDeer", BossOfferBlock.Missing)]
        [InlineData(2, true, "Eikthyr", "TrophyDeer", BossOfferBlock.ItemStands)]
        [InlineData(2, false, "gd_king", "TrophyDeer", BossOfferBlock.WrongBoss)]
        [InlineData(2, false, "Eikthyr", "AncientSeed", BossOfferBlock.WrongItem)]
        public void OfferingIsRefusedWithItsReason(int have, bool stands, string boss, string item, BossOfferBlock block)
            => Assert.Equal(block, BossOffering.Check(Altar(have, stands), boss, item, 0).Block);

        /// <summary>
        /// Default facts with empty boss and item names are expected to give Invalid.
        /// </summary>
        [Fact]
        public void UnreadableAltarIsRefused()
            => Assert.Equal(BossOfferBlock.Invalid, BossOffering.Check(new BossAltarFacts(), "", "", 0).Block);
    }
}

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class ArchPlannerTests
    {
        [Fact]
        public void OrderedHouseGetsADesignWithItsDoorChosen()
        {
            // 8 by 6 metres, with the entrance left to the planner, which weighs 4 candidates.
            var plan = ArchPlanner.Plan(new ArchRequest { Kind = ArchKind.SmallHouse, WidthMetres = 8, DepthMetres = 6, Entrance = ArchSide.Auto, Candidates = 4 });
            Assert.NotNull(plan.Best);
            Assert.NotNull(plan.Best.Blueprint);
            Assert.True(plan.Best.Facts.Valid);
            // Auto has to be replaced by a real side in the chosen spec.
            Assert.NotEqual(ArchSide.Auto, plan.Best.Spec.Entrance);
        }
    }
}
