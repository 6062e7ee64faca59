/*
 * Tests three record keepers: the tally of rejected building sites by cause, the bed memory that
 * keeps a short list of beds and saves it as text, and the rules that date a boss hit. Bed memory
 * methods take a list, accept null as empty and return the updated list, which must round-trip
 * through Encode and TryDecode. Boss impact derives a kind and a time window from one input
 * record.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class BuildingSiteTests
    {
        [Fact]
        public void RejectedSitesAreCountedByCause()
        {
            // The first reason added stays First. Uneven and UnevenSurface both count as Uneven,
            // and unrecognised text falls into Other while still counting as inspected.
            var tally = new BuildingSiteTally();
            tally.Add(BuildingSiteReasons.Water);
            tally.Add(BuildingSiteReasons.Uneven);
            tally.Add(BuildingSiteReasons.UnevenSurface);
            tally.Add("something new");
            Assert.Equal(4, tally.Inspected);
            Assert.Equal(BuildingSiteRejection.Water, tally.First);
            Assert.Equal(2, tally.Count(BuildingSiteRejection.Uneven));
            Assert.Equal(1, tally.Count(BuildingSiteRejection.Other));
            Assert.Equal(0, tally.Count(BuildingSiteRejection.None));
        }

        /// <summary>
        /// NoHammer is a working problem, not a site problem, and dense ground counts as an
        /// obstacle. An empty reason maps to None.
        /// </summary>
        [Theory]
        [InlineData(BuildingSiteReasons.NoHammer, BuildingSiteRejection.Working, false)]
        [InlineData(BuildingSiteReasons.Dense, BuildingSiteRejection.Obstacle, true)]
        [InlineData(BuildingSiteReasons.Structure, BuildingSiteRejection.Structure, true)]
        [InlineData("", BuildingSiteRejection.None, false)]
        public void ReasonTextsMapToTheirCause(string reason, BuildingSiteRejection kind, bool siteProblem)
        {
            Assert.Equal(kind, BuildingSiteReasons.Classify(reason));
            Assert.Equal(siteProblem, BuildingSiteReasons.IsSiteProblem(kind));
        }
    }

    public class BedMemoryTests
    {
        [Fact]
        public void RememberedBedsSurviveTheSaveText()
        {
            var beds = BedMemory.Remember(null, new BedRecord(1.5f, 30f, -2f, BedKind.Home));
            beds = BedMemory.Remember(beds, new BedRecord(400f, 32f, 10f, BedKind.Field));
            Assert.True(BedMemory.TryDecode(BedMemory.Encode(beds), out List<BedRecord> back));
            Assert.Equal(2, back.Count);
            // The field bed remembered last comes back first, and the home bed second with its X
            // unchanged.
            Assert.Equal(BedKind.Field, back[0].Kind);
            Assert.Equal(1.5f, back[1].X);
        }

        [Fact]
        public void FullMemoryDropsTheOldestFieldBedFirst()
        {
            var beds = new List<BedRecord>();
            beds = BedMemory.Remember(beds, new BedRecord(0, 0, 0, BedKind.Home));
            beds = BedMemory.Remember(beds, new BedRecord(100, 0, 0, BedKind.Field));
            beds = BedMemory.Remember(beds, new BedRecord(200, 0, 0, BedKind.Field));
            beds = BedMemory.Remember(beds, new BedRecord(300, 0, 0, BedKind.Field));
            // After five distinct beds the count is Capacity, the home bed stays, and the oldest
            // field bed, at 100, is dropped.
            beds = BedMemory.Remember(beds, new BedRecord(400, 0, 0, BedKind.Field));
            Assert.Equal(BedMemory.Capacity, beds.Count);
            Assert.Contains(beds, b => b.Kind == BedKind.Home);
            Assert.DoesNotContain(beds, b => b.X == 100);
        }

        [Fact]
        public void SameSpotIsOneBed()
        {
            var beds = BedMemory.Remember(null, new BedRecord(0, 0, 0, BedKind.Home));
            // A bed about 1.4 m from the first merges into it, and forgetting at a nearby point
            // removes it.
            beds = BedMemory.Remember(beds, new BedRecord(1f, 0, 1f, BedKind.Home));
            Assert.Single(beds);
            Assert.Empty(BedMemory.Forget(beds, 1.2f, 0, 0.8f));
        }

        /// <summary>
        /// A bed is Home within range of a known home: 30 m is in, while 61 m and a NaN distance
        /// are Field.
        /// </summary>
        [Theory]
        [InlineData(true, 30f, BedKind.Home)]
        [InlineData(true, 61f, BedKind.Field)]
        [InlineData(false, 5f, BedKind.Field)]
        [InlineData(true, float.NaN, BedKind.Field)]
        public void BedIsHomeOnlyNearAKnownHome(bool hasHome, float distance, BedKind kind)
            => Assert.Equal(kind, BedMemory.Classify(hasHome, distance));

        /// <summary>
        /// The rows are empty text, an unknown record tag x, and five home records, more than the
        /// full list in the capacity test holds.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("v2|x:1;2;3")]
        [InlineData("v2|h:1;2;3|h:1;2;3|h:1;2;3|h:1;2;3|h:1;2;3")]
        public void DamagedSaveTextIsRefused(string text) => Assert.False(BedMemory.TryDecode(text, out _));
    }

    public class BossImpactTests
    {
        [Fact]
        public void ProjectileLandsAfterItsFlightAndBursts()
        {
            // The expected start of 2.0 matches the 0.5 s trigger plus 1.5 s to cover 15 m at the
            // 10 m/s horizontal part of 20 m/s at 60 degrees. The end of 3.0 adds two more bursts
            // 0.5 s apart.
            var i = new BossImpactInput
            {
                Shape = BossAttackShape.Projectile, Source = BossImpactSource.Clip, Distance = 15f, TriggerIn = 0.5f,
                ProjectileSpeed = 20f, LaunchAngle = 60f, Bursts = 3, BurstInterval = 0.5f, Dodgeable = true,
            };
            BossImpact impact = BossImpactRules.Derive(i);
            Assert.Equal(BossImpactKind.Projectile, impact.Kind);
            Assert.Equal(2.0f, impact.Start, 3);
            Assert.Equal(3.0f, impact.End, 3);
            Assert.True(impact.Stream);
            Assert.True(impact.Damaging);
        }

        [Theory]
        [InlineData(BossImpactSource.Unknown, 0.5f, false)]
        [InlineData(BossImpactSource.Clip, float.NaN, false)]
        [InlineData(BossImpactSource.Learned, 0.5f, true)]
        public void ImpactIsDatedOnlyFromAKnownTrigger(BossImpactSource source, float trigger, bool valid)
        {
            // Valid needs a known source and a finite trigger, and a learned trigger counts as
            // known.
            var i = new BossImpactInput { Shape = BossAttackShape.Melee, Source = source, TriggerIn = trigger };
            Assert.Equal(valid, BossImpactRules.Derive(i).Valid);
        }

        [Fact]
        public void SummonedAddDoesNotCountAsTheBossHit()
        {
            var i = new BossImpactInput
            {
                Shape = BossAttackShape.Projectile, Source = BossImpactSource.Clip, TriggerIn = 1f, Summon = true, SpawnDelay = 2f,
            };
            // Start 3 is the 1 s trigger plus the 2 s spawn delay, and the summon is not counted
            // as damaging.
            BossImpact impact = BossImpactRules.Derive(i);
            Assert.Equal(BossImpactKind.Summon, impact.Kind);
            Assert.False(impact.Damaging);
            Assert.Equal(3f, impact.Start, 3);
        }
    }
}
