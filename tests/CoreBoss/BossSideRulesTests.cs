/*
 * Checks four small boss-fight side rules through static calls: when a shield block answers a
 * summon's hit, how a flying boss's attack is classed, how frost mead changes felt damage, and
 * which creatures count as escorts. Every input is given inline.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreBoss
{
    public class BossSideRulesTests
    {
        /// <summary>
        /// The three middle constants are the same in every row. With guard up, a 30 hit under
        /// power 40 with stamina 50 over a drain of 20 is answered. A 50 hit, or stamina 8 under
        /// the drain, is not answered, and neither is any hit without guard.
        /// </summary>
        [Theory]
        [InlineData(true, 30f, 40f, 50f, 20f, true)]
        [InlineData(true, 50f, 40f, 50f, 20f, false)]
        [InlineData(true, 30f, 40f, 8f, 20f, false)]
        [InlineData(false, 30f, 40f, 50f, 20f, false)]
        public void ShieldAnswersASummonOnlyWhenTheBlockHolds(bool guard, float hit, float power, float stamina, float drain, bool answers)
            => Assert.Equal(answers, BossSummons.ShieldAnswers(guard, hit, power, 10f, 100f, 80f, stamina, drain));

        /// <summary>
        /// Not attacking gives None. A projectile gives Volley. Otherwise range 20 gives Breath,
        /// range 4 gives Melee, and range 4 with zero damage gives Taunt.
        /// </summary>
        [Theory]
        [InlineData(false, true, 30f, 50f, BossAirAttack.None)]
        [InlineData(true, true, 30f, 50f, BossAirAttack.Volley)]
        [InlineData(true, false, 20f, 50f, BossAirAttack.Breath)]
        [InlineData(true, false, 4f, 50f, BossAirAttack.Melee)]
        [InlineData(true, false, 4f, 0f, BossAirAttack.Taunt)]
        public void FlyingBossAttackIsClassified(bool attacking, bool projectile, float range, float damage, BossAirAttack kind)
            => Assert.Equal(kind, BossAirRead.Classify(attacking, projectile, range, damage));

        [Fact]
        public void FrostMeadHalvesFeltFrost()
        {
            float[] factors = ModerResist.WithFrostMead(null, true);
            // 60 is the 20 kept plus the 80 halved, so the slot holding 80 is the one frost mead
            // halves.
            Assert.Equal(60f, ModerResist.Felt(new[] { 0f, 20f, 0f, 0f, 80f, 0f, 0f, 0f }, factors));
        }

        [Theory]
        [InlineData("Blob", 10f, false, true)]
        [InlineData("Blob", 45f, false, false)]
        [InlineData("Blob", 10f, true, false)]
        [InlineData("Greydwarf", 10f, false, false)]
        public void EscortsAreTheProfilesCreaturesNearTheBoss(string prefab, float distance, bool isBoss, bool escort)
        {
            // A Blob 10 m from the boss is an escort. At 45 m, or when flagged as a boss itself,
            // it is not, and a Greydwarf never matches this profile.
            var profile = new BossHazardProfile { Escorts = new[] { new BossEscortKind { Prefab = "Blob" } } };
            Assert.Equal(escort, BossEscorts.IsEscort(profile, prefab, distance, isBoss));
        }
    }
}
