/*
 * When a companion lacks a usable tool for a harvest target, this builds advice on how to get one
 * and otherwise hands back the caller's own text. Explain offers a tool fetch and then checks a
 * per-companion cache keyed by an inventory signature. On a miss it snapshots the inventory and
 * held tools and runs the progression planner within a 30 ms budget. It then appends fetch,
 * station-range, partial-data and scout hints, caches the result and publishes it. The snapshot's
 * StationProbe closure calls ProbeStation, which looks for nearby crafting stations and smelters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Read-only diagnosis for unharvestable resources.
    /// </summary>
    internal static class HarvestChainAdvice
    {
        internal const float StationRange = 60f;
        internal const float SmelterRange = 40f;
        internal const float CacheSeconds = 10f;
        internal const int PlanningMilliseconds = 30;
        internal const int TextLimit = 420;

        /// <summary>
        /// Keyed by the body's instance ID; entries are overwritten on each miss and never removed.
        /// </summary>
        private static readonly Dictionary<int, Entry> cache = new Dictionary<int, Entry>();
        /// <summary>
        /// Scratch list reused by every smelter probe, cleared both before and after use.
        /// </summary>
        private static readonly List<Piece> smelterPieces = new List<Piece>();

        private sealed class Entry { internal float Until; internal string Key = ""; internal string Text = ""; }

        internal static string Explain(Component owner, CompanionHumanoid body, NativeHarvestTarget target,
            ForageHarvestPlan plan, string original)
        {
            try
            {
                // A missing input here, or any exception below, returns the caller's original text
                // unchanged.
                if (!body || target == null || plan == null || !ObjectDB.instance) return original;
                Inventory inventory = body.GetInventory();
                if (inventory == null) return original;
                // A tool counts only if its skill matches, its tier is at least the required one,
                // and it has durability left when it wears; a tier 3 axe at zero durability does
                // not satisfy tier 2.
                bool held = inventory.GetAllItems().Any(item => item != null && item.m_shared != null
                    && item.m_shared.m_skillType == target.RequiredSkill
                    && item.m_shared.m_toolTier >= target.ToolTier
                    && (!item.m_shared.m_useDurability || item.m_durability > 0f));
                if (held) return original;
                // The fetch offer runs before the cache check, so it repeats even when cached text
                // is reused.
                body.GetComponent<CompanionLogistics>()?.OfferToolFetch(target.RequiredSkill, target.ToolTier);
                string skill = target.RequiredSkill.ToString();
                string key = Signature(inventory, skill, target.ToolTier, plan.Prefab);
                int id = body.GetInstanceID();
                Entry cached;
                // A cache hit needs both the same signature and an unexpired entry, so any
                // inventory change forces re-planning within the 10 seconds.
                if (cache.TryGetValue(id, out cached) && cached.Key == key && Time.unscaledTime < cached.Until)
                    return Publish(owner, cached.Text);
                ObjectDbRecipeCatalog catalog = ObjectDbRecipeCatalog.Current();
                if (catalog == null) return original;
                ProgressionSnapshot snapshot = Snapshot(body, inventory, plan.Prefab, catalog);
                ProgressionBudget budget = new ProgressionBudget { MaxPlanningMilliseconds = PlanningMilliseconds };
                ProgressionPlan result = ProgressionPlanner.Plan(
                    ProgressionGoal.ForTool(skill, target.ToolTier), snapshot, catalog, budget);
                string text = ProgressionPlanText.Describe(result, catalog.DisplayName, TextLimit);
                string fetch = ToolFetchAdvisor.Line(body, target.RequiredSkill, target.ToolTier);
                if (fetch.Length > 0) text = fetch + " " + text;
                // The station-range note is added only when some craft or smelt step names a
                // place.
                if (result.Steps.Any(s => (s.Kind == ProgressionStepKind.Craft || s.Kind == ProgressionStepKind.Smelt)
                    && s.Where.Length > 0))
                    text = text + " " + EconomyLiveText.Format("eco.advice.station_range",
                        StationRange.ToString("0"));
                if (catalog.Incomplete) text = text + " " + EconomyLiveText.Get("eco.chain.game_data_partial");
                ProgressionStep scout = result.Steps.FirstOrDefault(s => s.Kind == ProgressionStepKind.Scout);
                string memory = scout == null ? null : SourceMemoryHooks.ScoutHint(owner, scout.Item);
                if (!string.IsNullOrEmpty(memory)) text = text + " " + memory;
                // Expiry uses unscaled time, so a changed time scale does not stretch the
                // 10-second lifetime.
                cache[id] = new Entry { Key = key, Until = Time.unscaledTime + CacheSeconds, Text = text };
                return Publish(owner, text);
            }
            catch (Exception) { return original; }
        }

        /// <summary>
        /// Both cached and fresh text are recorded as a NothingFound hint before being returned.
        /// </summary>
        private static string Publish(Component owner, string text)
        {
            CompanionStatusReporter.Note(owner, ActivityHintKind.NothingFound, text);
            return text;
        }

        // Inventory shape plus effective availability.
        private static string Signature(Inventory inventory, string skill, int tier, string prefab)
        {
            // Start at 17 and, for each item, multiply by 31 twice, adding the prefab name hash
            // and then stack plus flags (7 if equipped, 3 if durability is positive). For one
            // equipped stack of 5 with durability, the result is (17*31 + h)*31 + 15. Only
            // equality of the final string matters.
            long hash = 17;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                hash = hash * 31 + (item.m_dropPrefab ? item.m_dropPrefab.name.GetHashCode() : 0);
                hash = hash * 31 + item.m_stack + (item.m_equipped ? 7 : 0) + (item.m_durability > 0f ? 3 : 0);
            }
            return skill + ":" + tier + ":" + prefab + ":" + hash;
        }

        private static ProgressionSnapshot Snapshot(
            CompanionHumanoid body, Inventory inventory, string requestedPrefab, ObjectDbRecipeCatalog catalog)
        {
            ProgressionSnapshot result = new ProgressionSnapshot { ContainersObserved = false };
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items without a drop prefab or with an empty stack are ignored entirely.
                if (item == null || item.m_shared == null || !item.m_dropPrefab || item.m_stack <= 0) continue;
                string prefab = item.m_dropPrefab.name;
                bool usable = !item.m_shared.m_useDurability || item.m_durability > 0f;
                ProgressionTool tool = catalog.GetTool(prefab);
                // Held tools are listed even when broken, carrying their usable flag for the
                // planner.
                if (tool != null) result.HeldTools.Add(new ProgressionTool(prefab, tool.Skill, tool.Tier, usable));
                // Only unequipped, non-quest, usable items count as spendable, and stacks of one
                // prefab are summed, so stacks of 20 and 30 become 50.
                if (!item.m_equipped && !item.m_shared.m_questItem)
                    if (usable)
                    {
                        int old;
                        result.Inventory[prefab] = (result.Inventory.TryGetValue(prefab, out old) ? old : 0) + item.m_stack;
                    }
            }
            result.SourceStatus[requestedPrefab] = ProgressionSourceStatus.Known;
            // The position is captured once, so later probes use where the body stood at snapshot
            // time.
            Vector3 position = body.transform.position;
            result.StationProbe = id => ProbeStation(position, id);
            return result;
        }

        internal static int ProbeStation(Vector3 position, string id)
        {
            if (id.StartsWith("cs:", StringComparison.Ordinal))
            {
                // The text after "cs:" is the station name, searched within 60 units.
                CraftingStation station = CraftingStation.FindClosestStationInRange(id.Substring(3), position, StationRange);
                // Upgrader pieces and stations without a craft tab count as absent.
                if (!station || station.m_upgrader || !station.m_hasCraftTab) return 0;
                return station.GetLevel(true);
            }
            if (id.StartsWith("sm:", StringComparison.Ordinal))
            {
                string prefab = id.Substring(3);
                int level = 0;
                smelterPieces.Clear();
                Piece.GetAllPiecesInRadius(position, SmelterRange, smelterPieces);
                try
                {
                    // The loop stops at the first matching smelter within 40 units, giving level
                    // 1.
                    for (int i = 0; i < smelterPieces.Count && level == 0; i++)
                    {
                        Smelter smelter = smelterPieces[i] ? smelterPieces[i].GetComponent<Smelter>() : null;
                        if (smelter && Utils.GetPrefabName(smelter.gameObject) == prefab) level = 1;
                    }
                }
                finally { smelterPieces.Clear(); }
                return level;
            }
            // An id with neither prefix reports level 0.
            return 0;
        }
    }

    /// <summary>Registers the default haul texts in both languages.</summary>
    internal static class HaulTranslationDefaults
    {
        internal static void Register()
        {
            // Each entry supplies its key with Russian and English defaults.
            foreach (HaulTexts.Entry entry in HaulTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
