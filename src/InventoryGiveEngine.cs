/*
 * Moves a chosen amount of one player item into an NPC inventory as a checked transaction that can
 * be rolled back. A GiveItemQuote records the item's stack, durability bits and serialized form
 * when it is offered. Execute calls Prepare, which applies the port's refusal check, the quote,
 * and the item, weight and room rules, then rehearses the move on cloned inventories and records
 * before and after Images. Execute then snapshots both live inventories in memory, silences their
 * m_onChanged callbacks and performs the real move. After the move, and again after the NPC
 * callback with port Save and after the player callback, it checks both inventories and the saved
 * NPC bytes against the rehearsal; any failure restores the snapshots and the saved inventory, and
 * port.Begin and port.End bracket the whole live phase.
 */
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Fingerprint of an item at offer time. Current requires the same object to still be in the
    /// player's inventory, with an unchanged stack, durability bits and serialized image, so any
    /// edit between offer and give makes Prepare refuse with QuoteStale.
    /// </summary>
    internal sealed class GiveItemQuote
    {
        internal readonly ItemDrop.ItemData Item;
        internal readonly byte[] Bytes;
        internal readonly int Stack;
        /// <summary>
        /// Durability is kept as raw bits so the later comparison is exact bitwise equality rather
        /// than float equality; for example 0f and -0f differ here.
        /// </summary>
        internal readonly int DurabilityBits;
        internal GiveItemQuote(ItemDrop.ItemData item)
        {
            Item = item;
            Bytes = InventoryGiveEngine.ItemImage(item);
            Stack = item.m_stack;
            DurabilityBits = BitConverter.SingleToInt32Bits(item.m_durability);
        }
        /// <summary>
        /// The short-circuit order means the item is serialized again only after the cheaper
        /// membership, stack and durability checks have passed.
        /// </summary>
        internal bool Current(Inventory player) =>
            player.ContainsItem(Item) && Item.m_stack == Stack &&
            BitConverter.SingleToInt32Bits(Item.m_durability) == DurabilityBits &&
            EconomyRules.Same(InventoryGiveEngine.ItemImage(Item), Bytes);
    }

    internal static class InventoryGiveEngine
    {
        private sealed class Fault : Exception
        {
            internal readonly GiveReason Reason;
            internal Fault(GiveReason reason) : base(reason.ToString()) { Reason = reason; }
        }
        /// <summary>
        /// Cap, in bytes, on one captured inventory image. The Image constructor throws beyond it,
        /// and Execute reports that throw as EvidenceUnavailable, whether it happens in Prepare or
        /// during the live checks.
        /// </summary>
        private const int EvidenceLimit = 262144;

        /// <summary>
        /// Serializes a clone with m_pickedUp cleared, so the pickup flag never affects quote
        /// comparisons and the live item is not modified.
        /// </summary>
        internal static byte[] ItemImage(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData clone = item.Clone();
            clone.m_pickedUp = false;
            ZPackage package = new ZPackage();
            clone.Save(package);
            return package.GetArray();
        }
        /// <summary>
        /// Builds a detached inventory with the same width, height and cloned items, for trial
        /// moves and pickup-flag normalization. Width is written through the m_width field by
        /// reflection and throws InvalidOperationException if that field cannot be found.
        /// </summary>
        internal static Inventory TemporaryCopy(Inventory inventory)
        {
            Inventory result = new Inventory(true);
            (AccessTools.Field(typeof(Inventory), "m_width") ??
                throw new InvalidOperationException("Native width unavailable")).SetValue(result, inventory.GetWidth());
            result.SetHeight(inventory.GetHeight());
            result.GetAllItems().AddRange(inventory.GetAllItems().Select(i => i.Clone()));
            return result;
        }
        /// <summary>
        /// Summed item weights, used as the NPC's current load in the WeightFits check.
        /// </summary>
        private static float Weight(Inventory inventory) => inventory.GetAllItems().Sum(i => i.GetWeight(-1));
        /// <summary>
        /// False when the port has no saved inventory (null); otherwise compares the saved bytes
        /// with the expected image.
        /// </summary>
        private static bool SavedIs(IGiveNpcPort port, byte[] expected)
        {
            byte[] saved = port.SavedInventory();
            return saved != null && EconomyRules.Same(saved, expected);
        }
        /// <summary>
        /// Evidence of one inventory state: full serialized bytes, a pickup-normalized copy,
        /// per-item durability bits in list order, and total stack units summed as long.
        /// </summary>
        private sealed class Image
        {
            internal readonly byte[] Bytes;
            internal readonly byte[] GameplayBytes;
            internal readonly int[] Durability;
            internal readonly long Units;
            internal Image(Inventory inventory)
            {
                Bytes = EconomyInventory.Capture(inventory);
                if (Bytes.Length > EvidenceLimit) throw new InvalidOperationException("Inventory exceeds transfer evidence budget");
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                Durability = items.Select(i => BitConverter.SingleToInt32Bits(i.m_durability)).ToArray();
                Units = items.Sum(i => (long)i.m_stack);
                Inventory duplicate = InventoryGiveEngine.TemporaryCopy(inventory);
                // The flags are cleared on a TemporaryCopy so the live items keep their m_pickedUp
                // values.
                foreach (ItemDrop.ItemData item in duplicate.GetAllItems()) item.m_pickedUp = false;
                GameplayBytes = EconomyInventory.Capture(duplicate);
            }
            /// <summary>
            /// Rebuilds an Image from the current inventory and compares the durability sequence
            /// plus either the full or the pickup-normalized bytes. In the shown calls, player
            /// inventories are always compared with ignorePickedUp true and NPC inventories with
            /// false.
            /// </summary>
            internal bool Matches(Inventory inventory, bool ignorePickedUp)
            {
                Image actual = new Image(inventory);
                return Durability.SequenceEqual(actual.Durability) &&
                    EconomyRules.Same(ignorePickedUp ? GameplayBytes : Bytes,
                        ignorePickedUp ? actual.GameplayBytes : actual.Bytes);
            }
        }

        /// <summary>
        /// Either Refusal is set, in which case Prepare stopped early and some images may still be
        /// null, or all four images are filled. SavedBefore starts as an empty array.
        /// </summary>
        private sealed class Plan
        {
            internal Image NpcBefore;
            internal Image PlayerBefore;
            internal Image NpcAfter;
            internal Image PlayerAfter;
            internal GiveOutcome Refusal;
            internal byte[] SavedBefore = System.Array.Empty<byte>();
        }
        /// <summary>
        /// Cheap refusals run first, then the trial move. QuoteRefusal is asked both before and
        /// after the trial. Finally the quote and both live inventories must still match their
        /// before images, otherwise the result is ChangedDuringCheck.
        /// </summary>
        private static Plan Prepare(IGiveNpcPort port, Inventory player, Inventory npc,
            GiveItemQuote quote, int amount)
        {
            Plan plan = new Plan();
            ItemDrop.ItemData item = quote.Item;
            GiveReason reason = port.QuoteRefusal(amount);
            if (reason != GiveReason.None) { plan.Refusal = GiveOutcome.Refused(reason); return plan; }
            if (!quote.Current(player)) { plan.Refusal = GiveOutcome.Refused(GiveReason.QuoteStale); return plan; }
            if (!NativePickupCapacity.ValidItem(item)) { plan.Refusal = GiveOutcome.Refused(GiveReason.InvalidItem); return plan; }
            // The item counts as equipped if either its own flag or the port says so.
            reason = InventoryGiveRules.ItemPolicy(item.m_shared.m_questItem, item.m_equipped || port.PlayerEquipped(item),
                amount, item.m_stack);
            if (reason != GiveReason.None) { plan.Refusal = GiveOutcome.Refused(reason); return plan; }
            if (!InventoryGiveRules.WeightFits(Weight(npc), item.GetWeight(amount), port.WeightLimit))
            { plan.Refusal = GiveOutcome.Refused(GiveReason.NpcWeight); return plan; }
            if (!NativePickupCapacity.CanAccept(npc, item, amount))
            { plan.Refusal = GiveOutcome.Refused(GiveReason.NpcNoRoom); return plan; }
            plan.NpcBefore = new Image(npc);
            plan.PlayerBefore = new Image(player);
            // ToArray takes a private copy of the saved bytes for the later rollback; a null save
            // becomes an empty array.
            plan.SavedBefore = port.SavedInventory()?.ToArray() ?? System.Array.Empty<byte>();
            if (!EconomyInventory.SavedMatchesSnapshot(npc, plan.SavedBefore, port.CaptureInventory()))
            { plan.Refusal = GiveOutcome.Refused(GiveReason.SavedMismatch); return plan; }
            Inventory npcTrial = TemporaryCopy(npc), playerTrial = TemporaryCopy(player);
            // The live index locates the item's clone in playerTrial, which relies on
            // TemporaryCopy appending clones in the player's list order.
            int index = player.GetAllItems().IndexOf(item);
            if (index < 0) { plan.Refusal = GiveOutcome.Refused(GiveReason.QuoteStale); return plan; }
            ItemDrop.ItemData source = playerTrial.GetAllItems()[index], npcCopy = source.Clone();
            // Stack set to amount and unequipped, matching the target Execute builds, so the trial
            // and the live move add the same NPC item.
            npcCopy.m_stack = amount; npcCopy.m_equipped = false;
            if (!playerTrial.RemoveItem(source, amount) || !npcTrial.AddItem(npcCopy))
            { plan.Refusal = GiveOutcome.Refused(GiveReason.TrialFailed); return plan; }
            plan.NpcAfter = new Image(npcTrial); plan.PlayerAfter = new Image(playerTrial);
            // Unit totals from before and after the trial, together with amount, must pass
            // UnitsConserved, or the plan is refused as TrialFailed.
            if (!InventoryGiveRules.UnitsConserved(plan.PlayerBefore.Units, plan.NpcBefore.Units,
                plan.PlayerAfter.Units, plan.NpcAfter.Units, amount))
            { plan.Refusal = GiveOutcome.Refused(GiveReason.TrialFailed); return plan; }
            reason = port.QuoteRefusal(amount);
            if (reason != GiveReason.None) { plan.Refusal = GiveOutcome.Refused(reason); return plan; }
            if (!quote.Current(player) || !plan.NpcBefore.Matches(npc, false) || !plan.PlayerBefore.Matches(player, true))
            { plan.Refusal = GiveOutcome.Refused(GiveReason.ChangedDuringCheck); return plan; }
            return plan;
        }
        /// <summary>
        /// In-memory rollback point: an EconomyInventory.MemorySnapshot plus each item's equipped
        /// and pickedUp flags. Restore restores the snapshot, then writes the flags back onto the
        /// same item objects.
        /// </summary>
        private sealed class Memory
        {
            private readonly EconomyInventory.MemorySnapshot snapshot;
            private readonly ItemDrop.ItemData[] items;
            private readonly bool[] equipped, pickedUp;
            internal Memory(Inventory inventory)
            {
                snapshot = new EconomyInventory.MemorySnapshot(inventory);
                items = inventory.GetAllItems().ToArray();
                equipped = items.Select(i => i.m_equipped).ToArray();
                pickedUp = items.Select(i => i.m_pickedUp).ToArray();
            }
            internal void Restore()
            {
                snapshot.Restore();
                for (int i = 0; i < items.Length; i++) { items[i].m_equipped = equipped[i]; items[i].m_pickedUp = pickedUp[i]; }
            }
        }
        internal static GiveOutcome Execute(IGiveNpcPort port, Inventory player, Inventory npc,
            GiveItemQuote quote, int amount)
        {
            Plan plan;
            // Any exception in Prepare, such as the reflection failure or the evidence limit,
            // becomes an EvidenceUnavailable refusal before anything live is touched.
            try { plan = Prepare(port, player, npc, quote, amount); }
            catch (Exception) { return GiveOutcome.Refused(GiveReason.EvidenceUnavailable); }
            if (plan.Refusal != null) return plan.Refusal;
            Memory npcSnapshot, playerSnapshot;
            try { npcSnapshot = new Memory(npc); playerSnapshot = new Memory(player); }
            catch (Exception) { return GiveOutcome.Refused(GiveReason.EvidenceUnavailable); }
            ItemDrop.ItemData item = quote.Item;
            // Callbacks are stored and cleared so that RemoveItem and AddItem cannot fire them
            // mid-move. They are invoked explicitly later, NPC first, then save, then player, and
            // the finally block restores them.
            Action npcChanged = npc.m_onChanged, playerChanged = player.m_onChanged;
            bool memoryChanged = false;
            port.Begin();
            npc.m_onChanged = null; player.m_onChanged = null;
            try {
                memoryChanged = true;
                ItemDrop.ItemData target = item.Clone(); target.m_stack = amount; target.m_equipped = false;
                // If RemoveItem fails, AddItem is not attempted. Any difference from the rehearsed
                // after images throws LiveEndpointsDiffer and triggers rollback.
                if (!player.RemoveItem(item, amount) || !npc.AddItem(target) ||
                    !plan.NpcAfter.Matches(npc, false) || !plan.PlayerAfter.Matches(player, true))
                    throw new Fault(GiveReason.LiveEndpointsDiffer);
                npcChanged?.Invoke();
                port.Save();
                // After Save, the port scope must still be current and the saved bytes must equal
                // NpcAfter's full bytes, including pickup flags.
                if (!port.ScopeCurrent() || !plan.NpcAfter.Matches(npc, false) ||
                    !SavedIs(port, plan.NpcAfter.Bytes))
                    throw new Fault(GiveReason.NpcSaveNotAcknowledged);
                playerChanged?.Invoke();
                // The player callback runs last, so everything is checked once more to catch
                // gameplay changes that callback made.
                if (!port.ScopeCurrent() || !plan.NpcAfter.Matches(npc, false) ||
                    !SavedIs(port, plan.NpcAfter.Bytes) || !plan.PlayerAfter.Matches(player, true))
                    throw new Fault(GiveReason.CallbackChangedGameplay);
                return new GiveOutcome { Status = GiveStatus.Done, Reason = GiveReason.None, Transferred = amount };
            } catch (Exception original) {
                // Only a Fault carries a specific reason; any other exception is reported as
                // EvidenceUnavailable.
                GiveReason reason = original is Fault failure ? failure.Reason : GiveReason.EvidenceUnavailable;
                bool restored;
                try {
                    // Rollback order: restore memory, verify both inventories equal their before
                    // images and the scope is current, and accept a saved inventory only if it is
                    // the pre-transfer or post-transfer image. Only then is SavedBefore written
                    // back, and that write must be acknowledged.
                    if (memoryChanged) { npcSnapshot.Restore(); playerSnapshot.Restore(); }
                    if (!plan.NpcBefore.Matches(npc, false) || !plan.PlayerBefore.Matches(player, true) ||
                        !port.ScopeCurrent()) throw new InvalidOperationException("Exact live rollback or original owner unavailable");
                    byte[] saved = port.SavedInventory();
                    if (saved == null || (!EconomyRules.Same(saved, plan.SavedBefore) &&
                        !EconomyRules.Same(saved, plan.NpcAfter.Bytes)))
                        throw new InvalidOperationException("Saved endpoint is outside this transaction");
                    port.RestoreSaved(plan.SavedBefore);
                    if (!SavedIs(port, plan.SavedBefore)) throw new InvalidOperationException("Original inventory rollback save not acknowledged");
                    restored = true;
                } catch (Exception) { restored = false; }
                // All four byte images are returned as evidence. RollbackUncertain means some
                // rollback step threw or failed its check.
                return new GiveOutcome { Status = restored ? GiveStatus.RolledBack : GiveStatus.RollbackUncertain, Reason = reason,
                    NpcBefore = plan.NpcBefore.Bytes, PlayerBefore = plan.PlayerBefore.Bytes,
                    NpcAfter = plan.NpcAfter.Bytes, PlayerAfter = plan.PlayerAfter.Bytes };
            } finally { npc.m_onChanged = npcChanged; player.m_onChanged = playerChanged; port.End(); }
        }
    }
}
