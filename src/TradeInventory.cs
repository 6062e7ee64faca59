/*
 * Pricing and applying trades run as two stages against a live vendor and an inventory. TryPrice
 * turns a request into a unit count, a coin total and, for buys, the vendor's offer. Apply prices
 * the request again and goes ahead only if the result matches the figures the caller already
 * holds. It then moves goods through Remove and Add. Add first compares serialized item signatures
 * so that new items do not stack onto a differing partial stack. It then checks that the inventory
 * count grew by exactly the requested units.
 */
using System;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion
{
    // Prices a single trade against a live vendor and applies it to an
    // inventory, checking budget, coins and stacks at every step.
    internal static class TradeInventory
    {
        /// <summary>
        /// Sums stack sizes over every item whose prefab matches, without the eligibility filter
        /// that Remove and the sell path apply.
        /// </summary>
        internal static int Count(Inventory inventory, string prefab)
        {
            return inventory.GetAllItems().Where(i => EconomyInventory.Prefab(i) == prefab).Sum(i => i.m_stack);
        }
        internal static bool TryPrice(Inventory inventory, Trader trader, ItemDrop coin, TradeRequest r,
            out int units, out int coins, out Trader.TradeItem offer)
        {
            // The outputs are zeroed first so that every early false return leaves units, coins
            // and offer at 0, 0 and null.
            units = coins = 0; offer = null;
            // A request naming the coin item itself is refused, so coins are never bought or sold
            // for coins.
            if (!trader || !coin || trader.m_items == null || !TradeExecutionRules.RequestValid(r) ||
                r.Item == coin.gameObject.name) return false;
            if (r.Action == TradeAction.Buy)
            {
                Trader.TradeItem[] wares = trader.m_items.Where(o => o != null && o.m_prefab &&
                    o.m_prefab.gameObject.name == r.Item).ToArray();
                // Zero matching wares, or two offers for the same prefab, makes the price
                // ambiguous, so the request is refused.
                if (wares.Length != 1) return false;
                offer = wares[0];
                ItemDrop.ItemData purchased = offer.m_prefab.m_itemData;
                // Offers with side effects are refused: an unmet global key, buy or increment
                // keys, level-up or player effects, quest items and DLC items.
                if (offer.m_price <= 0 || offer.m_stack <= 0 || purchased.m_shared.m_maxStackSize < 1 ||
                    (!string.IsNullOrEmpty(offer.m_requiredGlobalKey) && (!ZoneSystem.instance ||
                    !ZoneSystem.instance.GetGlobalKey(offer.m_requiredGlobalKey))) ||
                    !string.IsNullOrEmpty(offer.m_buyKey) || !string.IsNullOrEmpty(offer.m_incrementKey) ||
                    offer.m_incrementAmount != 0 || offer.m_levelUpEffect ||
                    (offer.m_buyPlayerEffects != null && offer.m_buyPlayerEffects.m_effectPrefabs != null &&
                        offer.m_buyPlayerEffects.m_effectPrefabs.Length > 0) || purchased.m_shared.m_questItem ||
                    !string.IsNullOrEmpty(purchased.m_shared.m_dlc)) return false;
                // Units are the offer stack capped at the max stack size, times Amount, computed
                // in long to avoid overflow. For example, offer stack 50, max 50 and Amount 2 give
                // 100 units; a price of 20 gives 40 coins.
                long stack = (long)Math.Min(offer.m_stack, purchased.m_shared.m_maxStackSize) * r.Amount;
                long total = (long)offer.m_price * r.Amount;
                // Caps of 1000 units and 100000 coins, plus the request's CoinLimit, keep the
                // later int casts in range.
                if (stack < 1 || stack > 1000L || total < 1 ||
                    total > r.CoinLimit || total > 100000L) return false;
                units = (int)stack;
                coins = (int)total;
            }
            else
            {
                // Selling draws only on eligible stacks of the named prefab in the caller's own
                // inventory.
                ItemDrop.ItemData[] source = inventory.GetAllItems().Where(i => EconomyInventory.Eligible(i) &&
                    EconomyInventory.Prefab(i) == r.Item).ToArray();
                if (source.Length == 0 || source.Any(i => i.m_shared.m_value <= 0 ||
                    i.m_shared.m_name == coin.m_itemData.m_shared.m_name)) return false;
                // All source stacks must share one value so that a single unit price applies. The
                // Reserve must still be held after the sale: holding 30, selling 25 with Reserve
                // 10 leaves 5, so the request is refused.
                if (source.Select(i => i.m_shared.m_value).Distinct().Count() != 1 ||
                    (long)source.Sum(i => i.m_stack) - r.Amount < r.Reserve) return false;
                long total = (long)source[0].m_shared.m_value * r.Amount;
                if (total < 1 || total > r.CoinLimit || total > 100000L) return false;
                units = r.Amount; coins = (int)total;
            }
            return true;
        }
        /// <summary>
        /// expectedUnits and expectedCoins come from an earlier TryPrice. A change in vendor stock,
        /// prices or inventory in between makes Apply return false before anything moves.
        /// </summary>
        internal static bool Apply(Inventory inventory, Trader trader, ItemDrop coin, TradeRequest r,
            int expectedUnits, int expectedCoins)
        {
            if (!TryPrice(inventory, trader, coin, r, out int units, out int coins, out Trader.TradeItem offer) ||
                units != expectedUnits || coins != expectedCoins) return false;
            if (r.Action == TradeAction.Buy)
            {
                // The cheated flag of the coins paid carries over to the bought items. When
                // selling, the flag of the sold item carries over to the coins received.
                bool cheated = inventory.ItemCheated(coin.m_itemData.m_shared.m_name, -1, true);
                if (!Remove(inventory, coin.gameObject.name, coins)) return false;
                return Add(inventory, offer.m_prefab, units, cheated);
            }
            bool soldCheated = inventory.ItemCheated(inventory.GetAllItems().First(
                i => EconomyInventory.Prefab(i) == r.Item).m_shared.m_name, -1, true);
            // Short-circuiting means coins are added only after the sold units were removed in
            // full.
            return Remove(inventory, r.Item, units) && Add(inventory, coin, coins, soldCheated);
        }
        private static bool Remove(Inventory inventory, string prefab, int units)
        {
            ItemDrop.ItemData[] stacks = inventory.GetAllItems().Where(i => EconomyInventory.Eligible(i) &&
                EconomyInventory.Prefab(i) == prefab).ToArray();
            // The total is checked before any removal, so a shortfall changes nothing. Zero or
            // negative units are refused.
            if (units < 1 || stacks.Sum(i => i.m_stack) < units) return false;
            foreach (ItemDrop.ItemData stack in stacks)
            {
                int amount = Math.Min(units, stack.m_stack);
                if (!inventory.RemoveItem(stack, amount)) return false;
                // The method returns true only once exactly the requested units are gone. Running
                // out of stacks first returns false.
                units -= amount; if (units == 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Stack size, grid position and equipped state are reset before serializing, so two items
        /// compare equal when they differ only in those fields.
        /// </summary>
        private static byte[] Signature(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData clean = item.Clone();
            clean.m_stack = 1; clean.m_gridPos = new Vector2i(0, 0); clean.m_equipped = false;
            ZPackage p = new ZPackage(); clean.Save(p); return p.GetArray();
        }
        private static bool Add(Inventory inventory, ItemDrop prefab, int units, bool cheated)
        {
            ItemDrop.ItemData expected = prefab.m_itemData.Clone();
            expected.m_dropPrefab = prefab.gameObject; expected.m_stack = 1;
            expected.m_equipped = false; expected.m_crafterID = 0; expected.m_crafterName = "";
            expected.m_worldLevel = Game.m_worldLevel; expected.m_cheated = cheated;
            expected.m_durability = expected.GetMaxDurability();
            byte[] signature = Signature(expected);
            // If a non-full stack with the same name, quality and world level exists but differs
            // in signature, the new units could merge into it, so the add is refused.
            if (inventory.GetAllItems().Any(i => i.m_shared.m_name == expected.m_shared.m_name &&
                i.m_quality == expected.m_quality && i.m_worldLevel == expected.m_worldLevel &&
                i.m_stack < i.m_shared.m_maxStackSize && !TradeExecutionRules.Same(Signature(i), signature)))
                return false;
            // Comparing counts before and after confirms the full amount landed, not only that
            // AddItem returned an item.
            int before = Count(inventory, prefab.gameObject.name);
            return inventory.AddItem(prefab.gameObject.name, units, prefab.m_itemData.m_quality,
                prefab.m_itemData.m_variant, 0, "", cheated, false) != null &&
                (long)Count(inventory, prefab.gameObject.name) - before == units;
        }
    }
}
