/*
 * Checks CompanionLocalization. Each phrase is requested with a key, a Russian text and an English
 * text, and the configured language picks one of them unless an owner's translation file for that
 * language overrides the key. Start rewrites the language config, clears translation files from
 * the plugin folder, writes the file under test and initializes again, so every test begins from
 * the same state. The auto setting follows the game's language after RefreshGameLanguage, and
 * templates of the registered phrases are written out for translators.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginShell
{
    /// <summary>
    /// Tests in this collection share the files under the config folder and the static localization
    /// state, so xUnit runs them one at a time rather than in parallel.
    /// </summary>
    [Collection("CompanionLocalization")]
    public class CompanionLocalizationTests : IDisposable
    {
        private readonly string folder = Path.Combine(Paths.ConfigPath, "LivingCompanion");
        private readonly string cfg = Path.Combine(Paths.ConfigPath, "lc-localization-test.cfg");

        private void Start(string language, string translationFile, string json)
        {
            Directory.CreateDirectory(folder);
            // Without this, files left by an earlier test would still be loaded.
            foreach (var f in Directory.GetFiles(folder, "translation*.json")) File.Delete(f);
            if (translationFile != null) File.WriteAllText(Path.Combine(folder, translationFile), json);
            File.WriteAllText(cfg, "[Language]\nLanguage = " + language + "\n");
            CompanionLocalization.Initialize(new ConfigFile(cfg, false), new BepInEx.Logging.ManualLogSource("test"));
        }

        public void Dispose()
        {
            // Other tests read texts in English with no overrides.
            Start("en", null, null);
        }

        [Fact]
        public void OwnersTranslationFileReplacesAPhrase()
        {
            // The file's entry replaces the built-in Russian phrase, and the {0} placeholder is
            // still filled.
            Start("ru", "translation.ru.json",
                "{\"schema\":1,\"language\":\"ru\",\"entries\":[{\"key\":\"test.greet\",\"value\":\"Здорово, {0}!\"}]}");
            Assert.Equal("ru", CompanionLocalization.CurrentLanguage);
            Assert.Equal("Здорово, Ари!", CompanionLocalization.Format("test.greet", "Привет, {0}!", "Hello, {0}!", "Ари"));
            // A key that is absent from the file keeps its built-in Russian text.
            Assert.Equal("Пока", CompanionLocalization.Text("test.bye", "Пока", "Bye"));
        }

        [Fact]
        public void AutoFollowsTheGameLanguageAndLoadsItsFile()
        {
            Start("auto", "translation.ru.json",
                "{\"schema\":1,\"language\":\"ru\",\"entries\":[{\"key\":\"test.greet\",\"value\":\"Здорово\"}]}");
            try
            {
                // The game's language is changed directly, and CurrentLanguage follows after
                // RefreshGameLanguage; switching back to English drops the Russian file's text.
                Localization.instance.SetLanguage("Russian");
                CompanionLocalization.RefreshGameLanguage();
                Assert.Equal("ru", CompanionLocalization.CurrentLanguage);
                Assert.Equal("Здорово", CompanionLocalization.Text("test.greet", "Привет", "Hello"));
                Localization.instance.SetLanguage("English");
                CompanionLocalization.RefreshGameLanguage();
                Assert.Equal("Hello", CompanionLocalization.Text("test.greet", "Привет", "Hello"));
            }
            finally { Localization.instance.SetLanguage("English"); }
        }

        /// <summary>
        /// A duplicate key, a file that declares English while named for Russian, and text that is
        /// not JSON all leave neither file value in use, so the built-in phrase stays.
        /// </summary>
        [Theory]
        [InlineData("{\"schema\":1,\"language\":\"ru\",\"entries\":[{\"key\":\"test.greet\",\"value\":\"Здорово\"},{\"key\":\"test.greet\",\"value\":\"Эй\"}]}")]
        [InlineData("{\"schema\":1,\"language\":\"en\",\"entries\":[{\"key\":\"test.greet\",\"value\":\"Yo\"}]}")]
        [InlineData("not json")]
        public void BrokenOrForeignFileLeavesBuiltInPhrases(string json)
        {
            Start("ru", "translation.ru.json", json);
            Assert.Equal("Привет", CompanionLocalization.Text("test.greet", "Привет", "Hello"));
        }

        [Fact]
        public void TemplatesListEveryRegisteredPhrase()
        {
            Start("en", null, null);
            // Registering a phrase is enough for it to appear in the Russian template, carrying
            // its Russian default.
            CompanionLocalization.RegisterDefaults("test.template", "Шаблон", "Template");
            CompanionLocalization.SaveTemplatesOnce();
            string json = File.ReadAllText(Path.Combine(folder, "translation-template.ru.json"));
            // The template reads back through the same parser used for owner files, and it
            // declares the language ru.
            Assert.True(TranslationCatalog.TryParseDocument(json, out var entries, out string language, out _));
            Assert.Equal("ru", language);
            Assert.Contains(entries, e => e.Key == "test.template" && e.Value == "Шаблон");
        }
    }
}
