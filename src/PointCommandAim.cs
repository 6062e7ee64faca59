/*
 * Finds what the player is pointing at and describes it for a point command. TryRaycast casts one
 * ray through a shared static 64-entry hit buffer and sorts the hits nearest first. It skips the
 * caller's own player, any companion and anything behind the eye, then hands the first remaining
 * hit to Describe. Describe walks the collider's parents for known game components and builds a
 * PointHit, the host object and a human-readable label, all wrapped in a PointAim. PointOutcome is
 * the immutable result of a point command; null text and key become empty strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using RaycastHit = UnityEngine.RaycastHit;

namespace Altarex.Valheim.LivingCompanion
{
    public static class PointCommandAim
    {
        // ---- interaktionsmasken ----------------------------------------------------------------
        private static int mask;
        /// <summary>
        /// Zero doubles as "not yet computed", so if GetMask ever returned 0 the lookup would
        /// simply run again on every access.
        /// </summary>
        private static int InteractMask
        {
            get
            {
                if (mask == 0)
                {
                    mask = LayerMask.GetMask(
                        "item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
                        "character", "character_net", "terrain", "vehicle", "character_ghost");
                }

                return mask;
            }
        }

        /// <summary>
        /// Returns false with a null aim for a null player, a near-zero direction, a NaN or
        /// non-positive range, no hits, or a nearest usable hit beyond maxDistance.
        /// </summary>
        public static bool TryRaycast(Vector3 origin, Vector3 direction, float maxDistance, Player self, out PointAim aim)
        {
            aim = null;
            if (self == null || direction.sqrMagnitude < 1e-4f)
                return false;
            if (float.IsNaN(maxDistance) || maxDistance <= 0)
                return false;

            // Without an eye transform, a point 1.6 units above the player's origin stands in for
            // the eye.
            Vector3 eye = self.m_eye != null ? self.m_eye.position : self.transform.position + Vector3.up * 1.6f;
            // The ray starts at origin (which may sit behind the eye) but range is judged from the
            // eye, so the ray is lengthened by the origin-to-eye gap plus 1. For example,
            // maxDistance 10 with the origin 4 behind the eye gives a 15-unit ray.
            float slack = maxDistance + Vector3.Distance(origin, eye) + 1f;
            // At most 64 hits are kept and they come back unordered, hence the sort that follows.
            int count = Physics.RaycastNonAlloc(origin, direction.normalized, hits, slack, InteractMask);
            if (count <= 0)
                return false;

            // Sorting only the first count entries keeps stale hits from earlier calls out of the
            // loop.
            Array.Sort(hits, 0, count, HitComparer.Instance);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                Collider col = hit.collider;
                if (col == null)
                    continue;
                if (col.GetComponentInParent<Player>() == self)
                    continue;                        // sig ikke du selv er mig
                if (col.GetComponentInParent<CompanionHumanoid>() != null)
                    continue;                        // og ikke sin egen følge (blokerer ellers kamerastrålen)
                // Hits between the origin and the eye lie behind the eye's forward direction and
                // are dropped.
                if (Vector3.Dot(hit.point - eye, direction.normalized) < 0f)
                    continue;                        // bagud er ikke et mål
                float distance = Vector3.Distance(eye, hit.point);
                // Hits are in ray order, so the first usable hit past range ends the search
                // instead of trying farther ones.
                if (distance > maxDistance)
                    return false;                    // standsningen har allerede fejet nærmere tomme spor væk
                aim = Describe(col, hit.point, distance);
                return true;
            }

            return false;
        }

        // ---- beskrivelse: collideren -> PointHit (kernetyperne) + det observerede object -------
        internal static string LocalizedName(string token)
            => Localization.instance == null || string.IsNullOrEmpty(token) ? token ?? "" : Localization.instance.Localize(token);

        /// <summary>
        /// Collects type names in a fixed order: Character, Humanoid and Player first, then the
        /// component checks, then ItemDrop and Pickable.
        /// </summary>
        public static PointAim Describe(Collider collider, Vector3 point, float distance)
        {
            var names = new List<string>(8);
            Character character = collider.GetComponentInParent<Character>();
            if (character != null)
            {
                names.Add("Character");
                if (character is Humanoid) names.Add("Humanoid");
                if (character is Player) names.Add("Player");
            }

            Add<TreeBase>(collider, names, "TreeBase");
            Add<TreeLog>(collider, names, "TreeLog");
            Add<Destructible>(collider, names, "Destructible");
            Add<MineRock>(collider, names, "MineRock");
            Add<MineRock5>(collider, names, "MineRock5");
            Add<Fireplace>(collider, names, "Fireplace");
            Add<Bed>(collider, names, "Bed");
            Add<Door>(collider, names, "Door");
            Add<Container>(collider, names, "Container");
            Add<Ship>(collider, names, "Ship");
            Add<TombStone>(collider, names, "TombStone");
            Add<Piece>(collider, names, "Piece");
            Add<CraftingStation>(collider, names, "CraftingStation");
            Add<TeleportWorld>(collider, names, "TeleportWorld");

            ItemDrop drop = collider.GetComponentInParent<ItemDrop>();
            if (drop != null) names.Add("ItemDrop");

            Pickable pickable = collider.GetComponentInParent<Pickable>();
            string item = "";
            if (pickable != null)
            {
                names.Add("Pickable");
                // Only a Pickable with an item prefab supplies the item name; otherwise it stays
                // "".
                if (pickable.m_itemPrefab != null) item = pickable.m_itemPrefab.name;
            }

            Fireplace ember = collider.GetComponentInParent<Fireplace>();

            // Terrain is recognised either by a Heightmap on the collider itself or by the
            // collider sitting on the "terrain" layer.
            bool terrain = collider.GetComponent<Heightmap>() != null
                || collider.gameObject.layer == LayerMask.NameToLayer("terrain");

            ZNetView net = collider.GetComponentInParent<ZNetView>();
            // The host is the networked object if there is one, else the character, else the
            // collider's root object.
            GameObject host = net != null ? net.gameObject
                : character != null ? character.gameObject
                : collider.transform.root.gameObject;

            // Jord er ikke en enhed: navn på værten ("_Heightmap") ville være ren støj.
            string name = terrain ? "Terrain" : host != null ? host.name : collider.name;
            string faction = character != null ? character.GetFaction().ToString() : "";
            bool wild = character != null && character.GetBaseAI() is AnimalAI;

            bool guarded = false;
            // CheckAccess returning false marks the point as guarded; any exception leaves it
            // unguarded.
            try { guarded = !PrivateArea.CheckAccess(point, 0f, false, false); } catch (Exception) { }

            string itemName = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? LocalizedName(drop.m_itemData.m_shared.m_name)
                : "";

            // The terrain flag is set only when no character was found, so a creature standing on
            // ground is never reported as terrain.
            var hit = new PointHit(
                name, names, item, terrain && character == null, faction,
                character != null && character.IsTamed(), character != null && character.IsDead(),
                character != null && character.IsBoss(), character is Player, character is CompanionHumanoid,
                ember != null && ember.IsBurning(), wild, guarded, itemName);

            // Navnet et menneske bruger i sin tekst
            string label = character != null ? LocalizedName(character.m_name)
                : pickable != null && pickable.m_itemPrefab != null ? ItemName(pickable.m_itemPrefab)
                : name;

            return new PointAim(hit, point, distance, host, character, label);
        }

        /// <summary>
        /// Adds the given name when a T exists on the collider or any of its parents.
        /// </summary>
        private static void Add<T>(Collider collider, List<string> names, string name) where T : Component
        {
            if (collider.GetComponentInParent<T>() != null) names.Add(name);
        }

        private static string ItemName(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // Falls back to the prefab name when it has no ItemDrop with shared item data.
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? LocalizedName(drop.m_itemData.m_shared.m_name)
                : prefab.name;
        }

        /// <summary>
        /// Reused by every TryRaycast call, so each call overwrites the hits of the previous one.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[64];

        /// Nærmest først.
        private sealed class HitComparer : IComparer<RaycastHit>
        {
            internal static readonly HitComparer Instance = new HitComparer();
            /// <summary>
            /// Orders by distance along the ray from the origin, not from the eye.
            /// </summary>
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }
    }

    /// Resultatet af en peg-kommando.
    public readonly struct PointOutcome
    {
        public bool Accepted { get; }

        public bool Silent { get; }

        public string Text { get; }
        public PointAction Action { get; }

        public string Key { get; }

        public PointOutcome(bool accepted, bool silent, string text, PointAction action, string key)
        {
            Accepted = accepted;
            Silent = silent;
            Text = text ?? "";
            Action = action;
            Key = key ?? "";
        }

        /// <summary>
        /// A refused, silent outcome with no action, text or key.
        /// </summary>
        public static PointOutcome Quiet => new PointOutcome(false, true, "", PointAction.None, "");

        public override string ToString() => (Silent ? "silent" : Accepted ? "accepted " : "refused ")
            + Action + " [" + Key + "] " + Text;
    }
}
