/*
 * Runs sessions for the map's dangers and finds, island scouting, walking to a map ping, the
 * player's target and fights. E reopens the conversation after a run of console steps. The fight
 * tests use a hit of 0 damage as a probe: its reply either gives the target's health or says
 * nobody by that name is here, so the text shows whether the enemy is still there.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScout
{
    // The map's dangers and finds, the island scout, the walk to a map ping, the player's target and a fight.
    public class ScoutJobsTests
    {
        const string E = "look\nkey E\nframes 2";

        [Fact]
        public void Dangers()
        {
            // The greydwarf takes a 1000-damage hit before the question, so exactly one danger
            // must be listed.
            string text = Host.Run("lc_spawn", "spawn Greydwarf", "frames 300", "hit Greydwarf 1000", E, Host.Say("show dangerous places"));
            Assert.Contains("Dangers noticed: 1.  • Danger (greydwarf)", text);
        }

        [Fact]
        public void Resources()
        {
            // The bushes are spawned and 900 frames pass before the question, so the found places
            // must include the raspberry bush.
            string text = Host.Run("spawn RaspberryBush 3", Host.Open, "key Escape\nframes 900", E, Host.Say("show the resources you found"));
            Assert.Contains("Places found: ", text);
            Assert.Contains("• Berry bush (raspberry): ", text);
        }

        [Fact]
        public void ScoutTheIsland()
        {
            string text = Host.Run(Host.Open, Host.Say("take my raspberries"), Host.Say("allow autonomous trips"), Host.Say("scout the island"),
                "key Escape\nframes 3000\nlc_why");
            Assert.Contains("Going to scout the island", text);
            Assert.Contains("State: Scouting: walking to cell", text);
            Assert.DoesNotContain("too many objects", text);
        }

        [Fact]
        public void NoRouteWhileTheIslandIsScouted()
        {
            // A second scouting request, worded in Russian, comes while the island scout is
            // running and must not start a new route.
            string text = Host.Run(Host.Open, Host.Say("take my raspberries"), Host.Say("allow autonomous trips"), Host.Say("scout the island"),
                Host.Say("сходи на разведку"));
            Assert.Contains("Going to scout the island", text);
            Assert.DoesNotContain("A dry route in the nearest area with a return is accepted", text);
        }

        [Fact]
        public void PingWalk()
        {
            // The ping walk rule is ticked on the rules page before the ping at (0, 30).
            string text = Host.Run(Host.Open, "click Rules\nframes 2\nclick Walk to my map ping\nframes 5\nkey Escape\nping 0 30\nframes 10");
            Assert.Contains("Heading to your ping.", text);
        }

        [Fact]
        public void TargetFocus()
        {
            // key H is pressed after the greydwarf spawns, before the order to attack the target.
            string text = Host.Run("lc_spawn\nframes 60\nspawn Greydwarf\nkey H\nframes 2", E, Host.Say("attack my target"));
            Assert.Contains("Taking your target: Greydwarf", text);
        }

        [Fact]
        public void Fight()
        {
            // After 1500 frames the probe hit must find no greydwarf left, and no exception may
            // appear in the session.
            string text = Host.Run(Host.Open, "give SwordBronze 1", Host.Say("take my bronze sword"), Host.Say("equip available gear"),
                "key Escape\nspawn Greydwarf\nframes 1500\nhit Greydwarf 0");
            Assert.Contains("Nobody named Greydwarf is here.", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void RangedFight()
        {
            // A greydwarf 22 m off, facing the companion; one arrow (the bow's 22 and the arrow's 22) kills it from its full 40 (the sword leaves 5, fists 30).
            string text = Host.Run(Host.Open, "give SwordBronze 1", Host.Say("take my bronze sword"), Host.Say("equip available gear"), "give Bow 1",
                Host.Say("take my bow"), "give ArrowWood 20", Host.Say("take my arrows"), Host.Say("use your bow"), "key Escape\ntp 0 20\nspawn Greydwarf\ntp 0 0",
                string.Concat(System.Linq.Enumerable.Repeat("frames 20\nhit Greydwarf 0\n", 60)));
            // The expected text fixes the order: one probe at full health 40, and then the very
            // next probe 20 frames later finds nothing. No damage may land in between, and the 60
            // repeats allow up to 1200 frames in all.
            Assert.Contains("Greydwarf takes 0 damage (health 40).\n> frames 20\n> hit Greydwarf 0\nNobody named Greydwarf is here.", text);
        }
    }
}
