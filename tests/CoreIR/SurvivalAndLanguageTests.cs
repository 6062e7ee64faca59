/*
 * Checks several pure rule helpers against fixed inputs: the swim-or-wait verdict for a water
 * crossing, the recovery watchdog's decisions over a series of timed updates, how a harvest block
 * maps onto a source failure, and whether a language module's JSON reply is read into an intent or
 * rejected with a specific code. The watchdog tests rely on one instance keeping state between
 * Update calls, so the order of calls in each test is part of what is checked.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Sources;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreIR
{
    public class SurvivalAndLanguageTests
    {
        [Theory]
        [InlineData(20f, 85f, WaterCrossVerdict.Swim)]
        [InlineData(20f, 70f, WaterCrossVerdict.WaitForStamina)]
        [InlineData(0.2f, 10f, WaterCrossVerdict.NoWater)]
        [InlineData(45f, 100f, WaterCrossVerdict.TooFar)]
        [InlineData(float.NaN, 100f, WaterCrossVerdict.NotFinite)]
        public void WaterIsSwumOnlyWithStaminaForIt(float meters, float stamina, WaterCrossVerdict expected)
        {
            // With speed 1 and drain 2, each 20 m row costs 40 stamina: 85 of 100 is expected to
            // swim and 70 to wait. The 45 m row costs 90 and is expected to be too far.
            var input = new WaterCrossInput { SwimMeters = meters, SwimSpeed = 1f, Stamina = stamina, MaxStamina = 100f, SwimDrainPerSecond = 2f };
            Assert.Equal(expected, MovementWaterRules.Decide(input).Verdict);
        }

        [Fact]
        public void RecoveryWaitsWhileHealingThenGivesUpWhenItStalls()
        {
            var dog = new RecoveryWatchdog();
            // The third argument rises from 0.5 to 0.6 in the first 30 seconds, so the watchdog
            // keeps waiting. It then stays flat until 100 seconds and the companion is released.
            // Once the second argument turns false, the watchdog reports that it is not waiting at
            // all.
            Assert.Equal(RecoveryWaitDecision.Waiting, dog.Update(0d, true, 0.5f, 0.5f, false, true));
            Assert.Equal(RecoveryWaitDecision.Waiting, dog.Update(30d, true, 0.6f, 0.6f, false, true));
            Assert.Equal(RecoveryWaitDecision.ReleaseToWork, dog.Update(100d, true, 0.6f, 0.6f, false, true));
            Assert.Equal(RecoveryWaitDecision.NotWaiting, dog.Update(101d, false, 0.6f, 0.6f, false, true));
        }

        [Fact]
        public void ACriticalCompanionIsNeverReleasedOnlyMarkedStuck()
        {
            var dog = new RecoveryWatchdog();
            // The third argument is flat again, but at 0.2 against a fourth argument of 0.5.
            // Instead of releasing at 100 seconds, the watchdog reports the companion as stuck.
            dog.Update(0d, true, 0.2f, 0.5f, false, true);
            Assert.Equal(RecoveryWaitDecision.CriticalStuck, dog.Update(100d, true, 0.2f, 0.5f, false, true));
        }

        [Fact]
        public void HealingAfterAHitMidRestStillCountsAsRecovery()
        {
            var dog = new RecoveryWatchdog();
            // The drop from 0.8 to 0.4 at 10 seconds must not count as a stall. The later rise to
            // 0.45 and then 0.5 keeps the watchdog waiting at 70 seconds.
            dog.Update(0d, true, 0.8f, 0.8f, false, true);
            dog.Update(10d, true, 0.4f, 0.8f, false, true);
            dog.Update(40d, true, 0.45f, 0.8f, false, true);
            Assert.Equal(RecoveryWaitDecision.Waiting, dog.Update(70d, true, 0.5f, 0.8f, false, true));
        }

        [Theory]
        [InlineData(HarvestBlockReason.NoPath, SourceFailure.Unreachable)]
        [InlineData(HarvestBlockReason.ApproachStalled, SourceFailure.Unreachable)]
        [InlineData(HarvestBlockReason.SwingDenied, SourceFailure.Unreachable)]
        [InlineData(HarvestBlockReason.Unusable, SourceFailure.Unusable)]
        [InlineData(HarvestBlockReason.Futile, SourceFailure.Unusable)]
        [InlineData(HarvestBlockReason.None, SourceFailure.None)]
        public void AFailedHarvestMarksItsSource(HarvestBlockReason reason, SourceFailure expected)
        {
            // Path, approach and swing problems all mark the source unreachable, while unusable
            // and futile harvests mark it unusable.
            Assert.Equal(expected, ResourceSourceFeed.FailureOf(reason));
        }

        /// <summary>
        /// A well-formed reply for request r1 carrying a Gather intent for 10 Stone with confidence
        /// 0.9; the rejection tests reuse it to check the id comparison.
        /// </summary>
        const string Reply = "{\"v\":1,\"request_id\":\"r1\",\"reply\":\"Пойду за камнем.\",\"intent\":{\"kind\":\"Gather\",\"amount\":10,\"resource\":\"Stone\"},\"confidence\":0.9}";

        [Fact]
        public void ALanguageModuleReplyIsReadIntoItsIntent()
        {
            // The rejection's text is passed as the assertion message, so a failed parse shows why
            // it was refused.
            Assert.True(LanguageModuleResponseParser.TryParse(Reply, "r1", out LanguageModuleResponse r, out LanguageRejection rejection), rejection.ToString());
            Assert.Equal("Gather", r.IntentKind);
            Assert.Equal(10, r.Amount);
            Assert.Equal("Stone", r.Resource);
            // Confidence is compared to three decimal places.
            Assert.Equal(0.9, r.Confidence, 3);
        }

        [Theory]
        [InlineData("r2", Reply, LanguageRejectionCode.RequestIdMismatch)]
        [InlineData("r1", "{\"v\":1,\"request_id\":\"r1\",\"reply\":\"ok\",\"confidence\":0.9,\"executed\":true}", LanguageRejectionCode.ForgedField)]
        [InlineData("r1", "{\"v\":1,\"request_id\":\"r1\",\"reply\":\"Готово, собрал камень.\",\"confidence\":0.9}", LanguageRejectionCode.ReplyClaimsCompletion)]
        [InlineData("r1", "{\"v\":1,\"request_id\":\"r1\",\"reply\":\"ok\",\"confidence\":2}", LanguageRejectionCode.BadNumber)]
        [InlineData("r1", "{\"v\":1,\"v\":1}", LanguageRejectionCode.DuplicateField)]
        [InlineData("r1", "{\"v\":1,", LanguageRejectionCode.MalformedJson)]
        [InlineData("r1", "  ", LanguageRejectionCode.Empty)]
        public void UntrustworthyRepliesAreRejected(string expectedId, string raw, LanguageRejectionCode code)
        {
            // Each row breaks one rule: a different expected id, an extra executed field, reply
            // text claiming the work is already done, confidence 2, a repeated v key, truncated
            // JSON, and whitespace only.
            Assert.False(LanguageModuleResponseParser.TryParse(raw, expectedId, out _, out LanguageRejection rejection));
            Assert.Equal(code, rejection.Code);
        }
    }
}
