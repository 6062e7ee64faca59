/*
 * Exercises the field-shelter planner as a chain of gates. Given no cover, a build right and a
 * usable hammer, it designs a roofed shelter with a cost over the station. It then reports the
 * first thing still lacking: the station, then the materials, and finally Ready. The refusal cases
 * show that cover, the right and the hammer are judged before any design exists.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class FieldShelterTests
    {
        /// <summary>
        /// HammerReady is left at its default, and the first test shows that default does not block
        /// the design.
        /// </summary>
        static FieldShelterRequest Request() => new FieldShelterRequest
        {
            StationX = 10f, StationY = 0f, StationZ = 20f, StationYawDegrees = 0f, BuildRight = true, RequiredCover = 1.0,
        };

        [Fact]
        public void ShelterIsDesignedOverTheStation()
        {
            FieldShelterPlan plan = FieldShelterPlanner.Plan(Request());
            Assert.True(plan.HasDesign, plan.Outcome + ": " + plan.Detail);
            Assert.True(plan.CoverOk);
            Assert.True(plan.RoofCount > 0);
            Assert.True(plan.CostTotal > 0);
            Assert.Equal(FieldShelterOutcome.NeedStation, plan.Outcome);

            // Adding the station the plan named moves the outcome on to materials. Copying the
            // plan's full cost into Materials then yields Ready, executable and with nothing
            // missing.
            FieldShelterRequest r = Request();
            r.StationsNearby.Add(plan.MissingStation);
            Assert.Equal(FieldShelterOutcome.NeedMaterials, FieldShelterPlanner.Plan(r).Outcome);
            foreach (var kv in plan.Cost) r.Materials[kv.Key] = kv.Value;
            FieldShelterPlan ready = FieldShelterPlanner.Plan(r);
            Assert.Equal(FieldShelterOutcome.Ready, ready.Outcome);
            Assert.True(ready.Executable);
            Assert.Empty(ready.Missing);
        }

        [Theory]
        [InlineData("covered", FieldShelterOutcome.NotNeeded)]
        [InlineData("right", FieldShelterOutcome.NeedRight)]
        [InlineData("hammer", FieldShelterOutcome.NeedHammer)]
        public void ShelterIsRefusedBeforeAnyDesign(string change, FieldShelterOutcome expected)
        {
            FieldShelterRequest r = Request();
            if (change == "covered") r.AlreadyCovered = true;
            if (change == "right") r.BuildRight = false;
            if (change == "hammer") r.HammerReady = false;
            FieldShelterPlan plan = FieldShelterPlanner.Plan(r);
            Assert.Equal(expected, plan.Outcome);
            Assert.False(plan.HasDesign);
        }
    }
}
