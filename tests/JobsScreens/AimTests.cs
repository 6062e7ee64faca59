using System.IO;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScreens
{
    // What the player looks at: the point command, the chest label key and the HUD overlay.
    public class AimTests
    {
        // Y tapped far from the companion is refused; tapped near, facing a chest, it answers about the chest.
        [Fact]
        public void YTap()
        {
            string[] parts = Host.Run("lc_spawn\nframes 60\ntp 0 -8\nkey Y\nframes 5\nlook\nspawn piece_chest_wood\nlook piece_chest_wood\nframes 2\nkey Y\nframes 5")
                .Split("> look piece_chest_wood");
            Assert.Contains("is far", parts[0]);
            Assert.Contains("[message] No right: this chest", parts[1]);
        }

        // L at the base chest steps its label on, Shift+L steps it back.
        [Fact]
        public void LKey()
        {
            string[] presses = Host.Run("lc_spawn\nframes 60\nlook piece_chest_wood\nframes 2\nkey L\nframes 3\nkey L\nframes 3\nkey LeftShift L\nframes 3")
                .Split("> key ");
            Assert.Contains("this chest is for \"weapons\"", presses[1]);
            Assert.Contains("this chest is for \"armor\"", presses[2]);
            Assert.Contains("this chest is for \"weapons\"", presses[3]);
        }

        // With [UI] HudOverlay on, the overlay over the companion shows its name and state.
        [Fact]
        public void HudOverlay()
        {
            Host.Config("[UI]\nHudOverlay = true\nHudOverlayDefaultApplied = true\n");
            Assert.Contains("Companion\nFollowing beside", Host.Run("lc_spawn\nframes 60\nscreen").ReplaceLineEndings("\n"));
        }

        // Dragging the window by its header moves it; its new place is saved when it closes.
        [Fact]
        public void WindowDrag()
        {
            Host.Run(Host.Open + "frames 30\ndrag 700 170 500 170\nkey Escape\nframes 5\n");
            string state = File.ReadAllText(Path.Combine(Host.ConfigFolder, "altarex.valheim.livingcompanion.window.txt"));
            Assert.StartsWith("lcui1|0.2312|0.5|", state);
        }
    }
}
