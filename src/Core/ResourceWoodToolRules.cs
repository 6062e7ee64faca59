/*
 * Picks which inventory axe to use to chop a wood source of a given tool tier. ResourceWoodTool is
 * a snapshot of one inventory item. Fits checks a tool against a fixed axe allow-list and numeric
 * bounds. Choose filters the whole inventory with Fits and returns the best candidate, or a
 * refusal with a reason, as a ResourceWoodToolDecision.
 */
using System; using System.Collections.Generic; using System.Linq; namespace Altarex.Valheim.LivingCompanion.Core { public readonly struct ResourceWoodTool { public readonly int InventorySlot, Tier; public readonly string Prefab; public readonly float ChopDamage, Durability; public readonly bool UseDurability, Canonical, AttackSafe, Quest; public ResourceWoodTool(int inventorySlot, string prefab, int tier, float chopDamage, float durability, bool useDurability, bool canonical, bool attackSafe, bool quest = false) { InventorySlot = inventorySlot; Prefab = prefab ?? ""; Tier = tier; ChopDamage = chopDamage; Durability = durability; UseDurability = useDurability; Canonical = canonical; AttackSafe = attackSafe; Quest = quest; } }
    public readonly struct ResourceWoodToolDecision { public readonly bool Allowed; public readonly int InventorySlot, RequiredTier; public readonly string Prefab, Reason; internal ResourceWoodToolDecision(bool allowed,int slot,int tier,string prefab,string reason){Allowed=allowed;InventorySlot=slot;RequiredTier=tier;Prefab=prefab;Reason=reason;} }
    /// <summary>Chooses a fitting axe for the required tier. Candidates are ordered by tier, chop damage, prefab and inventory slot.</summary>
    public static class ResourceWoodToolRules
    {
        /// <summary>
        /// Choose refuses an inventory larger than MaximumInventoryTools, and Fits rejects axes
        /// dealing less than MinimumChopDamage chop damage.
        /// </summary>
        public const int MaximumInventoryTools = 256; public const float MinimumChopDamage = 10f;
        private static readonly HashSet<string> axes = new HashSet<string>(StringComparer.Ordinal){"AxeBerzerkr","AxeBerzerkrBlood","AxeBerzerkrLightning","AxeBerzerkrNature","AxeBlackMetal","AxeBronze","AxeEarly","AxeFlint","AxeGold","AxeGold_BloodLightning","AxeGold_FrostFire","AxeIron","AxeJotunBane","AxeStone","AxeWood","Battleaxe","BattleaxeBlackmetal","BattleaxeCrystal","BattleaxeGold","BattleaxeGold_BloodLightning","BattleaxeGold_FrostFire","BattleaxeSkullSplittur","BattleaxeWood","FW_AxeBronze","FW_BattleaxeCrystal","SP_AxeBronze","SP_BattleaxeCrystal"};
        private static readonly HashSet<string> woodItems = new HashSet<string>(StringComparer.Ordinal){"Wood","FineWood","RoundLog","ElderBark","YggdrasilWood","Blackwood","Frostwood"};
        public static bool IsKnownAxe(string prefab) { return prefab != null && axes.Contains(prefab); }
        public static bool IsWoodOutput(string item) { return item != null && woodItems.Contains(item); }
        public static IReadOnlyList<string> AxePrefabs { get { return Array.AsReadOnly(axes.OrderBy(x => x, StringComparer.Ordinal).ToArray()); } }
        /// <summary>
        /// The tool tier and the required tier must both lie in 0 to 16. Durability is checked only
        /// when the tool uses it, and then it must be finite and above zero.
        /// </summary>
        public static bool Fits(ResourceWoodTool tool,int requiredTier) { return requiredTier>=0 && requiredTier<=16 && tool.InventorySlot>=0 && tool.InventorySlot<MaximumInventoryTools && !tool.Quest && tool.Canonical && tool.AttackSafe && IsKnownAxe(tool.Prefab) && tool.Tier>=requiredTier && tool.Tier<=16 && ResourceWoodBounds.Number(tool.ChopDamage,MinimumChopDamage,1000000f) && (!tool.UseDurability || ResourceWoodBounds.Number(tool.Durability,float.Epsilon,1000000000f)); }
        /// <summary>
        /// enabled defaults to false, so a caller that omits it always gets a refusal.
        /// </summary>
        public static ResourceWoodToolDecision Choose(int requiredTier, IEnumerable<ResourceWoodTool> inventory, bool enabled=false)
        {
            if (!enabled) return new ResourceWoodToolDecision(false,-1,requiredTier,"","wood extension disabled");
            if (requiredTier<0 || requiredTier>16) return new ResourceWoodToolDecision(false,-1,requiredTier,"","invalid source tier");
            // At most one item more than the cap is read, which is enough to detect overflow. Two
            // tools claiming the same slot make the snapshot ambiguous, and it is refused.
            var all=(inventory ?? Array.Empty<ResourceWoodTool>()).Take(MaximumInventoryTools+1).ToArray(); if (all.Length>MaximumInventoryTools || all.Select(x=>x.InventorySlot).Distinct().Count()!=all.Length) return new ResourceWoodToolDecision(false,-1,requiredTier,"","inventory snapshot incomplete or ambiguous");
            // For tier 2, AxeBronze (tier 2, chop 20, slot 3) and AxeIron (tier 3, chop 22, slot
            // 5) both fit. AxeIron in slot 5 wins because higher tier sorts first; prefab and slot
            // only break exact ties.
            var fit=all.Where(t=>Fits(t,requiredTier)).OrderByDescending(t=>t.Tier).ThenByDescending(t=>t.ChopDamage).ThenBy(t=>t.Prefab,StringComparer.Ordinal).ThenBy(t=>t.InventorySlot).ToArray();
            if (fit.Length>0) return new ResourceWoodToolDecision(true,fit[0].InventorySlot,requiredTier,fit[0].Prefab,"");
            // This is also reached for an empty inventory, with the reason text taken from
            // NativeToolGate for the axe skill at this tier.
            return new ResourceWoodToolDecision(false,-1,requiredTier,"",NativeToolGate.NeedMessage(NativeToolSkill.Axes,requiredTier));
        }
    }
}
