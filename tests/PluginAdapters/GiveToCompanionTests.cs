/*
 * Runs InventoryGiveEngine.Execute between two real inventories and a fake port whose save may
 * work, write nothing or write garbage. The port keeps a byte snapshot of the companion's
 * inventory, taken at creation and retaken on a working save, and the engine compares snapshots to
 * decide if the give was acknowledged. When it was not, the engine undoes the move, and the tests
 * check that the wood is back in both inventories and which rollback status is reported.
 */
using Altarex.Valheim.LivingCompanion;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginAdapters
{
    public class GiveToCompanionTests
    {
        public enum SaveMode { Works, WritesNothing, WritesGarbage }

        /// <summary>
        /// The port refuses nothing, never treats an item as equipped and allows 300 weight.
        /// </summary>
        private sealed class Port : IGiveNpcPort
        {
            private readonly Inventory npc;
            private readonly SaveMode mode;
            private byte[] saved;

            internal Port(Inventory npc, SaveMode mode)
            {
                this.npc = npc;
                this.mode = mode;
                // The snapshot starts as the empty companion inventory.
                saved = EconomyInventory.Capture(npc);
            }

            public GiveReason QuoteRefusal(int amount) => GiveReason.None;
            public bool PlayerEquipped(ItemDrop.ItemData item) => false;
            public bool ScopeCurrent() => true;
            public byte[] SavedInventory() => saved;
            public byte[] CaptureInventory() => EconomyInventory.Capture(npc);
            public void Save()
            {
                // Works stores a fresh capture; WritesNothing keeps the old snapshot;
                // WritesGarbage stores three bytes that match no capture.
                if (mode == SaveMode.Works) saved = EconomyInventory.Capture(npc);
                else if (mode == SaveMode.WritesGarbage) saved = new byte[] { 1, 2, 3 };
            }
            /// <summary>
            /// In garbage mode a restore leaves the snapshot unchanged.
            /// </summary>
            public void RestoreSaved(byte[] bytes) { if (mode != SaveMode.WritesGarbage) saved = bytes; }
            public void Begin() { }
            public void End() { }
            public float WeightLimit => 300f;
        }

        private static readonly GameObject WoodPrefab = new GameObject("Wood");

        private static (Inventory Player, Inventory Npc, ItemDrop.ItemData Wood) World()
        {
            // One stack of 30 wood, with room for 50 per stack.
            var wood = new ItemDrop.ItemData { m_stack = 30, m_quality = 1, m_dropPrefab = WoodPrefab };
            wood.m_shared.m_name = "$item_wood";
            wood.m_shared.m_maxStackSize = 50;
            wood.m_shared.m_weight = 2f;
            var player = new Inventory("player", null, 8, 4);
            player.AddItem(wood);
            return (player, new Inventory("npc", null, 8, 4), wood);
        }

        [Fact]
        public void Give_moves_the_amount_to_the_companion_and_saves_it()
        {
            var (player, npc, wood) = World();
            // Giving 10 of 30 leaves 20 with the player and 10 with the companion.
            var outcome = InventoryGiveEngine.Execute(new Port(npc, SaveMode.Works), player, npc, new GiveItemQuote(wood), 10);
            Assert.Equal(GiveStatus.Done, outcome.Status);
            Assert.Equal(20, player.CountItems("$item_wood"));
            Assert.Equal(10, npc.CountItems("$item_wood"));
        }

        [Theory]
        [InlineData(SaveMode.WritesNothing, GiveStatus.RolledBack)]
        [InlineData(SaveMode.WritesGarbage, GiveStatus.RollbackUncertain)]
        public void Give_whose_save_is_not_acknowledged_is_undone(SaveMode mode, GiveStatus status)
        {
            var (player, npc, wood) = World();
            var outcome = InventoryGiveEngine.Execute(new Port(npc, mode), player, npc, new GiveItemQuote(wood), 10);
            // WritesNothing gives RolledBack and WritesGarbage gives RollbackUncertain, but in
            // both the wood returns to 30 and 0.
            Assert.Equal(status, outcome.Status);
            Assert.Equal(GiveReason.NpcSaveNotAcknowledged, outcome.Reason);
            Assert.Equal(30, player.CountItems("$item_wood"));
            Assert.Equal(0, npc.CountItems("$item_wood"));
        }
    }
}
