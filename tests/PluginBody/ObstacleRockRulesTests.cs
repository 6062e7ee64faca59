/*
 * Checks ObstacleRockRules and ObstacleRockStands. It covers which mode numbers may break rocks,
 * bearings in degrees measured clockwise from +z, and Choose, which picks a stand around a rock
 * from a wanted bearing.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class ObstacleRockRulesTests
    {
        [Theory]
        [InlineData(0, true)]   // follow
        [InlineData(1, false)]  // stay
        [InlineData(2, false)]  // guard
        [InlineData(9, true)]   // scout
        [InlineData(10, false)] // retreat
        public void OnlyTravellingModesBreakRocks(int mode, bool expected)
            => Assert.Equal(expected, ObstacleRockRules.ModeMayBreak(mode));

        [Theory]
        [InlineData(0f, 1f, 0f)]
        [InlineData(1f, 0f, 90f)]
        [InlineData(0f, -1f, 180f)]
        [InlineData(-1f, 0f, 270f)]
        public void BearingRunsClockwiseFromPlusZ(float x, float z, float expected)
            => Assert.Equal(expected, ObstacleRockRules.BearingOf(0f, 0f, x, z), 3);

        [Fact]
        public void StandChoiceSkipsClosedAndRefusedStandsAndPrefersTheCurrentSide()
        {
            // The comments here read stand i as i times 30 degrees.
            float[] bearings = ObstacleRockRules.Bearings();
            int n = bearings.Length;
            var heights = new float[n]; var open = new bool[n]; var x = new float[n]; var z = new float[n];
            for (int i = 0; i < n; i++) { open[i] = true; x[i] = i * 10f; z[i] = 0f; }
            open[3] = false;                                   // 90 degrees: closed
            // Stand 4 sits at x = 40, the same place as the refused point, so it is skipped.
            var refusedX = new List<float> { 40f }; var refusedZ = new List<float> { 0f }; // 120 degrees: refused
            // From 95 degrees, the nearer bearings 90 and 120 are closed and refused, so 60 at
            // index 2 is chosen.
            int pick = ObstacleRockStands.Choose(95f, 0f, bearings, heights, open, x, z, refusedX, refusedZ);
            Assert.Equal(2, pick); // 60 degrees, the nearest bearing left

            for (int i = 0; i < n; i++) open[i] = false;
            // With every stand closed there is nothing to choose, and -1 is returned.
            Assert.Equal(-1, ObstacleRockStands.Choose(95f, 0f, bearings, heights, open, x, z, refusedX, refusedZ));
        }
    }
}
