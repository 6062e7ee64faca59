/*
 * Builds and caches the plant pieces this world can grow, read from the build tables of ObjectDB
 * items and split into crop definitions and tree definitions. Current hands back the cached
 * Snapshot while the same ObjectDB instance and world UID are live and under 60 unscaled seconds
 * have passed; otherwise it rebuilds. Find and FindTree search the crop and tree lists by sapling
 * prefab name. Build walks each distinct piece table once and passes every piece prefab to
 * Describe, which returns a definition only when all of its checks pass and reports through its
 * out flag whether the grown results are trees.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Read-only discovery of the crops and saplings this world can grow, proven against ObjectDB.
    /// Only plant pieces whose grower, seed, cost and grown prefabs are proven count as work. Each
    /// held ItemDrop's piece table is read once; over limits nothing is found.
    /// </summary>
    internal static class FarmCatalog
    {
        /// <summary>
        /// Caps the number of tree definitions kept, and also the number of grown prefabs one plant
        /// may list.
        /// </summary>
        private const int MaximumTreeDefs = 16;
        private const float RebuildSeconds = 60f;

        /// <summary>
        /// Result of one build. Database and World record what it was built against, and BuiltAt is
        /// the unscaled time that drives the refresh. Defs and TreeDefs are sorted by sapling name
        /// once a scan completes, and GrownNames holds the grown prefab names of crop definitions
        /// only.
        /// </summary>
        internal sealed class Snapshot
        {
            internal ObjectDB Database;
            internal long World;
            internal float BuiltAt;
            internal readonly List<FarmSeedDef> Defs = new List<FarmSeedDef>();
            internal readonly HashSet<string> GrownNames = new HashSet<string>(StringComparer.Ordinal);
            internal readonly List<FarmSeedDef> TreeDefs = new List<FarmSeedDef>();
        }

        /// <summary>
        /// Single shared cache, replaced whole by Current.
        /// </summary>
        private static Snapshot cached;

        /// <summary>
        /// Returns null until networking, the object database and the scene all exist. Example: a
        /// snapshot built at 100 s is reused by a call at 159.9 s, and a call at 160 s rebuilds it;
        /// a different ObjectDB instance or world UID rebuilds at once.
        /// </summary>
        internal static Snapshot Current()
        {
            if (ZNet.instance == null || ObjectDB.instance == null || ZNetScene.instance == null) return null;
            long world = ZNet.instance.GetWorldUID();
            if (cached != null && cached.Database == ObjectDB.instance && cached.World == world &&
                Time.unscaledTime - cached.BuiltAt < RebuildSeconds) return cached;
            return cached = Build(world);
        }

        internal static FarmSeedDef Find(string sapling)
        {
            Snapshot snapshot = Current();
            if (snapshot == null) return null;
            // Ordinal name match that returns the first hit; Build keeps sapling names unique
            // within each list.
            foreach (FarmSeedDef def in snapshot.Defs) if (def.Sapling == sapling) return def;
            return null;
        }

        internal static FarmSeedDef FindTree(string sapling)
        {
            Snapshot snapshot = Current();
            if (snapshot == null) return null;
            foreach (FarmSeedDef def in snapshot.TreeDefs) if (def.Sapling == sapling) return def;
            return null;
        }

        /// <summary>
        /// The snapshot is stamped before any check, so an early return still caches that empty or
        /// partial result for the full refresh period.
        /// </summary>
        private static Snapshot Build(long world)
        {
            Snapshot snapshot = new Snapshot { Database = ObjectDB.instance, World = world, BuiltAt = Time.unscaledTime };
            ObjectDB database = ObjectDB.instance;
            // A world UID of zero, an empty or missing item list, or more than 4096 items gives an
            // empty snapshot.
            if (world == 0 || database.m_items == null || database.m_items.Count == 0 || database.m_items.Count > 4096)
                return snapshot;
            HashSet<int> tables = new HashSet<int>();
            int seenPieces = 0;
            foreach (GameObject item in database.m_items)
            {
                // A null item ends the whole scan and returns whatever was gathered so far.
                if (item == null) return snapshot;
                PieceTable table = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                // Instance IDs collapse tools that share one table, so it is read once and the
                // first item holding it supplies the Tool name.
                if (table == null || !tables.Add(table.GetInstanceID())) continue;
                // Counts pieces before reading them; more than 64 distinct tables, or more than
                // 8192 pieces across them, ends the scan with what was gathered so far.
                if (tables.Count > 64 || table.m_pieces == null || (seenPieces += table.m_pieces.Count) > 8192)
                    return snapshot;
                foreach (GameObject prefab in table.m_pieces)
                {
                    if (prefab == null) continue;
                    bool tree;
                    FarmSeedDef def = Describe(prefab, item.name, out tree);
                    if (def == null) continue;
                    // The first definition for a sapling wins and later duplicates in the same
                    // bucket are dropped; crops stop at 64 and trees at 16.
                    List<FarmSeedDef> bucket = tree ? snapshot.TreeDefs : snapshot.Defs;
                    bool known = false;
                    foreach (FarmSeedDef old in bucket) if (old.Sapling == def.Sapling) { known = true; break; }
                    if (!known && bucket.Count < (tree ? MaximumTreeDefs : 64))
                    {
                        bucket.Add(def);
                        // Grown names of tree definitions are never added to GrownNames.
                        if (!tree) foreach (string name in def.Grown) snapshot.GrownNames.Add(name);
                    }
                }
            }
            // Ordinal sorting makes the list order independent of the order of ObjectDB items.
            snapshot.Defs.Sort((a, b) => string.CompareOrdinal(a.Sapling, b.Sapling));
            snapshot.TreeDefs.Sort((a, b) => string.CompareOrdinal(a.Sapling, b.Sapling));
            return snapshot;
        }

        /// <summary>
        /// Any exception yields null. The tree flag is set as soon as one grown prefab is a tree,
        /// even if the plant is rejected afterwards.
        /// </summary>
        private static FarmSeedDef Describe(GameObject prefab, string tool, out bool tree)
        {
            tree = false;
            try
            {
                Plant plant = prefab.GetComponent<Plant>();
                Piece piece = prefab.GetComponent<Piece>();
                // Accepts only an enabled, networked plant piece that is not a repair, remove,
                // upgrade or harvest piece, has no block radius, space need or attach distance,
                // has 1 to 16 grown prefabs and exactly one resource.
                if (plant == null || piece == null || prefab.GetComponent<ZNetView>() == null ||
                    !piece.m_enabled || piece.m_repairPiece || piece.m_removePiece || piece.m_isUpgrade ||
                    piece.m_harvest || piece.m_blockRadius > 0f || piece.m_spaceRequirement > 0f ||
                    plant.m_attachDistance > 0f || plant.m_grownPrefabs == null ||
                    plant.m_grownPrefabs.Length == 0 || plant.m_grownPrefabs.Length > MaximumTreeDefs ||
                    piece.m_resources == null || piece.m_resources.Length != 1) return null;
                Piece.Requirement cost = piece.m_resources[0];
                // The single cost must be exactly one unit of a real item and must not be an
                // upgrade resource.
                if (cost == null || cost.m_resItem == null || cost.m_amount != 1 || cost.m_upgraderResource) return null;
                // A piece tied to a DLC counts only when DLCMan reports that DLC installed.
                if (piece.m_dlc.Length > 0 && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(piece.m_dlc))) return null;
                FarmSeedDef def = new FarmSeedDef
                {
                    Sapling = prefab.name,
                    Seed = cost.m_resItem.name,
                    Tool = tool,
                    GrowRadius = plant.m_growRadius,
                    GrowTimeMin = plant.m_growTime,
                    GrowTimeMax = plant.m_growTimeMax,
                    BiomeMask = (int)plant.m_biome,
                    NeedCultivated = plant.m_needCultivatedGround || piece.m_cultivatedGroundOnly,
                    TolerateHeat = plant.m_tolerateHeat,
                    TolerateCold = plant.m_tolerateCold,
                    NotOnTilting = piece.m_notOnTiltingSurface
                };
                // Narrows the plant's biomes by bitwise AND: a plant allowed in biomes A and B on
                // a piece limited to A keeps only A.
                if (piece.m_onlyInBiome != Heightmap.Biome.None) def.BiomeMask &= (int)piece.m_onlyInBiome;
                bool anyCrop = false;
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown == null) return null;
                    Destructible damage = grown.GetComponent<Destructible>();
                    // Each grown prefab must be exactly one of tree (TreeBase, or a Destructible
                    // of type Tree) or pickable; a prefab that is both, or neither, rejects the
                    // plant.
                    bool proven = grown.GetComponent<TreeBase>() != null ||
                                  (damage != null && damage.m_destructibleType == DestructibleType.Tree);
                    bool pickable = grown.GetComponent<Pickable>() != null;
                    if (proven == pickable) return null;
                    if (proven) tree = true; else anyCrop = true;
                    def.Grown.Add(grown.name);
                }
                // A plant whose grown prefabs mix trees and crops is rejected.
                if (tree && anyCrop) return null;
                // The definition must still pass its own Valid check.
                return def.Valid ? def : null;
            }
            catch (Exception) { return null; }
        }
    }
}
