/*
 * Builds a catalogue of the crafting stations, smelters and station extensions offered by build
 * tools, and caches it against the live ObjectDB, ZNetScene and item count. Current checks the
 * cache, and on a miss it calls Build, which walks each item's piece table and keeps one
 * GameObject and the smallest tool name per piece. Build then hands each piece, in ordinal prefab
 * order, to Read, which classifies it and gathers costs, station ids, ranges, fire, footprint and
 * the first matching placement blocker. A build that throws is reported through LastFailure
 * instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Feeds the station planner from the game's own tables. ObjectDB.m_items
    // holds the item list and each build tool carries its PieceTable, so
    // every tool is swept and its pieces are joined by prefab. No build menu
    // is ever opened.
    internal static class StationCatalogReader
    {
        /// <summary>
        /// Item lists longer than MaximumItems are only read up to that count, and a piece table
        /// with more than MaximumPieces entries is skipped whole rather than truncated.
        /// </summary>
        internal const int MaximumItems = 4096;
        internal const int MaximumPieces = 1024;

        private static StationCatalog cached;
        private static ObjectDB cachedDb;
        private static ZNetScene cachedScene;
        private static int cachedItems;
        /// <summary>
        /// Holds the exception type and message of the last failed build; a successful build resets
        /// it to empty.
        /// </summary>
        private static string failure = "";

        internal static string LastFailure => failure;

        // Null until the world is loaded. The catalog is cached until
        // ObjectDB or ZNetScene is replaced or the item count changes.
        internal static StationCatalog Current()
        {
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            if (!db || !scene || db.m_items == null)
            {
                return null;
            }
            if (cached != null
                && cachedDb == db
                && cachedScene == scene
                && cachedItems == db.m_items.Count)
            {
                return cached;
            }
            try
            {
                cached = Build(db);
                cachedDb = db;
                cachedScene = scene;
                cachedItems = db.m_items.Count;
                failure = "";
                return cached;
            }
            catch (Exception ex)
            {
                // With cached null, the next call misses the cache and tries a full rebuild, even
                // though the recorded instances still match.
                cached = null;
                failure = ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        private static StationCatalog Build(ObjectDB db)
        {
            // Pieces, and the tool that offers them. A piece may belong to
            // more than one tool, so the lexicographically smallest tool
            // prefab wins, which keeps the result deterministic.
            var tools = new Dictionary<string, string>(StringComparer.Ordinal);
            var pieces = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            int items = Math.Min(db.m_items.Count, MaximumItems);
            for (int i = 0; i < items; i++)
            {
                var go = db.m_items[i];
                // Items with no ItemDrop, item data, shared data or piece table give null here and
                // fall through to the skip below.
                var table = go ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table?.m_pieces == null || table.m_pieces.Count > MaximumPieces)
                {
                    continue;
                }
                foreach (var raw in table.m_pieces)
                {
                    if (!raw)
                    {
                        continue;
                    }
                    var name = raw.name;
                    var toolName = go.name;
                    string current;
                    // A piece offered by tools "B" then "A" ends with "A", whatever order the item
                    // list is in.
                    if (!tools.TryGetValue(name, out current) || string.CompareOrdinal(toolName, current) < 0)
                    {
                        tools[name] = toolName;
                    }
                    // The first GameObject seen under a name is the one read; tool choice and
                    // piece choice are made separately.
                    if (!pieces.ContainsKey(name))
                    {
                        pieces[name] = raw;
                    }
                }
            }

            var list = new List<StationPieceInfo>();
            // Ordinal ordering by prefab makes the catalogue order independent of dictionary and
            // item-list order.
            foreach (var entry in pieces.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var info = Read(entry.Value);
                if (info == null)
                {
                    continue;
                }
                string tool;
                info.ToolPrefab = tools.TryGetValue(entry.Key, out tool) ? tool : "";
                // A blocker already found by Read takes precedence, so the tool message only fills
                // an empty reason.
                if (info.ToolPrefab.Length == 0 && info.PlacementBlocker.Length == 0)
                {
                    // Reachable through no build tool: never offered as a
                    // placement.
                    info.PlacementBlocker = "no build tool offers the piece";
                }
                list.Add(info);
            }
            return new StationCatalog(list);
        }

        private static StationPieceInfo Read(GameObject go)
        {
            var piece = go.GetComponent<Piece>();
            if (!piece)
            {
                return null;
            }
            var station = go.GetComponent<CraftingStation>();
            var smelter = go.GetComponent<Smelter>();
            var extension = go.GetComponent<StationExtension>();
            // Classification order matters: a piece with both StationExtension and CraftingStation
            // counts as an extension, and a smelter beats a crafting station.
            var kind = extension ? StationPieceKind.Extension
                : smelter ? StationPieceKind.Smelter
                : station ? StationPieceKind.CraftingStation
                : StationPieceKind.Other;
            if (kind == StationPieceKind.Other)
            {
                // Not a station, smelter or extension: not part of the
                // catalogue at all.
                return null;
            }

            // DlcAvailable is true when no DLC is named or DLCMan reports it installed. The "cs:"
            // prefix matches the ids StationCampaign.Scan produces, so requirements and sightings
            // compare directly.
            var info = new StationPieceInfo
            {
                Prefab = go.name,
                DisplayName = Localize(piece.m_name),
                Kind = kind,
                Enabled = piece.m_enabled,
                DlcAvailable = piece.m_dlc.Length == 0 || (DLCMan.instance != null && DLCMan.instance.IsDLCInstalled(piece.m_dlc)),
                BiomeMask = (int) piece.m_onlyInBiome,
                RequiresStationId = piece.m_craftingStation ? "cs:" + piece.m_craftingStation.m_name : "",
                SpaceRequirement = piece.m_spaceRequirement,
                BlockRadius = piece.m_blockRadius,
            };

            foreach (var req in piece.m_resources)
            {
                // Upgrade resources are not part of the piece's bill.
                if (req == null || !req.m_resItem || req.m_amount <= 0 || req.m_upgraderResource)
                {
                    continue;
                }
                var item = req.m_resItem.gameObject.name;
                var existing = info.Costs.FirstOrDefault(c => c.Item == item);
                if (existing != null)
                {
                    // A requirement listed twice joins into one line.
                    existing.Amount += req.m_amount;
                }
                else
                {
                    info.Costs.Add(new StationCost(item, req.m_amount));
                }
            }

            if (kind == StationPieceKind.Extension)
            {
                // An extension with no station to attach to is dropped from the catalogue rather
                // than listed without a target.
                if (!extension.m_craftingStation)
                {
                    return null;
                }
                info.ExtendsStationId = "cs:" + extension.m_craftingStation.m_name;
                info.MaxStationDistance = extension.m_maxStationDistance;
                info.Stack = extension.m_stack;
            }

            // Range and roof or fire needs come from the CraftingStation component, so a smelter
            // that also carries one gets them too.
            if (station && kind != StationPieceKind.Extension)
            {
                info.BuildRange = station.m_rangeBuild;
                info.ExtraRangePerLevel = station.m_extraRangePerLevel;
                info.CraftRequiresRoof = station.m_craftRequireRoof;
                info.CraftRequiresFire = station.m_craftRequireFire;
            }
            if (kind == StationPieceKind.CraftingStation)
            {
                // The station id is built from m_name, not the prefab, so several prefabs of one
                // station share it.
                info.StationId = "cs:" + station.m_name;
            }
            else if (kind == StationPieceKind.Smelter)
            {
                // A smelter's id is its prefab name.
                info.StationId = "sm:" + go.name;
                info.SmelterRequiresRoof = smelter.m_requiresRoof;
            }

            // Fire radiated by the piece itself.
            info.EmitsFire = (smelter && smelter.m_fuelItem)
                || go.GetComponentInChildren<Fireplace>(true) != null
                || HasFireArea(go);

            // Footprint and blocker are read last and from the whole GameObject, after costs and
            // ids are in place.
            info.Radius = Footprint(go);
            info.PlacementBlocker = Blocker(go, piece);
            return info;
        }

        // Reasons placement is known to be unscriptable, named after the
        // game's own placement guards so a report says what stopped the bot.
        private static string Blocker(GameObject go, Piece piece)
        {
            // Checks run in a fixed order and only the first hit is reported, so a piece that is
            // both a ground piece and a water piece reads "m_groundPiece"; an empty string means
            // no listed guard applies.
            if (go.GetComponent<TerrainModifier>() != null || go.GetComponent<TerrainOp>() != null)
            {
                return "terrain modifier";
            }
            if (go.GetComponent<PrivateArea>() != null)
            {
                return "ward";
            }
            if (piece.m_groundPiece)
            {
                return "m_groundPiece";
            }
            if (piece.m_cultivatedGroundOnly)
            {
                return "m_cultivatedGroundOnly";
            }
            if (piece.m_vegetationGroundOnly)
            {
                return "m_vegetationGroundOnly";
            }
            if (piece.m_waterPiece)
            {
                return "m_waterPiece";
            }
            if (piece.m_notOnFloor)
            {
                return "m_notOnFloor";
            }
            if (piece.m_inCeilingOnly)
            {
                return "m_inCeilingOnly";
            }
            if (piece.m_onlyInTeleportArea)
            {
                return "m_onlyInTeleportArea";
            }
            if (piece.m_requireDeepSnow)
            {
                return "m_requireDeepSnow";
            }
            // Any non-null connection target blocks, regardless of what it points to.
            if (piece.m_mustConnectTo != null)
            {
                return "m_mustConnectTo";
            }
            if (piece.m_repairPiece || piece.m_removePiece)
            {
                return "repair/remove tool";
            }
            if (piece.m_harvest)
            {
                return "m_harvest";
            }
            if (piece.m_isUpgrade)
            {
                return "m_isUpgrade";
            }
            return "";
        }

        private static string Localize(string token)
        {
            try
            {
                // Without a Localization instance the raw token is returned unchanged.
                return Localization.instance != null ? Localization.instance.Localize(token) : token;
            }
            catch (Exception)
            {
                // Translation is cosmetic; the inner name is the fallback.
                return token;
            }
        }

        private static bool HasFireArea(GameObject go)
        {
            // The fire bit is tested with a mask, so an area whose type combines Fire with other
            // flags still counts; inactive children are searched too.
            int type = (int) EffectArea.Type.Fire;
            foreach (var area in go.GetComponentsInChildren<EffectArea>(true))
            {
                if (area != null && ((int) area.m_type & type) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        // Horizontal reach of the piece's colliders from the piece's own
        // center: box and mesh colliders by their corner in XZ, sphere and
        // capsule by the radius scaled over the collider's axes. The greatest
        // reach wins, clamped to 0.5..8 m.
        internal static float Footprint(GameObject go)
        {
            float reach = 0f;
            var center = go.transform;
            // Inactive children are included, while trigger and disabled colliders never add to
            // the footprint.
            foreach (var collider in go.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                var t = collider.transform;
                var scale = t.lossyScale;
                float r;
                if (collider is BoxCollider box)
                {
                    // Half the larger scaled side times roughly √2 approximates the half-diagonal
                    // of a square: a 2 by 3 box at scale 1 gives 0.5 × 3 × 1.4142 ≈ 2.12 m.
                    r = 0.5f * Mathf.Max(Mathf.Abs(box.size.x * scale.x), Mathf.Abs(box.size.z * scale.z)) * 1.4142f;
                }
                else if (collider is SphereCollider sphere)
                {
                    r = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                }
                else if (collider is CapsuleCollider capsule)
                {
                    // A capsule's height is ignored; only its radius counts horizontally.
                    r = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                }
                else if (collider is MeshCollider mesh && mesh.sharedMesh != null)
                {
                    var extents = mesh.sharedMesh.bounds.extents;
                    // Mesh extents are already half sizes, so there is no 0.5 factor here, unlike
                    // the box case.
                    r = Mathf.Max(Mathf.Abs(extents.x * scale.x), Mathf.Abs(extents.z * scale.z)) * 1.4142f;
                }
                else
                {
                    // Other collider types, and mesh colliders with no shared mesh, add nothing.
                    continue;
                }
                // Only horizontal distance from the root counts: a collider 1 m off-centre with r
                // 2.12 reaches about 3.12 m.
                var offset = t.position - center.position;
                offset.y = 0f;
                reach = Mathf.Max(reach, offset.magnitude + r);
            }
            // A piece with no usable colliders leaves reach 0 and gets 0.5; NaN or infinity
            // becomes 1; anything above 8 becomes 8.
            return Mathf.Clamp(float.IsNaN(reach) || float.IsInfinity(reach) ? 1f : reach, 0.5f, 8f);
        }
    }
}
