/*
 * Tests the water crossing decision and the crossbow reload check. The crossing cases swim at 1
 * m/s, draining 2 stamina per second unless a row says otherwise. The reload check reports its
 * refusals in a fixed order, which the rows with several failing conditions pin down.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class WaterAndWeaponRulesTests
    {
        [Theory]
        [InlineData(85f, WaterCrossVerdict.Swim)]
        [InlineData(70f, WaterCrossVerdict.WaitForStamina)]
        public void CrossingSwimsOnlyWithTheStaminaItCosts(float stamina, WaterCrossVerdict verdict)
        {
            var d = MovementWaterRules.Decide(new WaterCrossInput
            {
                SwimMeters = 20f, SwimSpeed = 1f, Stamina = stamina, MaxStamina = 100f, SwimDrainPerSecond = 2f,
            });
            Assert.Equal(verdict, d.Verdict);
            // In both rows, the stamina that releases the wait is at least what the crossing
            // needs.
            Assert.True(d.ReleaseStamina >= d.RequiredStamina);
        }

        [Theory]
        [InlineData(0.2f, 100f, WaterCrossVerdict.NoWater)]
        [InlineData(float.NaN, 100f, WaterCrossVerdict.NotFinite)]
        [InlineData(20f, 10f, WaterCrossVerdict.TooFar)]
        public void CrossingThatIsNoneUnreadableOrTooCostly(float meters, float drain, WaterCrossVerdict verdict)
        {
            // 20 m at a drain of 10 costs 200 stamina, beyond the maximum of 100, so the crossing
            // is too far; 0.2 m counts as no water.
            var d = MovementWaterRules.Decide(new WaterCrossInput
            {
                SwimMeters = meters, SwimSpeed = 1f, Stamina = 100f, MaxStamina = 100f, SwimDrainPerSecond = drain,
            });
            Assert.Equal(verdict, d.Verdict);
        }

        [Theory]
        [InlineData(false, 0f, 2f, 5, false, false, 100f, CrossbowRefusal.NotReloadWeapon)]
        [InlineData(true, 1f, 2f, 5, false, false, 100f, CrossbowRefusal.EitrReload)]
        [InlineData(true, 0f, float.NaN, 5, false, false, 100f, CrossbowRefusal.BadNumbers)]
        [InlineData(true, 0f, 2f, 5, true, true, 100f, CrossbowRefusal.Broken)]
        [InlineData(true, 0f, 2f, 0, false, true, 100f, CrossbowRefusal.NoAmmo)]
        [InlineData(true, 0f, 2f, 5, false, true, 100f, CrossbowRefusal.Busy)]
        [InlineData(true, 0f, 2f, 5, false, false, 1f, CrossbowRefusal.NoStamina)]
        [InlineData(true, 0f, 2f, 5, false, false, 100f, CrossbowRefusal.None)]
        public void CrossbowReloadStartsOnlyWhenNothingForbidsIt(bool reload, float eitr, float time, int ammo,
            bool broken, bool busy, float stamina, CrossbowRefusal refusal)
        {
            // Broken is reported before busy, and no ammo before busy. A NaN reload time gives bad
            // numbers, any eitr cost gives the eitr refusal, 1 stamina is too little, and the last
            // row passes.
            Assert.Equal(refusal, CrossbowRules.MayStart(reload, eitr, time, ammo, broken, busy, stamina, 100f, 0.2f, 10f));
        }
    }
}
