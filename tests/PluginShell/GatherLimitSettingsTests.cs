/*
 * Checks GatherLimitSettings. The [Logistics] GatherLimits entry is a comma list of Name:amount
 * pairs read into a limit table. Edits made to the entry while the game runs are picked up on the
 * next read, a limit set by voice is written back into the entry, and empty or broken text falls
 * back to built-in defaults. Each test gets its own config file in a fresh temporary folder.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginShell
{
    public class GatherLimitSettingsTests
    {
        private static ConfigFile Config(string text)
        {
            string folder = Path.Combine(Path.GetTempPath(), "lc-gl-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "test.cfg");
            File.WriteAllText(path, text);
            return new ConfigFile(path, false);
        }

        [Fact]
        public void OwnersLimitsDecideWhenEnoughIsGathered()
        {
            var config = Config("[Logistics]\nGatherLimits = Wood:200,CopperOre:50\nFoodReserve = 7\n");
            GatherLimitSettings.Initialize(config);
            // A Wood limit also governs FineWood, and a resource with no listed limit reads 0.
            Assert.Equal(200, GatherLimitSettings.Table.LimitOf("FineWood"));
            Assert.Equal(50, GatherLimitSettings.Table.LimitOf("CopperOre"));
            Assert.Equal(0, GatherLimitSettings.Table.LimitOf("TinOre"));
            Assert.Equal(7, GatherLimitSettings.LogisticsPolicy.FoodReserve);

            // An edit in the running game is read on the next use.
            Assert.True(config.TryGetEntry("Logistics", "GatherLimits", out ConfigEntry<string> limits));
            // Setting the entry replaces the whole list, so CopperOre loses its limit.
            limits.Value = "Stone:30";
            Assert.Equal(30, GatherLimitSettings.Table.LimitOf("Stone"));
            Assert.Equal(0, GatherLimitSettings.Table.LimitOf("CopperOre"));
        }

        [Fact]
        public void LimitSetByVoiceIsWrittenToTheConfig()
        {
            var config = Config("[Logistics]\nGatherLimits = Wood:200\n");
            GatherLimitSettings.Initialize(config);
            // The spoken word ore is stored capitalized as Ore and appended after the existing
            // pair; it then covers TinOre, while Iron Ore is refused.
            Assert.True(GatherLimitSettings.TrySetLimit("ore", 40));
            Assert.True(config.TryGetEntry("Logistics", "GatherLimits", out ConfigEntry<string> limits));
            Assert.Equal("Wood:200,Ore:40", limits.Value);
            Assert.Equal(40, GatherLimitSettings.Table.LimitOf("TinOre"));
            Assert.False(GatherLimitSettings.TrySetLimit("Iron Ore", 5));
        }

        [Theory]
        [InlineData("")]
        [InlineData("Wood=5;;bad")]
        public void EmptyOrBrokenLimitsFallBackToTheDefaults(string text)
        {
            GatherLimitSettings.Initialize(Config("[Logistics]\nGatherLimits = " + text + "\n"));
            // Both cases give the default Wood limit of 500; the second mixes = and ; separators
            // with an empty item.
            Assert.Equal(500, GatherLimitSettings.Table.LimitOf("Wood"));
        }
    }
}
