/*
 * Checks PlayerHandoverRoom's room count and placing against one-row packs of wood stacks limited
 * to 50. Capacity counts room left in stacks of the same quality plus empty cells, Fits compares
 * an amount with that room, and Place tops up matching stacks before using a free cell. Packs are
 * filled by adding to the item list directly with set grid positions, so no merging happens while
 * they are built.
 */
using System.Linq;
using Altarex.Valheim.LivingCompanion;
using UnityEngine;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginAdapters
{
    public class HandoverTests
    {
        private static readonly GameObject WoodPrefab = new GameObject("Wood");

        /// <summary>
        /// Quality defaults to 1; max quality 2 allows a second quality of the same item.
        /// </summary>
        private static ItemDrop.ItemData Wood(int stack, int quality = 1)
        {
            var item = new ItemDrop.ItemData { m_stack = stack, m_quality = quality, m_dropPrefab = WoodPrefab };
            item.m_shared.m_name = "$item_wood";
            item.m_shared.m_maxStackSize = 50;
            item.m_shared.m_maxQuality = 2;
            return item;
        }

        private static Inventory Pack(int width, params ItemDrop.ItemData[] items)
        {
            var pack = new Inventory("pack", null, width, 1);
            for (int i = 0; i < items.Length; i++)
            {
                items[i].m_gridPos = new Vector2i(i, 0);
                pack.GetAllItems().Add(items[i]);
            }
            return pack;
        }

        [Fact]
        public void Handover_tops_up_the_matching_stack_then_takes_a_free_cell()
        {
            // 45 + 10: the stack is topped up to 50 and the other 5 take the next cell.
            var pack = Pack(3, Wood(45));
            Assert.True(PlayerHandoverRoom.Place(pack, Wood(10)));
            Assert.Equal(new[] { 50, 5 }, pack.GetAllItems().Select(i => i.m_stack).ToArray());
        }

        [Theory]
        [InlineData(1, 5, true)]    // one cell, 45 of 50: 5 fit
        [InlineData(1, 6, false)]
        [InlineData(2, 7, true)]    // two cells, 45 and 48: 5 + 2 fit
        [InlineData(2, 8, false)]
        [InlineData(3, 50, true)]   // and a free cell
        public void Handover_fits_only_what_the_pack_can_hold(int width, int amount, bool fits)
        {
            var pack = new Inventory("pack", null, width, 1);
            var held = new[] { Wood(45), Wood(48) };
            // Width also limits how many held stacks are placed, so width 3 keeps one cell free: 5
            // + 2 + 50 = 57 of room.
            for (int i = 0; i < held.Length && i < width; i++)
            {
                held[i].m_gridPos = new Vector2i(i, 0);
                pack.GetAllItems().Add(held[i]);
            }
            // The item only gives kind and quality; the amount argument decides the check.
            Assert.Equal(fits, PlayerHandoverRoom.Fits(pack, Wood(50), amount));
        }

        [Fact]
        public void Handover_never_merges_into_another_quality()
        {
            // The only stack is quality 2, so quality 1 wood has no room and the pack stays at 45.
            var pack = Pack(1, Wood(45, quality: 2));
            Assert.Equal(0, PlayerHandoverRoom.Capacity(pack, Wood(1)));
            Assert.False(PlayerHandoverRoom.Place(pack, Wood(1)));
            Assert.Equal(45, pack.GetAllItems().Single().m_stack);
        }
    }
}
