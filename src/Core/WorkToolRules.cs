/*
 * Decides whether an item counts as a work tool. A listed pickaxe, a known axe, any prefab
 * starting with "FishingRod" or a build tool matches by exact, case-sensitive name; otherwise a
 * pickaxe or axe skill with positive matching damage qualifies.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core {
    public static class WorkToolRules {
        private static readonly string[] BuildTools = { "Hammer", "Hoe", "Cultivator" };

        public static bool IsWorkTool(string prefab, bool pickaxeSkill, bool axeSkill,
            float pickaxeDamage, float chopDamage) {
            if (!string.IsNullOrEmpty(prefab)) {
                if (Array.IndexOf(NativeToolGate.StockPickaxes, prefab) >= 0
                    || ResourceWoodToolRules.IsKnownAxe(prefab))
                    return true;
                if (prefab.StartsWith("FishingRod", StringComparison.Ordinal)
                    || Array.IndexOf(BuildTools, prefab) >= 0) return true;
            }
            return pickaxeSkill && pickaxeDamage > 0f || axeSkill && chopDamage > 0f;
        }
    }
}
