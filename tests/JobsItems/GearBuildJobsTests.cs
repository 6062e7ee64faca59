/*
 * Plays sessions for building plans, making and packing up a camp, eating, repair and gear choice.
 * Each is passed to Host.Run as script steps and checked on the one returned text. Items are given
 * by console lines at the start and handed over by spoken orders before the job is asked for, so
 * the job sees them in the companion's pack.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsItems
{
    // Building plans, the camp, eating and gear.
    public class GearBuildJobsTests
    {
        [Fact]
        public void BuildingPlans()
        {
            // The Russian request at the end goes through the same planning, and the last check
            // rules out the missing-piece error for every request.
            string text = Host.Run(Host.Open, Host.Say("build a small house 6 by 8"), Host.Say("build a shelter"),
                Host.Say("build a storehouse"), Host.Say("построй склад"));
            Assert.Contains("I will build a small house 6×8 m", text);
            Assert.Contains("I will build a shelter", text);
            Assert.Contains("I will build a storehouse 6×12 m", text);
            Assert.DoesNotContain("piece table has no", text);
        }

        // The axe worn by chopping is whole again, repaired at the base's workbench.
        [Fact]
        public void RepairAfterChopping()
        {
            // Repair status is asked twice. The first time, after chopping, the axe shows wear;
            // the second time, after the repair order and a 500-frame wait, every item must be
            // intact.
            string text = Host.Run("spawn Beech1\n" + Host.Open, Host.Say("take my axe"), Host.Say("chop 10 wood"),
                "key Escape\nframes 1000\ntp 11 1\nframes 300\nlook\nkey E\nframes 2", Host.Say("repair status"), Host.Say("repair your tools"),
                "key Escape\nframes 500\nlook\nkey E\nframes 2", Host.Say("repair status"));
            Assert.Contains("Wear of my items: Stone axe", text);
            Assert.Contains("I am going to repair tools at the \"Workbench\" station", text);
            Assert.Contains("All my items with wear are intact. I repair by myself only the tool of the current harvest; the rest on command. Last repair: Repaired at the \"Workbench\" station: Stone axe.", text);
        }

        [Fact]
        public void MakeAndPackUpCamp()
        {
            // The first make camp comes before the hammer, wood, stone and campaign right are
            // handed over, so it is refused with the build right hint. The second comes after all
            // of them and must start with no missing material.
            string text = Host.Run("give Hammer 1\ngive Wood 130\ngive Stone 5\n" + Host.Open, Host.Say("make camp"),
                Host.Say("take my hammer"), Host.Say("take all my wood"), Host.Say("take my stone"), Host.Say("allow campaigns"),
                Host.Say("make camp"), "key Escape\nframes 9500\nlook\nkey E\nframes 2\n", Host.Say("camp status"), Host.Say("pack up camp"));
            Assert.Contains("Let me build (the \"Build\" right", text);
            Assert.Contains("Making camp at (0, 3): workbench, roof, fire pit, chest, bed. Materials: 5 Stone, 132 Wood.", text);
            Assert.Contains("m away: workbench, roof, fire pit, chest, bed.", text);
            Assert.DoesNotContain("Missing", text);
            Assert.Contains("The camp at (0, 3) is packed up: workbench, roof, fire pit, chest, bed stay standing", text);
        }

        [Fact]
        public void Eat()
        {
            // Raspberries are taken first, so the eat order has food of the companion's own to
            // use.
            string text = Host.Run(Host.Open, Host.Say("take my raspberries"), Host.Say("eat"));
            Assert.Contains("One unit of my own food was actually eaten.", text);
        }

        [Fact]
        public void EquipAndUpgradeRight()
        {
            string text = Host.Run("give SwordBronze 1\n" + Host.Open, Host.Say("take my bronze sword"), Host.Say("equip available gear"),
                Host.Say("what are you holding"), Host.Say("you may upgrade your sword"), Host.Say("take my raspberries"));
            Assert.Contains("I have in hands: Bronze sword", text);
            Assert.Contains("Upgrades allowed for: «Bronze sword»", text);
            Assert.Contains("Taken: Raspberries ×5.", text);
        }

        [Fact]
        public void GearUp()
        {
            // With both an axe and a club in the pack, gear up must put the club in hand.
            string text = Host.Run("give Club 1\n" + Host.Open, Host.Say("take my axe"), Host.Say("take my club"), Host.Say("gear up"));
            Assert.Contains("I chose my gear: in hands: Club", text);
        }
    }
}
