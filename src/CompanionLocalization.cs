using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The translation reader every text goes through: one <see cref="TranslationCatalog"/> with the
    /// built-in Russian and English phrases, plus the owner's translation file for the selected
    /// language (BepInEx/config/LivingCompanion/translation.ru.json or translation.en.json).
    /// The language comes from [Language] Language: ru, en, or auto (follow the game's language).
    /// Templates of every registered phrase are written once per start next to the translation files.
    /// </summary>
    internal static class CompanionLocalization
    {
        private const string FolderName = "LivingCompanion";

        private static readonly TranslationCatalog Catalog = new TranslationCatalog();
        private static ConfigEntry<string> languageSetting;
        private static ManualLogSource log;
                private static string observedGameLanguage;
        private static bool templatesSaved;

        /// <summary>"ru" or "en"; "en" until Initialize has read the setting.</summary>
        internal static string CurrentLanguage => Catalog.Language;

        /// <summary>The folder holding the translation and template files.</summary>
        private static string Folder => Path.Combine(Paths.ConfigPath, FolderName);

        private static string TranslationPath(string language) => Path.Combine(Folder, "translation." + language + ".json");

        private static string TemplatePath(string language) => Path.Combine(Folder, "translation-template." + language + ".json");

        internal static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            Catalog.Warning = message => log?.LogWarning(message);
            languageSetting = config.Bind("Language", "Language", "auto",
                new ConfigDescription("Companion language: auto follows the game's language, ru or en fixes it. "
                    + "Phrases can be changed in BepInEx/config/LivingCompanion/translation.<ru|en>.json "
                    + "(copy a translation-template file); lc_reload_language applies edits.",
                    new AcceptableValueList<string>("auto", "ru", "en")));
            Reload();
        }

        /// <summary>
        /// Picks the language again from the setting and the game, then reads that language's
        /// translation file. A file that is missing leaves the built-in phrases; a broken one is
        /// refused as a whole and logged, and the phrases it held before stay.
        /// </summary>
        internal static void Reload()
        {
            Catalog.SelectLanguage(languageSetting?.Value, observedGameLanguage);
            LoadOverrides();
        }

        private static void LoadOverrides()
        {
            string language = Catalog.Language;
            string path;
            try { path = TranslationPath(language); }
            catch (Exception e) { log?.LogWarning("Living Companion translation folder unavailable: " + e.Message); return; }
            if (!File.Exists(path))
            {
                Catalog.ClearOverrides();
                return;
            }
            string json;
            try { json = File.ReadAllText(path, new UTF8Encoding(false, true)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                log?.LogWarning("Living Companion translation " + path + " could not be read: " + e.Message);
                return;
            }
            if (!TranslationCatalog.TryParseDocument(json, out var entries, out string declared, out string error))
            {
                log?.LogWarning("Living Companion translation " + path + " refused: " + error);
                return;
            }
            if (declared.Length > 0 && declared != language)
            {
                log?.LogWarning("Living Companion translation " + path + " refused: it declares language '" + declared + "'.");
                return;
            }
            if (!Catalog.TryInstallOverrides(entries, out error))
            {
                log?.LogWarning("Living Companion translation " + path + " refused: " + error);
                return;
            }
            log?.LogInfo("Living Companion translation " + language + ": " + Catalog.OverrideCount + " phrase(s) from " + path);
        }

        /// <summary>
        /// Reads the game's selected language; when "auto" resolves to another language than before,
        /// the phrases switch at once and that language's translation file is read.
        /// </summary>
        internal static void RefreshGameLanguage()
        {
            string game = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
            if (string.Equals(game, observedGameLanguage, StringComparison.Ordinal)) return;
            observedGameLanguage = game;
            string before = Catalog.Language;
            Catalog.SelectLanguage(languageSetting?.Value, observedGameLanguage);
            if (Catalog.Language != before) LoadOverrides();
        }

        internal static void RegisterDefaults(string key, string ru, string en) => Catalog.RegisterDefaults(key, ru, en);

        internal static string Text(string key, string ru, string en) => Catalog.Text(key, ru, en);

        internal static string Format(string key, string ru, string en, params object[] args) => Catalog.Format(key, ru, en, args);

        /// <summary>
        /// Writes one template per language with every registered phrase, once per start. A failed
        /// write is logged and play goes on.
        /// </summary>
        internal static void SaveTemplatesOnce()
        {
            if (templatesSaved) return;
            templatesSaved = true;
            foreach (string language in new[] { "ru", "en" })
            {
                try
                {
                    if (!TranslationCatalog.TryWriteDocument(language, Catalog.Template(language), out string json, out string error))
                    {
                        log?.LogWarning("Living Companion translation template " + language + " not written: " + error);
                        continue;
                    }
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(TemplatePath(language), json, new UTF8Encoding(false));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
                {
                    log?.LogWarning("Living Companion translation template " + language + " not written: " + e.Message);
                }
            }
        }
    }
}
