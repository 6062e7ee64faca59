/*
 * Checks that guardian mode, reasons and counters round-trip through their text encoding, and that
 * TryDecode returns false on damaged text instead of throwing.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class GuardianTests
    {
        [Fact]
        public void GuardianStateSurvivesSaving()
        {
            var state = new GuardianState { Mode = GuardianMode.Sheltering, ModeReason = GuardianReason.Storm, Returns = 2, Eats = 1, LastReason = GuardianReason.NoPath };
            Assert.True(GuardianState.TryDecode(state.Encode(), out GuardianState back));
            Assert.Equal(GuardianMode.Sheltering, back.Mode);
            Assert.Equal(GuardianReason.Storm, back.ModeReason);
            Assert.Equal(2, back.Returns);
            Assert.Equal(GuardianReason.NoPath, back.LastReason);
        }

        /// <summary>
        /// Each case breaks one thing: an out-of-range second field, the unknown tag g2, five
        /// fields instead of nine, and a negative fourth field.
        /// </summary>
        [Theory]
        [InlineData("g1|99|0|0|0|0|0|0|0")]
        [InlineData("g2|0|0|0|0|0|0|0|0")]
        [InlineData("g1|0|0|0|0")]
        [InlineData("g1|0|0|-1|0|0|0|0|0")]
        public void DamagedGuardianStateIsRefused(string text)
        {
            Assert.False(GuardianState.TryDecode(text, out _));
        }
    }
}
