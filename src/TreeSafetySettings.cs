/*
 * Binds the Harvest section's felling-safety settings in the BepInEx config and exposes them as
 * read-only values, where overrides take precedence and built-in defaults apply before Initialize
 * has bound anything. It also registers and looks up the tree-safety texts and the wood
 * item-source hints, falling back to the key or the raw name when a text is not found. The list of
 * denied species is parsed from the config string and cached until that string changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Base-protection and felling-safety knobs read by the Harvest job.</summary>
    public static class TreeSafetySettings
    {
        static ConfigEntry<bool> fallSafety, protectPeople, swingFallbacks;
        static ConfigEntry<float> protectRadius;
        static ConfigEntry<string> species;

        /// <summary>
        /// When set, these replace the config values; RadiusOverride is returned as it is, without
        /// the normalization applied to the config radius.
        /// </summary>
        public static float? RadiusOverride { get; set; }
        public static bool? PeopleOverride { get; set; }
        /// <summary>
        /// Set only through SetSwingFallbacksForTests; null lets the config value apply.
        /// </summary>
        static bool? swingFallbacksOverride;

        public static void Initialize(ConfigFile config)
        {
            // A null config throws before any entry is bound, so the getters keep returning their
            // defaults.
            if (config == null) throw new ArgumentNullException(nameof(config));
            fallSafety = config.Bind("Harvest", "FallSafety", true,
                "Felling safety: choose a stand point outside the cone a felled tree falls into (preferring the uphill side on slopes), step aside and wait (bounded) until the falling tree and its logs stop moving before picking up drops or starting the next tree. false restores the previous behaviour exactly.");
            // The config accepts 0–60 m; the getter still passes the stored value through
            // TreeBaseProtectRules.Normalize.
            protectRadius = config.Bind("Harvest", "BaseProtectRadius", 10f,
                new ConfigDescription("Never fell a standing tree when anything YOU built lies within this many metres of it or inside the cone it would fall into (fallen logs and stumps are still cleaned up). 0 switches the protection off.",
                    new AcceptableValueRange<float>(0f, 60f)));
            protectPeople = config.Bind("Harvest", "ProtectPeople", true,
                "Never drop a tree on a person: when the commander, another companion or a tame animal stands in the cone the tree would fall into (or right under it), the NPC waits, walks round to a stand whose cone is free of them, or leaves that tree for a while. false = ignore people.");
            swingFallbacks = config.Bind("Harvest", "SwingFallbacks", true,
                "When the stock swing guard refuses a swing at a log that lies in the ground: use the tool's stock overhead (secondary) attack when its own line is clear, let a ray that meets only the ground at the log's edge or the next log of a pile pass, and try up to three real swings if the guard still refuses while the log is within reach; stuck in a pile of logs (no stand point or path left, or standing on / surrounded by logs), chop the order's logs within reach from where it stands. false = the strict guard exactly as before.");
            species = config.Bind("Harvest", "NeverFellSpecies", "",
                "Comma-separated tree species the Wood job never fells, for example: Oak, Birch (English or Russian names: Beech, Oak, Birch, Pine, Fir, Swamp, Ygga, Ashlands). Empty = no restriction.");
        }

        /// <summary>
        /// Each getter reads its entry on every access, so a changed config value applies without
        /// another Initialize; an entry that is still null yields the default.
        /// </summary>
        public static bool FallSafety => fallSafety?.Value ?? true;
        public static bool SwingFallbacks => swingFallbacksOverride ?? swingFallbacks?.Value ?? true;
        public static void SetSwingFallbacksForTests(bool? value) => swingFallbacksOverride = value;
        public static bool ProtectPeople => PeopleOverride ?? protectPeople?.Value ?? true;
        /// <summary>
        /// Order of precedence: the override, then the normalized config value, then a normalized
        /// 10 when nothing is bound.
        /// </summary>
        public static float BaseProtectRadius => RadiusOverride ?? TreeBaseProtectRules.Normalize(protectRadius?.Value ?? 10f);

        /// <summary>
        /// Holds the raw string the cached list was parsed from; its starting value differs from
        /// the fallback "", so the first read parses even when the setting is empty or unbound.
        /// </summary>
        static string parsedFrom = "\u0001";
        static List<string> parsed = new List<string>();
        /// <summary>Parsed once per distinct config string; the parse runs again only
        /// when the value changes.</summary>
        public static IReadOnlyList<string> DeniedSpecies
        {
            get
            {
                string raw = species?.Value ?? "";
                // Ordinal comparison, so a change in letter case alone also triggers a new parse.
                if (!string.Equals(raw, parsedFrom, StringComparison.Ordinal))
                {
                    // The field is reassigned, so a list returned earlier is not altered by this
                    // step.
                    parsed = TreeSpeciesRules.Parse(raw);
                    parsedFrom = raw;
                }
                return parsed;
            }
        }
    }

    /// <summary>Registers and looks up the tree-safety texts and the wood item-source hints.</summary>
    internal static class TreeSafetyTranslationDefaults
    {
        /// <summary>
        /// Registers every TreeSafetyTexts entry, then a hint for each wood item that has one,
        /// under the key WoodItemSourceRules gives for that item.
        /// </summary>
        internal static void Register()
        {
            foreach (var t in TreeSafetyTexts.All)
                CompanionLocalization.RegisterDefaults(t.Key, t.Ru, t.En);
            foreach (string item in WoodItemSourceRules.Items())
                if (WoodItemSourceRules.TryGet(item, out var hint))
                    CompanionLocalization.RegisterDefaults(WoodItemSourceRules.KeyOf(item), hint.RuText, hint.EnText);
        }

        /// <summary>The localized hint for an item, prefixed with "; " (empty when
        /// there is nothing to say for that item).</summary>
        internal static string Hint(string item)
        {
            // Items without a hint give an empty string, so the result can be appended to a
            // message in every case.
            if (!WoodItemSourceRules.TryGet(item, out var hint)) return "";
            return "; " + CompanionLocalization.Text(WoodItemSourceRules.KeyOf(item), hint.RuText, hint.EnText);
        }
        internal static string Text(string key)
        { foreach (var t in TreeSafetyTexts.All) if (t.Key == key) return CompanionLocalization.Text(t.Key, t.Ru, t.En); return key; }
        /// <summary>
        /// Passes buildings as {0} and species as {1}.
        /// </summary>
        internal static string NoneEligible(int buildings, int species)
            => Format("tree.safety.none_eligible", buildings, species);
        internal static string NoneEligibleWhy(string why) => Format("tree.safety.none_eligible_why", why);
        static string Format(string key, params object[] args)
        { foreach (var t in TreeSafetyTexts.All) if (t.Key == key) return CompanionLocalization.Format(t.Key, t.Ru, t.En, args); return key; }
        /// <summary>
        /// Without a tree.safety.species entry, the bare name is returned instead of a formatted
        /// text.
        /// </summary>
        internal static string Species(string name)
        { foreach (var t in TreeSafetyTexts.All) if (t.Key == "tree.safety.species") return CompanionLocalization.Format(t.Key, t.Ru, t.En, name); return name; }
    }
}
