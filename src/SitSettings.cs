/*
 * Binds the three Sit config entries and exposes them as static properties. Before Initialize
 * runs, the getters fall back to true, true and 45 seconds. Initialize also binds
 * RemoteKeeperSettings from the same config file.
 */
using System;
using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion;

// The Sit section of the config: resting at a fire, the idle waiting seat and its delay.
public static class SitSettings
{
    private static ConfigEntry<bool> restSitting;
    private static ConfigEntry<bool> waitingSeat;
    private static ConfigEntry<float> waitSeconds;

    public static void Initialize(ConfigFile config)
    {
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        restSitting = config.Bind("Sit", "RestSitting", true,
            "The companion sits down beside a burning fire to rest (the stock Player rule: sitting or sheltered, near a fire, dry, warm, safe). Off: it only rests under a roof and never sits at a fire.");
        waitingSeat = config.Bind("Sit", "WaitingSeat", true,
            "A companion that holds a post (Stay) and has been idle for a while walks to a nearby chair, bench or stool and sits beside it, and stands up politely when you come close or talk to it. Off: it just stands.");
        waitSeconds = config.Bind("Sit", "WaitSeconds", 45f, new ConfigDescription(
            "How many seconds an idle companion at its post waits before it looks for a seat.",
            new AcceptableValueRange<float>(15f, 600f)));

        // Calling SitSettings.Initialize is what sets up RemoteKeeperSettings as well.
        RemoteKeeperSettings.Initialize(config);
    }

    public static bool RestSitting => restSitting?.Value ?? true;

    public static bool AlwaysRested => CompanionSettings.AlwaysRested;

    public static bool WaitingSeat => waitingSeat?.Value ?? true;

    public static float WaitSeconds
    {
        get
        {
            var seconds = waitSeconds?.Value ?? 45f;
            // Out-of-range values are corrected here as well as by the bound range. NaN or
            // anything below 15 becomes the 45 default rather than 15, and anything above 600 is
            // capped. For example, 10 gives 45, 900 gives 600 and 30 stays 30.
            if (float.IsNaN(seconds) || seconds < 15f)
            {
                return 45f;
            }

            return Math.Min(600f, seconds);
        }
    }
}
