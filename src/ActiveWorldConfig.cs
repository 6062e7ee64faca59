/*
 * Maps the [ActiveWorld] configuration entries onto an ActiveWorldSettings object that the rest of
 * the mod reads. Initialize binds every entry with its default taken from a fresh
 * ActiveWorldSettings, so the config file and the built-in snapshot always start out the same. It
 * then hooks the file's SettingChanged event so that any later change rebuilds the whole snapshot
 * through Read. Read copies each entry across and converts the one value the file keeps in
 * different units.
 */
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The [ActiveWorld] section: whether a companion may work far from the player with its area kept
    /// loaded, and the limits of that (distance, time, companions, zones, frame rate). Settings is a
    /// fresh snapshot after every change of an entry, so readers never see a half-updated set.
    /// Before Initialize it holds the built-in defaults.
    /// </summary>
    internal static class ActiveWorldConfig
    {
        /// <summary>
        /// Bound only in Initialize and null until then; Read treats a null entry as "not
        /// initialized yet" and returns defaults.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> rightDefault;
        private static ConfigEntry<bool> allowDebugTrips;
        private static ConfigEntry<int> maxNpcs;
        private static ConfigEntry<float> maxDistance;
        private static ConfigEntry<float> maxContinuousMinutes;
        private static ConfigEntry<float> cooldownSeconds;
        private static ConfigEntry<int> ringZones;
        private static ConfigEntry<int> maxExtraZones;
        private static ConfigEntry<int> maxInjectedObjects;
        private static ConfigEntry<float> minFps;
        private static ConfigEntry<float> patchBudgetMs;

        /// <summary>
        /// Swapped for a new object on every read and never changed in place, so a reader holding a
        /// reference keeps one consistent set.
        /// </summary>
        internal static ActiveWorldSettings Settings { get; private set; } = new ActiveWorldSettings();

        internal static void Initialize(ConfigFile config)
        {
            // A fresh settings object supplies every default below, so no default is written out
            // twice.
            var d = new ActiveWorldSettings();
            enabled = config.Bind("ActiveWorld", "Enabled", d.Enabled,
                "Far work without you: a companion with the right to go far may leave the loaded area alone, and its area is kept loaded while it works there. false = it only goes far together with you.");
            rightDefault = config.Bind("ActiveWorld", "RightDefault", d.RightDefault,
                "The right to go far for a companion whose commander never chose: true = granted by default, false = it waits for your word.");
            allowDebugTrips = config.Bind("ActiveWorld", "AllowDebugTrips", d.AllowDebugTrips,
                "Allow the test trips of the diagnostics console.");
            maxNpcs = config.Bind("ActiveWorld", "MaxNpcs", d.MaxNpcs,
                new ConfigDescription("How many companions may keep a far area loaded at once.", new AcceptableValueRange<int>(1, 4)));
            maxDistance = config.Bind("ActiveWorld", "MaxDistanceMeters", d.MaxDistanceMeters,
                new ConfigDescription("How far from you a companion may work alone, metres.", new AcceptableValueRange<float>(100f, 2000f)));
            // The file shows minutes while the settings keep seconds; a default of 600 seconds
            // would appear here as 10.
            maxContinuousMinutes = config.Bind("ActiveWorld", "MaxContinuousMinutes", (float)(d.MaxContinuousSeconds / 60d),
                new ConfigDescription("Longest far stay before the companion comes back, minutes.", new AcceptableValueRange<float>(1f, 120f)));
            // The cast narrows the settings' wider numeric type to the float the entry is bound
            // as.
            cooldownSeconds = config.Bind("ActiveWorld", "CooldownSeconds", (float)d.CooldownSeconds,
                new ConfigDescription("Pause between two far stays, seconds.", new AcceptableValueRange<float>(0f, 600f)));
            ringZones = config.Bind("ActiveWorld", "RingZones", d.RingZones,
                new ConfigDescription("Zones kept loaded around the companion in each direction.", new AcceptableValueRange<int>(0, 2)));
            maxExtraZones = config.Bind("ActiveWorld", "MaxExtraZones", d.MaxExtraZones,
                new ConfigDescription("Most zones kept loaded beyond the player's own.", new AcceptableValueRange<int>(1, 25)));
            maxInjectedObjects = config.Bind("ActiveWorld", "MaxInjectedObjects", d.MaxInjectedObjects,
                new ConfigDescription("Most world objects the kept zones may add.", new AcceptableValueRange<int>(500, 20000)));
            minFps = config.Bind("ActiveWorld", "MinFps", d.MinFps,
                new ConfigDescription("Below this frame rate far work is held back, and below half of it released at once.", new AcceptableValueRange<float>(10f, 120f)));
            patchBudgetMs = config.Bind("ActiveWorld", "PatchBudgetMs", (float)d.PatchBudgetMs,
                new ConfigDescription("Time the keep-loaded work may take per frame, milliseconds.", new AcceptableValueRange<float>(0.5f, 10f)));
            // Fires for a change to any entry in the whole config file, not only this section, and
            // each time the full snapshot is rebuilt.
            config.SettingChanged += (_, __) => Settings = Read();
            // SettingChanged covers only later edits, so the values loaded from the file are read
            // once here.
            Settings = Read();
        }

        private static ActiveWorldSettings Read()
        {
            var s = new ActiveWorldSettings();
            // Before Initialize has bound the entries, the defaults are returned unchanged.
            if (enabled == null) return s;
            s.Enabled = enabled.Value;
            s.RightDefault = rightDefault.Value;
            s.AllowDebugTrips = allowDebugTrips.Value;
            s.MaxNpcs = maxNpcs.Value;
            s.MaxDistanceMeters = maxDistance.Value;
            // Minutes back to seconds: an entry of 1.5 becomes 90.
            s.MaxContinuousSeconds = maxContinuousMinutes.Value * 60d;
            s.CooldownSeconds = cooldownSeconds.Value;
            s.RingZones = ringZones.Value;
            s.MaxExtraZones = maxExtraZones.Value;
            s.MaxInjectedObjects = maxInjectedObjects.Value;
            s.MinFps = minFps.Value;
            s.PatchBudgetMs = patchBudgetMs.Value;
            return s;
        }
    }
}
