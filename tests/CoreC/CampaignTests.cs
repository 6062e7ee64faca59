/*
 * Covers the campaign layer: parsing typed campaign orders, encoding a campaign and decoding it
 * under a three-value binding check, validating state before a save, and building blocked and
 * failed phase progress. Paused builds the fixture the codec tests share, a one-phase craft plan
 * whose fingerprint is taken last so it matches the finished plan.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreC
{
    public class CampaignTests
    {
        /// <summary>
        /// TryParse returns true when the phrase is a campaign order at all, and Success says
        /// whether it was accepted. In the first row the 2 follows the level word, so Amount stays
        /// 0. The payload is compared as a whole bar-joined string.
        /// </summary>
        [Theory]
        [InlineData("иди построй верстак до 2 уровня", 0, "2|0|2|верстак")]
        [InlineData("пожалуйста, иди сделай себе 3 стрелы", 3, "1|1|0|стрелы")]
        [InlineData("иди добудь 5 мёд", 5, "0|0|0|мёд")]
        public void TypedCampaignOrderIsParsed(string text, int amount, string payload)
        {
            Assert.True(CampaignPhraseParser.TryParse(text, false, out var result));
            Assert.True(result.Success);
            Assert.Equal((DialogueIntentKind.CampaignOrder, amount, payload), (result.Intent.Kind, result.Intent.Amount, result.Intent.Resource));
        }

        [Theory]
        [InlineData("иди добудь железо и медь")]
        [InlineData("go get wood then stone")]
        [InlineData("hello there")]
        public void CompoundOrUnknownPhrasesAreDeclined(string text) => Assert.False(CampaignPhraseParser.TryParse(text, false, out _));

        [Fact]
        public void TooLargeAmountIsRejectedWithAReason()
        {
            // 999 is still read as an order, so TryParse returns true, but Success is false and
            // Message carries the reason.
            Assert.True(CampaignPhraseParser.TryParse("иди сделай 999 стрел", false, out var result));
            Assert.False(result.Success);
            Assert.NotEmpty(result.Message);
        }

        private static CampaignState Paused()
        {
            var plan = new CampaignPlan { Id = "c1", Owner = 42L, Kind = CampaignKind.SingleItem, TargetName = "Bow" };
            plan.Targets.Add(new CampaignTarget { Item = "Bow", Amount = 1, Kind = CampaignTargetKind.Item });
            var phase = new CampaignPhase { Index = 0, Kind = CampaignPhaseKind.Craft, Item = "Bow" };
            phase.Subjects.Add("Bow");
            plan.Phases.Add(phase);
            // The fingerprint covers the phases as they are now, so a phase changed afterwards
            // fails validation with "plan: fingerprint".
            plan.Fingerprint = CampaignPlanner.Fingerprint(plan);
            // Paused is paired with a Manual pause, since Validate refuses Paused with no pause
            // reason.
            return new CampaignState { Plan = plan, Current = 0, Status = CampaignStatus.Paused, Pause = CampaignPause.Manual };
        }

        [Fact]
        public void OpenCampaignSurvivesSaveAndLoad()
        {
            // The trailing 7, "npc" and 42 bind the save, and decoding with the same three gives
            // Ok.
            byte[] bytes = CampaignCodec.Encode(Paused(), 7L, "npc", 42L);

            var load = CampaignCodec.Decode(bytes, 7L, "npc", 42L);

            Assert.Equal(CampaignLoadStatus.Ok, load.Status);
            Assert.Equal((CampaignStatus.Paused, CampaignPause.Manual, CampaignPhaseKind.Craft, "Bow"),
                (load.State.Status, load.State.Pause, load.State.Plan.Phases[0].Kind, load.State.Plan.Phases[0].Item));
        }

        [Fact]
        public void SavedCampaignOfAnotherWorldOrDamagedIsNotLoaded()
        {
            byte[] bytes = CampaignCodec.Encode(Paused(), 7L, "npc", 42L);
            // Only the first value differs here, 8 instead of 7, and the result is Foreign rather
            // than Corrupt.
            Assert.Equal(CampaignLoadStatus.Foreign, CampaignCodec.Decode(bytes, 8L, "npc", 42L).Status);
            // Flipping one byte in the middle of valid bytes must give Corrupt, and null bytes
            // give Missing.
            bytes[bytes.Length / 2] ^= 0x55;
            Assert.Equal(CampaignLoadStatus.Corrupt, CampaignCodec.Decode(bytes, 7L, "npc", 42L).Status);
            Assert.Equal(CampaignLoadStatus.Missing, CampaignCodec.Decode(null, 7L, "npc", 42L).Status);
        }

        [Theory]
        [InlineData("plan missing")]
        [InlineData("pause")]
        [InlineData("plan: fingerprint")]
        public void InconsistentCampaignStateIsRefused(string why)
        {
            var s = Paused();
            // Each row breaks one rule, and Validate must return false with exactly that reason
            // string.
            if (why == "plan missing") s.Plan = null;
            else if (why == "pause") s.Pause = CampaignPause.None;
            else s.Plan.Phases[0].Amount = 5;
            Assert.False(CampaignCodec.Validate(s, out var reason));
            Assert.Equal(why, reason);
        }

        [Fact]
        public void BlockedProgressAlwaysCarriesAReasonAndIsFinalUnlessSaidOtherwise()
        {
            // Blocked with CampaignBlock.None is turned into Other and is not retryable by
            // default, while Failed takes retryable as an explicit flag.
            var p = CampaignPhaseProgress.Blocked(CampaignBlock.None, "stuck");
            Assert.Equal((CampaignPhaseState.Blocked, CampaignBlock.Other, false), (p.State, p.Block, p.Retryable));
            Assert.True(CampaignPhaseProgress.Failed(CampaignBlock.Night, "dark", retryable: true).Retryable);
        }
    }
}
