/*
 * Binds the companion's death and respawn options in the config file's Death section and exposes
 * them as static properties. Before Initialize runs, each property returns the same default it
 * binds with. The respawn delay and checkpoint interval also go through their rule clamps, and
 * Mode is derived from AutoRespawn.
 */
using System;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core.Death;

namespace Altarex.Valheim.LivingCompanion
{
    public static class SoulSettings
    {
        /// <summary>
        /// Null until Initialize binds them; the properties below fall back to defaults while they
        /// are null.
        /// </summary>
        private static ConfigEntry<bool>? autoRespawn;
        private static ConfigEntry<bool>? autoRecovery;
        private static ConfigEntry<bool>? tombstone;
        private static ConfigEntry<float>? delay;
        private static ConfigEntry<float>? checkpoint;
        private static ConfigEntry<float>? soloDistance;

        public static void Initialize(ConfigFile config)
        {
            // A missing config throws instead of silently leaving every option on its default.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            autoRespawn = config.Bind("Death", "AutoRespawn", true,
                "After the companion dies, a NEW body is created by itself at its remembered bed (else its home, else your own spawn point, else next to you) after RespawnDelaySeconds, with an empty pack and its soul restored (name, skills, rights, role, home, memory snapshot). It never makes a second body, never while you are away from the world and never after you summoned one by hand. Off: no body is created by itself, only lc_spawn makes one (the tombstone and the typed recovery order still work; AutoRecovery only acts for a respawned body). lc_respawn on/off overrides this for your character.");
            // The config limits the base delay to 10–3600 s; the doubling and the 900 s cap
            // described in the text are not applied here.
            delay = config.Bind("Death", "RespawnDelaySeconds", 90f, new ConfigDescription(
                "World seconds between the death and the new body. Each death that follows the previous one within one in-game day doubles it (up to 900 s); after five deaths in a row the respawn is suspended until you say lc_respawn now.",
                new AcceptableValueRange<float>(10f, 3600f)));
            tombstone = config.Bind("Death", "Tombstone", true,
                "When the companion dies its belongings are put into a real stock tombstone (Container, owner = the companion) instead of being thrown on the ground, so they do not despawn and show as a grave. If the tombstone cannot be created, or your character data cannot record it, the old drop on the ground is used.");
            autoRecovery = config.Bind("Death", "AutoRecovery", true,
                "The respawned body fetches its belongings from the tombstone by itself when the recovery planner calls the way low-risk; with a risk it asks for your confirmation, after repeated deaths at one place or too far it asks you to come along. It opens the tombstone with the companion's own take function (the stock owner check is bypassed, counts are verified before anything is credited). Off: only the order the commander gives (the legacy recovery).");
            // Accepted range is 30–160 m.
            soloDistance = config.Bind("Death", "RecoveryMaxDistance", 90f, new ConfigDescription(
                "Farthest metres the body goes alone for its belongings. The area around you must be loaded to see what waits there, so the hard cap is 160 m; farther or unloaded sites need you to come along.",
                new AcceptableValueRange<float>(30f, 160f)));
            // Accepted range is 30–900 s.
            checkpoint = config.Bind("Death", "SoulCheckpointSeconds", 120f, new ConfigDescription(
                "How often (real seconds, only while the companion is loaded, calm and fully read back) its soul is copied into your character data. A death uses the last copy plus a final one taken at the moment of death.",
                new AcceptableValueRange<float>(30f, 900f)));
        }

        /// <summary>
        /// Stays true before Initialize.
        /// </summary>
        public static bool AutoRespawn => autoRespawn?.Value ?? true;

        /// <summary>
        /// The bound value is clamped again by SoulRespawnRules, on top of the config range.
        /// </summary>
        public static float RespawnDelaySeconds => SoulRespawnRules.ClampBaseDelay(delay?.Value ?? 90f);

        public static bool Tombstone => tombstone?.Value ?? true;

        public static bool AutoRecovery => autoRecovery?.Value ?? true;

        /// <summary>Farthest distance the body goes alone for its belongings.</summary>
        public static float RecoveryMaxDistance => soloDistance?.Value ?? 90f;

        /// <summary>
        /// Clamped by SoulCheckpointRules, with 120 s used before Initialize.
        /// </summary>
        public static float CheckpointSeconds => SoulCheckpointRules.Clamp(checkpoint?.Value ?? 120f);

        /// <summary>
        /// Derived on each read from AutoRespawn, so it follows later config changes.
        /// </summary>
        public static DeathMode Mode => DeathModel.ModeFor(AutoRespawn);
    }
}
