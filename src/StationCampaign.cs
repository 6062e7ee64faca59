/*
 * Finds crafting stations and smelters near a point and hooks the companion's station-building and
 * smelt-chain executors into a campaign registry. Scan turns each matching piece within a radius
 * of at most 60 m into a sighting. Each sighting carries its prefab name, a "cs:" or "sm:" id, a
 * level and a position key. FillStations collapses those sightings into a map from id to the
 * highest level seen. Register touches no scan state.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class StationCampaign
    {
        internal static bool Register(CampaignExecutorRegistry registry, GameObject companion)
        {
            // Nothing is registered for a null registry or a destroyed companion, and the caller
            // sees false.
            if (registry == null || !companion)
            {
                return false;
            }
            var builder = companion.GetComponent<CompanionStationBuilder>();
            var chain = companion.GetComponent<CompanionSmeltChain>();
            // Both components are required, so registration is all or nothing: neither executor
            // goes in when one component is missing.
            if (builder == null || chain == null)
            {
                return false;
            }
            registry.Register(builder.PhaseExecutor);
            registry.Register(chain.PhaseExecutor);
            return true;
        }

        internal static void FillStations(Dictionary<string, int> into, Vector3 around, float radius = 60)
        {
            into.Clear();
            var scan = new List<StationSighting>(16);
            Scan(scan, around, radius);
            foreach (var sighting in scan)
            {
                foreach (var id in sighting.Ids)
                {
                    // Each sighting is counted under its prefab and under its cs: or sm: id, and
                    // Raise keeps the higher level, so two stations sharing an id at levels 2 and
                    // 3 leave 3.
                    Raise(into, id, sighting.Level);
                }
            }
        }

        internal static void Scan(List<StationSighting> into, Vector3 around, float radius = 60)
        {
            into.Clear();
            var found = new List<Piece>(64);
            // The radius is capped whatever the caller passes: asking for 100 scans 60.
            Piece.GetAllPiecesInRadius(around, Mathf.Min(radius, 60f), found);
            foreach (var piece in found)
            {
                if (!piece)
                {
                    continue;
                }
                var prefab = Utils.GetPrefabName(piece.gameObject);
                var station = piece.GetComponent<CraftingStation>();
                string[] ids;
                int level;
                if (station)
                {
                    level = station.GetLevel(true);
                    ids = new[] { prefab, "cs:" + station.m_name };
                }
                else if (piece.GetComponent<Smelter>())
                {
                    // Smelters have no level of their own here and always count as level 1.
                    level = 1;
                    ids = new[] { prefab, "sm:" + prefab };
                }
                else
                {
                    continue;
                }
                var p = piece.transform.position;
                // The position is rounded to half a metre, so x 10.3 and z -4.2 give
                // "prefab@21:-8", and pieces a few centimetres apart share a key.
                var key = prefab + "@" + Mathf.RoundToInt(p.x * 2).ToString() + ":" + Mathf.RoundToInt(p.z * 2).ToString();
                into.Add(new StationSighting(key, ids, level, new CampaignPoint(p.x, p.y, p.z)));
            }
        }

        private static void Raise(Dictionary<string, int> map, string key, int level)
        {
            int current;
            // A missing key or a strictly higher level overwrites; an equal or lower level leaves
            // the entry alone.
            if (!map.TryGetValue(key, out current) || level > current)
            {
                map[key] = level;
            }
        }
    }
}
