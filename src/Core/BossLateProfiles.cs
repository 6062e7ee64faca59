/*
 * Finds the late-boss profile whose prefab or id matches the given name, ignoring case, among
 * three fixed profiles.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The late bosses with their own rules, found by prefab or id.</summary>
    public static class BossLateProfiles
    {
        public static BossLateProfile For(string boss)
        {
            if (string.IsNullOrEmpty(boss)) return null;
            // Profiles are checked in this order, and the first whose prefab or id matches is
            // returned. An unknown, null or empty name gives null.
            foreach (BossLateProfile profile in new[] { BossYagluthRules.Profile, BossQueenRules.Profile, BossFaderRules.Profile })
            {
                if (string.Equals(profile.Prefab, boss, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(profile.Id, boss, StringComparison.OrdinalIgnoreCase)) return profile;
            }
            return null;
        }
    }
}
