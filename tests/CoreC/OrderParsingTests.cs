/*
 * Tests that each typed-order phrase parser turns an English or Russian sentence into the expected
 * intent kind and payload. Every parser except the chest one uses a TryParse pattern and returns
 * its result through an out parameter whose Intent carries Kind, Amount or Resource.
 * ChestRightPhraseParser instead returns a result object with Success, Message, Action and
 * Resource.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreC
{
    public class OrderParsingTests
    {
        [Theory]
        [InlineData("сделай 20 угля", DialogueIntentKind.CharcoalMake, 20)]
        [InlineData("make 20 wood charcoal", DialogueIntentKind.CharcoalMake, 20)]
        public void TypedCharcoalOrderIsParsed(string text, DialogueIntentKind kind, int amount)
        {
            Assert.True(CharcoalPhraseParser.TryParse(text, out var result));
            // The Russian "make 20 charcoal" and the longer English wording must both yield the
            // same kind and the amount 20.
            Assert.Equal((kind, amount), (result.Intent.Kind, result.Intent.Amount));
        }

        [Fact]
        public void TypedLongWallIsParsedAsFence()
        {
            Assert.True(StructurePhraseParser.TryParse("build a long wall", out var result));
            // Only the prefix is checked: a long wall is expected to become a request whose
            // Resource begins with "fence:".
            Assert.StartsWith("fence:", result.Intent.Resource);
        }

        [Theory]
        [InlineData("статус готовки", DialogueIntentKind.CookingStatus)]
        [InlineData("stop cooking", DialogueIntentKind.CookingCancel)]
        public void TypedCookingControlIsParsed(string text, DialogueIntentKind kind)
        {
            // A Russian "cooking status" and an English "stop cooking" map to the status and
            // cancel intents.
            Assert.True(CookingPhraseParser.TryParse(text, out var result));
            Assert.Equal(kind, result.Intent.Kind);
        }

        [Theory]
        [InlineData("как лагерь", DialogueIntentKind.CampStatus)]
        public void TypedCampQuestionIsParsed(string text, DialogueIntentKind kind)
        {
            // The short Russian question "how's the camp" is expected to be enough for CampStatus.
            Assert.True(CampPhraseParser.TryParse(text, out var result));
            Assert.Equal(kind, result.Intent.Kind);
        }

        [Theory]
        [InlineData("сколько приручено кабанов", "Boar")]
        public void TypedAnimalStatusKeepsItsKind(string text, string kind)
        {
            Assert.True(HusbandryPhraseParser.TryParse(text, out var result));
            // The Russian "how many boars are tamed" is expected to map to the prefab name Boar,
            // carried in Resource.
            Assert.Equal((DialogueIntentKind.AnimalStatus, kind), (result.Intent.Kind, result.Intent.Resource));
        }

        [Theory]
        [InlineData("складывай в этот сундук", ChestRightAction.Deposit, ChestRightResource.Any)]
        [InlineData("этот сундук для руды", ChestRightAction.Deposit, ChestRightResource.Ore)]
        [InlineData("не трогай этот сундук", ChestRightAction.Forbid, ChestRightResource.Any)]
        public void TypedChestRightIsParsed(string text, ChestRightAction action, ChestRightResource resource)
        {
            var result = ChestRightPhraseParser.Parse(text);
            // Message is passed as the assertion's user message, so a failed parse shows the
            // parser's own explanation.
            Assert.True(result.Success, result.Message);
            Assert.Equal((action, resource), (result.Action, result.Resource));
        }
    }
}
