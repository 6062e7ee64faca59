/*
 * Tests the automatic food rule, and the building plan with its save codec. The food rule is one
 * static call with many arguments, so a helper fixes all but health, active foods, context,
 * healing food, regen, reserve and replacement. Building plans are created from a template within
 * size bounds, encoded to text, and decoded back only when given the world number they were made
 * with.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class AutomaticFoodTests
    {
        /// <summary>
        /// Every other argument stays at one fixed value, so results turn only on the exposed
        /// parameters.
        /// </summary>
        static AutomaticFoodDecision Eat(float health, int activeFoods, AutomaticFoodContext context,
            bool hasHealingFood = false, float regen = 2f, long reserve = 5, bool replacing = false)
            => AutomaticFoodRules.Evaluate(health, 100f, 50f, 100f, activeFoods, hasHealingFood, false, context,
                false, false, replacing, 0f, 0f, regen, reserve);

        /// <summary>
        /// Health 60 with one food active in idle context is expected to eat.
        /// </summary>
        [Fact]
        public void HurtCompanionEatsHealingFood() => Assert.True(Eat(60f, 1, AutomaticFoodContext.Idle).Allowed);

        /// <summary>
        /// With no food active and full health, only work or travel eats a portion; idling does
        /// not.
        /// </summary>
        [Theory]
        [InlineData(AutomaticFoodContext.Idle, false)]
        [InlineData(AutomaticFoodContext.LocalWork, true)]
        [InlineData(AutomaticFoodContext.Travel, true)]
        public void WithNoFoodActiveOnePortionIsEatenOnlyForWork(AutomaticFoodContext context, bool eats)
            => Assert.Equal(eats, Eat(100f, 0, context).Allowed);

        [Theory]
        [InlineData(60f, 3, 5L)]     // all three food slots are busy
        [InlineData(60f, 1, 1L)]     // the last unit is kept unless health is critical
        [InlineData(0f, 1, 5L)]      // a dead or unread body never eats
        public void FoodIsKeptWhenEatingIsNotRight(float health, int active, long reserve)
            => Assert.False(Eat(health, active, AutomaticFoodContext.Idle, reserve: reserve).Allowed);
    }

    public class BuildingPlanTests
    {
        /// <summary>
        /// A fresh id per run serves as the same key on encode and decode.
        /// </summary>
        static readonly string Npc = Guid.NewGuid().ToString("N");

        [Fact]
        public void PreviewedFenceSurvivesTheSave()
        {
            // Create takes 77, 42 and the id after the position, while TryDecode takes them as 77,
            // id, 42. The plan comes back in Preview with its parts in order.
            BuildingPlan plan = BuildingPlan.Create(BuildingTemplate.Fence, 3, 1, 10f, 5f, 20f, 90f, 77, 42, Npc);
            Assert.Equal(3, plan.Parts.Count);
            Assert.All(plan.Parts, p => Assert.Equal("wood_fence", p.Prefab));
            Assert.True(BuildingPlanCodec.TryDecode(BuildingPlanCodec.Encode(plan), 77, Npc, 42, out BuildingPlan back, out string error), error);
            Assert.Equal(BuildingStatus.Preview, back.Status);
            Assert.Equal(plan.Parts[2].X, back.Parts[2].X);
        }

        /// <summary>
        /// Rejected sizes are platform 4 by 1, fence 2 by 2, chest 2 by 1 and structure 1 by 1,
        /// while fence 3 by 1 and platform 2 by 2 pass in the other tests.
        /// </summary>
        [Theory]
        [InlineData(BuildingTemplate.Platform, 4, 1)]
        [InlineData(BuildingTemplate.Fence, 2, 2)]
        [InlineData(BuildingTemplate.Chest, 2, 1)]
        [InlineData(BuildingTemplate.Structure, 1, 1)]
        public void PlansOutsideTheTemplateBoundsAreRefused(BuildingTemplate template, int width, int length)
            => Assert.Throws<ArgumentException>(() => BuildingPlan.Create(template, width, length, 0, 0, 0, 0, 77, 42, Npc));

        [Fact]
        public void SaveOfAnotherWorldIsNotRead()
        {
            BuildingPlan plan = BuildingPlan.Create(BuildingTemplate.Platform, 2, 2, 0, 0, 0, 0, 77, 42, Npc);
            // Only the world number changes, from 77 to 78, and decoding is refused.
            Assert.False(BuildingPlanCodec.TryDecode(BuildingPlanCodec.Encode(plan), 78, Npc, 42, out _, out _));
        }
    }
}
