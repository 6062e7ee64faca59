/*
 * Drives the conversation window through clicks, keys and typing, then checks the screen text it
 * prints or the state file it writes. "[Say →]" appears only while the window is open, so tests
 * split the transcript at "> screen" or "> look" markers and check each part on its own. The
 * window scale is saved to a state file in the config folder, and Host.Keep between two runs lets
 * the second one start from what the first one saved.
 */
using System.IO;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsWindow
{
    // The conversation window: opening and closing it, its header, tabs, rows and buttons.
    public class WindowTests
    {
        /// <summary>
        /// The file starts with "lcui1|-|-|" followed by the scale, as the assertions below read
        /// it.
        /// </summary>
        static string StateFile => Path.Combine(Host.ConfigFolder, "altarex.valheim.livingcompanion.window.txt");

        [Fact]
        public void OpensOnlyNearby()
        {
            // E is pressed once before "look" and once after it; only the second press must open
            // the window.
            string text = Host.Run("lc_spawn", "frames 2", "key E", "frames 2", "screen", "look", "key E", "frames 2", "screen");
            // Everything before this marker covers the press made without looking.
            int near = text.IndexOf("> look");
            Assert.DoesNotContain("[Say →]", text.Substring(0, near));
            Assert.Contains("[Say →]", text.Substring(near));
        }

        [Fact]
        public void EscapeClosesAndClearsTyping()
        {
            string text = Host.Run(Host.Open, "key Escape", "frames 2", "screen", "look", "key E", "frames 2", "type hello", "frames 2", "screen", "key Escape", "frames 2", "screen");
            // Part 0 is the text before the first screen, so parts 1, 2 and 3 follow the first,
            // second and third screen commands.
            string[] screens = text.Split("> screen");
            Assert.DoesNotContain("[Say →]", screens[1]);
            Assert.Contains("[hello_]", screens[2]);
            Assert.DoesNotContain("[Say →]", screens[3]);
        }

        [Fact]
        public void HeaderCloseButton()
        {
            string text = Host.Run(Host.Open, "click ×", "frames 2", "screen");
            string after = text.Substring(text.LastIndexOf("> screen"));
            Assert.DoesNotContain("[Say →]", after);
            // Once closed, the text "Companion · F7" still appears on the screen.
            Assert.Contains("Companion · F7", after);
        }

        [Fact]
        public void HeaderScale()
        {
            // Starting at 1.0 with steps of 0.1: 1.0 + 0.1 + 0.1 − 0.1 = 1.1.
            Host.Run(Host.Open, "click A+", "frames 2", "click A+", "frames 2", "click A−", "frames 5");
            Assert.StartsWith("lcui1|-|-|1.1|", File.ReadAllText(StateFile));
        }

        [Fact]
        public void WindowStateIsKeptAcrossRuns()
        {
            Host.Run(Host.Open, "click A+", "frames 5");
            Host.Keep();
            Host.Run(Host.Open, "click A+", "frames 5");
            // Each run clicks A+ once; 1.2 is reached only if the first run's 1.1 carried over
            // through Host.Keep.
            Assert.StartsWith("lcui1|-|-|1.2|", File.ReadAllText(StateFile));
        }

        [Fact]
        public void RoleRow()
        {
            // lc_sit status prints the current mode after each click; Work shows the gathering
            // button instead.
            string text = Host.Run(Host.Open, "click Stay", "frames 2", "lc_sit status", "click Guard", "frames 2", "lc_sit status", "click Follow", "frames 2", "lc_sit status", "click Work", "frames 2", "screen");
            Assert.Contains("mode Stay)", text);
            Assert.Contains("mode Guard)", text);
            Assert.Contains("mode Follow)", text);
            Assert.Contains("[Start gathering]", text);
        }

        [Fact]
        public void TalkTabQuickPhrases()
        {
            // A quick phrase fills the box and Return sends it; "Say →" opens the phrase chips,
            // where "Wait here" switches the mode to Stay.
            string text = Host.Run(Host.Open, "click How are you?", "frames 2", "key Return", "frames 10", "screen", "click Say →", "frames 2", "click Wait here", "frames 10", "lc_sit status");
            Assert.Contains("Right now:", text);
            Assert.Contains("mode Stay)", text);
        }

        [Fact]
        public void TasksChips()
        {
            string text = Host.Run(Host.Open, "click Tasks", "frames 2", "click Get…", "frames 2", "screen", "click Make…", "frames 2", "screen", "click Build…", "frames 2", "screen");
            Assert.Contains("[go get _]", text);
            Assert.Contains("[make _]", text);
            Assert.Contains("[build _]", text);
        }

        [Fact]
        public void TasksCard()
        {
            // Closes the window, waits 300 frames, reopens it and shows the Inventory tab before
            // going back to Tasks, so each use prints one inventory screen.
            const string Pack = "key Escape\nframes 300\nlook\nkey E\nframes 2\nclick Inventory\nframes 2\nscreen\nclick Tasks\nframes 2";
            string text = Host.Run(Host.Open, "spawn Raspberry 3\nclick Tasks\nframes 2", "click Pick up nearby\nframes 2\nclick Cancel the current task\nframes 2", Pack,
                "click Pick up nearby\nframes 2\nclick Wait here\nframes 2\nclick Resume the interrupted task\nframes 2", Pack, "click Guard this place\nframes 2\nlc_sit status");
            // Cancelled before it picks anything up; stopped by "Wait here", then resumed, it picks up all three.
            var packs = System.Text.RegularExpressions.Regex.Matches(text, "Companion inventory.*Your pack");
            // Without RegexOptions.Singleline the dot stops at newlines, so each match is one line
            // from "Companion inventory" to "Your pack"; packs[0] comes from the first Pack and
            // packs[1] from the second.
            Assert.DoesNotContain("Raspberries", packs[0].Value);
            Assert.Contains("3  [Raspberries]", packs[1].Value);
            Assert.Contains("mode Guard)", text);
        }

        [Fact]
        public void ConfigFileWritten()
        {
            // No command is needed: two frames are enough to find the config file on disk.
            Host.Run("frames 2");
            string cfg = File.ReadAllText(Path.Combine(Host.ConfigFolder, "altarex.valheim.livingcompanion.cfg"));
            // Multiline lets ^ match at every line start, so each section header counts; at least
            // 40 sections are required.
            Assert.True(System.Text.RegularExpressions.Regex.Matches(cfg, @"^\[\w+\]", System.Text.RegularExpressions.RegexOptions.Multiline).Count >= 40);
            // [^\[]* stops the match at the next header, so the Hotkey line must sit inside the
            // PointCommand section.
            Assert.Matches(@"\[PointCommand\][^\[]*Hotkey = Y", cfg);
        }
    }
}
