/*
 * Questions the game knowledge base through the conversation and checks the answers, along with
 * crafting, the boss and hunt campaigns and typing suggestions. Ask joins the opening step with
 * one spoken line per phrase, runs them as one session, fails at once if any exception shows in
 * the output, and returns the text. The class belongs to the xUnit collection Planning, so its
 * tests do not run in parallel with other tests of that collection.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsKnowledge
{
    // The embedded knowledge base of the example's world answers through the conversation window.
    [Collection("Planning")]
    public class KnowledgeJobsTests
    {
        static string Ask(params string[] phrases)
        {
            string lines = Host.Open;
            foreach (string phrase in phrases) lines += Host.Say(phrase);
            string text = Host.Run(lines);
            Assert.DoesNotContain("Exception", text);
            return text;
        }

        [Fact]
        public void KnowledgeBaseLoadedAtStart()
        {
            // A bare two-frame run is enough to see the load line printed at start, with the game
            // version and the WeakMatch fingerprint.
            string text = Host.Run("frames 2");
            Assert.Contains("knowledge base loaded: game 1.0.20, ", text);
            Assert.Contains("fingerprint WeakMatch", text);
            Assert.DoesNotContain("knowledge disabled", text);
        }

        [Fact]
        public void KnowledgeStatus()
        {
            string text = Ask("knowledge status");
            Assert.Contains("Game knowledge base: loaded, game version 1.0.20", text);
            Assert.Contains("5 of 5 agree", text);
        }

        [Fact]
        public void HowToGet()
        {
            // Two questions share one session: wood must be answered from the base with its source
            // and tool, while iron must come back as not found.
            string text = Ask("how do i get wood", "how do i get iron");
            Assert.Contains("How to get \"Wood\" (from the game knowledge base)", text);
            Assert.Contains("harvest from \"Beech1\" with the tool Stone axe", text);
            Assert.Contains("I found no \"iron\"", text);
        }

        [Fact]
        public void WhereCrafted()
        {
            Assert.Contains("\"Stone axe\" is made at \"Workbench\" level 1", Ask("where do i craft stone axe"));
        }

        [Fact]
        public void HowDangerous()
        {
            Assert.Contains("\"Greydwarf\": danger is low (health 40, strongest attack 12)", Ask("how dangerous is the greydwarf"));
        }

        [Fact]
        public void CraftableNearTheWorkbench()
        {
            // The same question is asked before and after the companion takes 10 wood. With
            // nothing it finds no recipe, afterwards it lists wood arrow and club, and the torch
            // still lacks materials.
            string text = Host.Run("tp 16.5 0", Host.Open + Host.Say("what can i craft") + "give Wood 10\n" + Host.Say("take my wood") + Host.Say("what can i craft") + Host.Say("what do i need to craft torch"));
            Assert.Contains("No recipes are available right now.", text);
            Assert.Contains("Now: Wood arrow, Club.", text);
            Assert.Contains("Status: missing materials; Workbench 1", text);
        }

        [Fact]
        public void UnknownName()
        {
            Assert.Contains("I found no \"blorptium\" among the items, creatures or places", Ask("how do i get blorptium"));
        }

        [Fact]
        public void NextBoss()
        {
            // The campaign needs the sword equipped and campaigns allowed before the boss order,
            // which is confirmed with yes. After 900 frames the status must show preparation for
            // Eikthyr.
            string text = Host.Run(Host.Open + "give SwordBronze 1\n" + Host.Say("take my bronze sword") + Host.Say("equip available gear") + Host.Say("allow campaigns")
                + Host.Say("kill the next boss") + Host.Say("yes") + "key Escape\nframes 900\nlook\nkey E\nframes 2\n" + Host.Say("campaign status"));
            Assert.Contains("Going down the boss chain up to \"Eikthyr\"", text);
            Assert.Contains("Preparing for \"Eikthyr\": still needed", text);
            Assert.DoesNotContain("has not closed yet", text);
        }

        [Fact]
        public void CampaignStatus() => Assert.Contains("There is no campaign", Ask("campaign status"));

        [Fact]
        public void CampaignPlan() => Assert.Contains("There is no campaign", Ask("what is your plan"));

        /// <summary>
        /// hunt 3 deer is said twice, so the second must be turned away as a task already running.
        /// After 3000 frames a zero hit on Deer must find none left, and the pack must hold three
        /// hides.
        /// </summary>
        [Fact]
        public void Hunt()
        {
            // Three deer 25 m off; the companion shoots them with its bow and skins them.
            string text = Host.Run("spawn Deer 3\ntp 0 -21\n" + Host.Open + "give Bow 1\n" + Host.Say("take my bow") + "give ArrowWood 40\n"
                + Host.Say("take my arrows") + Host.Say("allow campaigns") + Host.Say("hunt 3 deer") + Host.Say("hunt 3 deer")
                + "key Escape\nframes 3000\nhit Deer 0\nlook\nkey E\nframes 2\n" + Host.Say("what is in your pack"));
            Assert.Contains("Task accepted: \"Deer ×3\"", text);
            Assert.Contains("I am already on the task \"Deer ×3\"", text);
            Assert.Contains("Nobody named Deer is here.", text);
            Assert.Contains("Deer hide ×3", text);
        }

        [Fact]
        public void Suggestions()
        {
            // The word is typed and the screen taken, then Tab is pressed and the screen taken
            // again. The checks need one full suggestion and one with a blank slot.
            string text = Host.Run(Host.Open + "type wood\nframes 2\nscreen\nkey Tab\nframes 2\nscreen");
            Assert.Contains("[Wood arrow]", text);
            Assert.Contains("[Wood _]", text);
        }

        [Fact]
        public void CraftPlan()
        {
            // The raw item name axestone is enough to build the plan for one Stone axe.
            Assert.Contains("Goal: craft 1× Stone axe.", Ask("craft axestone"));
        }

        [Fact]
        public void Craft()
        {
            // Stone is given and taken along with wood before the order, which is then confirmed
            // and left 900 frames to finish.
            string text = Host.Run("tp 16.5 0", Host.Open + "give Stone 4\n" + Host.Say("take my wood") + Host.Say("take my stone") + Host.Say("craft axestone")
                + Host.Say("confirm crafting") + "key Escape\nframes 900\nlook\nkey E\nframes 2\n" + Host.Say("status"));
            Assert.Contains("Station: Workbench lvl 1 — found.", text);
            Assert.Contains("Done: my inventory holds 1× AxeStone", text);
        }

        [Fact]
        public void CraftCancel()
        {
            // Cancelling right after confirming must end the chain and report it.
            Assert.Contains("The crafting chain is cancelled.", Ask("craft axestone", "confirm crafting", "cancel crafting"));
        }
    }
}
