/*
 * Runs building, smelting and charcoal orders against stations spawned into the world. Wait closes
 * the window, waits 2500 frames and reopens it; Pack waits only 300 frames and prints the
 * companion's inventory. The cancel and resume tests use the inventory line to show where the
 * materials ended up. They match "count  [Item]", with two spaces, on the companion's line.
 */
using Xunit;
using static Altarex.Valheim.LivingCompanion.Tests.Start.Host;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsStations
{
    // Building, smelting and charcoal through the host's lines, with the stations and pieces the world places.
    public class BuildAndSmeltTests
    {
        /// <summary>
        /// Ends with a newline so it stays a separate step when joined with the next line.
        /// </summary>
        const string Wait = "key Escape\nframes 2500\nlook\nkey E\nframes 2\n";
        /// <summary>
        /// Spawns a smelter and gives the player 5 copper ore and 5 coal.
        /// </summary>
        const string Ore = "spawn smelter\ngive CopperOre 5\ngive Coal 5\n";
        // The companion's pack, after a short while away (a running job would have loaded the machine by then).
        const string Pack = "key Escape\nframes 300\nlook\nkey E\nframes 2\nclick Inventory\nframes 2\nscreen";

        [Fact]
        public void ConfirmBuildingBuildsAShelter()
        {
            // The first "confirm building" has no agreed plan and is refused. After "build a
            // shelter", the second one starts the work, and 8500 frames let all 48 pieces be
            // placed.
            string text = Run(Open, "give Hammer 1", "give Wood 110", Say("take my hammer"), Say("take all my wood"), Say("confirm building"),
                Say("build a shelter"), Say("confirm building"), "key Escape\nframes 8500");
            Assert.Contains("There is no agreed building plan", text);
            Assert.Contains("The shelter is finished: all 48 pieces are in place", text);
            Assert.Contains("Task (building): finished", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void SmeltCopperOre()
        {
            string text = Run(Open, "spawn smelter", "give CopperOre 5", "give Coal 5", Say("take my copper ore"), Say("take my coal"),
                Say("smelt 5 copper ore"), Wait, Say("smelting status"));
            Assert.Contains("finished: 5x Copper ore loaded", text);
            Assert.Contains("5x Copper picked up", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void SmeltCancel()
        {
            // Cancelling right after the order must leave all 5 ore in the companion's pack.
            string text = Run(Open, Ore, Say("take my copper ore"), Say("take my coal"), Say("smelt 5 copper ore"), Say("cancel smelting"), Pack);
            Assert.Contains("Smelting cancelled", text);
            Assert.Matches(@"Companion inventory[^\n]*5  \[Copper ore\]", text);
        }

        [Fact]
        public void SmeltResume()
        {
            // After 120 frames "follow" interrupts the job, and "resume smelting" must finish it
            // with 5 copper in the pack.
            string text = Run(Open, Ore, Say("take my copper ore"), Say("take my coal"), Say("smelt 5 copper ore"),
                "key Escape\nframes 120\nlook\nkey E\nframes 2", Say("follow"), Say("resume smelting"), Wait, "click Inventory\nframes 2\nscreen");
            Assert.Contains("Resuming the smelting", text);
            Assert.Matches(@"Companion inventory[^\n]*5  \[Copper\]", text);
        }

        [Fact]
        public void MakeCharcoal()
        {
            // The first status is asked before any order, so it reports no coal order.
            string text = Run(Open, "spawn charcoal_kiln", Say("charcoal status"), Say("take my wood"), Say("make 5 charcoal"), Wait, Say("charcoal status"));
            Assert.Contains("No coal order", text);
            Assert.Contains("coal in the \"Charcoal kiln\"", text);
            Assert.Contains("collected from the kiln 5", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void CharcoalCancel()
        {
            // After the cancel, the companion's pack must still hold 10 wood.
            string text = Run(Open, "spawn charcoal_kiln", Say("take my wood"), Say("make 5 charcoal"), Say("cancel charcoal"), Pack);
            Assert.Contains("coal order is cancelled", text);
            Assert.Matches(@"Companion inventory[^\n]*10  \[Wood\]", text);
        }

        // With no wood and no tree the order stops; given wood, "continue" makes the coal.
        [Fact]
        public void CharcoalResume()
        {
            // 7500 frames without wood or trees let the order stop; wood is then handed over and
            // the order continued.
            string text = Run(Open, "spawn charcoal_kiln", Say("make 5 charcoal"), "key Escape\nframes 7500\nlook\nkey E\nframes 2",
                Say("take my wood"), Say("continue charcoal"), Wait, "click Inventory\nframes 2\nscreen");
            Assert.Contains("Resuming the coal order", text);
            Assert.Matches(@"Companion inventory[^\n]*5  \[Coal\]", text);
        }
    }
}
