/*
 * Each fact scripts a session through the statically imported Run, Say, Open and Config, then
 * asserts on the printed replies. The two portals tagged "mine" stand at 0 0 and 100 0, spawned by
 * teleporting between the spawns; the trade fact turns trading on through Config first.
 */
using Xunit;
using static Altarex.Valheim.LivingCompanion.Tests.Start.Host;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsStations
{
    // Two portals of one tag pair up and carry the companion across; the trader sells for coins.
    public class PortalAndTradeTests
    {
        [Fact]
        public void GoToThePortalAndThroughIt()
        {
            string text = Run("spawn portal_wood 1 mine", "tp 100 0", "spawn portal_wood 1 mine", "tp 0 0", Open, Say("go to the portal nowhere"),
                Say("go to the portal mine"), "key Escape\nframes 600\nlook\nkey E\nframes 2", Say("go through the portal mine"), "key Escape\nframes 900");
            Assert.Contains("Walking to the portal \"mine\"", text);
            Assert.Contains("I am at the portal \"mine\"", text);
            Assert.Contains("Through the portal.", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void BuyWoodFromHaldor()
        {
            Config("[Trading]\nEnabled = true\n");
            // The first buy comes before any trade right or coins; 200 coins are then given to the
            // player and handed over before the buy is repeated.
            string text = Run("spawn Haldor", Open, Say("buy Wood from Haldor 2 packs budget 100"), Say("allow trade budget 500"), "give Coins 200",
                Say("take my coins"), Say("buy Wood from Haldor 2 packs budget 100"), "key Escape\nframes 2500\nlook\nkey E\nframes 2", Say("trade status"));
            Assert.Contains("Trading granted: total spending up to 500 coins", text);
            // 2 packs gave 20 Wood for 40 coins, within both the 100 budget and the 500 granted.
            Assert.Contains("Bought 20 × Wood; spent 40 coins", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void BuyWareThenNumberThenPieces()
        {
            string text = Run(Open, Say("купи яйцо 10 штук"));
            // Egg is recognized as a ware, so the refusal is about traders and not about an
            // unknown word.
            Assert.Contains("No trader of this game sells \"Egg\"", text);
            Assert.DoesNotContain("I do not know that ware", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
