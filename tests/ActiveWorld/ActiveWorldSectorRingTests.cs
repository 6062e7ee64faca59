/*
 * Checks ActiveWorldSectorRing.Update as its callers see it: the zone count, the own zone and its
 * place at index 0, a drop in radius that keeps the old count for a while, and recentring after a
 * move.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.ActiveWorld;

public class ActiveWorldSectorRingTests
{
    [Fact]
    public void RingKeepsOwnZoneFirstAndItsNeighbours()
    {
        var ring = new ActiveWorldSectorRing();
        // Expects 9 zones for radius 1, a 3 by 3 block, with the zone holding (100, -40) listed
        // first.
        ring.Update(0, 100f, -40f, 1, 0.75, false);
        Assert.Equal(9, ring.Count);
        Assert.Equal((2, -1), (ring.OwnX, ring.OwnZ));
        Assert.Equal((2, -1), (ring.X(0), ring.Z(0)));
    }

    [Theory]
    [InlineData(0.5, 9)]   // shrink still held
    [InlineData(1.0, 1)]   // hold over: narrowed to the own zone
    public void ShrinkingRingIsHeldBriefly(double later, int expected)
    {
        var ring = new ActiveWorldSectorRing();
        ring.Update(0, 0f, 0f, 1, 0.75, false);
        ring.Update(10, 0f, 0f, 0, 0.75, true);
        Assert.Equal(9, ring.Count);
        ring.Update(10 + later, 0f, 0f, 0, 0.75, false);
        Assert.Equal(expected, ring.Count);
    }

    [Fact]
    public void MovingIntoAnotherZoneRecentres()
    {
        var ring = new ActiveWorldSectorRing();
        ring.Update(0, 0f, 0f, 1, 0.75, false);
        ring.Update(1, 70f, 0f, 1, 0.75, false);
        Assert.Equal(1, ring.OwnX);
        Assert.Equal((1, 0), (ring.X(0), ring.Z(0)));
    }
}
