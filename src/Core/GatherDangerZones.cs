using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Bridges a remembered map danger to the gather avoid-zone model.
    /// </summary>
    public static class GatherDangerZones
    {
        /// <summary>
        /// Only this many danger markers are converted per call; the returned list is cut further,
        /// to 64 zones.
        /// </summary>
        public const int MaximumMarkers = 128;

        /// <summary>
        /// A null or non-danger marker gives a zone of zero radius and severity instead of
        /// throwing.
        /// </summary>
        public static GatherDangerZone FromMarker(MapMarker marker)
        {
            if (marker == null || !marker.IsDanger)
                return new GatherDangerZone(0, 0, 0, 0);
            double metres;
            int severity;
            // Radius is in metres and severity runs 1 to 3. Repeat sightings then add 2 m each, up
            // to 10 m, so a camp seen four times reaches 30 + 6 = 36 m.
            switch (marker.Subkind)
            {
                case MapMarkerSubkind.BossAltar:
                    metres = 35; severity = 3;
                    break;
                case MapMarkerSubkind.Camp:
                    metres = 30; severity = 2;
                    break;
                case MapMarkerSubkind.GreydwarfNest:
                    metres = 22; severity = 2;
                    break;
                case MapMarkerSubkind.UndeadSpawner:
                    metres = 22; severity = 2;
                    break;
                case MapMarkerSubkind.OtherSpawner:
                    metres = 20; severity = 2;
                    break;
                case MapMarkerSubkind.Crypt:
                case MapMarkerSubkind.Cave:
                case MapMarkerSubkind.Dungeon:
                    metres = 14; severity = 2;
                    break;
                case MapMarkerSubkind.Creature:
                    metres = 20; severity = 1;
                    break;
                default:
                    metres = 18; severity = 1;
                    break;
            }
            // Repeated sightings suggest a settled site rather than a wanderer, but only a few count
            // for more, otherwise one revisited creature would close off the whole bay.
            metres += 2 * Math.Min(5, Math.Max(0, marker.Count - 1));
            // An old sighting drops one severity step but never below 1; its radius stays as it
            // is.
            if (marker.Freshness == ObservedPlaceFreshness.Old && severity > 1)
                severity--;
            return new GatherDangerZone(marker.X, marker.Z, metres, severity);
        }

        /// <summary>A danger atlas cell already carries the risk and reason, so it maps directly.</summary>
        public static GatherDangerZone FromAssessment(double x, double z, DangerAtlasAssessment assessment)
        {
            if (assessment == null)
                return new GatherDangerZone(0, 0, 0, 0);
            // Any risk other than Avoid counts as severity 1; a boss reason overrides either value
            // to 3.
            var severity = assessment.Risk == DangerAtlasRisk.Avoid ? 2 : 1;
            if (assessment.Reason == DangerAtlasReason.Boss)
                severity = 3; // a boss site is never just a grazing route past it
            var metres = assessment.Reason == DangerAtlasReason.Boss ? 35
                : assessment.Reason == DangerAtlasReason.RepeatingSpawner ? 24 : 18.0;
            return new GatherDangerZone(x, z, metres, severity);
        }

        public static IReadOnlyList<GatherDangerZone> FromMarkers(IEnumerable<MapMarker> markers)
        {
            if (markers == null)
                return Array.Empty<GatherDangerZone>();
            // The 128 cap applies in input order before sorting, so a severe marker past it is
            // never seen. The 64 most severe zones are then kept, with ties ordered by X and then
            // Z, so the same input always gives the same list.
            return markers
                .Where(m => m != null && m.IsDanger)
                .Take(MaximumMarkers)
                .Select(FromMarker)
                .Where(z => z.Valid)
                .OrderByDescending(z => z.Severity).ThenBy(z => z.X).ThenBy(z => z.Z)
                .Take(64)
                .ToArray();
        }
    }
}
