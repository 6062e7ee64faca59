/*
 * Checks JournalParser.IsQuestion: typed questions in English or Russian are recognised whatever
 * their case or outer spaces, while null, empty or unrelated text, a semicolon-joined command and
 * a control character all give false.
 */
using Altarex.Valheim.LivingCompanion.Core.Journal;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.Core
{
    public class JournalParserTests
    {
        [Theory]
        [InlineData("What's new?")]
        [InlineData("ну слушай, чо нового?")]
        [InlineData("  Show me the JOURNAL!  ")]
        public void TypedQuestionIsRecognised(string text) => Assert.True(JournalParser.IsQuestion(text));

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("chop some wood")]
        [InlineData("what's new; drop table")]
        [InlineData("what\u0007 is new")]
        public void EmptyUnknownOrUnsafeTextIsRefused(string text) => Assert.False(JournalParser.IsQuestion(text));
    }
}
