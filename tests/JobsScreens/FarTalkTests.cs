using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScreens
{
    // Talking from afar: the corner button, F7 and the H talk box (JOBS "Screens and keys").
    [Collection("Start")]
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
    }
}
