/*
 * Checks DeathSwimRoute.Measure, which samples water depth along a route of points and reports how
 * much of it is deeper than the swim depth. The depth comes from a lambda over x and z. Any NaN
 * depth leaves the result unmeasured, and FactValue then gives NaN.
 */
using Altarex.Valheim.LivingCompanion.Core.Death;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class DeathSwimRouteTests
    {
        private static readonly RoutePoint[] Straight = { new RoutePoint(0f, 0f), new RoutePoint(20f, 0f), new RoutePoint(20f, 10f) };

        [Fact]
        public void WaterDeeperThanTheSwimDepthOnTheRouteIsSwum()
        {
            // A lake between x = 5 and x = 12.
            DeathSwimMeasure m = DeathSwimRoute.Measure(Straight, (x, z) => x > 5f && x <= 12f && z == 0f ? 3f : 0.2f, 1.25f, 1f, 240);
            Assert.True(m.Measured);
            Assert.Equal(1, m.Runs);
            // Legs of 20 m and 10 m make 30 m. The lake covers x from 5 to 12 on the first leg, so
            // 7 m are swum in a single run.
            Assert.Equal(30f, m.RouteMeters, 3);
            Assert.Equal(7f, DeathSwimRoute.FactValue(in m), 3);
            Assert.False(m.EndsInWater);
        }

        [Fact]
        public void UnknownGroundLeavesTheSwimUnmeasured()
        {
            DeathSwimMeasure m = DeathSwimRoute.Measure(Straight, (x, z) => x > 15f ? float.NaN : 0f, 1.25f, 1f, 240);
            Assert.False(m.Measured);
            Assert.True(float.IsNaN(DeathSwimRoute.FactValue(in m)));
        }
    }
}
