/*
 * Serves the idle behaviour's host settings. On the first property read, seven entries in the
 * plugin configuration's "Idle" section are bound, and each property then returns its entry's
 * value through the matching IdleActivityRules clamp. When an entry is null, the property uses its
 * own built-in default instead. The chat and why intervals are stored in minutes and converted to
 * seconds. Enabled differs from the rest: a diagnostic override can decide it without reading the
 * configuration at all.
 */
using System;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Host configuration of the idle behaviour: what a companion does when it found nothing to do
    /// for a while, and the interval at which it explains itself. Bound on first read; while no
    /// configuration is available the defaults are returned.
    /// </summary>
    internal static class IdleSettings
    {
        /// <summary>
        /// These entries remain null until binding succeeds, and each property falls back to its
        /// own default through ??, so a null entry reads as that default.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> chatChance;
        private static ConfigEntry<float> chatMinutes;
        private static ConfigEntry<float> whyMinutes;
        private static ConfigEntry<float> pauseSeconds;
        private static ConfigEntry<float> radius;
        private static ConfigEntry<float> quietSeconds;
        /// <summary>
        /// Becomes true only once a configuration file exists, and then stays true even when
        /// binding throws.
        /// </summary>
        private static bool bound;

        private static void EnsureBound()
        {
            // Binding happens once per session, on the first read that finds a configuration.
            if (bound) return;
            ConfigFile cfg = Plugin.Instance != null ? Plugin.Instance.Config : null;
            // Returns without setting bound while the plugin or its Config is missing, so a later
            // read tries to bind again.
            if (cfg == null) return;
            // Set before the try so that a failing Bind is not retried on every read; after a
            // failure the catch leaves every property serving its default.
            bound = true;
            try
            {
                // Enabled has no range, while the float entries carry AcceptableValueRange limits
                // and are clamped again by IdleActivityRules on every read.
                enabled = cfg.Bind("Idle", "Enabled", true,
                    "OWN FUNCTION (0.3, disclosed in the LC_DIAG journal as 'idle' lines): a companion that is"
                    + " at home with nothing to do (the autonomy chooser found no job: the stock is enough,"
                    + " nothing to gather, a pause after a failed try, no saved right) does small things"
                    + " instead of standing like a post: it sits for 30-90 seconds on a nearby chair, bench,"
                    + " stool or log bench, or on the ground beside a burning fire; it walks over to look at a"
                    + " workstation, a chest, a fire or the garden within Radius and stands there for a few"
                    + " seconds; and now and then, when you are near and quiet, it walks up to you and says"
                    + " one short line. It stops at once when you give any command, open its window, danger"
                    + " comes near, the chooser finds a job, it rains or night falls. It acts only while it"
                    + " holds a Stay post, or follows and stands beside you while you stand still; it never"
                    + " goes farther than Radius from the post and never moves a Guard. Sitting needs"
                    + " [Sit] WaitingSeat. false = it just stands.");
                // A chance between 0 and 1, and 0 turns chatting off. The property passes the
                // value, or 0.2 when the entry is null, through ClampChatChance.
                chatChance = cfg.Bind("Idle", "ChatChance", 0.2f,
                    new ConfigDescription(
                        "Chance (0 to 1) that an idle activity is a short chat when one is possible: you are"
                        + " within 8 m, standing still, with no menu open and not fighting, and the last chat"
                        + " line is at least ChatIntervalMinutes old. 0 = it never walks up to you to talk.",
                        new AcceptableValueRange<float>(0f, 1f)));
                // Stored in minutes within 10 to 120. The property multiplies by 60 before
                // clamping, so the default of 10 becomes 600 seconds.
                chatMinutes = cfg.Bind("Idle", "ChatIntervalMinutes", 10f,
                    new ConfigDescription(
                        "Shortest time, in minutes, between two chat lines of one idle companion (never below 10).",
                        new AcceptableValueRange<float>(10f, 120f)));
                // Also stored in minutes, within 15 to 240. The default of 15 reaches
                // ClampWhyInterval as 900 seconds.
                whyMinutes = cfg.Bind("Idle", "WhyIntervalMinutes", 15f,
                    new ConfigDescription(
                        "Shortest time, in minutes, between two 'why I am idle' lines, such as 'Nothing to do for"
                        + " now: the stock is enough.' (never below 15). The reason is the autonomy chooser's"
                        + " own wording.",
                        new AcceptableValueRange<float>(15f, 240f)));
                // Seconds between two idle activities, within 20 to 900. It is read unconverted
                // and passed through ClampPause.
                pauseSeconds = cfg.Bind("Idle", "PauseSeconds", 90f,
                    new ConfigDescription(
                        "Seconds an idle companion stands still between two idle activities.",
                        new AcceptableValueRange<float>(20f, 900f)));
                // The distance in metres from the Stay post, or from the player, within 4 to 30.
                // It is passed through ClampRadius.
                radius = cfg.Bind("Idle", "Radius", 14f,
                    new ConfigDescription(
                        "How far, in metres, an idle activity may take the companion from its Stay post (or"
                        + " from you, when it follows and you stand still).",
                        new AcceptableValueRange<float>(4f, 30f)));
                // Seconds of quiet before the first idle activity, within 30 to 1800. It is passed
                // through ClampQuiet.
                quietSeconds = cfg.Bind("Idle", "QuietSeconds", 90f,
                    new ConfigDescription(
                        "Seconds the companion must have stood quiet (no order, danger, conversation or fresh"
                        + " command; a following companion also needs you standing still) before its first"
                        + " idle activity.",
                        new AcceptableValueRange<float>(30f, 1800f)));
                // Runs only after all seven Binds succeed, so the logged values are the bound
                // ones. Because bound is already true, it is written once per session.
                BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.Idle").LogInfo(
                    "LC_DIAG idle: idle behaviour (own function, 0.3) Enabled=" + enabled.Value
                    + ", radius " + radius.Value + " m, pause " + pauseSeconds.Value
                    + " s, quiet " + quietSeconds.Value + " s, chat chance " + chatChance.Value
                    + ", chat every >= " + chatMinutes.Value + " min, why every >= " + whyMinutes.Value
                    + " min; every start, end and spoken line is an 'idle' event of the LC_DIAG journal,"
                    + " 'lc_autowork status' prints the idle line");
            }
            catch (Exception)
            {
                // Defaults stay readable.
                enabled = null; quietSeconds = null; radius = null; pauseSeconds = null;
                // Clears all seven entries, including any that were bound before the failure, so
                // the properties never mix configured values with defaults.
                whyMinutes = null; chatMinutes = null; chatChance = null;
            }
        }

        /// <summary>
        /// Diagnostics only: null = the configuration decides; a value wins over it.
        /// </summary>
        internal static bool? EnabledOverride { get; set; }

        /// <summary>
        /// EnabledOverride is checked before EnsureBound, so an override answers without binding.
        /// With no override and no entry, the result is true.
        /// </summary>
        internal static bool Enabled { get { if (EnabledOverride.HasValue) return EnabledOverride.Value; EnsureBound(); return enabled?.Value ?? true; } }
        /// <summary>Chance of a chat instead of a look-over.</summary>
        internal static float ChatChance { get { EnsureBound(); return IdleActivityRules.ClampChatChance(chatChance?.Value ?? 0.2f); } }
        /// <summary>Minimum interval between two chat lines, in seconds.</summary>
        internal static double ChatIntervalSeconds { get { EnsureBound(); return IdleActivityRules.ClampChatInterval((chatMinutes?.Value ?? 10f) * 60d); } }
        /// <summary>Minimum interval between two 'why' lines, in seconds.</summary>
        internal static double WhyIntervalSeconds { get { EnsureBound(); return IdleActivityRules.ClampWhyInterval((whyMinutes?.Value ?? 15f) * 60d); } }
        /// <summary>Pause between two idle activities, in seconds.</summary>
        internal static double PauseSeconds { get { EnsureBound(); return IdleActivityRules.ClampPause(pauseSeconds?.Value ?? 90f); } }
        /// <summary>Radius around the post or the player, in metres.</summary>
        internal static float Radius { get { EnsureBound(); return IdleActivityRules.ClampRadius(radius?.Value ?? 14f); } }
        /// <summary>Standing quiet before the first idle activity, in seconds.</summary>
        internal static float QuietSeconds { get { EnsureBound(); return IdleActivityRules.ClampQuiet(quietSeconds?.Value ?? 90f); } }
    }
}
