/*
 * Decides whether a live Pickable may be treated as wild forage and not as a grown crop.
 * ReadCurrentCultivation scans every build-piece table reachable from the item database and
 * caches, by instance ID and by name, each prefab a Plant grows into. A cached scan is reused for
 * up to one second while the item database and world stay the same. TryCultivatedNames hands out a
 * copy of the cached names. Allows checks a single Pickable's live state, its network object and
 * its catalog prototype against that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// Admit a concrete Pickable only when the live native source still preserves
// the game's own cultivation exclusion.
internal static class NativeWildForageSource
{
    private static readonly HashSet<int> grownIds = new();
    private static readonly HashSet<string> grownNames =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The time after which a non-fresh read rescans. It is set before scanning, so a failed scan
    /// is also reused for one second.
    /// </summary>
    private static float nextCatalog;
    private static long world;
    private static int frame = -1;
    private static ObjectDB? database;
    private static bool ready;

    private static bool ReadCurrentCultivation(bool fresh)
    {
        if (ZNet.instance == null || ObjectDB.instance == null || ZNetScene.instance == null)
            return false;
        long currentWorld = ZNet.instance.GetWorldUID();
        // A fresh request always rescans; otherwise a rescan happens only after the one-second
        // window or when the database or world changes.
        if (!fresh && Time.unscaledTime < nextCatalog &&
            database == ObjectDB.instance && world == currentWorld)
            return ready;
        frame = Time.frameCount;
        world = currentWorld;
        database = ObjectDB.instance;
        // State is cleared before scanning, so any early return leaves ready false with empty
        // sets.
        ready = false;
        nextCatalog = Time.unscaledTime + 1f;
        grownIds.Clear();
        grownNames.Clear();
        const int itemLimit = 4096, pieceTableLimit = 64, vanillaClusterLimit = 8192,
            perTableLimit = 512;
        // Any limit breached, or any null item, piece, plant or grown prefab, aborts the whole
        // scan instead of yielding a partial set.
        if (world == 0L || database.m_items is null || database.m_items.Count == 0 ||
            database.m_items.Count > itemLimit) return false;
        var tables = new HashSet<int>();
        int clusterTotal = 0, examined = 0;
        foreach (var item in database.m_items)
        {
            if (item == null) return false;
            var table = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared
                ?.m_buildPieces;
            // Tables shared by several items are scanned once, by instance ID. The 8192 piece
            // limit is a running total over distinct tables, and the 512 plant count covers the
            // entire scan.
            if (table == null || !tables.Add(table.GetInstanceID())) continue;
            if (tables.Count > pieceTableLimit || table.m_pieces is null ||
                (clusterTotal += table.m_pieces.Count) > vanillaClusterLimit)
                return false;
            foreach (var piece in table.m_pieces)
            {
                if (piece == null) return false;
                const int clusterLimit = 8;
                var piecePlants = piece.GetComponentsInChildren<Plant>(true);
                if (piecePlants.Length > clusterLimit) return false;
                foreach (var plant in piecePlants)
                {
                    if (plant == null || ++examined > perTableLimit ||
                        plant.m_grownPrefabs is null ||
                        plant.m_grownPrefabs.Length == 0 ||
                        plant.m_grownPrefabs.Length > 16) return false;
                    foreach (var adult in plant.m_grownPrefabs)
                    {
                        if (adult == null || string.IsNullOrEmpty(adult.name))
                            return false;
                        grownIds.Add(adult.GetInstanceID());
                        grownNames.Add(adult.name);
                    }
                }
            }
        }
        // Succeeds only if at least one plant and one grown prefab were found, and the database,
        // world and frame are unchanged since the scan began.
        ready = examined > 0 && grownIds.Count > 0 && database == ObjectDB.instance &&
            world == ZNet.instance.GetWorldUID() && frame == Time.frameCount;
        return ready;
    }

    internal static bool TryCultivatedNames(out HashSet<string> names)
    {
        names = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (!ReadCurrentCultivation(false)) return false;
            // Returns a copy so callers cannot alter the cache; on failure the output is a new
            // empty set.
            names = new HashSet<string>(grownNames, StringComparer.Ordinal);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// immediatelyBeforeRpc forces a fresh catalog scan and requires this client to own the object,
    /// both at the start and in the final recheck.
    /// </summary>
    internal static bool Allows(Pickable? source, bool immediatelyBeforeRpc)
    {
        try
        {
            if (source == null || !source.enabled || !source.gameObject.activeInHierarchy ||
                !ReadCurrentCultivation(immediatelyBeforeRpc) ||
                ZoneSystem.instance == null ||
                !ZoneSystem.instance.IsZoneLoaded(source.transform.position))
                return false;
            // Rejects sources that are already picked or not yet pickable, have extra drops (or a
            // null extra-drop table), a non-zero or non-finite aggravate range, or a Plant parent.
            if (!source.GetEnabled() || source.GetPicked() || !source.CanBePicked() ||
                source.m_itemPrefab == null ||
                source.m_extraDrops is null || !source.m_extraDrops.IsEmpty() ||
                float.IsNaN(source.m_aggravateRange) ||
                float.IsInfinity(source.m_aggravateRange) ||
                source.m_aggravateRange != 0f ||
                source.GetComponentInParent<Plant>() != null)
                return false;
            var view = source.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().m_uid == ZDOID.None ||
                (immediatelyBeforeRpc && !view.IsOwner()))
                return false;
            var zdo = view.GetZDO();
            var prototype = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var catalog = prototype != null ? prototype.GetComponent<Pickable>() : null;
            // The instance must still match its catalog prototype by name, item prefab and
            // harvestable flag. The prototype must not be a grown plant, checked both by instance
            // ID and by name.
            if (prototype == null || catalog == null ||
                Utils.GetPrefabName(source.gameObject) != prototype.name ||
                catalog.m_itemPrefab != source.m_itemPrefab ||
                catalog.m_harvestable != source.m_harvestable ||
                grownIds.Contains(prototype.GetInstanceID()) ||
                grownNames.Contains(prototype.name))
                return false;
            var piece = source.GetComponentInParent<Piece>();
            // A pickable inside a piece is allowed only when both the piece and its network record
            // report no creator.
            if (piece != null)
            {
                var pieceView = piece.GetComponent<ZNetView>();
                if (piece.GetCreator() != 0L || pieceView == null || !pieceView.IsValid() ||
                    pieceView.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L)
                    return false;
            }
            if (source.m_tarPreventsPicking)
            {
                var floating = source.GetComponent<Floating>();
                if (floating != null && floating.IsInTar()) return false;
            }
            // Rechecks the world and network object after the earlier calls. A pre-RPC check also
            // requires the catalog to have been read in the current frame.
            return (!immediatelyBeforeRpc || frame == Time.frameCount) &&
                database == ObjectDB.instance && world == ZNet.instance.GetWorldUID() &&
                view.IsValid() && view.GetZDO() == zdo &&
                (!immediatelyBeforeRpc || view.IsOwner());
        }
        catch
        {
            return false;
        }
    }
}
