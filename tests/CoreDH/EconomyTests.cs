/*
 * Checks the companion's economy queue and its saved form. A Take task is queued, encoded to bytes
 * and decoded again for the same world and companion. Decoding for another companion, or after one
 * changed bit, must throw. Amounts outside the accepted range never enter the queue.
 */
using System.IO;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class EconomyTests
    {
        static EconomyTask Take(int units) => new EconomyTask
        {
            Author = 5, Created = 100, Kind = EconomyTaskKind.Take, ContainerUser = 5, ContainerId = 9, Item = "Wood", Requested = units,
        };

        [Fact]
        public void AcceptedTaskIsSavedAndReadBackForTheSameCompanion()
        {
            var state = new EconomyState { World = 42, Companion = "npc1" };
            Assert.True(state.Enqueue(Take(20)));
            byte[] bytes = EconomyCodec.Encode(state);

            EconomyState back = EconomyCodec.Decode(bytes, 42, "npc1");
            Assert.Single(back.Tasks);
            Assert.Equal("Wood", back.Tasks[0].Item);
            Assert.Equal(EconomyTaskKind.Take, back.Tasks[0].Kind);

            Assert.Throws<InvalidDataException>(() => EconomyCodec.Decode(bytes, 42, "npc2"));
            // A single flipped bit at offset 12 must be caught on decode and must not be read back
            // as a different task.
            bytes[12] ^= 1;
            Assert.Throws<InvalidDataException>(() => EconomyCodec.Decode(bytes, 42, "npc1"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1001)]
        public void TaskOutsideTheAmountBoundsIsRefused(int units)
        {
            // Zero and 1001 units both fail Enqueue and leave Tasks empty, so both ends of the
            // range are checked.
            var state = new EconomyState { World = 42, Companion = "npc1" };
            Assert.False(state.Enqueue(Take(units)));
            Assert.Empty(state.Tasks);
        }
    }
}
