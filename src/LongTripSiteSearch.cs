/*
 * Finds a place for the companion to gather wood by reading world objects zone by zone from the
 * engine's object manager. It keeps only objects whose prefab hash matches a wood source the best
 * usable held axe can work. TreeHashes and HomeHashes build that hash set: Find uses standing
 * trees only and aims at a target distance from an origin, while FindHome also takes logs and
 * destructibles and stays within reach of home. Both searches order their zones, read them under a
 * time and count budget into one static scratch list, and pass the points to LongTripSites.Pick.
 * They then set the site height to the mean height of the found sources near the chosen point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Forest search around a point through the world's object index, limited to the wood sources
    /// the companion's held axe can work.
    /// </summary>
    internal static class LongTripSiteSearch
    {
        /// <summary>Each call stops walking zones after this many milliseconds and keeps what it found.</summary>
        internal const double BudgetMilliseconds = 60d;
        /// <summary>
        /// Metres per zone step when zone offsets are turned into distances, so a one-zone diagonal
        /// counts as about 90.5 m.
        /// </summary>
        private const float ZoneSize = 64f;
        /// <summary>
        /// Find uses this both as the half-width of the band around the target in which zones are
        /// still read and as extra ring margin beyond maxMeters.
        /// </summary>
        private const float BandMeters = 150f;
        /// <summary>
        /// Sources within this horizontal radius of the chosen point are averaged to give the site
        /// its height.
        /// </summary>
        private const float HeightRadius = 20f;
        /// <summary>
        /// Reused for every sector read so no list is allocated per zone; it is cleared before each
        /// read and after each search. Because it is shared by both searches, they depend on
        /// running one at a time.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZDO> Scratch = new System.Collections.Generic.List<ZDO>(1024);

        /// <summary>
        /// Hashes of the tree species (kind Tree only) that the best usable held axe can fell and that
        /// are not on the denied species list. Empty when the resource index is absent, when no usable
        /// axe is held, or when no species qualifies.
        /// </summary>
        internal static System.Collections.Generic.HashSet<int> TreeHashes(CompanionHumanoid body)
        {
            var hashes = new System.Collections.Generic.HashSet<int>();
            if (!NativeResourceLive.TryGet(out var resource_index))
                return hashes;

            // Starts at -1 to mean no usable axe. The loop keeps the highest tier among usable
            // axes, so usable tiers 1 and 3 give 3.
            int axe_tier = -1;
            var tools = NativeResourceLive.HeldTools(body.GetInventory());
            foreach (var tool in tools)
                if (tool.Skill == NativeToolSkill.Axes && tool.Usable && tool.Tier > axe_tier)
                    axe_tier = tool.Tier;
            if (axe_tier < 0)
                return hashes;

            // A species qualifies when it has a non-empty name, its minimum tier is at most the
            // axe tier, and it is not denied. Stable hashes are stored so they can be matched
            // against object prefab hashes.
            foreach (var source in resource_index.ExecutableSourcesFor("Wood"))
                if (source.Kind == NativeSourceKind.Tree
                    && source.Source.Length > 0
                    && source.MinTier <= axe_tier
                    && !TreeSpeciesRules.IsDenied(source.Source, TreeSafetySettings.DeniedSpecies))
                {
                    hashes.Add(StringExtensionMethods.GetStableHashCode(source.Source));
                }

            return hashes;
        }

        /// <summary>Like <see cref="TreeHashes"/>, but also admits tree logs and destructible wood sources.</summary>
        internal static System.Collections.Generic.HashSet<int> HomeHashes(CompanionHumanoid body)
        {
            var hashes = new System.Collections.Generic.HashSet<int>();
            if (!NativeResourceLive.TryGet(out var resource_index))
                return hashes;

            int axe_tier = -1;
            var tools = NativeResourceLive.HeldTools(body.GetInventory());
            foreach (var tool in tools)
                if (tool.Skill == NativeToolSkill.Axes && tool.Usable && tool.Tier > axe_tier)
                    axe_tier = tool.Tier;
            if (axe_tier < 0)
                return hashes;

            // Same filter as TreeHashes, except that the kind test also admits logs and
            // destructibles.
            foreach (var source in resource_index.ExecutableSourcesFor("Wood"))
                if ((source.Kind == NativeSourceKind.Tree
                     || source.Kind == NativeSourceKind.TreeLog
                     || source.Kind == NativeSourceKind.Destructible)
                    && source.Source.Length > 0
                    && source.MinTier <= axe_tier
                    && !TreeSpeciesRules.IsDenied(source.Source, TreeSafetySettings.DeniedSpecies))
                {
                    hashes.Add(StringExtensionMethods.GetStableHashCode(source.Source));
                }
            return hashes;
        }

        /// <summary>Wood source search around HOME, within <paramref name="reach"/> (plus a margin) of it.</summary>
        internal static bool FindHome(
            CompanionHumanoid body,
            Vector3 home,
            float reach,
            IReadOnlyList<SitePoint> failed,
            out FarSite site,
            out SiteFailure why,
            out string note)
        {
            site = default;
            why = SiteFailure.NoCandidates;
            note = "";

            var z_dots = ZDOMan.instance;
            if (z_dots == null || ZoneSystem.instance == null)
            {
                note = "world not ready";
                return false;
            }
            // NaN fails every comparison, so it needs its own test besides the non-positive check.
            if (float.IsNaN(reach) || reach <= 0f)
            {
                why = SiteFailure.InvalidInput;
                note = "no reach";
                return false;
            }

            var hashes = HomeHashes(body);
            if (hashes.Count == 0)
            {
                note = "no wood source the held axe can work";
                return false;
            }

            var origin_zone = ZoneSystem.GetZone(home);
            // The outer radius is reach plus 28 m, and the ring adds one more zone. Reach 100
            // gives an outer radius of 128 m and a ring of ceil(128/64)+1 = 3, a 7 by 7 block of
            // zones.
            float ring_outer = reach + 28f;
            int ring = (int)Math.Ceiling(ring_outer / ZoneSize) + 1;

            var rings = new List<(int X, int Z, float Distance)>();
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    float distance = (float)Math.Sqrt((double)dx * dx + (double)dz * dz) * ZoneSize;
                    // Drops zones more than one zone past the outer radius. With an outer radius
                    // of 128, offsets beyond 192 m are skipped, such as (3,2) at about 231 m.
                    if (distance > ring_outer + ZoneSize)
                        continue;
                    rings.Add((origin_zone.x + dx, origin_zone.y + dz, distance));
                }
            // Nearest zones are read first, and ties are broken by X then Z, so the read order and
            // any truncated result are repeatable.
            rings.Sort((a, b) =>
            {
                int by_distance = a.Distance.CompareTo(b.Distance);
                if (by_distance != 0)
                    return by_distance;
                return a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z);
            });

            var homes = new List<SitePoint>();
            var heights = new List<float>();
            var simulation = new SimulationDistance(0, 0, false);
            var stopwatch = Stopwatch.StartNew();
            int zones_done = 0;
            bool truncated = false;
            foreach (var zone in rings)
            {
                // The budget is checked only between zones, so one slow zone read can run past 60
                // ms. The 20000 cap also stops collection partway through a zone.
                if (stopwatch.Elapsed.TotalMilliseconds > BudgetMilliseconds || homes.Count >= 20000)
                {
                    truncated = true;
                    break;
                }
                Scratch.Clear();
                z_dots.FindSectorObjects(new Vector2s(zone.X, zone.Z), simulation, Scratch, null);
                zones_done++;
                for (int i = 0; i < Scratch.Count && homes.Count < 20000; i++)
                {
                    var dot = Scratch[i];
                    if (dot == null || !dot.IsValid() || !hashes.Contains(dot.GetPrefab()))
                        continue;
                    Vector3 point = dot.GetPosition();
                    // Zone reads cover more ground than the circle, so each source is kept only if
                    // it lies horizontally within the outer radius of home.
                    if (LongTripRules.HorizontalDistance(point.x, point.z, home.x, home.z) > ring_outer)
                        continue;
                    homes.Add(new SitePoint(point.x, point.z));
                    heights.Add(point.y);
                }
            }
            Scratch.Clear();
            note = zones_done + " of " + rings.Count + " zones read, " + homes.Count
                + " wood sources within " + Math.Round((double)ring_outer).ToString("0", CultureInfo.InvariantCulture) + " m"
                + (truncated ? " (time or count limit reached)" : "");

            // Pick gets home as the centre, zero target and minimum distance, and reach as the
            // limit. Earlier failed points are passed along with the remaining fixed arguments.
            if (!LongTripSites.Pick(homes, home.x, home.z, 0f, 0f, reach, null, failed, 4, true, 30f,
                    out var chosen, out why))
                return false;

            double height_sum = 0;
            int height_count = 0;
            // The heights list runs parallel to homes, so index i gives the height of source i. If
            // no source lies within 20 m of the pick, home's own height is used.
            for (int index = 0; index < homes.Count; index++)
                if (LongTripRules.HorizontalDistance(homes[index].X, homes[index].Z, chosen.X, chosen.Z) <= HeightRadius)
                {
                    height_sum += heights[index];
                    height_count++;
                }
            float ground = height_count > 0 ? (float)(height_sum / height_count) : home.y;
            site = new FarSite(new Vector3(chosen.X, ground, chosen.Z), chosen.Trees, chosen.Distance);
            return true;
        }

        /// <summary>
        /// Tree site around <paramref name="origin"/>, as close as possible to <paramref name="targetMeters"/>
        /// out and within <paramref name="maxMeters"/>. Walks the 64 m zones ordered by how near their
        /// distance is to the target, reading each through the engine, stopping after
        /// <see cref="BudgetMilliseconds"/> or 20000 collected trees; both stops are reported in the note.
        /// </summary>
        internal static bool Find(
            CompanionHumanoid body,
            Vector3 origin,
            float targetMeters,
            float maxMeters,
            IReadOnlyList<SitePoint> failed,
            out FarSite site,
            out SiteFailure why,
            out string note)
        {
            site = default;
            why = SiteFailure.NoCandidates;
            note = "";

            var z_dots = ZDOMan.instance;
            if (z_dots == null || ZoneSystem.instance == null)
            {
                note = "world not ready";
                return false;
            }

            var hashes = TreeHashes(body);
            if (hashes.Count == 0)
            {
                note = "no fellable tree species for the held axe";
                return false;
            }

            var origin_zone = ZoneSystem.GetZone(origin);
            int x0 = origin_zone.x;
            int z0 = origin_zone.y;
            // The ring covers maxMeters plus the band, so a maxMeters of 500 gives ceil(650/64)+1
            // = 12 zones in each direction.
            int ring = (int)Math.Ceiling((maxMeters + BandMeters) / ZoneSize) + 1;
            // Zones nearer than this, less one zone, are not read, and the same value goes to Pick
            // as the minimum distance.
            float far_start = 70f;

            var rings = new List<(int X, int Z, float Score)>();
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    float distance = (float)Math.Sqrt((double)dx * dx + (double)dz * dz) * ZoneSize;
                    // Score is how far a zone lies from the target. With a target of 500, offset
                    // (8,0) lies at 512 m and scores 12, and any zone scoring over 214 is dropped.
                    float score = Math.Abs(distance - targetMeters);
                    if (score > BandMeters + ZoneSize)
                        continue;
                    // With a maxMeters of 500, zones beyond 564 m or nearer than 6 m are skipped.
                    if (distance < far_start - ZoneSize || distance > maxMeters + ZoneSize)
                        continue;
                    rings.Add((x0 + dx, z0 + dz, score));
                }
            // The best-scored zones are read first, so a truncated search still holds the trees
            // closest to the target distance.
            rings.Sort((a, b) =>
            {
                int by_score = a.Score.CompareTo(b.Score);
                if (by_score != 0)
                    return by_score;
                return a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z);
            });

            var resources = new List<SitePoint>();
            var heights = new List<float>();
            const int clump_resources = 20000;
            var simulation = new SimulationDistance(0, 0, false);
            var stopwatch = Stopwatch.StartNew();
            int zones_done = 0;
            bool truncated = false;
            foreach (var zone in rings)
            {
                if (stopwatch.Elapsed.TotalMilliseconds > BudgetMilliseconds || resources.Count >= clump_resources)
                {
                    truncated = true;
                    break;
                }
                Scratch.Clear();
                z_dots.FindSectorObjects(new Vector2s(zone.X, zone.Z), simulation, Scratch, null);
                zones_done++;
                for (int i = 0; i < Scratch.Count && resources.Count < clump_resources; i++)
                {
                    var dot = Scratch[i];
                    if (dot == null || !dot.IsValid() || !hashes.Contains(dot.GetPrefab()))
                        continue;
                    Vector3 point = dot.GetPosition();
                    // Unlike FindHome, trees are not filtered by distance here. Pick judges them
                    // against the origin, target, minimum and maximum.
                    resources.Add(new SitePoint(point.x, point.z));
                    heights.Add(point.y);
                }
            }
            Scratch.Clear();
            note = zones_done + " of " + rings.Count + " zones read, " + resources.Count + " trees"
                + (truncated ? " (time or count limit reached)" : "");

            if (!LongTripSites.Pick(resources, origin.x, origin.z, targetMeters, far_start, maxMeters, null, failed,
                    out var chosen, out why))
                return false;

            double height_sum = 0;
            int height_count = 0;
            // The same parallel-list averaging as FindHome, falling back to the origin's height
            // when no tree lies within 20 m of the pick.
            for (int i = 0; i < resources.Count; i++)
                if (LongTripRules.HorizontalDistance(resources[i].X, resources[i].Z, chosen.X, chosen.Z) <= HeightRadius)
                {
                    height_sum += heights[i];
                    height_count++;
                }
            float ground = height_count > 0 ? (float)(height_sum / height_count) : origin.y;
            site = new FarSite(new Vector3(chosen.X, ground, chosen.Z), chosen.Trees, chosen.Distance);
            return true;
        }
    }
}
