/*
 * Gives orders that set the companion's role, home or task, and checks the replies or its state.
 * Why closes the window, waits 120 frames and prints lc_why; Again reopens the window by looking
 * at the companion and pressing E. Each test is one Host.Run, so later orders see the state left
 * by earlier ones.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsTalk
{
    // Orders that set the companion's role or task, said in the window; lc_why shows what it does.
    public class MovementTalkTests
    {
        const string Why = "key Escape\nframes 120\nlc_why";
        const string Again = "look\nkey E\nframes 2";

        [Fact]
        public void Stay() => Assert.Contains("State: Waiting here", Host.Run(Host.Open, Host.Say("wait here"), Why));

        [Fact]
        public void Guard() => Assert.Contains("State: Guarding this spot", Host.Run(Host.Open, Host.Say("guard here"), Why));

        [Fact]
        public void Retreat() => Assert.Contains("State: Retreating", Host.Run(Host.Open, Host.Say("retreat"), Why));

        [Fact]
        public void ResumeTheSavedTask()
        {
            // "continue" before any task has nothing saved. After "gather 5 wood" runs for 30
            // frames and is halted, "continue" resumes it.
            string text = Host.Run(Host.Open, Host.Say("continue"), Host.Say("gather 5 wood"), "key Escape\nframes 30", Again, Host.Say("halt"), Host.Say("continue"));
            Assert.Contains("no saved task", text);
            Assert.Contains("Continuing the previous", text);
        }

        [Fact]
        public void CancelTheTask()
        {
            // Cancelling clears the saved task, so the later "continue" finds none.
            string text = Host.Run(Host.Open, Host.Say("gather 5 wood"), Host.Say("cancel the task"), Host.Say("continue"));
            Assert.Contains("The task is cancelled", text);
            Assert.Contains("no saved task", text);
        }

        [Fact]
        public void SetHome()
        {
            // "home" is asked before and after the home point is set, so both replies appear.
            string text = Host.Run(Host.Open, Host.Say("home"), Host.Say("set home here"), Host.Say("home"));
            Assert.Contains("no home yet", text);
            Assert.Contains("Walking to the saved home point", text);
        }

        [Fact]
        public void TwoOrdersInOnePhrase()
        {
            // "then" splits the phrase into two orders; after 300 frames the screen shows the
            // second one starting.
            string text = Host.Run(Host.Open, Host.Say("set home here"), Host.Say("go home then gather 5 wood"), "key Escape\nframes 300", Again, "screen");
            Assert.Contains("Starting 2)", text);
        }

        [Fact]
        public void NotUnderstood()
        {
            // The nonsense phrase does nothing, and the extra Return with empty input brings up
            // the prompt hint.
            string text = Host.Run(Host.Open, Host.Say("blorf the quux"), "key Return\nframes 10\nscreen");
            Assert.Contains("Nothing was done", text);
            Assert.Contains("Type a question", text);
        }

        [Fact]
        public void WhereAreYou()
        {
            // The first question is asked beside the player. After 400 frames of gathering, the
            // second gets a distance answer.
            string text = Host.Run(Host.Open, Host.Say("where are you"), Host.Say("gather 5 wood"), "key Escape\nframes 400\nkey F7\nframes 2", Host.Say("where are you"));
            Assert.Contains("I am right beside you", text);
            Assert.Contains("m from you", text);
        }
    }
}
