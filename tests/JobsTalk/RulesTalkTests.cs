/*
 * Checks that spoken phrases change the companion's rights, rules, combat stances, gait, reports
 * and alert level, and that later status questions read the new setting back. Each test builds one
 * script of host commands, runs it once and searches the single returned transcript, so the before
 * and after answers must both appear in one text. Ask always puts Host.Open first and wraps each
 * phrase with Host.Say in the given order. Tests that also click window tabs call Host.Run
 * directly, and each of their raw lines may hold several commands joined by newlines.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsTalk
{
    // Rights, rules, stances and reports set by voice and read back.
    public class RulesTalkTests
    {
        static string Ask(params string[] phrases)
        {
            // One slot more than the phrases, because the opening command must come before any
            // speech.
            var lines = new string[phrases.Length + 1];
            lines[0] = Host.Open;
            // Phrases keep their order, so a status question placed after a change reports the
            // changed value.
            for (int i = 0; i < phrases.Length; i++) lines[i + 1] = Host.Say(phrases[i]);
            return Host.Run(lines);
        }

        [Fact]
        public void HaulRight()
        {
            // Status is asked before, between and after the two changes; "Automatic trips:
            // allowed" is not a substring of the "not allowed" reply, so each assertion can only
            // match its own answer.
            string text = Ask("haul status", "allow hauling", "haul status", "forbid hauling", "haul status");
            Assert.Contains("Automatic trips: not allowed", text);
            Assert.Contains("Automatic trips: allowed", text);
            Assert.Contains("I will not go to a chest on my own", text);
        }

        [Fact]
        public void CampaignRight()
        {
            // The Rights tab is shown after each spoken change, and Talk is clicked between them
            // so the second phrase goes to the talk box, giving two screens in order.
            string text = Host.Run(Host.Open, Host.Say("allow campaigns"), "click Rights\nframes 2\nscreen\nclick Talk\nframes 2", Host.Say("forbid campaigns"), "click Rights\nframes 2\nscreen");
            // Order is proved by position: the checked box must come first and the empty box only
            // after it; with "[x] Campaigns" missing, IndexOf returns -1 and the on > 0 check
            // fails.
            int on = text.IndexOf("[x] Campaigns");
            Assert.True(on > 0 && text.IndexOf("[ ] Campaigns", on) > on, text);
        }

        [Fact]
        public void RepairRight()
        {
            string text = Ask("allow repairs", "repair status", "forbid repairs", "repair status");
            // The allowed reply also states the wear threshold of 20%, so a change to that number
            // fails this test.
            Assert.Contains("I repair by myself at 20%", text);
            Assert.Contains("Repairing by myself is forbidden", text);
        }

        [Fact]
        public void Stances()
        {
            // Every stance phrase is followed by a "stance" question, so six read-backs appear in
            // turn.
            string text = Ask("use your bow", "stance", "be passive", "stance", "guard me", "stance", "hold fire", "stance", "fight in melee", "stance", "fight normally", "stance");
            // Spoken words and reported names differ: "use your bow" is read back as ranged,
            // "guard me" as guarding you, "fight normally" as balanced.
            foreach (string stance in new[] { "ranged", "passive", "guarding you", "holding fire", "melee", "balanced" })
                Assert.Contains("My combat stance now: " + stance, text);
        }

        [Fact]
        public void AttackFirst()
        {
            string text = Host.Run(Host.Open, Host.Say("you may attack first"), "click Rules\nframes 2\nscreen");
            // The Rules screen shows the button for the opposite choice, so once attacking first
            // is allowed it offers "Do not attack first".
            Assert.Contains("[Do not attack first]", text);
        }

        [Fact]
        public void NoAttackFirst()
        {
            string text = Host.Run(Host.Open, Host.Say("you may attack first"), Host.Say("don't attack first"), "click Rules\nframes 2\nscreen");
            // After the refusal the button offers the allowing choice again.
            Assert.Contains("[You may attack first nearby]", text);
        }

        [Fact]
        public void NoChase()
        {
            // Chasing is first switched on by a click on the Rules tab, then Talk is reopened, so
            // the spoken "don't chase" has a setting to turn off.
            string text = Host.Run(Host.Open, "click Rules\nframes 2\nclick Allow chasing a visible target\nframes 2\nclick Talk\nframes 2", Host.Say("don't chase"));
            Assert.Contains("I do not pursue threats", text);
        }

        [Fact]
        public void Sneak()
        {
            string text = Ask("sneak", "sneak status", "be quiet", "sneak status", "stop sneaking", "sneak status");
            Assert.Contains("Gait: sneaking", text);
            Assert.Contains("Gait: moving quietly", text);
            Assert.Contains("Gait: normal pace", text);
        }

        [Fact]
        public void SneakStatus() => Assert.Contains("Gait: normal pace", Ask("are you sneaking"));

        [Fact]
        public void TrustStatus() => Assert.Contains("I obey nobody but you", Ask("who do you trust"));

        [Fact]
        public void Reports()
        {
            string text = Ask("stop reporting", "reports on");
            Assert.Contains("I will not report", text);
            Assert.Contains("I will report", text);
        }

        [Fact]
        public void AlertLevel()
        {
            // "alerts sometimes" is spoken without a read-back, and only three levels are
            // asserted.
            string text = Ask("alerts off", "alerts", "alerts all", "alerts", "alerts sometimes", "alerts important", "alerts");
            Assert.Contains("Now: Alerts are off", text);
            Assert.Contains("Now: Alerting on everything", text);
            Assert.Contains("Now: Alerting on important things", text);
        }

        [Fact]
        public void RoutineRight()
        {
            string text = Ask("you may rest at home at night", "what is your routine", "do not rest at home at night", "what is your routine");
            Assert.Contains("Resting at home in the evening and at night: allowed", text);
            Assert.Contains("Resting at home in the evening and at night: not allowed", text);
        }

        [Fact]
        public void RoutineStatus() => Assert.Contains("Resting at home", Ask("what is your routine"));

        [Fact]
        public void TripsRight() => Assert.Contains("autonomous trips are allowed", Ask("allow autonomous trips"));

        [Fact]
        public void TradeStatus()
        {
            // Trading is enabled in the config before the run; the budget reads limit 0 until
            // "allow trade budget 500" sets it to 500.
            Host.Config("[Trading]\nEnabled = true\n");
            string text = Ask("trade status", "allow trade budget 500", "trade status");
            Assert.Contains("limit 0", text);
            Assert.Contains("limit 500", text);
        }
    }
}
