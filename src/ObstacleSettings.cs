/*
 * Exposes the obstacle-ladder switches and numbers as static properties backed by BepInEx config
 * entries that are bound lazily. Each getter calls EnsureBound and then returns the entry's value,
 * or its own literal default when the entry is null. The three numeric values also pass through
 * Core normalisers on every read. While Plugin.Instance or its Config is missing, reads return
 * defaults and binding is tried again on the next read. Once a config is found, binding is
 * attempted only that once.
 */
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;


namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Obstacle ladder settings [1.6s61] with constant defaults.
    /// The configuration exists only after `Plugin` awakens, so every read is
    /// bound-once and guarded. A read that comes before then returns the default,
    /// and the values are bound on the first read after the configuration exists.
    /// </summary>
    internal static class ObstacleSettings
    {
        /// <summary>
        /// Each entry stays null until binding succeeds, and is reset to null if binding throws.
        /// </summary>
        private static ConfigEntry<bool>? enabled;
        private static ConfigEntry<bool>? breakNatural;
        private static ConfigEntry<bool>? buildWay;
        private static ConfigEntry<bool>? fillDitch;
        private static ConfigEntry<float>? protectRadius;
        private static ConfigEntry<float>? followBreakDelay;
        private static ConfigEntry<float>? detourBudget;
        /// <summary>
        /// Becomes true only once a config exists, and stays true even when binding threw.
        /// </summary>
        private static bool bound;

        private static void EnsureBound()
        {
            if (bound)
            {
                return;
            }

            // A missing plugin instance and a missing Config are handled the same way: the
            // defaults stand and nothing is latched.
            var config = Plugin.Instance != null ? Plugin.Instance.Config : null;
            if (config == null)
            {
                return;
            }

            // The flag is set before the Bind calls, so a throwing Bind is not retried on every
            // property read.
            bound = true;
            try
            {
                // All seven entries share the "Obstacles" section. The description strings are the
                // text shown to users in the config file.
                enabled = config.Bind(
                    "Obstacles",
                    "Enabled",
                    true,
                    "Obstacle ladder for a blocked walk: step over / jump low blockers (log, low wall piece, ledge, small rock) when "
                    + "the real jump geometry, landing and stamina allow it, then (BreakNatural) break a natural rock or tree with the "
                    + "right tool when there is no other choice. false = no obstacle handling at all.");
                breakNatural = config.Bind(
                    "Obstacles",
                    "BreakNatural",
                    true,
                    "May the ladder break a NATURAL blocker (rock, ore outcrop, tree, log, stump) with a pickaxe or axe the body carries, "
                    + "through the ordinary harvest executor, when there is no way round and no jump? Needs the commander's harvest right "
                    + "(campaign autonomy right); without it the body says what blocks the way and asks. Never player-built pieces, wards, "
                    + "locations, altars, containers, ships.");
                buildWay = config.Bind(
                    "Obstacles",
                    "BuildWay",
                    true,
                    "May the ladder build a short flight of stock wooden stairs over a ledge or cliff step that blocks a route (no detour, "
                    + "no jump, nothing to break)? Needs the commander's BUILD right (campaign build right, default off), a hammer, the "
                    + "workbench in range and wood in the pack; the building engine's own site rules (ward, no-build place, interior) apply. "
                    + "false = never builds a way.");
                fillDitch = config.Bind(
                    "Obstacles",
                    "FillDitch",
                    false,
                    "May the ladder fill a ditch (1.5 m deep, 6 m long at most) that blocks a route with the Hoe's real 'raise ground' "
                    + "(costs the piece's stone at a workbench, paid from the pack) and 'level ground'? Changes the terrain, so it is off "
                    + "by default: needs this switch AND the commander's BUILD right, a hoe, stone, a workbench in range, no ward / "
                    + "location / dungeon / water / player building near (ProtectRadius plus the op radius). false = a ditch is reported, never filled.");
                protectRadius = config.Bind(
                    "Obstacles",
                    "ProtectRadius",
                    10f,
                    "Metres around anything the player built within which the ladder never breaks a rock or tree (the same rule as the tree-felling base "
                    + "protection). 0 switches this one rule off.");
                // Bind is given no accepted range, so the 5-300 stated in the text is applied only
                // by the getter's normaliser.
                followBreakDelay = config.Bind(
                    "Obstacles",
                    "FollowBreakDelay",
                    20f,
                    "A body that follows the commander breaks nothing to keep up unless it has been blocked this many seconds (it waits for the commander's route "
                    + "instead). 5-300.");
                detourBudget = config.Bind(
                    "Obstacles",
                    "DetourBudget",
                    30f,
                    "A way round that is at most this many metres longer than the blocked line is preferred to jumping or breaking. 0-120.");
            }
            catch (System.Exception)
            {
                // An unusable configuration file must never fail the read path; the
                // defaults below stand.
                enabled = null;
                // Entries bound before the throw are dropped as well, so every setting falls back
                // to its default together.
                breakNatural = null;
                buildWay = null;
                fillDitch = null;
                protectRadius = null;
                followBreakDelay = null;
                detourBudget = null;
            }
        }

        internal static bool Enabled
        {
            get
            {
                EnsureBound();

                // The fallback defaults here and below repeat the Bind defaults: true, true, true,
                // false, 10, 20 and 30.
                return enabled?.Value ?? true;
            }
        }

        internal static bool BreakNatural
        {
            get
            {
                EnsureBound();

                return breakNatural?.Value ?? true;
            }
        }

        internal static bool BuildWay
        {
            get
            {
                EnsureBound();

                return buildWay?.Value ?? true;
            }
        }

        internal static bool FillDitch
        {
            get
            {
                EnsureBound();

                // FillDitch is the only switch whose fallback is false.
                return fillDitch?.Value ?? false;
            }
        }

        internal static float ProtectRadius
        {
            get
            {
                EnsureBound();

                // Both the configured value and the fallback 10 go through
                // TreeBaseProtectRules.Normalize on each read, so a hand-edited value is
                // normalised when it is read, not when it is bound.
                return TreeBaseProtectRules.Normalize(protectRadius?.Value ?? 10f);
            }
        }

        internal static float FollowBreakDelay
        {
            get
            {
                EnsureBound();

                // Clamping of the delay is left to ObstacleLadderRules.NormalizeFollowDelay, which
                // also receives the fallback.
                return ObstacleLadderRules.NormalizeFollowDelay(followBreakDelay?.Value ?? 20f);
            }
        }

        internal static float DetourBudget
        {
            get
            {
                EnsureBound();

                // The detour budget is normalised the same way by NormalizeDetourBudget.
                return ObstacleLadderRules.NormalizeDetourBudget(detourBudget?.Value ?? 30f);
            }
        }
    }
}
