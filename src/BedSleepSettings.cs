/*
 * Binds BepInEx config entries for companion sleep and bed behaviour in the "Sleep" and "Bed"
 * sections, and exposes each entry as a static property. Initialize must run before the properties
 * reflect the config file. Until then every property returns a hard-coded default equal to its
 * bind default. SearchRadius is additionally passed through the Core BedChoiceRules.ClampRadius
 * before use.
 */
using System;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;

namespace Altarex.Valheim.LivingCompanion
{
    public static class BedSleepSettings
    {
        /// <summary>
        /// Each field stays null until Initialize binds it. The properties below depend on that
        /// null to fall back to defaults.
        /// </summary>
        private static ConfigEntry<bool> sleepEnabled;
        private static ConfigEntry<bool> claimBed;
        private static ConfigEntry<bool> respawnAtBed;
        private static ConfigEntry<bool> tombstone;
        private static ConfigEntry<bool> routineSleep;
        private static ConfigEntry<bool> nightGuard;
        private static ConfigEntry<bool> morningReport;
        private static ConfigEntry<bool> breakfastChest;
        private static ConfigEntry<bool> eveningSeat;
        private static ConfigEntry<bool> buildBed;
        private static ConfigEntry<float> radius;

        /// <summary>
        /// A null config throws immediately, before any entry is bound, so a failed call leaves
        /// every field null.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            sleepEnabled = config.Bind("Sleep", "Enabled", true,
                "When YOU lie down in a bed (stock Player.InBed) at a time when sleeping is "
                + "possible, an idle companion (Follow/Stay/Guard) walks to its own claimed bed "
                + "or claims the nearest free one, lies down and stands up where it lay when you "
                + "get up, the day comes, a threat or damage appears, a command arrives or after "
                + "a hard time limit. It never blocks or triggers the stock night skip. Off: the "
                + "companion keeps following you.");
            // AcceptableValueRange makes BepInEx clamp stored values into 5 to 60. The property
            // clamps the value again through the Core rules.
            radius = config.Bind("Sleep", "SearchRadius", 30f, new ConfigDescription(
                "Beds farther than this many metres from you are not considered (also limited "
                + "to 1.5x from the companion).",
                new AcceptableValueRange<float>(5f, 60f)));
            routineSleep = config.Bind("Sleep", "RoutineSleep", true,
                "With your EXISTING rest-at-home permission (the daily routine) an idle "
                + "companion goes to its own claimed bed near home at night and gets up at dawn, "
                + "even when you are not in bed. No permission = it never does this. It stops at "
                + "once for a threat, damage, a command or when you go far from home.");
            // NightGuard is one of only two options that default to off. Its property fallback is
            // also false.
            nightGuard = config.Bind("Sleep", "NightGuard", false,
                "Option: while you lie in a bed the companion does not lie down but stands guard "
                + "beside it and warns you in words about enemies (at most six warnings per "
                + "night). Combat logic always has priority. Off: it sleeps next to you.");
            morningReport = config.Bind("Sleep", "MorningReport", true,
                "After a real night (it slept or guarded for a while) the companion says good "
                + "morning, how the night went and what it eats for breakfast. It never reports "
                + "a nap.");
            // The second default-off option. The property fallback for BreakfastFromChest is
            // likewise false.
            breakfastChest = config.Bind("Sleep", "BreakfastFromChest", false,
                "When it wakes hungry, has no food and your automatic-food right is on, it "
                + "queues the SAME take errand your economy window uses for a chest you granted "
                + "the take right on (one item list entry that is food). Off: it only tells you "
                + "it is hungry.");
            eveningSeat = config.Bind("Sleep", "EveningSeat", true,
                "With your existing rest-at-home permission the companion sits on a chair, "
                + "stool or bench near its home fire in the evening instead of standing. It gets "
                + "up for a threat, damage, a command or when the evening is over.");
            // The remaining entries belong to the "Bed" section rather than "Sleep", so their keys
            // in the config file sit under a different heading.
            buildBed = config.Bind("Bed", "BuildOwnBed", true,
                "When its home has no bed it may build one inside an existing roofed place with "
                + "the existing building engine (the real recipe, hammer, a workbench in range). "
                + "Needs the Build right in the Rights tab (off by default), so it never builds "
                + "on silence.");
            claimBed = config.Bind("Bed", "ClaimFreeBed", true,
                "The companion may claim a FREE bed (owner 0) through the stock bed owner RPC "
                + "with its own owner id and name, like a player does when he uses it. A bed "
                + "already claimed by a player or another companion is never touched. Off: it "
                + "uses only a bed it already owns.");
            respawnAtBed = config.Bind("Bed", "RespawnAtBed", true,
                "When a new companion body appears (the automatic respawn after a death, or "
                + "lc_spawn) and the previous one had a claimed bed that is loaded, intact and "
                + "near you, the new body appears at that bed; otherwise (automatic respawn: at "
                + "its home, then at your own spawn point) next to you as before.");
            tombstone = config.Bind("Bed", "TombstonePin", true,
                "When the companion dies and drops its gear, a pin (stock Death icon, name "
                + "starts with [LC]) marks the place on your map until the gear is recovered. "
                + "Follows the global [MapMarkers] Enabled switch.");
        }

        /// <summary>
        /// The null-conditional fallback keeps these properties usable before Initialize. For
        /// example, an early read gives Enabled true and NightGuard false.
        /// </summary>
        public static bool Enabled => sleepEnabled?.Value ?? true;
        public static bool RoutineSleep => routineSleep?.Value ?? true;
        public static bool NightGuard => nightGuard?.Value ?? false;
        public static bool MorningReport => morningReport?.Value ?? true;
        public static bool BreakfastFromChest => breakfastChest?.Value ?? false;
        public static bool EveningSeat => eveningSeat?.Value ?? true;
        public static bool BuildOwnBed => buildBed?.Value ?? true;
        public static bool ClaimFreeBed => claimBed?.Value ?? true;
        public static bool RespawnAtBed => respawnAtBed?.Value ?? true;
        public static bool TombstonePin => tombstone?.Value ?? true;
        /// <summary>
        /// Without a bound entry, 30 is passed to ClampRadius. Callers always receive the clamped
        /// value, and BedSleepDialogue doubles it when answering where the bed is.
        /// </summary>
        public static float SearchRadius
            => BedChoiceRules.ClampRadius(radius?.Value ?? 30f);
    }
}
