using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScreens
{
    // Talking from afar: the corner button, F7 and the H talk box.
    public class FarTalkTests
    {
        // The corner button answers a click only while Alt frees the pointer.
        [Fact]
        public void CornerButton()
        {
            string[] screens = Host.Run("lc_spawn\nframes 60\nclick ◇  Companion · F7\nframes 3\nscreen\n"
                + "key LeftAlt\nclick ◇  Companion · F7\nframes 3\nscreen").Split("> screen");
            Assert.DoesNotContain("COMPANION LINK", screens[1]);
            Assert.Contains("COMPANION LINK", screens[2]);
        }

        // F7 opens the window from afar, a typed "stay" is obeyed, F7 again closes it.
        [Fact]
        public void F7Window()
        {
            string[] parts = Host.Run("lc_spawn\nframes 60\nkey F7\nframes 2\nkey Slash\nframes 2\n" + Host.Say("stay")
                + "lc_sit status\nkey F7\nframes 2\nscreen").Split("> lc_sit status");
            Assert.Contains("COMPANION LINK", parts[0]);
            Assert.Contains("mode Stay)", parts[1]);
            Assert.DoesNotContain("COMPANION LINK", parts[1]);
        }

        // H opens the talk box: an empty line is refused, nonsense is not understood, "wait here" is obeyed.
        [Fact]
        public void HTalkBox()
        {
            string text = Host.Run("lc_spawn\nframes 60\nkey H\nframes 2\nkey Return\nframes 5\n" + Host.Say("dance like a chicken")
                + "key H\nframes 2\n" + Host.Say("wait here") + "lc_sit status");
            Assert.Contains("the phrase is empty", text);
            Assert.Contains("I did not get that", text);
            Assert.Contains("mode Stay)", text);
            Assert.DoesNotContain("Exception", text);
        }

        // 2000 m away the companion is unloaded: an H order is stored; back home it is made again from its ZDO
        // and the remote talk pump delivers the order.
        [Fact]
        public void HQueue()
        {
            string[] parts = Host.Run("lc_spawn\nframes 60\ntp 0 -2000\nframes 60\nkey H\nframes 2\n" + Host.Say("wait here") + "tp 0 0\nframes 300\nlc_sit status").Split("> tp 0 0");
            Assert.Contains("cannot hear you (outside the loaded area). The order \"wait here\" is stored", parts[0]);
            Assert.Contains("received the stored order: \"wait here\"", parts[1]);
            Assert.Contains("Companion (3 m, mode Stay)", parts[1]);
        }

        // A scout granted far trips takes a keep-alive lease while its cells lie beyond 55 m (its zones stay
        // loaded by the real-time lease); back within 55 m of the player the lease is let go.
        [Fact]
        public void ActiveWorld()
        {
            string text = Host.Run(Host.Open + Host.Say("take my raspberries") + Host.Say("allow autonomous trips") + Host.Say("scout the island")
                + "key Escape\nframes 2500\nlc_activeworld status");
            Assert.Contains("Going to scout", text);
            Assert.Contains("keep-alive ACTIVE", text);
        }
    }
}
