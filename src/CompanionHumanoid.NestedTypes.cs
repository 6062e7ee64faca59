/*
 * Supplies shared static helpers and small nested classes for the companion humanoid. Adapters
 * expose its ZDO fields, equipment and inventory through Core and Dialogue interfaces. Give and
 * take transactions use snapshot types that capture serialized inventory, durability bits,
 * per-item flags and reflected equipment slots, so a state can be compared or put back. The static
 * fields belong to the type, so every companion instance shares the same ledgers, scratch list and
 * raycast buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// Uses Unity's integer Random.Range, whose upper bound is exclusive, so a count of 4
        /// yields an index from 0 to 3.
        /// </summary>
        static readonly Func<int, int> NativeArmorRoll = count =>
        {
            return UnityEngine.Random.Range(0, count);
        };

        /// <summary>
        /// Both hashes are computed once at type initialization, so later checks compare plain
        /// integers instead of hashing strings again.
        /// </summary>
        static readonly int FrostEffectHash = "Potion_frostresist".GetStableHashCode();
        static readonly int FireEffectHash = "Potion_barleywine".GetStableHashCode();

        /// <summary>
        /// Static, so the ledgers are shared by all companions; ordinal comparison makes keys match
        /// only on exact, case-sensitive text.
        /// </summary>
        static readonly Dictionary<string, AmmoDayLedger> ammoLedgers =
            new Dictionary<string, AmmoDayLedger>(StringComparer.Ordinal);

        /// <summary>
        /// Reused scratch list preallocated for 96 entries, so its contents are only meaningful
        /// until the next caller fills it.
        /// </summary>
        static readonly List<Piece> ownFireScratch = new List<Piece>(96);

        /// <summary>
        /// Reflection handle to a private Humanoid field; GetField yields null if no field of that
        /// name exists.
        /// </summary>
        static readonly FieldInfo NativeBlockTimer =
            typeof(Humanoid).GetField("m_blockTimer",
                BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Preallocated hit buffers avoid allocating on every cast; their lengths of 50 and 150 cap
        /// how many hits can be stored.
        /// </summary>
        static readonly RaycastHit[] predictCastHits = new RaycastHit[50];
        static readonly RaycastHit[] predictHits = new RaycastHit[150];

        /// <summary>
        /// Stores byte arrays on the ZDO under caller-chosen keys; Read passes null as the default,
        /// so a missing key reads as null.
        /// </summary>
        sealed class ZdoSlots : ICommanderSlots
        {
            readonly ZDO zdo;
            internal ZdoSlots(ZDO zdo) { this.zdo = zdo; }
            public byte[] Read(string key) => zdo.GetByteArray(key, null);
            public void Write(string key, byte[] value) => zdo.Set(key, value);
        }

        /// <summary>
        /// Persists a single long under CommanderKey on the ZDO.
        /// </summary>
        sealed class ZdoOwnerSlot : ICommanderOwnerSlot
        {
            readonly ZDO zdo;
            internal ZdoOwnerSlot(ZDO zdo) { this.zdo = zdo; }
            public long Read() => zdo.GetLong(CommanderKey);
            public void Write(long owner) => zdo.Set(CommanderKey, owner);
        }

        /// <summary>
        /// Owns rejects null and any item not held in the companion's own inventory; Unequip always
        /// reports success because it ignores the outcome of UnequipItem.
        /// </summary>
        sealed class GearBodyAdapter : IGearBody
        {
            readonly CompanionHumanoid owner;
            internal GearBodyAdapter(CompanionHumanoid owner) { this.owner = owner; }
            public bool Owns(ItemDrop.ItemData item)
                => item != null && owner.m_inventory.ContainsItem(item);
            public bool Equip(ItemDrop.ItemData item)
                => owner.EquipItem(item, false);
            public bool Unequip(ItemDrop.ItemData item)
            { owner.UnequipItem(item, false); return true; }
        }

        /// <summary>
        /// Orders hits by ascending distance, nearest first; the single Instance is shared because
        /// the comparer holds no state.
        /// </summary>
        sealed class NativeHarvestHitDistance : IComparer<RaycastHit>
        {
            internal static readonly NativeHarvestHitDistance Instance = new NativeHarvestHitDistance();
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }

        /// <summary>
        /// Lets the give flow act on one companion, one player and one quote. Begin sets the
        /// in-progress flag and marks the quote used. End clears only the flag. RestoreSaved writes
        /// the bytes back to the ZDO, re-records provenance from the current native bytes and
        /// durability, and marks state dirty.
        /// </summary>
        sealed class GivePort : IGiveNpcPort
        {
            readonly CompanionHumanoid body;
            readonly Player player;
            readonly CompanionInventoryGiveQuote quote;
            internal GivePort(CompanionHumanoid body, Player player, CompanionInventoryGiveQuote quote)
            { this.body = body; this.player = player; this.quote = quote; }
            public float WeightLimit => body.MaxCarryWeight();
            public GiveReason QuoteRefusal(int amount) => body.GiveScopeRefusal(player, quote, amount);
            public bool PlayerEquipped(ItemDrop.ItemData item)
                => item.m_equipped || player.IsItemEquiped(item);
            public bool ScopeCurrent() => body.GiveScopeCurrent(quote);
            public byte[] CaptureInventory() => body.CaptureInventoryBytes();
            /// <summary>
            /// Null when the view has no ZDO or the inventory key was never set.
            /// </summary>
            public byte[] SavedInventory() => body.m_nview.GetZDO()?.GetByteArray(InventoryKey, null);
            public void RestoreSaved(byte[] bytes)
            {
                body.m_nview.GetZDO().Set(InventoryKey, bytes);
                body.inventoryProvenance.Remember(bytes, body.NativeInventoryBytes(), body.InventoryDurability());
                body.dirty = true;
            }
            public void Save() { body.dirty = true; body.SaveState(); }
            public void Begin() { body.inventoryGiveInProgress = true; quote.Used = true; }
            public void End() => body.inventoryGiveInProgress = false;
        }

        /// <summary>
        /// Keeps only the raw bytes of the four images, before and after for both companion and
        /// player, and drops their durability and gameplay forms.
        /// </summary>
        sealed class InventoryTakeFailure
        {
            internal readonly string Reason;
            internal readonly byte[] NpcBefore;
            internal readonly byte[] PlayerBefore;
            internal readonly byte[] NpcAfter;
            internal readonly byte[] PlayerAfter;

            internal InventoryTakeFailure(
                string reason, TakeImage npcBefore, TakeImage playerBefore,
                TakeImage npcAfter, TakeImage playerAfter)
            {
                Reason = reason;
                NpcBefore = npcBefore.Bytes;
                PlayerBefore = playerBefore.Bytes;
                NpcAfter = npcAfter.Bytes;
                PlayerAfter = playerAfter.Bytes;
            }
        }

        /// <summary>
        /// Serializing is done twice: once as-is, and once from a copy whose m_pickedUp flags are
        /// all cleared, so pickup bookkeeping can be ignored when comparing. Durability is stored
        /// as raw float bits, so a match requires bit-identical values.
        /// </summary>
        sealed class TakeImage
        {
            internal readonly byte[] Bytes;
            internal readonly byte[] GameplayBytes;
            internal readonly int[] Durability;

            internal TakeImage(Inventory inventory)
            {
                Bytes = EconomyInventory.Capture(inventory);
                // 262144 bytes is 256 KiB; a larger capture throws instead of being kept as
                // evidence.
                if (Bytes.Length > 262144)
                    throw new InvalidOperationException("Inventory exceeds transfer evidence budget");
                Durability = inventory.GetAllItems()
                    .Select(i => BitConverter.SingleToInt32Bits(i.m_durability)).ToArray();
                Inventory gameplay = TakeTemporaryCopy(inventory);
                foreach (ItemDrop.ItemData item in gameplay.GetAllItems()) item.m_pickedUp = false;
                GameplayBytes = EconomyInventory.Capture(gameplay);
            }

            /// <summary>
            /// Builds a fresh image, which can throw on the size budget. Durability must match in
            /// the same item order. The flag picks gameplay bytes, which ignore m_pickedUp, or the
            /// exact bytes.
            /// </summary>
            internal bool Matches(Inventory inventory, bool allowNativePickupBookkeeping = false)
            {
                TakeImage current = new TakeImage(inventory);
                return Durability.SequenceEqual(current.Durability) &&
                       EconomyRules.Same(allowNativePickupBookkeeping ? GameplayBytes : Bytes,
                                        allowNativePickupBookkeeping ? current.GameplayBytes : current.Bytes);
            }
        }

        /// <summary>
        /// Keeps the item objects themselves plus their equipped and pickedUp flags. Restore
        /// reapplies those flags after memory.Restore, so the captured flags win over whatever that
        /// restore leaves.
        /// </summary>
        sealed class TakeMemory
        {
            readonly EconomyInventory.MemorySnapshot memory;
            readonly ItemDrop.ItemData[] items;
            readonly bool[] equipped;
            readonly bool[] pickedUp;

            internal TakeMemory(Inventory inventory)
            {
                memory = new EconomyInventory.MemorySnapshot(inventory);
                items = inventory.GetAllItems().ToArray();
                equipped = items.Select(i => i.m_equipped).ToArray();
                pickedUp = items.Select(i => i.m_pickedUp).ToArray();
            }

            internal void Restore()
            {
                memory.Restore();
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].m_equipped = equipped[i];
                    items[i].m_pickedUp = pickedUp[i];
                }
            }
        }

        /// <summary>
        /// Construction throws if any of the eleven named Humanoid fields cannot be found. Restore
        /// writes every saved value back, then looks up and invokes SetupEquipment by reflection,
        /// throwing if that method is absent.
        /// </summary>
        sealed class TakeEquipment
        {
            readonly FieldInfo[] slots;
            readonly object[] values;
            internal TakeEquipment(CompanionHumanoid body)
            {
                string[] names = { "m_rightItem", "m_leftItem", "m_chestItem", "m_legItem",
                    "m_ammoItem", "m_helmetItem", "m_shoulderItem", "m_utilityItem",
                    "m_trinketItem", "m_hiddenLeftItem", "m_hiddenRightItem" };
                slots = names.Select(name => AccessTools.Field(typeof(Humanoid), name)
                    ?? throw new InvalidOperationException("Native equipment slot unavailable")).ToArray();
                values = slots.Select(slot => slot.GetValue(body)).ToArray();
            }
            internal void Restore(CompanionHumanoid body)
            {
                for (int i = 0; i < slots.Length; i++) slots[i].SetValue(body, values[i]);
                MethodInfo setup = AccessTools.Method(typeof(Humanoid), "SetupEquipment")
                    ?? throw new InvalidOperationException("Native equipment refresh unavailable");
                setup.Invoke(body, Array.Empty<object>());
            }
        }

        sealed class DeathPlanOffer
        {
            /// <summary>
            /// Defaults to an empty string rather than null.
            /// </summary>
            internal string IncidentId = "";
            internal Core.Death.DeathRecoveryStrategy Strategy;
            internal float ExpiresAt;
        }

        /// <summary>
        /// Unknown is the default value, so an unset prediction reads as Unknown.
        /// </summary>
        internal enum SwingPrediction { Unknown, Clear, Blocked }
    }
}
