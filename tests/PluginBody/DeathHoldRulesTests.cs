/*
 * Checks DeathHoldRules, which decides whether a companion's death finishes at once or is held for
 * data that must not be lost with the body. Decide maps the hold flags and a release flag to a
 * verdict. ShouldTell, FromStored and Names cover telling the commander and reading stored flags.
 * RetryDelaySeconds paces retries, and BuildPartMayMoveItems says which building parts keep the
 * journal.
 */
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class DeathHoldRulesTests
    {
        /// <summary>
        /// Dialogue memory and cooking ledger never hold. Skills and the incident journal keep
        /// state. The smelt journal alone keeps the journal until released, then is archived. Once
        /// released, damaged state gives Release.
        /// </summary>
        [Theory]
        [InlineData(DeathHold.None, false, DeathHoldVerdict.Finish)]
        [InlineData(DeathHold.DialogueMemory | DeathHold.CookingLedger, false, DeathHoldVerdict.Finish)]
        [InlineData(DeathHold.Skills, false, DeathHoldVerdict.RetainState)]
        [InlineData(DeathHold.IncidentJournal, false, DeathHoldVerdict.RetainState)]
        [InlineData(DeathHold.SmeltJournal, false, DeathHoldVerdict.RetainJournal)]
        [InlineData(DeathHold.SmeltJournal, true, DeathHoldVerdict.Archive)]
        [InlineData(DeathHold.StateDamaged | DeathHold.SmeltJournal, true, DeathHoldVerdict.Release)]
        public void DeathIsHeldOnlyForWhatCannotGoWithTheBody(DeathHold holds, bool released, DeathHoldVerdict expected)
            => Assert.Equal(expected, DeathHoldRules.Decide(holds, released));

        [Fact]
        public void CommanderIsToldOnlyOfNewReasons()
        {
            // The same hold set is not told again after three tellings, but a set that gains a new
            // flag is.
            Assert.True(DeathHoldRules.ShouldTell(DeathHold.None, DeathHold.Skills, 0));
            Assert.False(DeathHoldRules.ShouldTell(DeathHold.Skills, DeathHold.Skills, 3));
            Assert.True(DeathHoldRules.ShouldTell(DeathHold.Skills, DeathHold.Skills | DeathHold.SmeltJournal, 3));
        }

        [Fact]
        public void StoredHoldsDropUnknownBitsAndReadBackByName()
        {
            // 32 is not a known DeathHold flag, so FromStored drops it, and a negative stored
            // value reads as None.
            DeathHold read = DeathHoldRules.FromStored((int)(DeathHold.Skills | DeathHold.TradeLedger) | 32);
            Assert.Equal(new[] { "Skills", "TradeLedger" }, DeathHoldRules.Names(read).ToArray());
            Assert.Equal(DeathHold.None, DeathHoldRules.FromStored(-1));
        }

        /// <summary>
        /// The delay is 5 at no attempts and 20 after two, and it is capped at 300 by forty
        /// attempts.
        /// </summary>
        [Theory]
        [InlineData(0, 5.0)]
        [InlineData(2, 20.0)]
        [InlineData(40, 300.0)]
        public void RetryDelayGrowsToItsCap(int attempts, double seconds)
            => Assert.Equal(seconds, DeathHoldRules.RetryDelaySeconds(attempts));

        [Theory]
        [InlineData(BuildingPartStatus.Paid, true)]
        [InlineData(BuildingPartStatus.Confirmed, false)]
        public void OnlyUnconfirmedPaidPartsKeepTheBuildingJournal(BuildingPartStatus status, bool moves)
            => Assert.Equal(moves, DeathHoldRules.BuildPartMayMoveItems(status));
    }
}
