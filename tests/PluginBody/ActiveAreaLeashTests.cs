/*
 * Checks ActiveAreaLeash.Decide, which keeps a walk inside the simulated area around a reference
 * point. It lets the walk go free, shortens it to EdgeMargin inside the edge, or holds the body in
 * place.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class ActiveAreaLeashTests
    {
        // Reference at the origin, one zone around it: the simulated square runs from -96 to 96.
        [Theory]
        [InlineData(50f, AreaLeashKind.Free)]
        [InlineData(150f, AreaLeashKind.Clamped)]
        public void WalkPastTheSimulatedAreaIsShortenedToKeepTheMargin(float targetX, AreaLeashKind kind)
        {
            AreaLeashAnswer a = ActiveAreaLeash.Decide(0f, 0f, 1, true, 0f, 0f, targetX, 0f, false);
            Assert.Equal(kind, a.Kind);
            // A target at 150 is cut back to 96 minus EdgeMargin, compared to one decimal place.
            if (kind == AreaLeashKind.Clamped) Assert.Equal(96f - ActiveAreaLeash.EdgeMargin, a.X, 1);
        }

        [Fact]
        public void BodyAtTheEdgeHoldsForAWalkOutwardButNotInward()
        {
            // From x = 90, a walk out to 120 holds, while a walk back in to 85 is free.
            Assert.Equal(AreaLeashKind.Hold, ActiveAreaLeash.Decide(0f, 0f, 1, true, 90f, 0f, 120f, 0f, false).Kind);
            Assert.Equal(AreaLeashKind.Free, ActiveAreaLeash.Decide(0f, 0f, 1, true, 90f, 0f, 85f, 0f, false).Kind);
        }
    }
}
