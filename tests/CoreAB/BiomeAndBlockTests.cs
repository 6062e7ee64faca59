/*
 * Covers two rule sets that each take one facts record and return a verdict. Biome readiness
 * weighs gear, health and time of day against a biome and reports what is lacking as flags. Boss
 * blocking reads the timing window of an incoming hit and chooses to wait, hold the shield, or
 * fall back to the Legacy block.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class BiomeReadinessTests
    {
        /// <summary>
        /// The kit is known, at full health, for a 600-second trip, with no frost gear or wisp
        /// light.
        /// </summary>
        static BiomeGearFacts Kit() => new BiomeGearFacts { Known = true, HealthFraction = 1f, PlannedSeconds = 600 };

        [Fact]
        public void MountainWithoutFrostProtectionIsRefused()
        {
            BiomeReadiness r = BiomeReadinessRules.Evaluate(SurvivalBiome.Mountain, Kit());
            Assert.Equal(BiomeVerdict.Refuse, r.Verdict);
            // Lack is a flag set, so the frost flag is tested with a mask.
            Assert.True((r.Lack & BiomeLack.FrostProtection) != 0);
        }

        [Theory]
        [InlineData("worn", BiomeVerdict.Ready)]
        [InlineData("bag", BiomeVerdict.PrepareSelf)]
        [InlineData("night", BiomeVerdict.Wait)]
        [InlineData("unknown", BiomeVerdict.Refuse)]
        public void FrostGearDecidesHowTheCompanionEnters(string state, BiomeVerdict verdict)
        {
            var f = Kit();
            // Worn and night both wear the gear, while bag only carries it. Unknown has neither
            // and marks the facts as not known, which must refuse with the Unknown flag.
            f.FrostGearWorn = state != "bag" && state != "unknown";
            f.FrostGearInBag = state == "bag";
            f.Night = state == "night";
            f.Known = state != "unknown";
            BiomeReadiness r = BiomeReadinessRules.Evaluate(SurvivalBiome.Mountain, f);
            Assert.Equal(verdict, r.Verdict);
            if (state == "unknown") Assert.True((r.Lack & BiomeLack.Unknown) != 0);
        }

        [Fact]
        public void MistlandsNeedsOnlyTheWispLight()
        {
            var f = Kit();
            f.WispLightInBag = true;
            // A wisp light carried in the bag gives PrepareSelf, the same verdict carried frost
            // gear gets in the Mountain.
            Assert.Equal(BiomeVerdict.PrepareSelf, BiomeReadinessRules.Evaluate(SurvivalBiome.Mistlands, f).Verdict);
        }
    }

    public class BossBlockTests
    {
        /// <summary>
        /// Start equals End, so the hit is a single instant with 0.05 s uncertainty. Stamina is
        /// well above the 10 cost of a hit.
        /// </summary>
        static BossBlockInput Swing(float start, float stamina = 100f, float health = 100f, float residual = 5f) => new BossBlockInput
        {
            Valid = true, Start = start, End = start, Uncertainty = 0.05f, Hits = 1, AttackLive = true, TimedShield = true,
            Stamina = stamina, HitCost = 10f, EscapeLeft = true, BlockedResidual = residual, Health = health, StaggerHits = 5f,
        };

        [Fact]
        public void ShieldGoesUpJustBeforeTheHitLands()
        {
            Assert.Equal(BossBlockAction.Wait, BossBlockRules.Decide(Swing(1.0f)).Action);
            // A hit one second away waits, while one 0.05 s away holds the shield.
            Assert.Equal(BossBlockAction.Hold, BossBlockRules.Decide(Swing(0.05f)).Action);
        }

        [Fact]
        public void UnreadAttackKeepsTheOldBoundedBlock()
        {
            var i = Swing(0.1f);
            // Only Valid is cleared, so the Legacy action comes from the unread attack, not from
            // its timing.
            i.Valid = false;
            Assert.Equal(BossBlockAction.Legacy, BossBlockRules.Decide(i).Action);
        }
    }
}
