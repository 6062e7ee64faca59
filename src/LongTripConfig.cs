/*
 * Binds the far-trip options of the Trips section to a BepInEx config file and folds their current
 * values into one LongTripSettings snapshot that other code reads. Until Initialize runs, Bound is
 * false and Settings holds LongTripSettings.Default. A SettingChanged handler rebuilds the
 * snapshot only for changes in this section. Refresh falls back to each binding's own default for
 * any entry that is still null. The two walk-home override integers are plain shared statics,
 * outside both the config file and the snapshot.
 */
using System;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Config entries for the far work-order loop. <see cref="Settings"/> is the leaf settings for the
    /// rest of the code and refreshes on every change in this section.
    /// </summary>
    internal static class LongTripConfig
    {
        internal const string Section = "Trips";

        private static ConfigEntry<bool> farLoop;
        private static ConfigEntry<bool> nightStop;
        private static ConfigEntry<bool> resume;
        private static ConfigEntry<bool> recall;
        private static ConfigEntry<float> recallLoad;
        private static ConfigEntry<float> recallCooldown;
        private static ConfigEntry<float> recallDistance;
        private static ConfigEntry<float> recallCharge;
        /// <summary>
        /// Written by HaulHomeProbe and read back through it; neither is saved to the config file
        /// nor copied into Settings.
        /// </summary>
        internal static int HomeSegmentOverride;
        internal static int HomeTripLoadOverride;

        /// <summary>
        /// Becomes true once Initialize has bound farLoop, the first entry it binds.
        /// </summary>
        internal static bool Bound => farLoop != null;

        internal static void Initialize(ConfigFile config)
        {
            // A null file is rejected before any entry is bound, so Bound stays false after the
            // exception.
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            farLoop = config.Bind(
                Section,
                "FarLoop",
                true,
                "Allow far work orders with delivery ('collect 100 wood 500 m away and deliver it to the chest', "
                + "'собери 100 дерева за 500 м и доставь в сундук'): the companion walks to a forest at that "
                + "distance, gathers until its pack reaches the deposit line, brings the load to the permitted "
                + "chest at the base, and goes out again until the goal is done. It still needs [ActiveWorld] "
                + "Enabled, the per-companion right to go far on its own and a singleplayer/host world without "
                + "other players. false: such orders are refused with a reason.");
            nightStop = config.Bind(
                Section,
                "NightStop",
                true,
                "At dusk the far loop starts no new work: it finishes the portion in hand, brings the load home "
                + "and waits for dawn, then goes on by itself. false: it works through the night (walks are "
                + "still held at night by the long-walk rules).");
            resume = config.Bind(
                Section,
                "ResumeAfterReload",
                true,
                "After a game reload the far loop goes on by itself when its saved record is intact, belongs to "
                + "this world, companion and commander, is not older than 30 days and the companion's body "
                + "exists near you. false: the goal stays paused until you say 'continue'.");
            recall = config.Bind(
                Section,
                "RecallTeleport",
                false,
                "OWN FUNCTION, OFF by default. When ON the companion moves itself to the chest at the base "
                + "(the same body move the portal-follow code uses) when its pack is full, instead of walking "
                + "the way home; it walks back out. Never in combat or danger, in water, on a ship, inside, "
                + "overloaded, within the cooldown, on a short way, or without a safe loaded landing at the "
                + "base; it also needs the per-companion right to go far on its own.");
            // BepInEx keeps the value inside the acceptable range, so a stored 500 is brought down
            // to 300. The next three entries are limited the same way.
            recallLoad = config.Bind(
                Section,
                "RecallMaxLoad",
                200f,
                new ConfigDescription(
                    "Heaviest load (kg) the companion carries into a recall teleport; heavier it walks home.",
                    new AcceptableValueRange<float>(20f, 300f)));
            recallCooldown = config.Bind(
                Section,
                "RecallCooldownSeconds",
                180f,
                new ConfigDescription(
                    "Seconds between two recall teleports of one companion.",
                    new AcceptableValueRange<float>(30f, 1800f)));
            recallDistance = config.Bind(
                Section,
                "RecallMinDistance",
                150f,
                new ConfigDescription(
                    "Shortest way home (metres) that is worth a recall teleport; shorter ways are walked.",
                    new AcceptableValueRange<float>(100f, 1000f)));
            recallCharge = config.Bind(
                Section,
                "RecallChargeSeconds",
                6f,
                new ConfigDescription(
                    "Visible charge time (seconds) before a recall teleport: the companion stands still, "
                    + "says so, and only then moves.",
                    new AcceptableValueRange<float>(3f, 20f)));

            // The section test keeps edits in other sections from rebuilding the snapshot, and any
            // change in this section replaces the whole snapshot.
            config.SettingChanged += (_, changed) =>
            {
                if (changed.ChangedSetting.Definition.Section == Section)
                    Refresh();
            };
            // This first Refresh swaps the Default snapshot for the bound values without waiting
            // for a change event.
            Refresh();
        }

        internal static void Refresh()
        {
            // Each fallback repeats the value the matching Bind call uses. Called before
            // Initialize, Refresh builds the snapshot from true, true, true, false, 200, 180, 150
            // and 6.
            Settings = LongTripSettings.Create(
                farLoop?.Value ?? true,
                nightStop?.Value ?? true,
                resume?.Value ?? true,
                recall?.Value ?? false,
                recallLoad?.Value ?? 200f,
                recallCooldown?.Value ?? 180f,
                recallDistance?.Value ?? 150f,
                recallCharge?.Value ?? 6f);
        }

        /// <summary>
        /// Replaced as a whole by Refresh, so a reader holding the old reference keeps the old
        /// values.
        /// </summary>
        internal static LongTripSettings Settings { get; private set; } = LongTripSettings.Default;
    }
}
