using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// The map of earlier deaths a recovery route should keep clear of: each recorded death with a
    /// routing-relevant cause marks a circle, deaths close together share one, and a straight leg
    /// that passes through a circle can be bent around it by one side waypoint.
    /// </summary>
    public static class DeathHotspots
    {
        public const float RadiusMeters = 20f;
        /// <summary>How far outside the circle a detour waypoint stands.</summary>
        public const float DetourMarginMeters = 10f;
        /// <summary>A detour may make the walk at most this much longer than the straight line.</summary>
        public const float MaximumDetourFactor = 2f;

        public static List<DeathHotspot> Build(IReadOnlyList<DeathIncident> incidents)
        {
            var spots = new List<DeathHotspot>();
            if (incidents == null) return spots;
            foreach (DeathIncident incident in incidents)
            {
                if (incident == null || !DeathIncident.Finite(incident.X) || !DeathIncident.Finite(incident.Z)) continue;
                bool creature, environment;
                if (!Cause(incident.Lethal, out creature, out environment)) continue;
                DeathHotspot near = null;
                foreach (DeathHotspot s in spots)
                    if (Distance(s.X, s.Z, incident.X, incident.Z) <= RadiusMeters) { near = s; break; }
                if (near == null)
                {
                    spots.Add(new DeathHotspot { X = incident.X, Z = incident.Z, Radius = RadiusMeters, Deaths = 1, Creature = creature, Environment = environment });
                    continue;
                }
                near.Deaths++;
                near.Creature |= creature;
                near.Environment |= environment;
            }
            return spots;
        }

        /// <summary>The hotspots of the chosen kinds the straight leg from start to end passes through.</summary>
        public static List<DeathHotspot> Crossed(float startX, float startZ, float endX, float endZ,
            IReadOnlyList<DeathHotspot> spots, bool creature, bool environment)
        {
            var crossed = new List<DeathHotspot>();
            if (spots == null) return crossed;
            foreach (DeathHotspot s in spots)
            {
                if (!(creature && s.Creature) && !(environment && s.Environment)) continue;
                if (SegmentDistance(startX, startZ, endX, endZ, s.X, s.Z) <= s.Radius) crossed.Add(s);
            }
            return crossed;
        }

        /// <summary>
        /// A waypoint beside the first crossed hotspot such that neither leg passes through any
        /// hotspot, the waypoint lies in none, and the walk stays within MaximumDetourFactor of the
        /// straight line. side is -1 for the left of the travel direction and +1 for the right;
        /// the shorter good side wins.
        /// </summary>
        public static bool TryDetour(float startX, float startZ, float endX, float endZ,
            IReadOnlyList<DeathHotspot> spots, out float x, out float z, out int side)
        {
            x = z = float.NaN;
            side = 0;
            List<DeathHotspot> crossed = Crossed(startX, startZ, endX, endZ, spots, true, true);
            float direct = Distance(startX, startZ, endX, endZ);
            if (crossed.Count == 0 || !(direct > 0f)) return false;
            DeathHotspot first = crossed[0];
            float dx = (endX - startX) / direct, dz = (endZ - startZ) / direct;
            float best = float.PositiveInfinity;
            for (int s = -1; s <= 1; s += 2)
            {
                // The perpendicular to the left of travel is (-dz, dx).
                float offset = first.Radius + DetourMarginMeters;
                float wx = first.X - dz * offset * s, wz = first.Z + dx * offset * s;
                float length = Distance(startX, startZ, wx, wz) + Distance(wx, wz, endX, endZ);
                if (length > direct * MaximumDetourFactor || length >= best) continue;
                if (Inside(spots, wx, wz)
                    || Crossed(startX, startZ, wx, wz, spots, true, true).Count > 0
                    || Crossed(wx, wz, endX, endZ, spots, true, true).Count > 0) continue;
                best = length;
                x = wx; z = wz; side = s;
            }
            return side != 0;
        }

        /// <summary>Creatures and players, and the place itself, route; an unknown cause does not.</summary>
        private static bool Cause(DeathDamageSource lethal, out bool creature, out bool environment)
        {
            creature = environment = false;
            if (lethal == null) return false;
            switch (lethal.Kind)
            {
                case DeathSourceKind.Creature:
                case DeathSourceKind.Player:
                    creature = true; return true;
                case DeathSourceKind.Unknown:
                case DeathSourceKind.Other:
                    return false;
                default:
                    environment = true; return true;
            }
        }

        private static bool Inside(IReadOnlyList<DeathHotspot> spots, float x, float z)
        {
            foreach (DeathHotspot s in spots)
                if (Distance(s.X, s.Z, x, z) <= s.Radius) return true;
            return false;
        }

        private static float Distance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static float SegmentDistance(float ax, float az, float bx, float bz, float px, float pz)
        {
            float vx = bx - ax, vz = bz - az;
            float len2 = vx * vx + vz * vz;
            float t = len2 > 0f ? ((px - ax) * vx + (pz - az) * vz) / len2 : 0f;
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            return Distance(ax + vx * t, az + vz * t, px, pz);
        }
    }
}
