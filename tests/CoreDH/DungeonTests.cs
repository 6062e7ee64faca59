/*
 * Tests for the dungeon errand: the expedition stepper, the save codec, the door-crossing rules,
 * loot-source name matching and the sweep profile. Spec() asks for 3 SurtlingCore from a Crypt2
 * entrance at (100, 30, 100). Outside() gives a half-second observation at the same height with 8
 * free slots and the executor flag set.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class DungeonTests
    {
        static DungeonSpec Spec() => new DungeonSpec
        {
            Location = "Crypt2", Display = "Burial chamber", Item = "SurtlingCore", Needed = 3,
            Entrance = new DungeonPoint(100f, 30f, 100f),
        };

        static DungeonObservation Outside(float x, float z) => new DungeonObservation
        {
            Dt = 0.5f, Position = new DungeonPoint(x, 30f, z), FreeSlots = 8, Executor = true,
        };

        [Fact]
        public void ErrandWalksToTheEntranceFirst()
        {
            var trip = new DungeonExpedition(Spec(), 0);
            DungeonCommand c = trip.Step(Outside(0f, 0f));
            Assert.Equal(DungeonStage.Approach, trip.Stage);
            Assert.Equal(DungeonCommandKind.Walk, c.Kind);
            // The walk target is expected within 5 m of the entrance on the flat plane, not
            // necessarily exactly on it.
            Assert.True(DungeonPoint.Flat(c.Target, Spec().Entrance) < 5f);
        }

        [Fact]
        public void SavedRecordComesBackWholeAndOnlyForItsOwner()
        {
            // The constructor's second argument is expected to come back as the snapshot's
            // Baseline.
            var trip = new DungeonExpedition(Spec(), 1);
            trip.Step(Outside(0f, 0f));
            var record = new DungeonRecord { World = 7, Owner = 9, Npc = "npc", PlanId = "plan|2", Spec = trip.Spec, Snapshot = trip.Snapshot() };
            byte[] bytes = DungeonCodec.Encode(record);

            // Decoding with the same world 7, npc and owner 9 restores the spec, stage, baseline
            // and entrance position.
            DungeonLoad load = DungeonCodec.Decode(bytes, 7, "npc", 9);
            Assert.True(load.Usable);
            Assert.Equal("SurtlingCore", load.Record.Spec.Item);
            Assert.Equal(DungeonStage.Approach, load.Record.Snapshot.Stage);
            Assert.Equal(1, load.Record.Snapshot.Baseline);
            Assert.Equal(100f, load.Record.Spec.Entrance.X);

            // Another npc id gives Foreign, a flipped bit gives Corrupt and null bytes give
            // Missing; each is reported as a status rather than an exception.
            Assert.Equal(DungeonLoadStatus.Foreign, DungeonCodec.Decode(bytes, 7, "other", 9).Status);
            bytes[20] ^= 1;
            Assert.Equal(DungeonLoadStatus.Corrupt, DungeonCodec.Decode(bytes, 7, "npc", 9).Status);
            Assert.Equal(DungeonLoadStatus.Missing, DungeonCodec.Decode(null, 7, "npc", 9).Status);
        }

        [Theory]
        [InlineData(false, false, 5f, true, DungeonCrossOutcome.Refused, DungeonCrossReason.NotExecutor)]
        [InlineData(true, true, 5f, true, DungeonCrossOutcome.Refused, DungeonCrossReason.WrongSide)]
        [InlineData(true, false, 30f, true, DungeonCrossOutcome.Walk, DungeonCrossReason.None)]
        [InlineData(true, false, 1f, true, DungeonCrossOutcome.Cross, DungeonCrossReason.None)]
        [InlineData(true, false, 1f, false, DungeonCrossOutcome.Wait, DungeonCrossReason.AreaNotReady)]
        public void CrossingTheDoorFollowsTheSensedFacts(bool executor, bool inside, float flat, bool ready,
            DungeonCrossOutcome outcome, DungeonCrossReason reason)
        {
            // Every row enters with the door and target resolved and 60 s since the last transit.
            // The executor check comes first, then being already inside. At 30 m the companion
            // walks and at 1 m it crosses, and an unready area turns that close Cross into Wait.
            var f = new DungeonCrossFacts
            {
                Direction = DungeonCrossDirection.Enter, Executor = executor, InInterior = inside,
                DoorResolved = true, TargetKnown = true, AreaReady = ready, FlatDistance = flat,
                SecondsSinceTransit = 60f,
            };
            DungeonCrossVerdict v = DungeonRules.EvaluateCross(in f);
            Assert.Equal(outcome, v.Outcome);
            Assert.Equal(reason, v.Reason);
        }

        [Theory]
        [InlineData("Chest", "Chest2", true)]
        [InlineData("Chest", "Chest_2", false)]
        [InlineData("Chest", "chest", false)]
        public void LootSourcesMatchNumberedPrefabs(string listed, string prefab, bool expected)
        {
            var sources = new DungeonLootSources();
            sources.Containers.Add(listed);
            // "Chest2" matches the listed "Chest", while "Chest_2" and the lowercase "chest" do
            // not.
            Assert.Equal(expected, DungeonLootSources.Has(sources.Containers, prefab));
        }

        [Fact]
        public void SweepTakesWantedExtrasAndOpensMoreContainers()
        {
            DungeonSpec spec = Spec();
            // The wanted list repeats Ruby and includes the main item. Extras is expected to drop
            // both the main item and the duplicate while keeping first-seen order.
            DungeonProfiles.Apply(spec, true, new[] { "SurtlingCore", "Ruby", "Ruby", "AmberPearl" });
            Assert.True(spec.Sweep);
            Assert.Equal(new[] { "Ruby", "AmberPearl" }, spec.Extras);
            Assert.Equal(DungeonTuning.SweepContainers, spec.MaxContainers);
            Assert.True(DungeonProfiles.Wanted(spec, "AmberPearl"));
            // Coins is neither the main item nor an extra, so it is not wanted.
            Assert.False(DungeonProfiles.Wanted(spec, "Coins"));
        }
    }
}
