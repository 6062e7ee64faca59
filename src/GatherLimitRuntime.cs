using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The game side of gather limits: the companion's home or base, the stock it counts (what it
    /// carries plus what the permitted chests near home hold), and whether a gathering order holds
    /// because enough is stored. An order given with an explicit amount gathers past the limit.
    /// Texts of the gather-limit, tool-fetch and base-logistics tables go through CompanionLocalization.
    /// </summary>
    internal static class GatherLimitRuntime
    {
        private sealed class State
        {
            /// <summary>The gathering command the player gave with an explicit amount, or 0.</summary>
            internal long ExplicitCommand;
            /// <summary>True while the last check found the order at its limit.</summary>
            internal bool Holding;
        }

        private static readonly ConditionalWeakTable<CompanionHumanoid, State> States = new ConditionalWeakTable<CompanionHumanoid, State>();

        internal static string T(string key, params object[] args)
        {
            GatherLimitTexts.Entry entry;
            if (!GatherLimitTexts.TryGet(key, out entry) && !BaseLogisticsTexts.TryGet(key, out entry)) return key;
            return args == null || args.Length == 0
                ? CompanionLocalization.Text(key, entry.Ru, entry.En)
                : CompanionLocalization.Format(key, entry.Ru, entry.En, args);
        }

        /// <summary>The home, or the campaign's base when that is the one in force.</summary>
        internal static bool TryBase(CompanionHumanoid body, out Vector3 home)
        {
            home = Vector3.zero;
            ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            return CampaignBaseAccess.TryGet(view.GetZDO(), out home, out _);
        }

        /// <summary>
        /// Units of the given prefabs carried plus stored in the permitted chests near the base.
        /// ok is false when there is no base, and then only the pack is counted.
        /// </summary>
        internal static GatherStock ReadStock(CompanionHumanoid body, IReadOnlyList<string> prefabs, out bool ok)
        {
            ok = false;
            long carry = 0;
            Inventory inventory = body != null ? body.GetInventory() : null;
            if (inventory != null && prefabs != null)
                foreach (string prefab in prefabs) carry += EconomyInventory.CountHeld(inventory, prefab);
            List<GatherChestSample> chests = new List<GatherChestSample>();
            if (body != null && prefabs != null && TryBase(body, out Vector3 home))
            {
                StorageBook book = BaseLogisticsAdapter.Observe(body, out double now);
                chests = GatherLimitCount.FromStorage(book, prefabs, now, home.x, home.z);
                ok = true;
            }
            return GatherLimitCount.Count(carry, chests, GatherLimitSettings.HomeTripRange);
        }

        /// <summary>Remembers whether the order just accepted named an amount.</summary>
        internal static void NoteOrder(CompanionHumanoid body, bool explicitAmount)
        {
            ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            State state = States.GetOrCreateValue(body);
            state.ExplicitCommand = explicitAmount ? view.GetZDO().GetLong("lc_forage_requested_command", 0L) : 0L;
            state.Holding = false;
        }

        /// <summary>
        /// True when the order may not gather more of the prefab because the stock has reached its
        /// limit; status then says so with the counts. The order itself stays on.
        /// </summary>
        internal static bool HoldsAtLimit(CompanionHumanoid body, long requested, string prefab, out string status)
        {
            status = "";
            if (body == null || string.IsNullOrEmpty(prefab)) return false;
            State state = States.GetOrCreateValue(body);
            state.Holding = false;
            GatherLimitTable table = GatherLimitSettings.Table;
            bool explicitOrder = requested != 0L && state.ExplicitCommand == requested;
            // Without a limit for the prefab nothing needs counting.
            if (explicitOrder || table.LimitOf(prefab) <= 0) return false;
            string key = table.KeyFor(prefab);
            GatherStock stock = ReadStock(body, GatherLimitItems.PrefabsOf(key), out _);
            GatherLimitDecision decision = GatherLimitRules.Decide(table, prefab, stock, false);
            if (decision.MayGather) return false;
            state.Holding = true;
            string name = Name(key);
            string unknown = stock.HasUnknown ? T("gather.limit.unknownnote", stock.ChestsUnknown) : "";
            status = T(GatherLimitTexts.EnoughKey(key), name) + " "
                + T("gather.limit.waiting", name, stock.Total, decision.Limit, stock.Carry, stock.InChests, unknown);
            return true;
        }

        internal static bool IsHolding(CompanionHumanoid body)
        {
            return body != null && States.TryGetValue(body, out State state) && state.Holding;
        }

        /// <summary>The spoken name of a limit key: wood, stone or ore, else the item's name in the game's language.</summary>
        internal static string Name(string key)
        {
            string nameKey = GatherLimitTexts.NameKey(key);
            if (nameKey.Length > 0) return T(nameKey);
            ItemDrop item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key)?.GetComponent<ItemDrop>() : null;
            string name = item != null && item.m_itemData?.m_shared != null ? item.m_itemData.m_shared.m_name : key;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }
    }
}
