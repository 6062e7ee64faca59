/*
 * Checks that the sneak, storage, smelt and survey phrase parsers turn typed orders in English or
 * Russian into their intents. It also checks that quiet and sneak give different levels, and that
 * each parser declines unrelated text.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class TypedOrderTests
    {
        /// <summary>
        /// Dispatches by name so one theory can cover all four parsers; an unknown name returns
        /// false with a default result.
        /// </summary>
        private static bool Parse(string parser, string text, out DialogueParseResult r)
        {
            switch (parser)
            {
                case "sneak": return SneakPhraseParser.TryParse(text, out r);
                case "storage": return StoragePhraseParser.TryParse(text, out r);
                case "smelt": return SmeltPhraseParser.TryParse(text, out r);
                case "survey": return SurveyPhraseParser.TryParse(text, out r);
                default: r = default; return false;
            }
        }

        [Theory]
        [InlineData("sneak", "be quiet", DialogueIntentKind.SneakOn)]
        [InlineData("sneak", "sneak with me", DialogueIntentKind.SneakOn)]
        [InlineData("storage", "sort the loot into the chests", DialogueIntentKind.StorageSortOrder)]
        [InlineData("storage", "разложи по сундукам", DialogueIntentKind.StorageSortOrder)]
        [InlineData("smelt", "отмени плавку", DialogueIntentKind.SmeltCancel)]
        [InlineData("smelt", "что с плавкой", DialogueIntentKind.SmeltStatus)]
        [InlineData("survey", "что нашел", DialogueIntentKind.SurveyReport)]
        public void TypedOrderBecomesItsRequest(string parser, string text, DialogueIntentKind kind)
        {
            // A true return alone is not enough: the result must also succeed and carry the
            // expected intent kind.
            Assert.True(Parse(parser, text, out var r));
            Assert.True(r.Success);
            Assert.Equal(kind, r.Intent.Kind);
        }

        [Fact]
        public void QuietAndSneakAreDifferentLevels()
        {
            SneakPhraseParser.TryParse("be quiet", out var quiet);
            SneakPhraseParser.TryParse("sneak with me", out var sneak);
            // The level is carried in the intent's Amount, and the two phrases must differ there.
            Assert.NotEqual(quiet.Intent.Amount, sneak.Intent.Amount);
        }

        [Theory]
        [InlineData("sneak")]
        [InlineData("storage")]
        [InlineData("smelt")]
        [InlineData("survey")]
        public void UnrelatedTextIsLeftToOtherParsers(string parser) => Assert.False(Parse(parser, "tell me a joke", out _));
    }
}
