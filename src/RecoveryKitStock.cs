/*
 * Plans and runs a trip to storage that refills the companion's pack with a recovery kit when the
 * planning rules say one is wanted. TryBegin reads the pack's roles and food, builds a
 * RecoveryKitInput from the live inventory, item weights and position, asks RecoveryKitRules for a
 * plan against the observed storage book, and hands the restock to CompanionLogistics. Once the
 * restock is accepted it snapshots held counts of the planned prefabs. Poll, called repeatedly
 * afterwards, then reports what was gained once logistics goes idle or is cancelled after 300
 * seconds. Running, startedAt, before and planned are the state shared by TryBegin, Poll and
 * Cancel.
 */
using System;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;

namespace Altarex.Valheim.LivingCompanion
{
    // Runs the recovery-kit planning against the live storage scan and hauls
    // the planned move with CompanionLogistics.
    internal sealed class RecoveryKitStock
    {
        internal bool Running { private set; get; }
        private double startedAt;
        private readonly CompanionHumanoid body;
        /// <summary>
        /// Held units per planned prefab at the moment the restock was accepted, compared with
        /// current counts in Poll; ordinal keys match prefab names exactly.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> before =
            new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Distinct prefab names from the restock moves; only these are counted when the gain is
        /// reported.
        /// </summary>
        private System.Collections.Generic.List<string> planned = new System.Collections.Generic.List<string>();

        internal RecoveryKitStock(CompanionHumanoid body) { this.body = body; }

        // Starts taking a recovery kit from the storage. Never throws.
        internal bool TryBegin(double now, out string said)
        {
            said = "";
            // Cleared first so every early return, including a refused plan, leaves the tracker
            // idle.
            Running = false;
            try
            {
                if (!GatherLimitSettings.LogisticsEnabled || body.IsDead() || body.InventoryMutationLocked)
                    return false;
                // Pack roles and the total food stack size feed Wanted; two food stacks of 10
                // count as 20 units.
                var roles = PackRoles(out int foodUnits);
                if (!RecoveryKitRules.Wanted(logisticsOn: true,
                                             hasWeapon: roles.Contains(ReadinessItemRole.Weapon),
                                             foodUnits))
                    return false;
                var logistics = body.GetComponent<CompanionLogistics>();
                var cat = ReadinessItemCatalogLive.Current();
                // Returns without planning while logistics is already active, so an existing haul
                // is not replaced.
                if (logistics == null || cat == null || logistics.Active)
                    return false;
                var book = BaseLogisticsAdapter.Observe(body, out double scanAge);
                // With nothing observed in storage there is nothing to plan from.
                if (book.Count == 0) return false;
                // Held and WeightOf are passed as delegates for the planner to query per prefab,
                // while pack weight and carry limit bound how much can be taken.
                var input = new RecoveryKitInput
                {
                    Items = cat.Items,
                    PackUnits = Held,
                    HasRole = roles.Contains,
                    UnitWeight = WeightOf,
                    PackWeight = body.GetInventory().GetTotalWeight(),
                    CarryLimit = body.MaxCarryWeight(),
                    FromX = body.transform.position.x,
                    FromZ = body.transform.position.z,
                };
                var plan = RecoveryKitRules.Plan(book, scanAge, input,
                                                 GatherLimitSettings.LogisticsPolicy);
                // The "none" line is handed back for the caller to say even though the result is
                // false.
                if (!plan.Any)
                {
                    said = CompanionHumanoid.DeathText("death.kit.none");
                    return false;
                }
                if (!logistics.BeginRestock(plan.Restock, out string why))
                {
                    CompanionDiagnostics.Record(body, "death-kit", $"restock refused: {why}");
                    return false;
                }
                // The snapshot is taken only after BeginRestock accepts, so a refused restock
                // leaves before and planned as they were.
                planned = plan.Restock.Moves.Select(m => m.Prefab).Distinct(StringComparer.Ordinal).ToList();
                before.Clear();
                foreach (var p in planned) before[p] = Held(p);
                startedAt = now;
                Running = true;
                said = CompanionHumanoid.DeathText("death.kit.taking",
                    ChestPrepStock.Summarize(ChestPrepStock.UnitsOf(plan.Restock), BaseLogisticsNames.DisplayName, 5));
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends idle and is recorded rather than thrown to the caller.
                Running = false;
                CompanionDiagnostics.Record(body, "death-kit", $"{ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        // True while the walk is still in progress. A walk that runs past its
        // time limit is cancelled; when it ends, what was gained is reported.
        internal bool Poll(double now, out string said)
        {
            said = "";
            if (!Running) return false;
            var logistics = body.GetComponent<CompanionLogistics>();
            if (logistics != null && logistics.Active)
            {
                // With startedAt at 1000, a poll at 1301 is 301 seconds in, so the haul is
                // cancelled and the report below runs in the same call.
                if (now - startedAt > 300d)
                    logistics.Cancel("corpse run: taking from the chest took too long");
                else
                    return true;
            }
            Running = false;
            // Gained compares the before snapshot with current Held counts for the planned prefabs
            // only.
            string gained = ChestPrepStock.Summarize(ChestPrepStock.Gained(before, Held, planned), BaseLogisticsNames.DisplayName, 5);
            if (gained.Length > 0)
            {
                said = CompanionHumanoid.DeathText("death.kit.took", gained);
                // An equip failure is ignored so the report still goes out.
                try { body.EquipAvailable(); } catch (Exception) { }
            }
            return false;
        }

        internal void Cancel(string reason)
        {
            // Running is cleared before forwarding, so a later Poll returns false without
            // reporting a gain.
            if (!Running) return;
            Running = false;
            try { body.GetComponent<CompanionLogistics>()?.Cancel(reason); }
            catch (Exception) { }
        }

        private System.Collections.Generic.HashSet<ReadinessItemRole> PackRoles(out int foodUnits)
        {
            var set = new System.Collections.Generic.HashSet<ReadinessItemRole>();
            foodUnits = 0;
            foreach (var it in body.GetInventory().GetAllItems())
            {
                // Items without shared data or a drop prefab, or that the catalog cannot classify,
                // add no role.
                if (it?.m_shared == null || it.m_dropPrefab == null) continue;
                if (!ReadinessItemCatalogLive.TryClassify(it, it.m_dropPrefab.name, out var info)) continue;
                set.Add(info.Role);
                if (info.Role == ReadinessItemRole.Food) foodUnits += it.m_stack;
            }
            return set;
        }

        private int Held(string prefab)
        {
            int n = 0;
            foreach (var it in body.GetInventory().GetAllItems())
            {
                // Quest items and empty stacks are left out of the count.
                if (it?.m_shared == null || it.m_shared.m_questItem || it.m_stack <= 0) continue;
                if (EconomyInventory.Prefab(it) == prefab) n += it.m_stack;
            }
            return n;
        }

        private static float WeightOf(string prefab)
        {
            try
            {
                var db = ObjectDB.instance;
                var comp = db != null ? db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                if (comp != null && comp.m_itemData?.m_shared != null)
                    return Mathf.Max(0f, comp.m_itemData.m_shared.m_weight);
            }
            catch (Exception) { }
            // Fallback weight of 1 when ObjectDB is not ready, the prefab is unknown or the lookup
            // throws; known weights are clamped to at least 0.
            return 1f;
        }
    }
}
