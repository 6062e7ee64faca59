using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsSocial
{
    // Trust and the hand-over to a second player (Bjorn), through the host's lines.
    public class TrustTransferTests
    {
        const string Bjorn = Host.Open + "spawn Bjorn\n";

        [Fact]
        public void Trust()
        {
            string text = Host.Run(Bjorn, Host.Say("do not trust Nobody"), Host.Say("trust Bjorn"),
                Host.Say("who do you trust"), Host.Say("do not trust Bjorn"));
            Assert.Contains("nobody is not on the trusted list.", text);
            Assert.Contains("My owner is you. Trusted: Bjorn.", text);
            Assert.Contains("I no longer trust Bjorn.", text);
        }

        [Fact]
        public void Transfer()
        {
            string text = Host.Run(Bjorn, Host.Say("confirm transfer"), Host.Say("transfer the companion to Bjorn"),
                Host.Say("confirm transfer"), "lc_commanders", Host.Say("cancel transfer"));
            Assert.Contains("There is no transfer offer right now.", text);
            Assert.Contains("transfer OwnerConfirmed", text);
            Assert.Contains("Transfer cancelled.", text);
        }

        // The window is the owner's alone; the named player accepts as the plug-in lets a recipient:
        // the host's "as Bjorn" line hands him the keyboard, and lc_accept_npc runs the accept intent.
        [Fact]
        public void TransferAccept()
        {
            string text = Host.Run(Bjorn, Host.Say("transfer the companion to Bjorn"), Host.Say("confirm transfer"),
                Host.Say("accept transfer"), "as Bjorn\nlook\nlc_accept_npc\nkey E\nframes 2", Host.Say("who do you trust"));
            Assert.Contains("Only the named player may accept the transfer.", text);
            Assert.Contains("Transfer done: my owner is now Bjorn.", text);
            Assert.Contains("My owner is you. Trusted: ", text);
        }
    }
}
