/*
 * Checks keep-stock planning and storage. KeepStockRules.Plan takes an order, the current stock, a
 * recipe and a spendable-amount lookup. It returns the whole batches to make, their cost and any
 * short input. KeepStockBook holds up to Capacity orders by item, and KeepStockCodec writes a book
 * to text and reads it back.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class KeepStockTests
    {
        // Arrows: one batch of 20 from 8 wood and 2 flint.
        private static KeepStockFacts Arrows(int stock, int wood, int flint) => new KeepStockFacts
        {
            Order = new KeepStockOrder { Item = "ArrowFlint", Target = 50, Method = KeepStockMethod.Craft },
            StockKnown = true, Stock = stock, DepositChest = true,
            Recipe = new KeepStockRecipe
            {
                Method = KeepStockMethod.Craft, Output = "ArrowFlint", Yield = 20, StationReady = true,
                Inputs = { new KeyValuePair<string, int>("Wood", 8), new KeyValuePair<string, int>("Flint", 2) },
            },
            Spendable = item => item == "Wood" ? wood : flint,
        };

        [Fact]
        public void ShortStockIsToppedUpInWholeBatches()
        {
            // Stock 12 against a target of 50 leaves 38. Two batches of 20 make 40 and cost 16
            // wood and 4 flint.
            KeepStockLine line = KeepStockRules.Plan(Arrows(12, 100, 100));
            Assert.Equal(KeepStockNeed.None, line.Need);
            Assert.Equal(2, line.Batches);            // 38 missing at 20 a batch
            Assert.Equal(40, line.Units);
            Assert.Equal(new KeyValuePair<string, int>("Wood", 16), line.Inputs[0]);
        }

        /// <summary>
        /// At stock 50 the target is met and nothing is short. One flint cannot pay for a batch, so
        /// the plan reports NoInput. Ten wood pays for just one batch, so the plan goes ahead but
        /// names Wood as the limit.
        /// </summary>
        [Theory]
        [InlineData(50, 100, 100, KeepStockNeed.Full, "")]
        [InlineData(0, 100, 1, KeepStockNeed.NoInput, "Flint")]
        [InlineData(0, 10, 100, KeepStockNeed.None, "Wood")] // one batch only: wood limits
        public void PlanSaysWhatIsMissingOrWhatLimits(int stock, int wood, int flint, KeepStockNeed need, string shortItem)
        {
            KeepStockLine line = KeepStockRules.Plan(Arrows(stock, wood, flint));
            Assert.Equal(need, line.Need);
            Assert.Equal(shortItem, line.Short);
        }

        [Fact]
        public void BookKeepsFiveOrdersAndSurvivesItsSavedText()
        {
            var book = new KeepStockBook();
            for (int i = 0; i < KeepStockBook.Capacity; i++)
                Assert.Equal(KeepStockSetResult.Added, book.Set("Item" + i, 10, KeepStockMethod.Craft));
            // Once the Capacity slots are taken a new item is refused, but an existing item can
            // still be changed.
            Assert.Equal(KeepStockSetResult.Full, book.Set("Extra", 10, KeepStockMethod.Craft));
            Assert.Equal(KeepStockSetResult.Updated, book.Set("Item2", 30, KeepStockMethod.Cook));
            Assert.True(KeepStockCodec.TryDecode(KeepStockCodec.Encode(book), out KeepStockBook read));
            Assert.Equal(30, read.Find("Item2").Target);
            Assert.Equal(KeepStockMethod.Cook, read.Orders[2].Method);
            // A text not in the form Encode produces is rejected.
            Assert.False(KeepStockCodec.TryDecode("ks9|Wood:5:1", out _));
        }
    }
}
