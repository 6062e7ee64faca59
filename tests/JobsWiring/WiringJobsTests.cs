/*
 * Checks keep-stock orders, follow-and-gather, resting, alerts, the Rights tab, the remote window,
 * portals, butchering and the opening dodge of a fight by running whole host scripts and searching
 * the transcript. Spoken orders go through the conversation window, then Escape closes it and long
 * frame counts let the world move before replies and console output are checked. Several tests
 * assert that no "Exception" text appears, so any logged exception fails them even when the
 * expected reply is present.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsWiring
{
    // Parts that were once never reached (keep-stock, follow-and-gather, the remote pumps) and five results that were once wrong.
    public class WiringJobsTests
    {
        [Fact]
        public void KeepStockOrdersListAndClear()
        {
            // Two known items and one unknown item are ordered, then the list is printed, cleared,
            // printed again and called with a bad argument.
            string text = Host.Run(Host.Open, Host.Say("keep 50 ArrowWood stocked"), Host.Say("keep 3 Torch stocked"),
                Host.Say("keep 5 Unobtainium stocked"), "key Escape", "lc_keepstock", "lc_keepstock clear", "lc_keepstock", "lc_keepstock bogus");
            // Orders are listed in the order given, numbered and tagged with how they are made.
            Assert.Contains("ArrowWood x50 (Craft); 2. Torch x3", text);
            Assert.Contains("how to make \"unobtainium\"", text);
            Assert.Contains("orders: none", text);
            Assert.Contains("Usage: lc_keepstock", text);
            // Keep-stock phrases must not be read as gather limits, whose error starts this way.
            Assert.DoesNotContain("A limit is a number", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void KeepStockAsk()
        {
            // Both questions are asked with no orders set, so both get their empty replies.
            string text = Host.Run(Host.Open, Host.Say("what do you keep in stock"), Host.Say("stop keeping arrows in stock"));
            Assert.Contains("There are no stock orders", text);
            Assert.Contains("I was not keeping arrows", text);
        }

        [Fact]
        public void FollowAndGather()
        {
            // Three bushes are spawned near the companion, and 600 frames pass after the order
            // before the screen is read.
            string text = Host.Run("lc_spawn", "frames 60", "spawn RaspberryBush 3", "look", "key E", "frames 2",
                Host.Say("follow me and gather"), "key Escape", "frames 600", "look", "key E", "frames 2", "screen");
            Assert.Contains("gathering wild resources", text);
            Assert.Contains("Gathering near you is allowed", text);
            // The order must report that gathering changed, not keep it as it was.
            Assert.DoesNotContain("gathering is unchanged", text);
        }

        [Fact]
        public void TakeARestByTheFireAndFarFromIt()
        {
            // Close to the start, 600 frames must leave the companion seated and resting.
            string near = Host.Run(Host.Open, Host.Say("take a rest"), "key Escape\nframes 600\nlc_sit status");
            Assert.Contains("Going to rest", near);
            Assert.Contains("IsSitting True; rest intent True, resting True (seated True", near);
            Assert.DoesNotContain("Nowhere to rest", near);
            // A second run teleports 150 units away and waits 1500 frames, so no burning fire is
            // in reach.
            string far = Host.Run("lc_spawn", "frames 60", "tp 150 0", "frames 1500", Host.Open.Substring(9), Host.Say("take a rest"), "frames 100");
            Assert.Contains("Nowhere to rest now: There is no burning fire", far);
        }

        [Fact]
        public void AlertLevelAndAlertSent()
        {
            // Health starts at 100/100, so a 60-point hit leaves the 40% reported in the alert
            // after "alerts all".
            string text = Host.Run(Host.Open, Host.Say("alerts off"), Host.Say("alerts"), Host.Say("alerts all"), Host.Say("alerts"),
                "key Escape", "hit Companion 60", "frames 60", "look", "key E", "frames 2", Host.Say("alerts important"));
            Assert.Contains("Now: Alerts are off", text);
            Assert.Contains("Now: Alerting on everything", text);
            Assert.Contains("I am under attack, health 40%", text);
        }

        [Fact]
        public void RightsTabTrustedListIsNotDamaged()
        {
            string text = Host.Run(Host.Open, "click Rights", "frames 2", "screen");
            // The trusted list starts with nobody but the owner, and its note names the phrase
            // that changes it.
            Assert.Contains("Trusted players · nobody but you", text);
            Assert.DoesNotContain("the list is damaged", text);
            Assert.Contains("changed only by the owner's phrase \"trust Name\"", text);
            // Setting the language to Russian before the next run renames the tab to "Права" and
            // translates the same note.
            Host.Config("[Language]\nLanguage = ru\n");
            Assert.Contains("меняется только фразой владельца «доверяю Имя»", Host.Run(Host.Open, "click Права", "frames 2", "screen"));
        }

        [Fact]
        public void RemoteWindowFarWithNoPortal()
        {
            // 100 units away with no portal, F7 must still open the remote link window.
            string text = Host.Run("lc_spawn", "frames 60", "tp 100 0", "frames 300", "key F7", "frames 5", "screen");
            Assert.Contains("COMPANION LINK", text);
            Assert.DoesNotContain("portal data came out invalid", text);
        }

        [Fact]
        public void PortalWithNoPartner()
        {
            // A wooden portal tagged "mine" has no partner: crossing is refused, but walking to it
            // still works.
            string text = Host.Run("lc_spawn", "frames 60", "spawn portal_wood mine", "look", "key E", "frames 2",
                Host.Say("go through the portal mine"), Host.Say("go to the portal mine"), "key Escape", "frames 600");
            Assert.Contains("This portal has no paired exit: I cannot cross.", text);
            Assert.Contains("Walking to the portal \"mine\"", text);
            Assert.Contains("I am at the portal \"mine\"", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void ButcherOneHen()
        {
            // Three tame hens are spawned and one knife is given; the order must stop after
            // exactly one.
            string text = Host.Run("lc_spawn", "frames 60", "spawn Hen 3 tame", "give KnifeButcher 1", "look", "key E", "frames 2",
                Host.Say("take my butcher knife"), Host.Say("butcher 1 hen"), "key Escape", "frames 3000");
            Assert.Contains("Butchering with the butcher knife: hens 1", text);
            Assert.Contains("Butchered: 1.", text);
            Assert.DoesNotContain("Giving up", text);
        }

        [Fact]
        public void FightStartsWithTheNativeDodge()
        {
            // After equipping the sword, a spawned Greydwarf gives 1500 frames of fighting.
            string text = Host.Run(Host.Open, "give SwordBronze 1", Host.Say("take my bronze sword"), Host.Say("equip available gear"),
                "key Escape", "spawn Greydwarf", "frames 1500");
            Assert.Contains("Spawned 1 × Greydwarf", text);
            Assert.DoesNotContain("dodge metadata unavailable", text);
            Assert.DoesNotContain("Exception", text);
        }
    }
}
