/*
 * Tests tree selection for chopping, the tone of status bars, and the structure exit watch. Tree
 * selection takes one refusal kind per tree, an optional skipped flag per tree and a block count.
 * It picks the first eligible tree and reports which trees were newly refused.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class TreeAndPanelTests
    {
        [Fact]
        public void FirstEligibleTreeIsChosenAndRefusalsAreRemembered()
        {
            // Indexes 0 and 1 are refused, for species and for a person, so the first eligible
            // tree is index 2 and both refusals are reported as new.
            var r = TreeSelectionRules.Select(
                new[] { TreeRefusalKind.Species, TreeRefusalKind.Person, TreeRefusalKind.None, TreeRefusalKind.None },
                null, 0);
            Assert.Equal(TreeSelectionOutcome.Chosen, r.Outcome);
            Assert.Equal(2, r.Chosen);
            Assert.Equal(new[] { 0, 1 }, r.NewlyRefused);
        }

        [Theory]
        [InlineData(TreeRefusalKind.Species, 0, TreeSelectionOutcome.StopPermanent)]
        [InlineData(TreeRefusalKind.NearBase, 1, TreeSelectionOutcome.WaitTemporary)]
        [InlineData(TreeRefusalKind.Person, 0, TreeSelectionOutcome.WaitTemporary)]
        public void WithoutAnEligibleTreeOnlyPermanentRefusalsStop(TreeRefusalKind kind, int blocks, TreeSelectionOutcome outcome)
        {
            // With no eligible tree, only the species refusal stops for good; near-base and person
            // refusals lead to a wait.
            Assert.Equal(outcome, TreeSelectionRules.Select(new[] { kind, kind }, null, blocks).Outcome);
        }

        [Fact]
        public void AnEligibleTreeAlreadySkippedCountsAsTemporary()
        {
            // The only eligible tree has already been skipped, so none is chosen and it counts as
            // one temporary refusal.
            var r = TreeSelectionRules.Select(new[] { TreeRefusalKind.None }, new[] { true }, 0);
            Assert.Equal(-1, r.Chosen);
            Assert.Equal(1, r.Temporary);
        }

        [Theory]
        [InlineData(20f, 100f, UiTone.Danger)]
        [InlineData(40f, 100f, UiTone.Warn)]
        [InlineData(80f, 100f, UiTone.Neutral)]
        [InlineData(float.NaN, 100f, UiTone.Neutral)]
        public void StatusBarToneFollowsHowLowTheValueIs(float value, float maximum, UiTone tone)
        {
            // Out of 100, 20 is danger, 40 is a warning and 80 is neutral; NaN falls back to
            // neutral.
            Assert.Equal(tone, UiStatusModel.MakeBar("hp", value, maximum).Tone);
        }

        [Theory]
        [InlineData(0.1f, UiTone.Danger)]
        [InlineData(0.3f, UiTone.Warn)]
        [InlineData(0.4f, UiTone.Neutral)]
        public void HostFractionBarUsesItsOwnLowerThresholds(float fraction, UiTone tone)
        {
            // As fractions, 0.1 is danger, 0.3 is a warning and 0.4 is neutral.
            Assert.Equal(tone, UiStatusModel.MakeFractionBar("x", fraction, "").Tone);
        }

        [Fact]
        public void ClearExitLetsTheBuildProceed()
        {
            var watch = new StructureExitWatch();
            Assert.Equal(ExitAction.Proceed, watch.Decide("s", 0, ExitVerdict.Clear, false, 0, 5.0));
            // A clear exit lets the build proceed and leaves nothing held afterwards.
            Assert.Equal(0, watch.Held(6.0));
        }
    }
}
