using System;
using System.Collections.Generic;
using System.Linq;

namespace LivingCompanion.Core
{
    public static class DungeonRiskRules
    {
        /// <summary>Damage types that armour or mead can protect against.</summary>
        public static readonly IReadOnlyList<string> ProtectableDamage = Array.AsReadOnly(new[] { "fire", "frost", "poison" });

        /// <summary>
        /// Lists the equipment the companion lacks for a dungeon: "Weapon", "Food", "Light",
        /// "ExitPlan", "Key:ITEM" for each key the doors ask for and the inventory lacks, and
        /// "Protection:TYPE" for each fire, frost or poison damage its creatures deal unresisted.
        /// Null or disabled options check nothing; a null profile is not available and only the
        /// general equipment is checked.
        /// </summary>
        public static DungeonRiskAssessment Assess(DungeonRiskProfile profile, DungeonRiskOptions options)
        {
            var missing = new List<string>();
            if (options != null && options.Enabled)
            {
                if (!options.HasUsableWeapon) missing.Add("Weapon");
                if (!options.HasFood) missing.Add("Food");
                if (!options.HasLight) missing.Add("Light");
                if (!options.HasExitPlan) missing.Add("ExitPlan");
                if (profile != null)
                {
                    var carried = new HashSet<string>(options.InventoryItems ?? new string[0], StringComparer.Ordinal);
                    foreach (string key in profile.RequiredKeys)
                        if (!carried.Contains(key)) missing.Add("Key:" + key);
                    var resisted = new HashSet<string>(options.ConfirmedProtection ?? new string[0], StringComparer.OrdinalIgnoreCase);
                    foreach (string damage in ProtectableDamage)
                        if (profile.DamageTypes.Contains(damage, StringComparer.OrdinalIgnoreCase) && !resisted.Contains(damage))
                            missing.Add("Protection:" + damage);
                }
            }
            return new DungeonRiskAssessment(profile != null, Array.AsReadOnly(missing.ToArray()));
        }
    }
}
