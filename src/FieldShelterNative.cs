using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The game's side of the field shelter: the crafting station that needs a roof, how much of
    /// the sky above it is covered, whether the companion's hammer can place a piece, whether a
    /// site may be built on at all, and the named request FieldShelterPlanner works from.
    /// </summary>
    internal static class FieldShelterNative
    {
        /// <summary>Cover the station must reach to count as roofed, as the game's roof check.</summary>
        internal const float RoofedCover = 0.7f;

        private static readonly Dictionary<(int, int, int), KeyValuePair<CraftingStation, float>> stations =
            new Dictionary<(int, int, int), KeyValuePair<CraftingStation, float>>();

        /// <summary>Empty when the site may be built on; else the refusal text.</summary>
        internal static string SiteRefusal(ArchSiteFrame frame)
        {
            Vector3 origin = new Vector3(frame.OriginX, frame.OriginY, frame.OriginZ);
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(origin))
                return "Preview недоступен: текущий участок не загружен";
            if (Character.InInterior(origin) || Location.IsInsideNoBuildLocation(origin) || !PrivateArea.CheckAccess(origin, 6f, false, false))
                return "Участок запрещён: dungeon/no-build/ward";
            return "";
        }

        /// <summary>The companion carries a usable build tool whose piece table holds the prefab.</summary>
        internal static bool HammerReady(CompanionHumanoid body, string prefab)
        {
            Inventory inventory = body != null ? body.GetInventory() : null;
            if (inventory == null) return false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_shared.m_questItem
                    || item.m_shared.m_buildPieces == null || item.m_shared.m_buildPieces.m_pieces == null) continue;
                if (item.m_shared.m_useDurability && item.m_durability <= 0f) continue;
                foreach (GameObject piece in item.m_shared.m_buildPieces.m_pieces)
                    if (piece != null && piece.name == prefab) return true;
            }
            return false;
        }

        internal static string StationName(CraftingStation station)
        {
            if (station == null) return "?";
            string name = station.m_name ?? "";
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>Roof cover over the station's roof check point; false when there is no station.</summary>
        internal static bool MeasureRoof(CraftingStation station, out bool roofed, out float cover)
        {
            roofed = false;
            cover = 0f;
            if (station == null) return false;
            Transform point = station.m_roofCheckPoint != null ? station.m_roofCheckPoint : station.transform;
            Cover.GetCoverForPoint(point.position, out cover, out roofed, 0.5f);
            return true;
        }

        /// <summary>The station needs a roof and does not have one yet.</summary>
        internal static bool RoofMissing(CraftingStation station)
        {
            if (station == null || !station.m_craftRequireRoof) return false;
            return MeasureRoof(station, out bool roofed, out float cover) && (!roofed || cover < RoofedCover);
        }

        /// <summary>
        /// The station standing at a point (within a metre), remembered for the given seconds so a
        /// walk that asks every frame does not search every frame.
        /// </summary>
        internal static CraftingStation StationAt(Vector3 point, float freshSeconds)
        {
            var key = (Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.y), Mathf.RoundToInt(point.z));
            if (stations.TryGetValue(key, out var known) && known.Key != null && Time.time < known.Value) return known.Key;
            CraftingStation found = null;
            float best = 1f;
            foreach (CraftingStation station in Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                if (station == null) continue;
                float distance = Vector3.Distance(station.transform.position, point);
                if (distance <= best) { best = distance; found = station; }
            }
            if (found != null) stations[key] = new KeyValuePair<CraftingStation, float>(found, Time.time + freshSeconds);
            else stations.Remove(key);
            return found;
        }

        /// <summary>
        /// The request to roof the station: where it stands, what the companion carries and knows,
        /// the ground, the weather side and whether a roof already covers it. Null with the reason
        /// when there is nothing to plan for.
        /// </summary>
        internal static FieldShelterRequest Request(CompanionHumanoid body, CraftingStation station,
            NativeArchCatalog catalog, bool buildRight, out string refusal)
        {
            refusal = "";
            if (body == null || station == null) { refusal = "no station"; return null; }
            if (catalog == null || catalog.All.Count == 0) { refusal = "no pieces"; return null; }
            if (!station.m_craftRequireRoof) { refusal = "the station needs no roof"; return null; }
            var world = new NativeArchWorld(body, catalog, true);
            Transform at = station.transform;
            MeasureRoof(station, out bool roofed, out float cover);
            var request = new FieldShelterRequest
            {
                StationX = at.position.x,
                StationY = at.position.y,
                StationZ = at.position.z,
                StationYawDegrees = at.eulerAngles.y,
                HaveNpc = true,
                NpcX = body.transform.position.x,
                NpcZ = body.transform.position.z,
                Validator = world.Validator,
                KnownPieces = world.Budget.KnownPieces,
                BuildRight = buildRight,
                AlreadyCovered = roofed && cover >= RoofedCover,
                Catalog = catalog,
                Ground = new NativeCampGround(body.Commander),
                UseDistance = station.m_useDistance,
                HammerReady = HammerReady(body,
                    catalog.TryFind(ArchRole.Roof, ArchFamily.Wood, 0, out var roof) ? roof.Prefab : "wood_roof"),
            };
            foreach (var entry in world.Budget.Have) request.Materials[entry.Key] = entry.Value;
            string site = SiteRefusal(new ArchSiteFrame(at.position.x, at.position.y, at.position.z, at.eulerAngles.y));
            if (site.Length > 0) { refusal = site; return null; }
            foreach (ArchPieceSpec spec in catalog.All)
            {
                if (spec.Station.Length > 0 && CraftingStation.HaveBuildStationInRange(spec.Station, at.position) != null)
                    request.StationsNearby.Add(spec.Station);
            }
            // The side the weather comes from, when the engine reports a wind.
            if (EnvMan.instance != null)
            {
                Vector3 wind = EnvMan.instance.GetWindDir();
                wind.y = 0f;
                if (wind.sqrMagnitude > 0.01f)
                    request.WeatherFromDegrees = (Quaternion.LookRotation(-wind.normalized).eulerAngles.y + 360f) % 360f;
            }
            return request;
        }
    }
}
