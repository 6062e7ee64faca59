/*
 * Asks the companion about its own state and current work and checks each answer against a fixed
 * phrase of the reply. Ask opens the window with Host.Open, speaks the phrases in order with
 * Host.Say and returns the transcript of one run, so a question asked after an order sees that
 * order. Most job questions are asked with no job given, so they assert the empty-job replies.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsTalk
{
    // Questions about the companion itself and its work, answered from its own state.
    public class StatusTalkTests
    {
        static string Ask(params string[] phrases)
        {
            var lines = new string[phrases.Length + 1];
            lines[0] = Host.Open;
            for (int i = 0; i < phrases.Length; i++) lines[i + 1] = Host.Say(phrases[i]);
            return Host.Run(lines);
        }

        [Fact]
        public void Status()
        {
            // The first answer shows the starting follow mode; after "halt" the window is closed,
            // 120 frames pass, and the player looks and presses E to reopen it before asking
            // again.
            string text = Host.Run(Host.Open, Host.Say("status"), Host.Say("halt"), "key Escape\nframes 120\nlook\nkey E\nframes 2", Host.Say("what are you doing"));
            Assert.Contains("Following you", text);
            Assert.Contains("Right now: Waiting here", text);
        }

        [Fact]
        public void WhyStopped() => Assert.Contains("What I said last", Ask("why did you stop"));

        /// <summary>
        /// These full values are the starting health and stamina when nothing has happened.
        /// </summary>
        [Fact]
        public void Needs() => Assert.Contains("Health 100/100, stamina 150/150", Ask("what do you need"));

        [Fact]
        public void Abilities() => Assert.Contains("My abilities:", Ask("what can you do"));

        [Fact]
        public void Memory()
        {
            // Memory is asked before and after a guard order; only the shared-history line is
            // asserted.
            string text = Ask("what do you remember", "guard here", "what do you remember");
            Assert.Contains("We have shared", text);
        }

        [Fact]
        public void Personality() => Assert.Contains("retreat threshold", Ask("what is your personality"));

        /// <summary>
        /// The follow order is recorded in the journal and read back by the later question.
        /// </summary>
        [Fact]
        public void Journal() => Assert.Contains("Order accepted: follow you", Ask("follow me", "what did you do while I was away"));

        [Fact]
        public void SmeltStatus() => Assert.Contains("No smelting job", Ask("smelting status"));

        [Fact]
        public void CharcoalStatus() => Assert.Contains("No coal order", Ask("charcoal status"));

        [Fact]
        public void CookStatus() => Assert.Contains("No cooking order", Ask("cooking status"));

        [Fact]
        public void FishingStatus() => Assert.Contains("I am not fishing now", Ask("fishing status"));

        [Fact]
        public void TerraformStatus() => Assert.Contains("no ground work", Ask("terraform status"));

        [Fact]
        public void CampStatus() => Assert.Contains("I have no camp", Ask("camp status"));

        [Fact]
        public void Holding() => Assert.Contains("I have in hands:", Ask("what are you holding"));

        [Fact]
        public void RepairStatus() => Assert.Contains("items with wear are intact", Ask("repair status"));

        [Fact]
        public void HaulStatus() => Assert.Contains("Trips for this task:", Ask("haul status"));

        [Fact]
        public void FindSilver() => Assert.Contains("Silver veins lie only in the mountains", Ask("find silver"));

        [Fact]
        public void GatherLimit()
        {
            // A limit of 100 is set and read back; 999999 is out of range, and the reply gives the
            // allowed range 0 to 100000.
            string text = Ask("no more than 100 wood", "how much wood do we have", "remove the limit on wood", "no more than 999999 wood");
            Assert.Contains("Limit: 100", text);
            Assert.Contains("0 to 100000", text);
        }

        [Fact]
        public void GatherInRussian()
        {
            // A Russian gather phrase is understood and answered in English with the item name
            // Stone.
            string text = Host.Run(Host.Open, Host.Say("добудь 10 камня"));
            Assert.Contains("Gathering only Stone", text);
        }
    }
}
