/*
 * Checks that ActiveWorldConfig reads the owner's [ActiveWorld] limits into a settings snapshot,
 * converting their units, and that a later change to an entry shows in the next snapshot without
 * altering earlier ones. Each test writes its own config file into a fresh temporary folder, so
 * runs share no file.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginShell
{
    public class ActiveWorldConfigTests
    {
        private static ConfigFile Config(string text)
        {
            string folder = Path.Combine(Path.GetTempPath(), "lc-aw-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "test.cfg");
            File.WriteAllText(path, text);
            // false is saveOnInit, so the file is not rewritten when the ConfigFile is built.
            return new ConfigFile(path, false);
        }

        [Fact]
        public void OwnersLimitsBecomeTheFarWorkSettings()
        {
            // MinFps 20 becomes a frame budget of 1000 / 20 = 50 ms, and 10 minutes become 600
            // seconds; Enabled is absent and defaults to true.
            var config = Config("[ActiveWorld]\nMaxDistanceMeters = 600\nMinFps = 20\nMaxContinuousMinutes = 10\nRightDefault = true\n");
            ActiveWorldConfig.Initialize(config);
            var s = ActiveWorldConfig.Settings;
            Assert.Equal(600f, s.MaxDistanceMeters);
            Assert.Equal(50f, s.LowFrameMs, 3);
            Assert.Equal(600d, s.MaxContinuousSeconds);
            Assert.True(s.RightDefault);
            Assert.True(s.Enabled);
        }

        [Fact]
        public void SwitchingFarWorkOffAppliesWithoutRestart()
        {
            // An empty file still yields an Enabled entry, which the test then switches off
            // through BepInEx.
            var config = Config("");
            ActiveWorldConfig.Initialize(config);
            var before = ActiveWorldConfig.Settings;
            Assert.True(before.Enabled);
            Assert.True(config.TryGetEntry("ActiveWorld", "Enabled", out ConfigEntry<bool> enabled));
            enabled.Value = false;
            Assert.False(ActiveWorldConfig.Settings.Enabled);
            // A reader holding the earlier snapshot keeps a consistent set.
            Assert.True(before.Enabled);
        }
    }
}
