/*
 * Drives the companion window's tabs by clicking labels and checks the printed screen text. Clicks
 * builds one script: Host.Open, then a click and a 10-frame wait for each label, then "screen".
 * Every assertion therefore sees all replies from the whole sequence. Labels must match the
 * on-screen text exactly, including a section's "▾" and a rights row's "·" state suffix.
 */
using System.Linq;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScreens
{
    // The window's Tasks, Map, Rules, Rights and Notes tabs: their buttons and switches.
    public class TabTests
    {
        // Opens the window, clicks each label (10 frames after each) and prints the screen; the
        // Talk tab shows the answers.
        static string Clicks(params string[] labels) =>
            Host.Run(Host.Open + string.Concat(labels.Select(l => "click " + l + "\nframes 10\n")) + "screen");

        /// <summary>
        /// Expects the switch to start unchecked in a fresh run, so that one click shows it as
        /// "[x]".
        /// </summary>
        [Fact]
        public void TripsSwitch() => Assert.Contains("[x] Independent trips", Clicks("Tasks", "Independent trips"));

        [Fact]
        public void QuickCommands()
        {
            // The asserts only check that each reply is present, so the order of the four buttons
            // does not matter; "Talk" must still come last so that the screen holds the replies.
            string text = Clicks("Tasks", "What do you hold", "Chop trees", "Smelting status", "Where are you", "Talk");
            Assert.Contains("I have in hands:", text);
            Assert.Contains("Task saved: chop trees", text);
            Assert.Contains("No smelting job.", text);
            Assert.Contains("I am right beside you", text);
        }

        /// <summary>
        /// The button sits inside a collapsible section, so the section label is clicked first to
        /// open it.
        /// </summary>
        [Fact]
        public void PlatformButton() =>
            Assert.Contains("Wooden platform 2×2", Clicks("Tasks", "Platform, fence and scouting ▾", "Plan a 2×2 platform"));

        [Fact]
        public void MapTab()
        {
            // A fresh world has no recorded dangerous or resource places, so both "not recorded
            // yet" answers are expected.
            string text = Clicks("Map", "Show your travels", "Share your map with me", "Exchange maps", "Show dangerous places", "Show resource sites", "Talk");
            Assert.Contains("Personally explored:", text);
            Assert.Contains("The NPC received", text);
            Assert.Contains("No new discoveries", text);
            Assert.Contains("No dangerous places are recorded yet", text);
            Assert.Contains("No resource places are recorded yet", text);
        }

        [Fact]
        public void RulesToggles()
        {
            // Each click flips a rule from its allowed form, and its label then reads in the
            // bracketed "Do not" form. "Ranged" instead changes the combat stance and is answered
            // with a message.
            string text = Clicks("Rules", "You may attack first nearby", "Allow chasing a visible target", "Eat autonomously, keeping one in reserve", "Ranged");
            Assert.Contains("[Do not attack first]", text);
            Assert.Contains("[Do not chase far]", text);
            Assert.Contains("[Do not eat autonomously]", text);
            Assert.Contains("My combat stance now: ranged", text);
        }

        [Fact]
        public void RulesHome()
        {
            // "Return home" is clicked twice. Before a home exists it gets the "no home" reply,
            // and after the current place is made home it starts the walk, so both replies must
            // appear.
            string text = Clicks("Rules", "Return home", "Make your current place home", "Return home", "Talk");
            Assert.Contains("There is no home yet", text);
            Assert.Contains("Walking to the saved home point", text);
        }

        [Fact]
        public void RulesEconomy()
        {
            string text = Clicks("Rules", "Chest access and crafting ▾", "Enable supply work within granted rights", "Allow item", "Talk");
            Assert.Contains("Autonomous supply rule saved.", text);
            Assert.Contains("Craft permission saved", text);
        }

        [Fact]
        public void RightsRows()
        {
            string text = Clicks("Rights", "Eat on its own when hungry · not allowed", "Carry the haul to a chest · not allowed",
                "Go far on its own for a task · not allowed", "Campaigns: pursue a goal on my own · not allowed", "Report on its own · I report");
            Assert.Contains("[x] Eat on its own when hungry · allowed", text);
            Assert.Contains("[x] Carry the haul to a chest · allowed", text);
            Assert.Contains("[x] Go far on its own for a task · allowed", text);
            Assert.Contains("[x] Campaigns: pursue a goal on my own · allowed", text);
            Assert.Contains("[ ] Report on its own · I stay silent", text);
        }

        /// <summary>
        /// The click has to hit the full label text, including the row's default wording after "·".
        /// </summary>
        [Fact]
        public void RepairRow() =>
            Assert.Contains("[x] Repair its own gear", Clicks("Rights", "Repair its own gear · default: only on order and for the current harvest"));

        [Fact]
        public void WhyCard()
        {
            // Clicks appends "\nframes 10\n" after every label, so the embedded newline adds a
            // 1700-frame wait after returning to Notes, before the card is checked.
            string text = Clicks("Notes", "Rights", "Eat on its own when hungry · not allowed", "Notes\nframes 1700");
            Assert.Contains("Fixed recently", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
