/*
 * Checks that terraform phrases in English and Russian become level or till intents whose Radius
 * field holds the square's side. It also checks that out-of-bounds sizes are recognised but
 * refused, and that unrelated text is not claimed.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class TerraformOrderTests
    {
        [Theory]
        [InlineData("level the ground radius 2,5 m", 5f)]
        [InlineData("выровняй землю здесь 10 на 6", 10f)]
        [InlineData("level the ground", 0f)]
        public void LevelOrderCarriesTheSquareSideAsRadius(string text, float side)
        {
            // Radius 2,5 m, written with a comma decimal, becomes a side of 5; the 10 by 6 form
            // gives 10; a phrase with no size gives 0.
            Assert.True(TerraformPhraseParser.TryParse(text, out var result));
            Assert.True(result.Success);
            Assert.Equal(DialogueIntentKind.TerraformLevel, result.Intent.Kind);
            Assert.Equal(side, result.Intent.Radius);
        }

        [Fact]
        public void TillAndSowWithoutSeedKeepsSideAndPlantPrefix()
        {
            Assert.True(TerraformPhraseParser.TryParse("till the ground radius 4 m and plant", out var result));
            Assert.Equal(DialogueIntentKind.TerraformTill, result.Intent.Kind);
            Assert.Equal(8f, result.Intent.Radius);
            // Sowing without a named seed stores only the parser's plant prefix as the resource.
            Assert.Equal(TerraformPhraseParser.PlantPrefix, result.Intent.Resource);
        }

        [Theory]
        [InlineData("level the ground radius 1 m")]
        [InlineData("level the ground 30 by 5")]
        public void SizeOutsideBoundsIsRejectedNotReinterpreted(string text)
        {
            // The phrase is recognised as a terraform order, but the result has Success false.
            Assert.True(TerraformPhraseParser.TryParse(text, out var result));
            Assert.False(result.Success);
        }

        [Theory]
        [InlineData("chop some wood")]
        [InlineData("")]
        public void OtherTextIsNotATerraformOrder(string text) => Assert.False(TerraformPhraseParser.TryParse(text, out _));
    }
}
