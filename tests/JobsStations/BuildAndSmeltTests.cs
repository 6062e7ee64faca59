using Xunit;
using static Altarex.Valheim.LivingCompanion.Tests.Start.Host;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsStations
{
    // Building, smelting and charcoal through the host's lines, with the stations and pieces the world places.
    public class BuildAndSmeltTests
    {
        const string Wait = "key Escape\nframes 2500\nlook\nkey E\nframes 2\n";

        [Fact]
        public void ConfirmBuildingPlacesTheFenceAndSpendsWood()
        {
            string text = Run(Open, "give Hammer 1", Say("take my hammer"), Say("take my wood"), Say("confirm building"),
                Say("show the fence plan"), Say("confirm building"), "key Escape\nframes 900");
            Assert.Contains("There is no agreed building plan", text);
            Assert.Contains("Short fence 2×1", text);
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
        public void MakeCharcoal()
        {
            string text = Run(Open, "spawn charcoal_kiln", Say("charcoal status"), Say("take my wood"), Say("make 5 charcoal"), Wait, Say("charcoal status"));
            Assert.Contains("No coal order", text);
            Assert.Contains("collected from the kiln 5", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
