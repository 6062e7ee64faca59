/*
 * Runs storage sessions: handing items back and forth, reading the chests near home, supply trips,
 * returning tools, sorting and unloading. Home teleports to (11, 1), opens the conversation and
 * types the home order straight in, so every test built on it starts with a saved home. Wait
 * leaves for 600 frames and returns to the conversation. Chest rights are granted by spoken orders
 * before any job that touches a chest.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsItems
{
    // Items and storage: handing over, the chests by the base, trips for supplies, unloading.
    public class StorageJobsTests
    {
        const string Home = "tp 11 1\n" + Host.Open + "type set home here\nkey Return\nframes 10\n";
        const string Wait = "key Escape\nframes 600\nlook\nkey E\nframes 2\n";

        [Fact]
        public void GiveAndTake()
        {
            // An unknown item is asked for between the real orders, and the run must still end
            // without any exception.
            string text = Host.Run(Host.Open, Host.Say("take my wood"), Host.Say("give me 5 wood"), Host.Say("give me unobtainium"),
                "click Inventory\nframes 2\nscreen");
            Assert.Contains("Taken: Wood ×10.", text);
            Assert.Contains("Here you go: Wood ×5.", text);
            Assert.Contains("Pack · 10/", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void HalfOfAllIsRefusedAsVague()
        {
            // Half of all is refused outright, so no item may change hands.
            string text = Host.Run(Host.Open, Host.Say("take my wood"), Host.Say("give me half of all the wood"));
            Assert.Contains("I cannot guess how much that is", text);
            Assert.DoesNotContain("Here you go", text);
        }

        [Fact]
        public void StockWhereAndCount()
        {
            string text = Host.Run(Home, Host.Say("take from this chest"), Host.Say("what is in the chests"),
                Host.Say("where is the wood stored"), Host.Say("how much stone do we have"));
            Assert.Contains("Wood 30/500 in stock, Stone 20/500 in stock", text);
            Assert.Contains("Last observed: wood — 30 units. Chest: 30", text);
            Assert.Contains("stone: I carry 0, the permitted chests near home hold 20", text);
        }

        [Fact]
        public void TripAdviceAndRestock()
        {
            string text = Host.Run(Home, Host.Say("you may take anything from this chest"), Host.Say("what to take hunting"),
                Host.Say("take supplies for the hunt"));
            Assert.Contains("Chest rights: take (any item)", text);
            Assert.Contains("For the trip (hunt) I need: food ×6. I can take from the permitted chests: Cooked boar meat ×4.", text);
            Assert.Contains("Going for supplies: I can take from the permitted chests: Cooked boar meat ×4.", text);
        }

        [Fact]
        public void ReturnTool()
        {
            // put the tool back is said first, before anything was borrowed, to get the
            // nothing-to-return reply. The axe taken under the granted rights is then carried back
            // after Wait.
            string text = Host.Run(Home, Host.Say("put the tool back"), Host.Say("you may take anything from this chest"),
                Host.Say("you may put anything in this chest"), Host.Say("take an axe"), Wait, Host.Say("put the tool back"),
                Wait, Host.Say("where is the stone axe stored"));
            Assert.Contains("Nothing to return: I hold no tool borrowed from a chest.", text);
            Assert.Contains("Taking Stone axe back to the chest.", text);
            Assert.Contains("Last observed: stone axe — 2 units.", text);
        }

        [Fact]
        public void SortIntoChests()
        {
            // Config turns ChestSortEnabled off for this run, yet the spoken sort order must still
            // move the wood.
            Host.Config("[Storage]\nChestSortEnabled = false\n");
            string text = Host.Run(Home, Host.Say("you may put wood in this chest"), Host.Say("take my wood"),
                Host.Say("sort things into the chests"));
            Assert.Contains("Sorting into the chests: Wood x10 -> chest", text);
        }

        [Fact]
        public void UnloadAfterChopping()
        {
            // The chop runs while the player is away at (-10, 0). The player then returns to (11,
            // 1), saves home and grants put rights before the unload order.
            string text = Host.Run(Host.Open, "spawn Beech1", Host.Say("take my axe"), Host.Say("chop 10 wood"),
                "key Escape\ntp -10 0\nframes 1500\ntp 11 1\nframes 400\nlook\nkey E\nframes 2\n", Host.Say("set home here"),
                Host.Say("you may put wood in this chest"), Host.Say("unload into the chest"));
            Assert.Contains("Heading to the chest with Wood ×10.", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
