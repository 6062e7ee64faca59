/*
 * Drives DungeonDoorSearch.Search with a fake round whose doors stand at given distances and whose
 * buffer holds at most Capacity colliders. Search asks at the start radius and halves it while the
 * answer fills the buffer, stopping once an answer fits or the minimum radius is reached, then
 * lets Pick say whether anything was found. Each row checks the full list of radii asked, the
 * result and that a note is always written.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginAdapters
{
    public class DungeonDoorSearchTests
    {
        // Doors stand at the given distances; the buffer holds `capacity` colliders.
        private struct Round : IDoorRound
        {
            public float[] Doors;
            public int CapacityValue;
            public List<float> Asked;
            public float Best;

            public int Capacity => CapacityValue;

            public int Ask(float radius)
            {
                // Every radius asked is kept, so the test can compare the whole sequence.
                Asked.Add(radius);
                int n = 0;
                foreach (var d in Doors) if (d <= radius) n++;
                // Counts are clamped to the buffer, so a full buffer reads as exactly Capacity.
                return System.Math.Min(n, CapacityValue);
            }

            public bool Pick(int count)
            {
                // Best is the last radius asked, or −1 when nothing was found.
                Best = count > 0 ? Asked[Asked.Count - 1] : -1f;
                return count > 0;
            }
        }

        [Theory]
        [InlineData(new float[] { 10f }, 4, new float[] { 48f }, true)]                    // room in the buffer: one ask
        [InlineData(new float[] { 3f, 5f, 9f, 20f, 30f }, 4, new float[] { 48f, 24f, 12f }, true)]  // full twice, then fits
        [InlineData(new float[] { 1f, 2f, 3f, 4f, 5f }, 4, new float[] { 48f, 24f, 12f, 6f }, true)]      // stops at the minimum
        [InlineData(new float[0], 4, new float[] { 48f }, false)]
        public void Door_search_narrows_while_the_buffer_overflows(float[] doors, int capacity, float[] asked, bool found)
        {
            var round = new Round { Doors = doors, CapacityValue = capacity, Asked = new List<float>() };
            // The round is passed by ref, so Search works on this variable rather than a copy. Row
            // two traced: at 48 five doors clamp to 4 (full), at 24 four (full), at 12 three fit
            // and the search stops; row three is still full at 6 but stops there.
            Assert.Equal(found, DungeonDoorSearch.Search(ref round, 48f, 6f, out var note));
            Assert.Equal(asked, round.Asked);
            Assert.False(string.IsNullOrEmpty(note));
        }
    }
}
