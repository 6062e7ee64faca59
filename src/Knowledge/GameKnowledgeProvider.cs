/*
 * Holds the process-wide game knowledge in static fields shared by its methods. Initialize loads
 * the embedded knowledge blobs once, checked against this build's identity. VerifyAgainstGame
 * later compares the base recipes with the live ObjectDB, and NameIndex caches localized names per
 * game language. Until Initialize runs, Current is unavailable knowledge marked as loading, so
 * callers never see null. Failures in any of these steps become unavailable knowledge or log lines
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Knowledge
{
    internal static class GameKnowledgeProvider
    {
        internal const string ResourcePrefix = "Altarex.LivingCompanion.Knowledge.";
        internal const string ResourceSuffix = ".lckb";
        /// <summary>
        /// Largest number of embedded resources passed to KnowledgeResources.ReadAll.
        /// </summary>
        private const int MaximumResources = 4;

        private static bool initialized;
        private static IGameKnowledge current = new UnavailableKnowledge("the knowledge base has not been loaded yet", KnowledgeUnknown.Loading, "", "");
        private static KbFingerprintResult fingerprint = KbFingerprintResult.NoBase;
        private static string message = "not loaded";
        private static KnowledgeNameIndex names;
        private static string namesLanguage = "";
        private static bool verified;
        private static RecipeConsistencyReport consistency;
        private static ManualLogSource logger;

        internal static IGameKnowledge Current { get { return current; } }
        internal static RecipeConsistencyReport Consistency { get { return consistency; } }
        internal static KbFingerprintResult Fingerprint { get { return fingerprint; } }
        internal static string LoadMessage { get { return message; } }
        /// <summary>
        /// Strong holds only when the fingerprint result is Match.
        /// </summary>
        internal static bool Strong { get { return fingerprint == KbFingerprintResult.Match; } }

        internal static void Initialize(ManualLogSource log)
        {
            // The flag is set before loading, so later calls do nothing, even after a failed load.
            if (initialized) return;
            initialized = true;
            logger = log;
            try
            {
                var report = KnowledgeLoader.Load(EmbeddedBlobs(), RuntimeIdentity());
                current = report.Knowledge;
                fingerprint = report.Fingerprint;
                message = report.Message;
                // Base mode logs info, or a warning when the report says the base was carried
                // over; any other mode logs that knowledge is disabled.
                if (report.Knowledge.Mode == KnowledgeMode.Base)
                {
                    if (report.CarriedOver) logger?.LogWarning("Living Companion " + report.Message);
                    else logger?.LogInfo("Living Companion " + report.Message);
                }
                else
                {
                    logger?.LogWarning("Living Companion knowledge disabled (recipes stay with the live ObjectDB): " + report.Message);
                }
            }
            catch (Exception ex)
            {
                // Any exception while loading replaces Current with load-failed unavailable
                // knowledge and leaves the fingerprint as it was.
                current = new UnavailableKnowledge("the knowledge provider failed: " + ex.GetType().Name, KnowledgeUnknown.LoadFailed, ex.GetType().Name, "");
                message = "provider failed: " + ex.GetType().Name;
                // The log call is wrapped too, so a failing logger cannot throw out of Initialize.
                try { logger?.LogWarning("Living Companion knowledge provider failed; knowledge disabled: " + ex.GetType().Name); } catch (Exception) { }
            }
        }

        /// <summary>The once-per-game check: the base recipes are compared with the live ObjectDB
        /// when question-answering first needs them. An untrusted comparison retires the base;
        /// otherwise differing recipes are only logged and the live recipes win.</summary>
        internal static void VerifyAgainstGame()
        {
            // Runs only while a base is active and has not been checked yet.
            if (verified || current.Mode != KnowledgeMode.Base) return;
            try
            {
                // When the live catalog is not available yet, it returns without setting verified,
                // so a later call tries again.
                var live = ObjectDbRecipeCatalog.Current(); if (live == null) return;
                // Marked before comparing, so neither an untrusted result nor a thrown exception
                // leads to a second comparison.
                verified = true;
                var report = KnowledgeConsistency.CompareRecipes(current.Base, live);
                consistency = report;
                if (!report.Trusted)
                {
                    var gameVersion = RuntimeIdentity().GameVersion;
                    var header = current.Header;
                    // An untrusted comparison retires the base for a build-mismatch object that
                    // records the base header's game version and the running one, and the name
                    // cache is cleared with it.
                    current = new UnavailableKnowledge(
                        "the recipes of the knowledge base disagree with the running game (" + report.Disagreeing + " of " + report.Checked + ")",
                        KnowledgeUnknown.BuildMismatch, header?.GameVersion ?? "", gameVersion + " (recipes differ)");
                    names = null; namesLanguage = "";
                    logger?.LogWarning("Living Companion knowledge disabled (recipes stay with the live ObjectDB): " + report.Disagreeing
                        + " of " + report.Checked + " recipes of the base disagree with the game; " + string.Join("; ", report.Examples));
                }
                else if (report.Disagreeing > 0)
                {
                    // Trusted with some differences: only logged, and the base stays active.
                    logger?.LogInfo("Living Companion knowledge: " + report.Disagreeing + " of " + report.Checked
                        + " recipes differ from the live game (the live recipes win); " + string.Join("; ", report.Examples));
                }
                else logger?.LogInfo("Living Companion knowledge: " + report.Matched + " of " + report.Checked + " recipes agree with the live game.");
            }
            catch (Exception ex)
            {
                // A failed check still counts as done, so it is not repeated, and the base is
                // kept.
                verified = true;
                try { logger?.LogWarning("Living Companion knowledge: the recipe check against the live game failed (" + ex.GetType().Name + "); the base stays as it is."); } catch (Exception) { }
            }
        }

        /// <summary>The values this game build exposes to the provider: the game version and the
        /// identity of the game assembly's module.</summary>
        internal static KbRuntimeIdentity RuntimeIdentity()
        {
            string version = "";
            // Each lookup is guarded on its own; a failure leaves that value empty.
            try { version = Version.CurrentVersion.ToString(); } catch (Exception) { }
            string module = "";
            // The "N" format gives the module id as 32 hex digits without hyphens.
            try { module = typeof(Player).Assembly.ManifestModule.ModuleVersionId.ToString("N"); } catch (Exception) { }
            return new KbRuntimeIdentity(version, module, "");
        }

        private static IEnumerable<byte[]> EmbeddedBlobs()
        {
            // Reads embedded resources whose names start with the prefix and end with the suffix,
            // at most MaximumResources of them.
            return KnowledgeResources.ReadAll(typeof(GameKnowledgeProvider).Assembly, ResourcePrefix, ResourceSuffix, MaximumResources);
        }

        /// <summary>The resolved-name cache is rebuilt whenever the game language changes.</summary>
        internal static KnowledgeNameIndex NameIndex()
        {
            var kb = current.Base; if (kb == null) return null;
            string language = "";
            try { language = Localization.instance?.GetSelectedLanguage() ?? ""; } catch (Exception) { }
            // The cached index is reused while the selected language equals the one it was built
            // for; a failed language lookup counts as the empty language.
            if (names != null && namesLanguage == language) return names;
            // The localizer returns an empty string when Localization is missing or throws.
            names = new KnowledgeNameIndex(kb, token => { try { return Localization.instance == null ? "" : Localization.instance.Localize(token); } catch (Exception) { return ""; } });
            namesLanguage = language;
            return names;
        }
    }
}
