/*
 * Checks ObstacleProfileRules.Classify, which reads a row of ground heights ahead and names its
 * shape with an edge index, a height and a length. It also checks KindOf, which maps a shape and
 * height to an obstacle kind.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class ObstacleProfileRulesTests
    {
        /// <summary>
        /// Starts 24 heights at zero; each step sets every sample from its index onward, so later
        /// steps overwrite earlier ones.
        /// </summary>
        private static float[] Ground(params (int from, float height)[] steps)
        {
            var h = new float[24];
            foreach (var (from, height) in steps) for (int i = from; i < h.Length; i++) h[i] = height;
            return h;
        }

        [Fact]
        public void StepUpAheadIsALedgeAtItsEdge()
        {
            GroundProfile p = ObstacleProfileRules.Classify(0f, Ground((4, 1.2f)), 24, 0.25f);
            Assert.Equal(GroundShape.Rise, p.Shape);
            Assert.Equal(4, p.EdgeIndex);
            Assert.Equal(1.2f, p.Metres, 3);
            Assert.Equal(ObstacleKind.Ledge, ObstacleProfileRules.KindOf(p.Shape, p.Metres));
        }

        [Fact]
        public void GroundThatFallsAndClimbsBackIsADitch()
        {
            GroundProfile p = ObstacleProfileRules.Classify(0f, Ground((2, -1.5f), (10, 0f)), 24, 0.25f);
            Assert.Equal(GroundShape.Ditch, p.Shape);
            Assert.Equal(1.5f, p.Metres, 3);
            // The dip runs from sample 2 to sample 10, eight samples of 0.25 m, so it is 2 m long.
            Assert.Equal(2f, p.Length, 3);
        }

        [Theory]
        [InlineData(0.1f, GroundShape.Flat)]   // a gentle slope
        [InlineData(-3f, GroundShape.Drop)]    // a fall with no way out
        public void SlopesAreFlatAndFallsWithoutAWayOutAreDrops(float to, GroundShape shape)
        {
            var h = new float[24];
            // A positive row climbs to/8 per sample, staying under 0.3 by the last sample. A
            // negative row falls to its value at sample 6 and never comes back up.
            for (int i = 0; i < h.Length; i++) h[i] = to < 0f ? (i >= 6 ? to : 0f) : to * i / 8f;
            Assert.Equal(shape, ObstacleProfileRules.Classify(0f, h, 24, 0.25f).Shape);
        }
    }
}
