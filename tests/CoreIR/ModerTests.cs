/*
 * Checks the boss air-attack rules. A breath cone is built from the boss position and its facing,
 * a companion inside it is side-stepped clear, and arrow counts are judged against the number
 * needed to finish the boss. All of this runs under a policy whose settings must validate.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreIR
{
    public class ModerTests
    {
        static readonly ModerPolicy Policy = new ModerPolicy();
        static readonly CampaignPoint Boss = new CampaignPoint(0f, 40f, 0f);

        // The boss faces +X and breathes; the companion stands 15 m ahead of him.
        static ModerCone Breath() =>
            ModerConeRules.Build(BossAirAttack.Breath, Boss, new CampaignPoint(15f, 30f, 0f),
                new BossAirFacts { Known = true, Flying = true, FacingX = 1f, FacingZ = 0f }, 0f, 0f, Policy);

        [Fact]
        public void TheCompanionStepsOutOfTheBreath()
        {
            ModerCone cone = Breath();
            var npc = new CampaignPoint(15f, 30f, 0f);
            Assert.True(ModerConeRules.Contains(cone, npc, Policy.DodgeMargin));
            // With the dodge margin, the companion 15 m in front is inside the cone. The side step
            // must land outside it even with a zero margin, and it reports side 1.
            CampaignPoint step = ModerConeRules.SideStep(cone, npc, 1, 0, Policy, out int side);
            Assert.False(ModerConeRules.Contains(cone, step, 0f));
            Assert.Equal(1, side);
        }

        [Fact]
        public void BehindTheBossIsOutsideTheBreath()
        {
            // The same 15 m distance behind the boss, against its +X facing, is outside the cone.
            Assert.False(ModerConeRules.Contains(Breath(), new CampaignPoint(-15f, 30f, 0f), Policy.DodgeMargin));
        }

        /// <summary>
        /// A need of int.MaxValue must still judge 50 arrows Short and not wrap around.
        /// </summary>
        [Theory]
        [InlineData(0, 215, ModerAmmoVerdict.Empty)]
        [InlineData(200, 215, ModerAmmoVerdict.Short)]
        [InlineData(215, 215, ModerAmmoVerdict.Tight)]
        [InlineData(323, 215, ModerAmmoVerdict.Enough)]
        [InlineData(50, int.MaxValue, ModerAmmoVerdict.Short)]
        public void ArrowsAreJudgedAgainstTheNeed(int effective, int needed, ModerAmmoVerdict expected)
        {
            Assert.Equal(expected, ModerAmmo.Judge(effective, needed, Policy));
        }

        [Fact]
        public void TheNeedCountsTheBossHealthLeftAndTheHitRate()
        {
            // Half of 7500 health is 3750, about 107.1 arrows at 35 damage each; the policy's hit
            // rate raises that to the expected 215.
            Assert.Equal(215, ModerAmmo.Needed(0.5f, 7500f, 35f, Policy.HitRate));
        }

        [Fact]
        public void TheDefaultPolicyIsValidAndABrokenOneIsNot()
        {
            Assert.True(new ModerPolicy().Valid);
            // A NaN hit rate and a HarasserLeave of 1 each make a policy invalid.
            Assert.False(new ModerPolicy { HitRate = float.NaN }.Valid);
            Assert.False(new ModerPolicy { HarasserLeave = 1f }.Valid);
        }
    }
}
