/*
 * Reads the game world for a companion's forestry work: ground height and cultivated or water
 * state at a point, positions of trees and of built pieces near a centre, seed drops near known
 * trees, and picking one drop into the companion's inventory. Results go into caller-supplied
 * lists, which are cleared first. ReadTrees and FindSeedDrops share one collider buffer and one
 * instance-id set and clear the set before and after use, so the two must not run interleaved.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using ItemDropData = ItemDrop.ItemData;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class ForestryWorld
    {
        private const int MaxSeedDrops = 12;
        private static readonly Collider[] Buffer = new Collider[768];
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static readonly List<Piece> Pieces = new List<Piece>(128);
        /// <summary>
        /// Cached layer mask; zero means not looked up yet, so the lookup repeats while it returns
        /// zero.
        /// </summary>
        private static int itemMask;

        private static int ItemMask
        {
            get { return itemMask == 0 ? itemMask = LayerMask.GetMask("item") : itemMask; }
        }

        internal static bool Ground(float x, float z, out float y)
        {
            // When the zone system is missing or the zone is not loaded, the result is false and y
            // stays 0.
            y = 0f;
            Vector3 p = new Vector3(x, 0f, z);
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p)
                && ZoneSystem.instance.GetGroundHeight(p, out y);
        }

        internal static bool Cultivated(Vector3 p)
        {
            Heightmap hm = Heightmap.FindHeightmap(p);
            return hm != null && (hm.IsCultivated(p) || hm.IsCleared(p));
        }

        /// <summary>
        /// True when the liquid surface is higher than 5 cm below p, so points at or just above the
        /// surface count as water.
        /// </summary>
        internal static bool Water(Vector3 p) { return Floating.GetLiquidLevel(p, 0f, LiquidType.All) > p.y - 0.05f; }

        internal static void ReadTrees(Vector3 center, float radius, List<ForestryPoint> into)
        {
            into.Clear();
            Seen.Clear();
            int count = Physics.OverlapSphereNonAlloc(center, radius, Buffer, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && i < Buffer.Length; i++)
            {
                Collider c = Buffer[i];
                // Clearing each slot drops references to colliders from this query before the
                // buffer is reused.
                Buffer[i] = null;
                if (!c) continue;
                // Owner is tried as a tree, then a log, then a destructible of tree type; Seen
                // keeps one point per owner even when it has several colliders.
                Component owner = c.GetComponentInParent<TreeBase>();
                if (!owner) owner = c.GetComponentInParent<TreeLog>();
                if (!owner && c.GetComponentInParent<Destructible>() is Destructible pole
                    && pole.m_destructibleType == DestructibleType.Tree) owner = pole;
                if (!owner || !Seen.Add(owner.GetInstanceID())) continue;
                Vector3 p = owner.transform.position;
                into.Add(new ForestryPoint(p.x, p.z));
            }
            Seen.Clear();
        }

        internal static void ReadBuildings(Vector3 center, float radius, List<ForestryPoint> into)
        {
            into.Clear();
            Pieces.Clear();
            // If the piece lookup throws, the result stays empty.
            try { Piece.GetAllPiecesInRadius(center, radius, Pieces); }
            catch (Exception) { Pieces.Clear(); return; }
            foreach (Piece piece in Pieces)
            {
                // Skips pieces with no creator id, plants, pickables and trees, so only pieces
                // with a recorded creator count as buildings.
                if (!piece || piece.GetCreator() == 0L
                    || piece.GetComponent<Plant>() || piece.GetComponent<Pickable>()
                    || piece.GetComponent<TreeBase>()) continue;
                Vector3 p = piece.transform.position;
                into.Add(new ForestryPoint(p.x, p.z));
            }
            Pieces.Clear();
        }

        internal static float Nearest(List<ForestryPoint> points, ForestryPoint from)
        {
            // An empty list returns positive infinity, which compares as farther than any real
            // distance.
            float best = float.PositiveInfinity;
            foreach (ForestryPoint p in points)
            {
                float d = p.Flat(from);
                if (d < best) best = d;
            }
            return best;
        }

        internal static void FindSeedDrops(IReadOnlyList<ForestryTree> trees, List<ItemDrop> into)
        {
            into.Clear();
            Seen.Clear();
            foreach (ForestryTree t in trees)
            {
                if (into.Count >= MaxSeedDrops) break;
                // Searches 8 m around each tree on the item layer, including trigger colliders.
                int count = Physics.OverlapSphereNonAlloc(new Vector3(t.X, t.Y, t.Z), 8f, Buffer, ItemMask,
                    QueryTriggerInteraction.Collide);
                for (int i = 0; i < count && i < Buffer.Length; i++)
                {
                    Collider c = Buffer[i];
                    Buffer[i] = null;
                    ItemDrop d = c ? c.GetComponentInParent<ItemDrop>() : null;
                    // Seen spans all trees, so a drop near two trees is considered only once.
                    if (!d || d.m_itemData == null || !Seen.Add(d.GetInstanceID())) continue;
                    // Past the cap of 12 the loop keeps going only to clear the remaining buffer
                    // slots.
                    if (into.Count >= MaxSeedDrops) continue;
                    Vector3 p = d.transform.position;
                    if (ForestryRules.WantsSeedDrop(CollectWorld.NameOf(d), trees, p.x, p.z)) into.Add(d);
                }
            }
            Seen.Clear();
        }

        internal static int PickUp(CompanionHumanoid body, ItemDrop drop, out bool carryFull, out bool wait)
        {
            carryFull = false;
            wait = false;
            ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
            ItemDropData data = drop ? drop.m_itemData : null;
            // A missing or invalid drop returns 0 with both flags false.
            if (!drop || !view || !view.IsValid() || data == null) return 0;
            if (body.InventoryMutationLocked || body.InAttack()) { wait = true; return 0; }
            Inventory inv = body.GetInventory();
            // The whole stack must fit by slot capacity and by weight; otherwise carryFull is set
            // and nothing is taken.
            if (!NativePickupCapacity.CanAccept(inv, data, data.m_stack)
                || inv.GetTotalWeight() + data.GetWeight(data.m_stack) > body.MaxCarryWeight())
            {
                carryFull = true;
                return 0;
            }
            // Without network ownership it asks for ownership and sets wait, so a later call can
            // retry.
            if (!view.IsOwner()) { drop.RequestOwn(); wait = true; return 0; }
            drop.Load();
            if (!drop.CanPickup(true)) { wait = true; return 0; }
            string name = CollectWorld.NameOf(drop);
            int before = EconomyInventory.Count(inv, name);
            body.Pickup(drop.gameObject, false, true);
            // Gain is the change in count by name, clamped at zero: 3 before and 8 after gives 5;
            // state is saved only when something arrived.
            int got = Math.Max(0, EconomyInventory.Count(inv, name) - before);
            if (got > 0) body.SaveState();
            return got;
        }
    }
}
