/*
 * Gives campaign and crafting orders as spoken lines and checks the replies. Materials places the
 * player by the workbench and hands over the stone; the companion then takes the player's wood and
 * stone before any craft order. The "Planning" collection makes xUnit run these tests one after
 * another with any other class in that collection, never in parallel with them.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsSocial
{
    // Campaigns and the crafting chain, through the host's lines.
    [Collection("Planning")]
    public class CampaignCraftTests
    {
        // By the base's workbench, with the wood and stone a stone axe takes in the companion's pack.
        const string Materials = "tp 13 1\n" + Host.Open + "give Stone 4\n";

        [Fact]
        public void CampaignCancel()
        {
            // The first cancel happens before any campaign exists. After campaigns are allowed and
            // the boss order is confirmed with "yes", the second cancel reports stage 0 of 1.
            string text = Host.Run(Host.Open, Host.Say("cancel the campaign"), Host.Say("allow campaigns"),
                Host.Say("kill the next boss"), Host.Say("yes"), Host.Say("cancel the campaign"));
            Assert.Contains("There is no open campaign.", text);
            Assert.Contains("cancelled at stage 0 of", text);
            Assert.Contains("Cancelling the boss chain: 0 of 1 done.", text);
        }

        [Fact]
        public void WoodQuotaRu()
        {
            // The order is given in Russian, and the reply must name the game item "Resin".
            string text = Host.Run(Host.Open, Host.Say("allow campaigns"), Host.Say("добудь 10 смолы"));
            Assert.Contains("Task accepted: \"Resin\"", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void CraftResume()
        {
            // "halt" counts as another command and interrupts the confirmed craft chain. After 60
            // frames, status gives the pause reason, and "resume crafting" restarts the same
            // chain.
            string text = Host.Run(Materials, Host.Say("take my wood"), Host.Say("take my stone"), Host.Say("craft axestone"),
                Host.Say("confirm crafting"), Host.Say("halt"), "frames 60", Host.Say("status"), Host.Say("resume crafting"));
            Assert.Contains("paused. The chain was interrupted: another command was given.", text);
            Assert.Contains("Resuming. Chain \"craft 1× Stone axe\": in progress.", text);
        }

        // The crafting right for the item is given in Rules; without it the order only gets a plan.
        [Fact]
        public void CraftRu()
        {
            // The first Russian order only yields the goal, and the click script then grants the
            // Stone axe right under the Hammer section. After the second order, the player leaves
            // for 150 frames, reopens the companion's window and prints its inventory.
            string text = Host.Run(Materials, Host.Say("take my wood"), Host.Say("take my stone"), Host.Say("создай каменный топор"),
                "click Rules\nframes 2\nclick Chest access and crafting ▾\nframes 2\nclick Hammer ▾\nframes 2\nclick Stone axe\nframes 2\nclick Allow item\nframes 5\nclick Talk\nframes 2",
                Host.Say("создай каменный топор"), "key Escape\nframes 150\nlook\nkey E\nframes 2\nclick Inventory\nframes 2\nscreen");
            Assert.Contains("Goal: craft 1× Stone axe.", text);
            Assert.Contains("The crafting task is accepted.", text);
            // The axe must appear on the same line between "Companion inventory" and "Your pack",
            // so it has to be in the companion's own listing.
            Assert.Matches(@"Companion inventory[^\n]*\[Stone axe\][^\n]*Your pack", text);
        }
    }
}
