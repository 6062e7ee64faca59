/*
 * Each fact builds scripts of host lines from Base, Wait and Host.Say and hands them to Host.Run,
 * which starts a fresh host process and returns everything it printed; the fact then searches that
 * text for the companion's replies. A fact that calls Run twice gets two separate sessions,
 * because Run deletes the previous session's folder unless Config was called.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsEnums
{
    // Jobs an enum member decided, run through the host's lines.
    public class EnumJobsTests
    {
        /// <summary>
        /// Teleports the player to 11 1, then Host.Open spawns the companion, comes close and opens
        /// its window.
        /// </summary>
        const string Base = "tp 11 1\n" + Host.Open;
        /// <summary>
        /// Escape closes the window and 1500 frames let the order play out; then look and E reopen
        /// the window, and the screen is printed with the outcome.
        /// </summary>
        const string Wait = "key Escape\nframes 1500\nlook\nkey E\nframes 2\nscreen";

        [Fact]
        public void ChestRightsLabelAndSort()
        {
            string text = Host.Run(Base, Host.Say("you may take stone from this chest"), Host.Say("this chest is for ore"));
            Assert.Contains("Taking from this chest allowed: Stone", text);
            Assert.Contains("Noted: this chest is for \"ore and metal\"", text);
            // This is a new session, so the right and label given above are gone; this session
            // spawns its own wooden chest before opening the window.
            text = Host.Run("tp 11 1\nspawn piece_chest_wood\n" + Host.Open, Host.Say("set home here"),
                Host.Say("this chest is for food"), Host.Say("sort the chests"));
            Assert.Contains("Starting on the chests: 1 moves", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void BringMeAndDeliveryGoal()
        {
            string text = Host.Run(Base, Host.Say("set home here"), Host.Say("take from this chest"),
                Host.Say("bring me 10 wood from the chest"), Wait);
            Assert.Contains("Here you go: Wood ×10", text);
            text = Host.Run("spawn Beech1 2\n" + Base, Host.Say("set home here"), Host.Say("you may put wood in this chest"),
                Host.Say("take my axe"), Host.Say("collect 20 wood and bring it to the chest"), Host.Say("goal status"), Wait,
                Host.Say("where is the wood stored"));
            Assert.Contains("Goal accepted: Wood x20", text);
            // Goal status is asked before any Wait, so nothing is delivered or carried yet and the
            // remaining amount is the full 20.
            Assert.Contains("Goal: Wood x20 (new units); delivered 0, carrying 0, remaining 20", text);
            Assert.Contains("Last observed: wood — 50 units.", text);
        }

        [Fact]
        public void StockGoalNamesStoneAndFlintInTheNominative()
        {
            string text = Host.Run(Base, Host.Say("set home here"), Host.Say("you may put stone in this chest"),
                Host.Say("накопи 20 камень в сундуке"));
            Assert.Contains("The chest already holds enough: 20 of 20", text);
            // This session grants no chest right, so the flint goal finds no permitted chest.
            text = Host.Run(Base, Host.Say("set home here"), Host.Say("накопи 20 кремень в сундуке"));
            Assert.Contains("there is no permitted chest near the work place", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void BuildingPlans()
        {
            string text = Host.Run(Host.Open, Host.Say("show the platform plan"), Host.Say("show the fence plan"));
            Assert.Contains("Wooden platform 2×2", text);
            Assert.Contains("Short fence 2×1", text);
            Assert.DoesNotContain("The prefab is missing", text);
        }

        [Fact]
        public void MoveQuietlySwitch()
        {
            string text = Host.Run(Host.Open, "click Rules\nframes 2\nclick Move quietly\nframes 2\nscreen");
            Assert.Contains("[x] Move quietly", text);
        }

        [Fact]
        public void RespawnWaits()
        {
            // A bogus argument prints the usage; the second line hits the companion for 10000
            // before status reports the respawn wait.
            string text = Host.Run("lc_respawn bogus\nlc_spawn\nframes 60\nlc_respawn off\nlc_respawn status\nlc_respawn auto",
                "hit Companion 10000\nlc_respawn status");
            Assert.Contains("lc_respawn [status|now", text);
            Assert.Contains("Commander's choice: off", text);
            Assert.Contains("Respawn for death", text);
        }
    }
}
