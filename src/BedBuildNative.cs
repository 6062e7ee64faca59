using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // The building side of the come-home offers: counting the beds of the home, what the
    // body carries towards a new one, and walking the floor of the home for places one would
    // fit. Measuring the prefab is NativeArchCatalog's; only bed geometry is local here.
    internal static class BedBuildNative
    {
        // The grid step of the floor search and how far from home it reaches.
        private const float GridMetres = 2f;
        /// <summary>
        /// steps = round(10 / 2) = 5 gives an 11 × 11 grid of 121 points. It is a square, so
        /// corners reach about 14 m.
        /// </summary>
        private const float RadiusMetres = 10f;
        // How far above the floor a roof is looked for.
        private const float RoofProbeMetres = 4.5f;
        /// <summary>
        /// The probe starts 1.4 m above home and reaches 3.2 m down. Floors from 1.4 m above to 1.8
        /// m below home height can be hit.
        /// </summary>
        private const float SearchAbove = 1.4f;
        private const float SearchDepth = 3.2f;
        /// <summary>
        /// A normal y of 0.97 allows a slope of roughly 14 degrees at most.
        /// </summary>
        private const float FloorNormal = 0.97f;
        private const float InsideCover = 0.85f;
        private const float MinimumDoorDistance = 1.6f;
        private const float FlatnessMetres = 0.12f;
        private static readonly int PlaceMask = LayerMask.GetMask(
            "Default", "terrain", "piece", "static_solid", "piece_nonsolid");

        // Intact beds within the radius, split into the companion's own and unclaimed ones.
        internal static void CountBeds(CompanionHumanoid body, Vector3 center, float radius,
            out int own, out int free)
        {
            // Beds claimed by someone else are counted in neither total.
            own = free = 0;
            List<Piece> pieces = new List<Piece>(64);
            Piece.GetAllPiecesInRadius(center, radius, pieces);
            long mine = BedClaimRules.NpcOwnerId(body.Commander);
            foreach (Piece piece in pieces)
            {
                Bed bed = piece != null ? piece.GetComponent<Bed>() : null;
                if (bed == null || !CompanionBedSleep.Intact(bed)) continue;
                long owner = CompanionBedSleep.ReadOwner(bed);
                if (owner == mine) own++;
                else if (owner == 0L) free++;
            }
        }

        // What the body's own inventory holds of each needed item, by the prefab name bed
        // recipes use.
        internal static Dictionary<string, int> Held(CompanionHumanoid body,
            IReadOnlyList<ArchCost> costs)
        {
            Dictionary<string, int> held = new Dictionary<string, int>(System.StringComparer.Ordinal);
            Inventory inventory = body.GetInventory();
            foreach (ArchCost cost in costs)
            {
                ItemDrop drop = ObjectDB.instance
                    ? ObjectDB.instance.GetItemPrefab(cost.Item)?.GetComponent<ItemDrop>()
                    : null;
                // An item unknown to ObjectDB gets no entry at all, rather than a 0.
                if (drop == null) continue;
                // Counted by the shared display name, which is what Inventory.CountItems matches
                // on.
                held[cost.Item] = inventory.CountItems(drop.m_itemData.m_shared.m_name);
            }
            return held;
        }

        // Walks the floor of the home and keeps every spot a bed could stand on. "Inside" is
        // proven by a roof overhead and the game's own cover at the sleeping spot; liquids
        // are kept out.
        internal static List<BedBuildSite> Sites(Vector3 home, ArchPieceSpec spec,
            GameObject prefab)
        {
            List<BedBuildSite> sites = new List<BedBuildSite>();
            Bed profile = prefab.GetComponent<Bed>();
            // Without a spawn point, the sleeping spot is taken as 0.5 m above the pivot.
            Vector3 sleepOffset = profile != null && profile.m_spawnPoint != null
                ? prefab.transform.InverseTransformPoint(profile.m_spawnPoint.position)
                : new Vector3(0f, 0.5f, 0f);

            // Measured on the prefab itself, so the footprint box has the size of the bed.
            if (!NativeArchCatalog.TryMeasure(prefab, out NativeArchCatalog.Measured measured))
                return sites;
            Vector3 size = measured.Max - measured.Min;
            Vector3 middle = (measured.Max + measured.Min) * 0.5f;

            int steps = Mathf.RoundToInt(RadiusMetres / GridMetres);
            for (int x = -steps; x <= steps; x++)
            {
                for (int z = -steps; z <= steps; z++)
                {
                    Vector3 start = new Vector3(home.x + x * GridMetres,
                        home.y + SearchAbove, home.z + z * GridMetres);
                    if (!Physics.Raycast(start, Vector3.down, out RaycastHit floor,
                            SearchDepth, PlaceMask, QueryTriggerInteraction.Ignore))
                        continue;
                    if (floor.normal.y < FloorNormal) continue;
                    Vector3 ground = floor.point;
                    // Water or tar is no place for a bed.
                    if (Floating.GetLiquidLevel(ground, 0f, LiquidType.All) > ground.y - 0.05f)
                        continue;
                    if (!BedSiteGeometry.OnHomeFloor(ground.y, home.y)) continue;

                    // Inside means having a roof overhead, not near one.
                    if (!Physics.Raycast(ground + Vector3.up * 0.4f, Vector3.up,
                            RoofProbeMetres, PlaceMask, QueryTriggerInteraction.Ignore))
                        continue;
                    // Two facings are tried, each with the sleeping spot checked for cover.
                    for (int side = 0; side < 4; side += 2)
                    {
                        Quaternion turn = Quaternion.Euler(0f, side * 90f, 0f);
                        Cover.GetCoverForPoint(
                            ground + turn * sleepOffset, out float cover, out bool under);
                        // A facing without cover is not listed at all. Facings failing the
                        // clearance or flatness checks are still listed, with those flags false.
                        if (!under || cover < InsideCover) continue;

                        // The clearance box sits on the footprint centre, lifted a little off
                        // the ground.
                        Vector3 centre = ground + turn * middle + Vector3.up * 0.12f;
                        // Shrunk by 0.08 m at the sides and 0.2 m in height, at least 0.1 m, so
                        // floor and touching walls do not count. A 1.2 × 0.8 × 2.4 bed gives half
                        // extents 0.52, 0.2, 1.12.
                        Vector3 halfExtents = new Vector3(
                            Mathf.Max(0.1f, size.x * 0.5f - 0.08f),
                            Mathf.Max(0.1f, size.y * 0.5f - 0.2f),
                            Mathf.Max(0.1f, size.z * 0.5f - 0.08f));
                        // CheckBox takes the box orientation separately from the half
                        // extents, which is what keeps it to the piece's own world size.
                        bool clear = !Physics.CheckBox(
                            centre, halfExtents, turn, PlaceMask, QueryTriggerInteraction.Ignore);
                        // A door needs room to swing, so a spot too close to one is not clear.
                        Vector3 footprint = ground + turn * new Vector3(
                            middle.x, 0f, middle.z);
                        // The step and door checks run only while the box itself is clear.
                        if (clear)
                        {
                            clear = FreeStepBeside(footprint, turn,
                                size.x * 0.5f, size.z * 0.5f) &&
                                !DoorNear(footprint,
                                    Mathf.Max(size.x, size.z) * 0.5f + MinimumDoorDistance);
                        }

                        bool flat = true;
                        for (int side2 = 0; side2 < 4 && flat; side2++)
                        {
                            // Bit 0 picks the x sign and bit 1 the z sign, so side2 0–3 walks all
                            // four corners.
                            Vector3 corner = new Vector3((side2 & 1) == 0 ? -halfExtents.x : halfExtents.x,
                                0f, (side2 & 2) == 0 ? -halfExtents.z : halfExtents.z);
                            // Each corner ray runs from 0.6 m above to 0.6 m below the centre
                            // floor. The corner must lie within 0.12 m of the centre floor height.
                            flat = Physics.Raycast(ground + turn * (new Vector3(middle.x, 0f, middle.z) + corner) + Vector3.up * 0.6f,
                                Vector3.down, out RaycastHit corderFloor, 1.2f,
                                PlaceMask, QueryTriggerInteraction.Ignore)
                                && Mathf.Abs(corderFloor.point.y - ground.y) <= FlatnessMetres;
                        }

                        // Horizontal distance only; height differences are ignored.
                        float dx = ground.x - home.x, dz = ground.z - home.z;
                        sites.Add(new BedBuildSite
                        {
                            X = ground.x, Y = ground.y, Z = ground.z,
                            YawQuarter = side,
                            Cover = cover, UnderRoof = under, Clear = clear, Flat = flat,
                            DistanceToHome = Mathf.Sqrt(dx * dx + dz * dz)
                        });
                    }
                }
            }
            return sites;
        }

        // A bed needs at least one side free to step out on.
        private static bool FreeStepBeside(Vector3 footprintCentre, Quaternion rotation,
            float fullHalfX, float fullHalfZ)
        {
            // Any one of the four sides with an empty slab is enough.
            for (int side = 0; side < 4; side++)
            {
                BedSiteGeometry.StepSlab slab = BedSiteGeometry.Slab(side, fullHalfX, fullHalfZ);
                Vector3 centre = footprintCentre + rotation
                    * new Vector3(slab.OffsetX, slab.CenterHeight, slab.OffsetZ);
                if (!Physics.CheckBox(centre, new Vector3(slab.HalfX, slab.HalfHeight, slab.HalfZ),
                        rotation, PlaceMask, QueryTriggerInteraction.Ignore))
                    return true;
            }
            return false;
        }

        // Whether a door stands within the radius of the footprint.
        private static readonly Collider[] doorBuffer = new Collider[32];
        private static bool DoorNear(Vector3 footprintCentre, float radius)
        {
            // The sphere is centred 1 m above the footprint. Only the first 32 colliders are seen.
            int found = Physics.OverlapSphereNonAlloc(
                footprintCentre + Vector3.up, radius, doorBuffer, PlaceMask, QueryTriggerInteraction.Ignore);
            bool door = false;
            for (int i = 0; i < found; i++)
            {
                Collider hit = doorBuffer[i];
                // Every slot is cleared, so the shared buffer keeps no colliders between calls.
                doorBuffer[i] = null;
                if (!door && hit != null && hit.GetComponentInParent<Door>() != null) door = true;
            }
            return door;
        }
    }
}
