/*
 * Checks that the English translation file reloads while the game runs. One step writes a valid
 * file, "lc_reload_language" applies it, and the same phrase then gets the new reply. A cut-off
 * JSON file is then written and reloaded; it must be refused, and the earlier phrase must stay in
 * use.
 */
using System;
using System.IO;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsServices
{
    // The plug-in's files under BepInEx/config, edited while the game runs.
    public class ServiceTests
    {
        static string Folder => Path.Combine(Host.ConfigFolder, "LivingCompanion");

        /// <summary>
        /// Returns an Action instead of writing at once, so Host.Run does the write at that point
        /// in the sequence. The folder is created first so the write cannot fail on a missing
        /// directory.
        /// </summary>
        static Action Write(string name, string text) => () => { Directory.CreateDirectory(Folder); File.WriteAllText(Path.Combine(Folder, name), text); };

        [Fact]
        public void TranslationsReloadAndRefuseABrokenFile()
        {
            string text = Host.Run(Host.Open, Host.Say("follow me"),
                Write("translation.en.json", "{\"schema\":1,\"language\":\"en\",\"entries\":[{\"key\":\"plugin.the_command_is_accepted_completion_is_confirmed\",\"value\":\"Right behind you.\"}]}"),
                "lc_reload_language", Host.Say("follow me"),
                Write("translation.en.json", "{\"schema\":1,\"entries\":[{\"key\":"), "lc_reload_language", Host.Say("follow me"));
            Assert.Contains("The command is accepted", text);
            Assert.Contains("Right behind you.", text);
            Assert.Contains("refused", text);
            // The last "Right behind you." comes after the last "refused", which shows that the
            // third "follow me" still used the text loaded before the broken file.
            Assert.True(text.LastIndexOf("Right behind you.") > text.LastIndexOf("refused"), "the phrases held before stay");
        }
    }
}
