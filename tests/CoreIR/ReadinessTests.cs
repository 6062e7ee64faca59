/*
 * Checks the readiness evaluator. A snapshot of the companion's condition is judged against a
 * request for one activity, and the verdict counts mandatory needs and names them. Fit supplies a
 * fully passing snapshot, and each test spoils one fact.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreIR
{
    public class ReadinessTests
    {
        // A companion at full strength, fed, armed and at home at noon.
        static ReadinessFacts Fit() => new ReadinessFacts
        {
            Now = 100d, DayFraction = 0.5f, HealthRatio = 1f, StaminaRatio = 1f, MaxHealth = 100f, MaxStamina = 100f,
            ActiveFoods = 3, FoodUnitsOverride = 20, ArmorValue = 40f, WeaponDamage = 40f, WeaponTier = 3, ArmorSlotsKnown = true,
            ArmorPieces = 4, HasShield = true, Arrows = 100, BowDamage = 30f, BowTier = 2, AmmoType = "ArrowBronze",
            ArrowDamage = 20f, FreeSlots = 10, TotalSlots = 32, HomeKnown = true, HomeChestKnown = true, DistanceFromHome = 10f,
        };

        [Fact]
        public void AFitCompanionIsReadyForLocalWork()
        {
            // For local work, nothing mandatory may be missing from the fit snapshot.
            ReadinessVerdict v = ReadinessEvaluator.Evaluate(Fit(), ReadinessRequest.For(ReadinessActivity.LocalWork));
            Assert.Equal(0, v.MandatoryCount);
        }

        [Fact]
        public void ADeadCompanionGoesNowhere()
        {
            var f = Fit();
            f.Dead = true;
            ReadinessVerdict v = ReadinessEvaluator.Evaluate(f, ReadinessRequest.For(ReadinessActivity.Hunt));
            Assert.False(v.Ready);
            // Death alone makes a hunt not Ready, and Alive is named as the need.
            Assert.True(v.Has(ReadinessNeed.Alive));
        }

        [Fact]
        public void AWoundedCompanionRestsBeforeABossFight()
        {
            var f = Fit();
            f.HealthRatio = 0.2f;
            // At 20 % health a boss fight against Eikthyr is refused, with Health listed as a
            // need.
            ReadinessVerdict v = ReadinessEvaluator.Evaluate(f, ReadinessRequest.For(ReadinessActivity.BossFight, "Eikthyr"));
            Assert.False(v.Ready);
            Assert.True(v.Has(ReadinessNeed.Health));
        }
    }
}
