/*
 * Checks CompanionExploration, a per-world grid of pixels that the companion has visited or
 * received from the player, together with its codec. Observations count only newly seen pixels,
 * and a saved map is refused unless the world id and the grid geometry match and the bytes are
 * whole.
 */
using System.Collections;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginMZ
{
    public class CompanionMapTests
    {
        [Fact]
        public void ExploredAreasSurviveSaveAndHandover()
        {
            var map = new CompanionExploration(42L, 64, 64f);
            // Observing a radius of 100 around the origin marks new pixels; repeating the same
            // observation later adds none.
            int seen = map.ObservePosition(0f, 0f, 100f, 1000L);
            Assert.True(seen > 0);
            Assert.Equal(0, map.ObservePosition(0f, 0f, 100f, 2000L));
            Assert.True(map.IsKnownAt(0f, 0f) && !map.IsKnownAt(1000f, 1000f));
            // Two pixels are offered, but the call returns only the number newly received, which
            // is 1.
            var player = new BitArray(64 * 64); player[0] = true; player[32 * 64 + 32] = true;
            Assert.Equal(1, map.ReceivePlayerExploration(player, 3000L));

            Assert.True(CompanionMapCodec.TryDecode(CompanionMapCodec.Encode(map), 42L, 64, 64f, out CompanionExploration back, out _));
            Assert.Equal((map.CountVisited(), map.CountReceived(), map.CountKnown(), 3000L),
                (back.CountVisited(), back.CountReceived(), back.CountKnown(), back.UpdatedTicks));
        }

        [Theory]
        [InlineData(7L, 64, "another world")]
        [InlineData(42L, 128, "geometry")]
        [InlineData(42L, 64, "Truncated")]
        public void ForeignOrDamagedMapIsRefused(long world, int side, string reason)
        {
            // Encoded for world 42 with a 64-pixel side; each case decodes with a different world,
            // with a side of 128, or from a copy one byte short.
            byte[] raw = CompanionMapCodec.Encode(new CompanionExploration(42L, 64, 64f));
            if (reason == "Truncated") System.Array.Resize(ref raw, raw.Length - 1);
            Assert.False(CompanionMapCodec.TryDecode(raw, world, side, 64f, out CompanionExploration map, out string error));
            Assert.Null(map);
            Assert.Contains(reason, error);
        }
    }

    static class ExplorationTestExtensions
    {
        /// <summary>
        /// Row-major index: row pz times Side plus column px, and false when WorldToPixel finds the
        /// point outside the grid.
        /// </summary>
        public static bool IsKnownAt(this CompanionExploration map, float x, float z)
            => map.WorldToPixel(x, z, out int px, out int pz) && map.IsKnown(pz * map.Side + px);
    }
}
