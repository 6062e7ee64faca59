/*
 * Tests the ledger that spaces out retries of autonomous jobs, and the chooser that decides
 * whether idle work may start. The ledger keeps failures and cooldowns per job kind and per
 * numbered lane, so a failure on one lane must not hold back another. The chooser takes one facts
 * record and returns a decision with a reason.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class AutoWorkTests
    {
        [Fact]
        public void FailedJobWaitsLongerEachTimeOnItsOwnLane()
        {
            var ledger = new AutoWorkLedger();
            ledger.NoteFailure(AutoWorkKind.KeepStock, 0d, 3);
            ledger.NoteFailure(AutoWorkKind.KeepStock, 0d, 3);
            // Two failures give the second backoff step, 120 seconds from time 0, on lane 3 only.
            Assert.Equal(120d, ledger.CooldownRemaining(AutoWorkKind.KeepStock, 0d, 3));
            Assert.Equal(0d, ledger.CooldownRemaining(AutoWorkKind.KeepStock, 0d, 4));
            ledger.NoteSuccess(AutoWorkKind.KeepStock, 10d, 3);
            Assert.Equal(0, ledger.Failures(AutoWorkKind.KeepStock, 3));
            // The success on lane 3 at time 10 resets that lane's failures, and lane 4 is expected
            // to show the full success cooldown too.
            Assert.Equal(AutoWorkLedger.SuccessCooldownSeconds, ledger.CooldownRemaining(AutoWorkKind.KeepStock, 10d, 4));
        }

        /// <summary>
        /// Backoff doubles from 60 per failure: 60, 120, 240. Nine failures would reach 15360, but
        /// the value is expected capped at 3600, and zero failures means no wait.
        /// </summary>
        [Theory]
        [InlineData(1, 60d)]
        [InlineData(3, 240d)]
        [InlineData(9, 3600d)]
        [InlineData(0, 0d)]
        public void BackoffDoublesUpToAnHour(int failures, double seconds) => Assert.Equal(seconds, AutoWorkLedger.Backoff(failures));

        /// <summary>
        /// Every gate is open here: enabled, economy rights, ready, role idle, full health and
        /// stamina, midday, and 600 idle and command-free seconds against 60 required.
        /// </summary>
        static AutoWorkFacts Idle() => new AutoWorkFacts
        {
            Now = 100, Enabled = true, Rights = AutoWorkRights.Economy, Ready = true, RoleIdle = true,
            HealthFraction = 1f, StaminaFraction = 1f, DayFraction = 0.5f, IdleSeconds = 600, RequiredIdleSeconds = 60,
            SecondsSinceCommand = 600,
        };

        [Theory]
        [InlineData("off", AutoWorkReason.Disabled)]
        [InlineData("rights", AutoWorkReason.NoRights)]
        [InlineData("talk", AutoWorkReason.Conversation)]
        [InlineData("danger", AutoWorkReason.Danger)]
        [InlineData("hurt", AutoWorkReason.Unwell)]
        public void IdleWorkIsNotStartedWhenSomethingMoreImportantHolds(string what, AutoWorkReason reason)
        {
            var f = Idle();
            // Off and talk also raise Danger, so Disabled and Conversation are expected to be
            // reported ahead of Danger. A NaN health fraction counts as unwell.
            if (what == "off") { f.Enabled = false; f.Danger = true; }
            if (what == "rights") f.Rights = AutoWorkRights.None;
            if (what == "talk") { f.Conversation = true; f.Danger = true; }
            if (what == "danger") f.Danger = true;
            if (what == "hurt") f.HealthFraction = float.NaN;
            AutoWorkDecision d = AutonomousWorkChooser.Choose(f);
            Assert.False(d.Acts);
            Assert.Equal(reason, d.Reason);
        }
    }
}
