/*
 * Builds and caches a NativeResourceIndex from the live prefab scene, item database, vegetation
 * rules, cultivation catalog and optional knowledge rows. Callers reach the index through TryGet
 * or PlanFor. The index is rebuilt only when the scene instance, prefab count, item count or ore
 * setting changes, and each rebuild re-registers the admitted items with TargetGatherResources.
 * ReadSources turns each prefab's pickable, rock, tree, log and destructible components into
 * source facts, and Table copies their drop tables. Every step reports failure by returning false
 * or null and writes a short reason to LastBuildSummary instead of throwing.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;

namespace Altarex.Valheim.LivingCompanion;

// Read-only facts for NativeResourceIndex.
internal static class NativeResourceLive
{
    /// <summary>
    /// The last successfully built index, together with the four values it was keyed on; these are
    /// written only after Build succeeds.
    /// </summary>
    private static NativeResourceIndex? index;
    private static int sceneId, prefabCount, itemCount;
    private static bool cachedOreEnabled;
    internal static string LastBuildSummary = "not built";

    internal static bool TryGet(out NativeResourceIndex result)
    {
        // The output starts as the last good index, or Empty, so a caller still gets a usable
        // value when this call fails.
        result = index ?? NativeResourceIndex.Empty;
        try
        {
            var scene = ZNetScene.instance;
            var db = ObjectDB.instance;
            if (!scene || db == null || db.m_items is null || db.m_items.Count == 0 ||
                scene.m_prefabs is null || scene.m_prefabs.Count == 0)
            {
                LastBuildSummary = "world or item catalog not ready";
                return false;
            }
            bool oreEnabled = ResourceOreSettings.Enabled;
            // The cache key does not cover vegetation or cultivation data, so changes there are
            // picked up only when one of these four values also changes.
            if (index is not null && sceneId == scene.GetInstanceID() &&
                prefabCount == scene.m_prefabs.Count && itemCount == db.m_items.Count &&
                cachedOreEnabled == oreEnabled)
            {
                result = index;
                return true;
            }
            if (!NativeWildForageSource.TryCultivatedNames(out var grown))
            {
                LastBuildSummary = "cultivation catalog not ready";
                return false;
            }
            if (!TrySwitchedOffPrefabs(out var switchedOff))
            {
                LastBuildSummary = "vegetation rules not ready";
                return false;
            }
            var built = NativeResourceIndex.Build(ReadSources(scene, grown, switchedOff),
                                                  ReadItems(db), KnowledgeRows());
            index = built;
            sceneId = scene.GetInstanceID();
            prefabCount = scene.m_prefabs.Count;
            itemCount = db.m_items.Count;
            cachedOreEnabled = oreEnabled;
            // Registration happens only on a rebuild, so a cache hit leaves the registered set as
            // it was.
            TargetGatherResources.Register(built.AdmittedItems());
            LastBuildSummary = "sources=" + built.SourceCount +
                " items=" + built.ItemCount +
                " admitted=" + TargetGatherResources.RegisteredCount +
                (built.Truncated ? " truncated" : "");
            result = built;
            return true;
        }
        catch (Exception ex)
        {
            LastBuildSummary = "index build failed: " + ex.GetType().Name;
            return false;
        }
    }

    internal static void EnsureRegistered()
    {
        // Called for the side effect of building the index and registering its admitted items.
        TryGet(out _);
    }

    internal static NativeResourcePlan PlanFor(string item)
    {
        if (TryGet(out var built)) return built.Plan(item);
        // Used when the index cannot be built. A harvest route maps to ChopWood for axes and Mine
        // for any other tool, and every other route maps to CollectPlant, with zero amounts and no
        // message.
        if (NativeLegacyRoutes.TryRoute(item, out var route, out var tool))
            return new NativeResourcePlan(item, route,
                route == NativeResourceRoute.Harvest
                    ? tool == NativeToolSkill.Axes
                        ? NativeHarvestMode.ChopWood
                        : NativeHarvestMode.Mine
                    : NativeHarvestMode.CollectPlant, tool, 0, 0, "");
        return new NativeResourcePlan(item, NativeResourceRoute.None, NativeHarvestMode.None,
            NativeToolSkill.None, 0, 0, PluginText.T("harvest.the_game_catalog_is_not_ready_yet"));
    }

    internal static bool CanObtain(string item) =>
        TargetGatherFilter.IsLegacy(item) || PlanFor(item).Known;

    internal static List<NativeToolFact> HeldTools(Inventory? inventory)
    {
        var r = new List<NativeToolFact>();
        if (inventory is null) return r;
        foreach (var row in inventory.GetAllItems())
        {
            // Quest items and rows without a shared block or drop prefab are never reported as
            // tools.
            if (row?.m_shared is null || row.m_dropPrefab == null || row.m_shared.m_questItem) continue;
            var skill = row.m_shared.m_skillType == Skills.SkillType.Axes
                ? NativeToolSkill.Axes
                : row.m_shared.m_skillType == Skills.SkillType.Pickaxes
                    ? NativeToolSkill.Pickaxes : NativeToolSkill.None;
            if (skill == NativeToolSkill.None) continue;
            // For axes, the durability rule is replaced by ResourceWoodRuntime.FitsAxe; pickaxes
            // are usable when they do not use durability or still have some left.
            bool usable = !row.m_shared.m_useDurability || row.m_durability > 0f;
            if (skill == NativeToolSkill.Axes)
                usable = ResourceWoodRuntime.FitsAxe(row, 0);
            r.Add(new NativeToolFact(row.m_dropPrefab.name, skill, row.m_shared.m_toolTier, usable));
        }
        return r;
    }

    private static INativeResourceKnowledge? KnowledgeRows()
    {
        try
        {
            var provider = GameKnowledgeProvider.Current;
            // Knowledge rows are supplied only in Base mode with a loaded base; otherwise, or on
            // any exception, the index is built without them.
            return provider.Mode == KnowledgeMode.Base && provider.Base is not null
                ? new KnowledgeBaseResourceRows(provider.Base)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static IEnumerable<NativeItemFact> ReadItems(ObjectDB db)
    {
        var items = new List<NativeItemFact>(db.m_items.Count);
        foreach (var raw in db.m_items)
        {
            // Destroyed or missing prefab entries are skipped.
            if (!raw) continue;
            var drop = raw.GetComponent<ItemDrop>();
            if (drop == null) continue;
            // Safe read only when the prefab already resolved a shared component.
            if (drop.m_itemData?.m_shared is { } shared)
                items.Add(new NativeItemFact
                {
                    Prefab = raw.name,
                    Quest = shared.m_questItem,
                });
        }
        return items;
    }

    internal static NativeDamageMod Mod(HitData.DamageModifier modifier) =>
        System.Enum.TryParse<NativeDamageMod>(modifier.ToString(), out var result)
            ? result : NativeDamageMod.Normal;

    /// <summary>
    /// Casts the numeric value directly, so the result matches only where both enums use the same
    /// underlying numbers.
    /// </summary>
    internal static NativeDamageMod ModOf(HitData.DamageModifier modifier) => (NativeDamageMod)modifier;

    private static NativeDropTableFact? Table(DropTable? table, bool mineral = false)
    {
        if (table is null || table.m_drops is null) return null;
        var fact = new NativeDropTableFact
        {
            DropMin = table.m_dropMin,
            DropMax = table.m_dropMax,
            DropChance = table.m_dropChance,
            OneOfEach = table.m_oneOfEach,
        };
        foreach (var drop in table.m_drops)
        {
            // Stops once 129 entries have been copied; drops whose item is missing or has no
            // ItemDrop are left out and do not count.
            if (fact.Entries.Count >= 129) break;
            if (drop.m_item && drop.m_item.GetComponent<ItemDrop>() != null)
                fact.Entries.Add(new NativeDropFact
                {
                    Item = drop.m_item.name,
                    StackMin = drop.m_stackMin,
                    StackMax = drop.m_stackMax,
                    Weight = drop.m_weight,
                    DontScale = drop.m_dontScale,
                });
        }
        // Only a mineral table with exactly one raw drop entry can be marked as a confirmed
        // singleton zero; the count is taken from the unfiltered list.
        fact.ConfirmedSingletonZero = mineral && table.m_drops.Count == 1 &&
            ResourceOreNative.AllowsSingletonZero(table,
            table.m_drops[0].m_item ? table.m_drops[0].m_item.name : "");
        return fact;
    }

    private static bool TrySwitchedOffPrefabs(out HashSet<string> result)
    {
        result = new HashSet<string>(StringComparer.Ordinal);
        var zone = ZoneSystem.instance;
        // Returns false when the zone system or its vegetation list is unavailable, so the build
        // waits instead of treating nothing as switched off.
        if (!zone || zone.m_vegetation is null || zone.m_vegetation.Count == 0)
            return false;
        var enabled = new HashSet<string>(StringComparer.Ordinal);
        var disabled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in zone.m_vegetation)
        {
            if (row is null || !row.m_prefab) continue;
            (row.m_enable ? enabled : disabled).Add(row.m_prefab.name);
        }
        // A prefab counts as switched off only when every vegetation row naming it is disabled; a
        // single enabled row keeps it placeable.
        foreach (var name in disabled)
            if (!enabled.Contains(name)) result.Add(name);
        return true;
    }

    private static IEnumerable<NativeSourceFact> ReadSources(ZNetScene scene,
        HashSet<string> grown, HashSet<string> switchedOff)
    {
        var rows = new List<NativeSourceFact>();
        var shellNames = new HashSet<string>(StringComparer.Ordinal);
        // With ore handling off, any prefab spawned when a Destructible is destroyed is collected
        // so that rock rows for it are marked ShellGated; with ore handling on, the set stays
        // empty.
        if (!ResourceOreSettings.Enabled)
            foreach (var home in scene.m_prefabs)
            {
                var destructible = home ? home.GetComponent<Destructible>() : null;
                if (destructible != null && destructible.m_spawnWhenDestroyed)
                    shellNames.Add(destructible.m_spawnWhenDestroyed.name);
            }
        // One prefab can yield several rows, one for each matching component kind it carries.
        foreach (var raw in scene.m_prefabs)
        {
            if (!raw) continue;
            string prefab = raw.name;

            var pickable = raw.GetComponent<Pickable>();
            // Pickables whose prefab appears among grown plant prefabs are excluded, so cultivated
            // crops never become forage sources.
            if (pickable != null && pickable.m_itemPrefab &&
                pickable.m_itemPrefab.GetComponent<ItemDrop>() &&
                !grown.Contains(prefab))
                rows.Add(new NativeSourceFact
                {
                    Prefab = prefab,
                    Kind = NativeSourceKind.Pickable,
                    PickItem = pickable.m_itemPrefab.name,
                    Amount = pickable.m_amount,
                    MinAmountScaled = pickable.m_minAmountScaled,
                    DontScale = pickable.m_dontScale,
                    HasExtraDrops = pickable.m_extraDrops != null && !pickable.m_extraDrops.IsEmpty(),
                    AggravateRange = pickable.m_aggravateRange,
                    NeverPlaced = switchedOff.Contains(prefab),
                });

            var mine = raw.GetComponent<MineRock>();
            if (mine != null)
                rows.Add(new NativeSourceFact
                {
                    Prefab = prefab,
                    Kind = NativeSourceKind.MineRock,
                    MinToolTier = mine.m_minToolTier,
                    Chop = Mod(mine.m_damageModifiers.m_chop),
                    Pickaxe = Mod(mine.m_damageModifiers.m_pickaxe),
                    Drops = Table(mine.m_dropItems, true),
                    Health = mine.m_health,
                    ShellGated = shellNames.Contains(prefab),
                });

            var old = raw.GetComponent<MineRock5>();
            if (old != null)
                rows.Add(new NativeSourceFact
                {
                    Prefab = prefab,
                    Kind = NativeSourceKind.MineRock5,
                    MinToolTier = old.m_minToolTier,
                    Chop = Mod(old.m_damageModifiers.m_chop),
                    Pickaxe = Mod(old.m_damageModifiers.m_pickaxe),
                    Drops = Table(old.m_dropItems, true),
                    Health = old.m_health,
                    ShellGated = shellNames.Contains(prefab),
                });

            var tree = raw.GetComponent<TreeBase>();
            if (tree != null)
                rows.Add(new NativeSourceFact
                {
                    Prefab = prefab,
                    Kind = NativeSourceKind.Tree,
                    MinToolTier = tree.m_minToolTier,
                    Chop = Mod(tree.m_damageModifiers.m_chop),
                    Pickaxe = Mod(tree.m_damageModifiers.m_pickaxe),
                    Drops = Table(tree.m_dropWhenDestroyed),
                    LogPrefab = tree.m_logPrefab ? tree.m_logPrefab.name : "",
                    Health = tree.m_health,
                });

            var log = raw.GetComponent<TreeLog>();
            if (log != null)
                rows.Add(new NativeSourceFact
                {
                    Prefab = prefab,
                    Kind = NativeSourceKind.TreeLog,
                    MinToolTier = log.m_minToolTier,
                    Chop = Mod(log.m_damages.m_chop),
                    Pickaxe = Mod(log.m_damages.m_pickaxe),
                    Drops = Table(log.m_dropWhenDestroyed),
                    SubLogPrefab = log.m_subLogPrefab ? log.m_subLogPrefab.name : "",
                    Health = log.m_health,
                });

            var destructible = raw.GetComponent<Destructible>();
            var dropper = raw.GetComponent<DropOnDestroyed>();
            // A destructible needs a DropOnDestroyed to describe its drops; otherwise
            // ResourceOreNative.TryReadShell may supply the tier and drop table from a related
            // shell prefab.
            if (destructible != null && dropper != null)
                rows.Add(new NativeSourceFact
                {
                    Prefab = prefab,
                    Kind = NativeSourceKind.Destructible,
                    MinToolTier = destructible.m_minToolTier,
                    DestructibleType = destructible.m_destructibleType.ToString(),
                    Chop = Mod(destructible.m_damages.m_chop),
                    Pickaxe = Mod(destructible.m_damages.m_pickaxe),
                    WeaponDamageHurts = NativeHarvestTargets.WeaponDamageHurts(destructible.m_damages),
                    Drops = Table(dropper.m_dropWhenDestroyed,
                        NativeDepositRules.IsMineralDeposit(
                            ModOf(destructible.m_damages.m_pickaxe),
                            ModOf(destructible.m_damages.m_chop),
                            NativeHarvestTargets.WeaponDamageHurts(destructible.m_damages))),
                    Health = destructible.m_health,
                });
            else if (ResourceOreNative.TryReadShell(scene, raw, out var directReady, out var shellTable, out var shellTier))
                rows.Add(new NativeSourceFact
                {
                    Prefab = prefab,
                    Kind = NativeSourceKind.Destructible,
                    MinToolTier = shellTier,
                    DestructibleType = directReady.m_destructibleType.ToString(),
                    Chop = Mod(directReady.m_damages.m_chop),
                    Pickaxe = Mod(directReady.m_damages.m_pickaxe),
                    WeaponDamageHurts = false,
                    Drops = Table(shellTable, true),
                    Health = directReady.m_health,
                });
        }
        return rows;
    }

}
