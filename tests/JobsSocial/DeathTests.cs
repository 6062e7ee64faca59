/*
 * Kills the companion and checks its respawn, the recovery of its tombstone items and the death
 * facts it reports. Run writes the config (a 10 s respawn delay plus the test's own keys), opens
 * the window, types the Dies script, appends the test's lines and fails on any exception in the
 * output. Substring checks cut the output at the "> command" echoes so that each reply is read at
 * the right point.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsSocial
{
    // Death, the new body and the things left in the tombstone, through the host's lines.
    public class DeathTests
    {
        // The companion carries the player's wood and dies; the player steps aside (so E finds the new
        // body, not the tombstone) and the new body comes after the 10 s set.
        const string Dies = "take my wood\nkey Return\nframes 10\nkey Escape\nhit Companion 10000\ntp 8 0\nframes 800\n";
        /// <summary>
        /// Reopens the window by looking at the companion and pressing E.
        /// </summary>
        const string Back = "look\nkey E\nframes 2\n";

        /// <summary>
        /// Config is written before Run so that the delay and extra keys apply. The "type " prefix
        /// makes only the first line of Dies typed text; the rest are host commands.
        /// </summary>
        static string Run(string cfg, params string[] lines)
        {
            Host.Config("[Death]\nRespawnDelaySeconds = 10\n" + cfg);
            string text = Host.Run(Host.Open + "type " + Dies + string.Join("", lines));
            Assert.DoesNotContain("Exception", text);
            return text;
        }

        [Fact]
        public void Respawn()
        {
            // Status is asked after the body has already come back, so no respawn is waiting any
            // more.
            string text = Run("", "lc_respawn status\n");
            Assert.Contains("The companion will be back in 10 s", text);
            Assert.Contains("Companion came back to life next to you.", text);
            Assert.Contains("There is no respawn waiting.", text);
        }

        [Fact]
        public void AutoRecovery()
        {
            // The extra 2000 frames leave time for automatic recovery. After that, looking for the
            // tombstone finds nothing and the respawn status reports it emptied.
            string text = Run("", "frames 2000\nlc_sit status\nlook Player_tombstone\nlc_respawn status\n");
            Assert.Contains("In the grave: Wood ×10.", text);
            Assert.Contains("My things are back with me: 10/10 units.", text);
            // Only the output after the last "lc_sit status" echo is searched, so the mode is the
            // one after recovery.
            Assert.Contains("mode Follow)", text.Substring(text.LastIndexOf("> lc_sit status")));
            Assert.Contains("Nobody to look at.", text.Substring(text.LastIndexOf("> look Player_tombstone")));
            Assert.Contains("10 units in 1 stacks, state Emptied.", text);
        }

        [Fact]
        public void RecoverOnOrder()
        {
            string text = Run("AutoRecovery = false\n", "frames 2000\n", Back, Host.Say("go back for your things"),
                Host.Say("confirm recovery"), "key Escape\nframes 1500\n");
            // Only the text before the recovery order is checked, which shows that with
            // AutoRecovery off nothing was fetched on its own.
            Assert.DoesNotContain("My things are back", text.Substring(0, text.IndexOf("> type go back")));
            Assert.Contains("Going for my things at 0/3.", text);
            Assert.Contains("Recovery finished: picked up 10/10 units", text);
        }

        [Fact]
        public void DeathFacts()
        {
            string text = Run("", Back, Host.Say("where did you die"), Host.Say("what happened"), Host.Say("why did you die"));
            string last = text.Substring(text.LastIndexOf("> type why did you die"));
            // Four pieces after the split mean the sentence occurs exactly three times after the
            // last question's echo.
            Assert.Equal(4, last.Split("I died at 0/3, biome Meadows.").Length);
        }

        [Fact]
        public void SpawnAfterDeath()
        {
            // Respawn is off, so the killed companion stays dead and the second lc_spawn must make
            // a new one.
            string text = Host.Run("lc_spawn\nlc_respawn off\nhit Companion 10000\nframes 60\nlc_spawn");
            // Three pieces mean two occurrences, one for each lc_spawn, and no "already has"
            // refusal.
            Assert.Equal(3, text.Split("The companion appeared with an empty inventory.").Length);
            Assert.DoesNotContain("already has a companion", text);
        }
    }
}
