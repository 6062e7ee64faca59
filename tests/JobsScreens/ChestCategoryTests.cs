/*
 * Checks that the companion's chest category file is created on first start and read again after
 * each edit during play. Host.Run spawns the companion, then two Action steps overwrite the file
 * between 150-frame waits, and the whole output is searched for the write, read and reload
 * messages.
 */
using System;
using System.IO;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsScreens
{
    // chest-categories.txt: written on the first start, read again while the game runs when it changes.
    public class ChestCategoryTests
    {
        static string File_ => Path.Combine(Host.ConfigFolder, "LivingCompanion", "chest-categories.txt");

        [Fact]
        public void WrittenThenEdited()
        {
            string text = Host.Run("lc_spawn", "frames 150",
                (Action)(() => File.WriteAllText(File_, "[Food]\nWood, Stone Resin\n")), "frames 150",
                (Action)(() => File.WriteAllText(File_, "[Bogus]\nWood\n")), "frames 150");
            Assert.Contains("wrote chest-categories.txt", text);
            Assert.Contains("read, 3 item names", text);
            // Only the text after the last "> frames" echo is searched, so "[Bogus]" must come
            // from reading the second edit.
            Assert.Contains("[Bogus]", text.Substring(text.LastIndexOf("> frames")));
        }
    }
}
