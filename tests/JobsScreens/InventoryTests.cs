using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScreens
{
    // The Inventory tab: a grid cell is clicked by its item's name (the pack preview above takes the
    // first click of a name the companion holds, so its grid's cell is clicked twice).
    public class InventoryTests
    {
        const string Tab = Host.Open + "click Inventory\nframes 2\n";
        const string Talk = "click Talk\nframes 2\nscreen";

        [Fact]
        public void GiveAndTake()
        {
            string text = Host.Run(Tab + "click Wood\nframes 2\nclick All\nframes 2\nclick Give selected\nframes 10\n"
                + "click Wood\nclick Wood\nframes 2\nclick All\nframes 2\nclick Take selected\nframes 10\n" + Talk);
            Assert.Contains("I received 10 units", text);
            Assert.Contains("Took 10 units", text);
        }

        [Fact]
        public void Eat()
        {
            string text = Host.Run(Tab + "click Eat\nframes 10\nclick Raspberries\nframes 2\nclick Give selected\nframes 10\nclick Eat\nframes 10\n" + Talk);
            Assert.Contains("No suitable food", text);
            Assert.Contains("I ate one", text);
        }

        [Fact]
        public void EquipAndDrop()
        {
            string text = Host.Run(Tab + "click Stone axe\nframes 2\nclick Give selected\nframes 10\nclick Equip\nframes 10\n"
                + "click Stone axe\nclick Stone axe\nframes 2\nscreen\nclick Drop items\nframes 10\nscreen");
            Assert.Contains("Stone axe ×1 · Quality 1 · 2.0 kg · Equipped", text);
            Assert.Contains("Pack · 0/", text.Substring(text.LastIndexOf("> screen")));
            Assert.DoesNotContain("Exception", text);
        }
    }
}
