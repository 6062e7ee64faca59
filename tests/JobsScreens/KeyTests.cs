using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScreens
{
    // Keys held over frames, with modifiers, and the command wheel they open.
    public class KeyTests
    {
        const string Near = "lc_spawn\nframes 60\nlook\n";

        // Y held opens the wheel on Guard (the aim passes the companion and meets the ground behind it);
        // an arrow steps back to Stay and the release gives it; a second wheel left on Guard with Escape gives nothing.
        [Fact]
        public void YWheel()
        {
            string text = Host.Run(Near + "hold Y 20\nscreen\nkey LeftArrow\nframes 2\n"
                + "hold Y 20\nkey Escape\nframes 2\nlc_sit status");
            Assert.Contains("Going there to wait", text);
            Assert.Contains("Release the key to choose", text);
            Assert.Contains("Stay: I am standing", text);
            Assert.DoesNotContain("Guard:", text);
            Assert.Contains("mode Stay)", text);
            Assert.DoesNotContain("Exception", text);
        }

        // Released on the Guard chip it opened on, the wheel sends the companion to wait at the aimed ground,
        // not into plain Guard mode.
        [Fact]
        public void WheelAimedGround()
        {
            string text = Host.Run(Near + "hold Y 20\nframes 2");
            Assert.Contains("Going there to wait", text);
            Assert.DoesNotContain("Guard:", text);
        }

        // Aimed at a door, the wheel opens on its centre: the release sends the companion to the door.
        [Fact]
        public void WheelCentreDoor()
        {
            string text = Host.Run(Near + "spawn wood_door\nframes 5\nhold Y 20\nframes 2");
            Assert.Contains("[message] Going to the door: I will open it and pass", text);
            Assert.DoesNotContain("Aim at something", text);
        }

        // E held on the companion opens the wheel (the tap would open the window on release); Escape leaves it.
        [Fact]
        public void EWheel()
        {
            string text = Host.Run(Near + "hold E 30\nscreen\nkey Escape\nframes 2\nscreen");
            Assert.Contains("Release the key to choose", text);
            Assert.DoesNotContain("BY YOUR SIDE", text);
        }

        // On the Y wheel, Tab steps to the work ring (Ore), an arrow back to Stone: the release gives it.
        [Fact]
        public void WheelStone() =>
            Assert.Contains("Stone: Gathering only Stone", Host.Run(Near + "hold Y 20\nkey Tab\nhold Y 2\nkey LeftArrow\nframes 2"));

        // Four arrows on from Ore reach the Map pins chip: its release switches the companion's pins off.
        [Fact]
        public void WheelMapPins() =>
            Assert.Contains("Map pins: All right: I will mark nothing more", Host.Run(Near + "hold Y 20\nkey Tab\nhold Y 2\nkey LeftArrow\nhold Y 2"
                + "\nkey LeftArrow\nhold Y 2\nkey LeftArrow\nhold Y 2\nkey LeftArrow\nframes 2"));

        // Ctrl+3 opens Tasks, Ctrl+7 Notes, Ctrl+9 (no such tab) keeps Notes, Ctrl+Tab steps on to Talk.
        [Fact]
        public void TabKeys()
        {
            string[] screens = Host.Run(Host.Open + "key LeftControl Alpha3\nframes 2\nscreen\nkey LeftControl Alpha7\nframes 2\nscreen\n"
                + "key LeftControl Alpha9\nframes 2\nscreen\nkey LeftControl Tab\nframes 2\nscreen").Split("> screen");
            Assert.Contains("Order in words", screens[1]);
            Assert.Contains("What is wrong", screens[2]);
            Assert.Contains("What is wrong", screens[3]);
            Assert.Contains("ASK ABOUT", screens[4]);
        }
    }
}
