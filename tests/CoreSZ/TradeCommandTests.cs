/*
 * Tests the trade command parser: a Russian buy order, the fixed status, cancel and allow phrases,
 * and orders refused for their amount, budget, chaining or trader.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class TradeCommandTests
    {
        [Fact]
        public void BuyOrderBecomesACommandWithTraderAmountAndBudget()
        {
            Assert.True(TradeCommandParser.TryParse("купи Coal у Хальдор 3 пачки до 500 монет", out var c));
            Assert.Equal(TradeCommandKind.Buy, c.Kind);
            // The trader name written in Cyrillic comes back as Haldor.
            Assert.Equal("Haldor", c.Trader);
            Assert.Equal("Coal", c.Item);
            Assert.Equal(3, c.Amount);
            Assert.Equal(500, c.Coins);
        }

        [Theory]
        [InlineData("trade status", TradeCommandKind.Status)]
        [InlineData("ОТМЕНИ ТОРГОВЛЮ", TradeCommandKind.Cancel)]
        [InlineData("allow trade budget 100", TradeCommandKind.Allow)]
        public void FixedTradePhrases(string text, TradeCommandKind kind)
        {
            Assert.True(TradeCommandParser.TryParse(text, out var c));
            // The cancel phrase is given in capitals, so matching must ignore case.
            Assert.Equal(kind, c.Kind);
        }

        [Theory]
        [InlineData("buy Coal from Haldor 0 packs budget 10")]
        [InlineData("buy Coal from Haldor 2 packs budget 100001")]
        [InlineData("allow trade budget 0")]
        [InlineData("trade status; cancel trade")]
        [InlineData("buy Coal from Gandalf 2 packs budget 10")]
        public void OutOfRangeOrUnsafeOrdersAreRefused(string text) => Assert.False(TradeCommandParser.TryParse(text, out _));
    }
}
