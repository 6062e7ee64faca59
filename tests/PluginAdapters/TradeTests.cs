/*
 * Checks TradeInventory pricing and applying of buy and sell requests against a trader and a pack.
 * World makes coins worth 1, amber worth 5 with stacks of 20, a pack holding 12 amber and a trader
 * selling arrows in stacks of 50 for 20 coins each. TryPrice returns the units and coins or fails
 * on the coin limit, the reserve or coins as goods, and Apply then moves goods and coins in the
 * pack.
 */
using System;
using Altarex.Valheim.LivingCompanion;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginAdapters
{
    public class TradeTests
    {
        /// <summary>
        /// Each drop is its own prefab, so items made from it carry that object as their drop
        /// prefab.
        /// </summary>
        private static ItemDrop Drop(string prefab, string name, int maxStack, int value)
        {
            var drop = new GameObject(prefab).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_shared.m_value = value;
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            return drop;
        }

        /// <summary>
        /// A fresh id is used each time, so no request repeats another.
        /// </summary>
        private static TradeRequest Request(TradeAction action, string item, int amount, int reserve, int coinLimit) =>
            new TradeRequest(Guid.NewGuid().ToString("N"), 1, 1, 0, DateTime.UtcNow.Ticks, action, "Haldor", item, amount, reserve, coinLimit);

        private static (Inventory Pack, Trader Trader, ItemDrop Coin, ItemDrop Amber) World()
        {
            var coin = Drop("Coins", "$item_coins", 999, 1);
            var amber = Drop("Amber", "$item_amber", 20, 5);
            var arrows = Drop("ArrowWood", "$item_arrow_wood", 100, 0);
            var trader = new GameObject("Haldor").AddComponent<Trader>();
            trader.m_items.Add(new Trader.TradeItem { m_prefab = arrows, m_stack = 50, m_price = 20 });
            var pack = new Inventory("pack", null, 8, 4);
            // The pack holds a copy of the amber, not the template item.
            var held = amber.m_itemData.Clone();
            held.m_stack = 12;
            pack.AddItem(held);
            return (pack, trader, coin, amber);
        }

        [Theory]
        [InlineData(TradeAction.Buy, "ArrowWood", 3, 0, 100, true, 150, 60)]   // stacks of 50 at 20 coins
        [InlineData(TradeAction.Buy, "ArrowWood", 3, 0, 59, false, 0, 0)]     // over the coin limit
        [InlineData(TradeAction.Buy, "Coins", 3, 0, 100, false, 0, 0)]        // never the coin itself
        [InlineData(TradeAction.Sell, "Amber", 10, 2, 100, true, 10, 50)]     // value 5 each, 2 kept
        [InlineData(TradeAction.Sell, "Amber", 10, 3, 100, false, 0, 0)]      // would break the reserve
        public void Trade_is_priced_against_the_vendor_and_the_pack(TradeAction action, string item, int amount,
            int reserve, int coinLimit, bool ok, int units, int coins)
        {
            // Buying 3 stacks gives 3 × 50 = 150 arrows for 3 × 20 = 60 coins, so a 59 limit
            // fails; selling 10 of 12 amber with 2 kept pays 10 × 5 = 50, but keeping 3 leaves
            // only 9 to sell.
            var (pack, trader, coin, _) = World();
            Assert.Equal(ok, TradeInventory.TryPrice(pack, trader, coin, Request(action, item, amount, reserve, coinLimit),
                out var u, out var c, out _));
            Assert.Equal(units, u);
            Assert.Equal(coins, c);
        }

        [Fact]
        public void Selling_takes_the_goods_and_pays_in_coins()
        {
            var (pack, trader, coin, _) = World();
            // Coins are added by prefab name, as the game does, so the game's item list must know them.
            var db = ObjectDB.instance ?? new GameObject("ObjectDB").AddComponent<ObjectDB>();
            lock (db) db.m_items.Add(coin.gameObject);
            var request = Request(TradeAction.Sell, "Amber", 10, 0, 100);
            // Selling 10 for 50 leaves 2 amber and 50 coins in the pack.
            Assert.True(TradeInventory.Apply(pack, trader, coin, request, 10, 50));
            Assert.Equal(2, TradeInventory.Count(pack, "Amber"));
            Assert.Equal(50, TradeInventory.Count(pack, "Coins"));
        }
    }
}
