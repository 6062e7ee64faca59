/*
 * Drives whole play sessions for the companion's body jobs. Each test passes script steps to
 * Host.Run, gets back one text, and checks that text for replies, status lines and the pack count.
 * The shared constants build common runs of steps: Away is a lone Escape key press, Why adds a
 * 120-frame wait and an lc_why query, and Back waits a given number of frames before reopening the
 * conversation and taking a screen. Steps run in the order given, so each check depends on the
 * steps before it.
 */
using System.Text.RegularExpressions;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsBodies
{
    // Jobs that rest on the companion's body: walking, striking trees and rocks, picking, sleeping, dying.
    public class BodiesJobsTests
    {
        const string Away = "key Escape\n", Why = "key Escape\nframes 120\nlc_why\n";
        /// <summary>
        /// Back(1500), for example, yields "key Escape\nframes 1500\nlook\nkey E\nframes
        /// 2\nscreen\n", so the screen at its end is taken after that wait.
        /// </summary>
        static string Back(int frames) => "key Escape\nframes " + frames + "\nlook\nkey E\nframes 2\nscreen\n";

        [Fact]
        public void FollowAndComeBack()
        {
            // The companion is told to halt and queried with lc_why first, so the text holds the
            // waiting state. Only then is follow ordered and the player teleported away, before
            // the second lc_why and lc_sit status.
            string text = Host.Run(Host.Open, Host.Say("halt"), Why, "look\nkey E\nframes 2\n", Host.Say("follow me"), Away, "tp 20 0\nframes 600\nlc_why\nlc_sit status");
            Assert.Contains("Waiting here", text);
            Assert.Contains("State: Following you", text);
            // The regex takes the distance from the lc_sit status line. For "Companion (4 m, mode
            // Follow)" it captures 4, which passes the under-6 check. The whole text is the
            // failure message, so a miss shows the session.
            var near = Regex.Match(text, @"Companion \((\d+) m, mode Follow\)");
            Assert.True(near.Success && int.Parse(near.Groups[1].Value) < 6, text);
        }

        [Fact]
        public void GoHome()
        {
            // Home is saved before the player moves off, so the later go home order has a point to
            // walk to. The arrival reply is only looked for after the 900-frame wait.
            string text = Host.Run(Host.Open, Host.Say("set home here"), Away, "tp 20 0\nframes 300\nlook\nkey E\nframes 2\n", Host.Say("go home"), "key Escape\nframes 900\nlc_why");
            Assert.Contains("Walking to the saved home point", text);
            Assert.Contains("I am home", text);
        }

        [Fact]
        public void ChopWood()
        {
            // The tree is spawned and the axe handed over before the chop order, and the player is
            // away at (-10, 0) during Back(1500). The checks need the saved task, a full 10/10
            // pickup and no exception anywhere.
            string text = Host.Run(Host.Open, "spawn Beech1", Host.Say("take my axe"), Host.Say("chop 10 wood"), Away, "tp -10 0", Back(1500));
            Assert.Contains("Task saved: chop trees", text);
            Assert.Contains("actually picked up 10/10", text);
            Assert.Contains("Pack · 22/", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void MineCopper()
        {
            // The session starts with a teleport to z -30 before the copper rock is spawned and
            // the pickaxe given. The pattern accepts 1 to 5 of the 5 asked for, so a partial haul
            // still passes.
            string text = Host.Run("tp 0 -30", Host.Open, "spawn rock4_copper\ngive PickaxeAntler 1", Host.Say("take my pickaxe"), Host.Say("mine 5 copper"), Away, "tp 10 -30", Back(1500));
            Assert.Contains("Task saved: mine copper", text);
            Assert.Matches(@"picked up [1-5]/5", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void Forage()
        {
            string text = Host.Run(Host.Open, "spawn RaspberryBush 3", Host.Say("forage"), Back(1500));
            Assert.Contains("A new gathering", text);
            // The pack pattern needs a count whose first digit is 1 to 9. "Pack · 0/" fails, while
            // "Pack · 7/" or "Pack · 12/" passes.
            Assert.Matches(@"Pack · [1-9]\d*/", text);
        }

        [Fact]
        public void CollectNamedItem()
        {
            string text = Host.Run(Host.Open, "spawn RaspberryBush 3", Host.Say("collect 10 raspberries"), Back(1500));
            Assert.Contains("Gathering only Raspberries", text);
            Assert.Matches(@"Pack · [1-9]\d*/", text);
        }

        [Fact]
        public void PickUpItemsNearby()
        {
            string text = Host.Run(Host.Open, "spawn Wood 5", Host.Say("pick up items nearby"), Back(900));
            Assert.Contains("Pack · 10/", text);
        }

        [Fact]
        public void SleepInABed()
        {
            // lc_bed is called bare and then with a bogus argument, so both its report and its
            // usage line land in the text. After the sleep order and a long wait, lc_bed status
            // must show phase=Asleep, and the final lc_bed release must report the bed free.
            string text = Host.Run("tp 13 3", "lc_spawn\nframes 60\nlc_bed\nlc_bed bogus\nlook\nkey E\nframes 2\n", Host.Say("go to sleep"), "key Escape\nframes 1500\nlc_bed status\nlook\nkey E\nframes 2\n", Host.Say("wake up"), "key Escape\nlc_bed release");
            Assert.Contains("animator=True", text);
            Assert.Contains("Usage: lc_bed", text);
            Assert.Contains("phase=Asleep", text);
            Assert.Contains("Getting up", text);
            Assert.Contains("free to claim now", text);
        }

        [Fact]
        public void SpawnAfterDeath()
        {
            // Auto respawn is switched off before the lethal hit, so the second lc_spawn has to
            // make a new companion. The text needs exactly two appearance lines and no refusal of
            // a second copy.
            string text = Host.Run("lc_spawn\nframes 60\nlc_respawn off\nhit Companion 10000\nframes 60\nlc_spawn");
            Assert.Contains("The companion died", text);
            Assert.Equal(2, Regex.Matches(text, "The companion appeared").Count);
            Assert.DoesNotContain("A second copy was not created", text);
        }
    }
}
